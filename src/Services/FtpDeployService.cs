/*
 * Uploads patch content to an FTP server with FluentFTP and supplies a PHP script that unpacks an
 * uploaded ZIP on the web server. Each upload method opens its own client from the stored
 * credentials, creates the remote folder if missing, uploads, and disconnects, so no connection is
 * shared between calls. The script only works with this instance's DeployScriptToken. It only
 * finds a ZIP in its own folder, so the ZIP must be uploaded there before the script is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FluentFTP;

namespace MuLauncher.Admin.Services;

public class FtpDeployService
{
    private readonly string _host;
    private readonly string _user;
    private readonly string _pass;
    private readonly int _port;

    /// <summary>
    /// Fixed remote name of the script; each EnsureDeployScriptAsync call overwrites any earlier
    /// copy under this name.
    /// </summary>
    public const string DeployScriptFileName = "deploy_patch.php";
    /// <summary>
    /// A new random token for each service. It is written into the PHP script and must match the
    /// token query parameter sent when calling it.
    /// </summary>
    public string DeployScriptToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public FtpDeployService(string host, string user, string pass, int port = 21)
    {
        _host = host;
        _user = user;
        _pass = pass;
        _port = port;
    }

    /// <summary>
    /// Every call returns a new, unconnected client. Callers connect it themselves and dispose it
    /// through a using declaration, which still runs if an upload throws and Disconnect is skipped.
    /// </summary>
    private AsyncFtpClient CreateClient()
    {
        var client = new AsyncFtpClient(_host, _user, _pass, _port);

        // Optimización ultra-rápida (limitándonos a envíos a ráfagas de 256 KB).
        client.Config.TransferChunkSize = 262144;
        // Aumentamos aún más el buffer local para no frenar el envío de cada fragmento
        client.Config.LocalFileBufferSize = 65536;
        // Le quitamos separadores de velocidad interna y dejamos el ancho de banda libre
        client.Config.UploadRateLimit = 0;
        client.Config.DownloadRateLimit = 0;
        client.Config.RetryAttempts = 1;

        return client;
    }

    /// <summary>
    /// The token is hex only, so it cannot break out of the single-quoted PHP literal. The script
    /// rejects a missing or unequal token with 403. It reduces the file parameter to its base name
    /// so only files beside the script are reachable, and defaults to patch.zip. After a successful
    /// extraction it deletes the ZIP and then itself.
    /// </summary>
    public string GetDeployScriptContent()
    {
        return @"<?php
$token = '" + DeployScriptToken + @"';
if (!isset($_GET['token']) || $_GET['token'] !== $token) { http_response_code(403); echo 'Forbidden'; exit; }
$zipName = isset($_GET['file']) && is_string($_GET['file']) ? basename($_GET['file']) : 'patch.zip';
if ($zipName === '' || $zipName === '.' || $zipName === '..') { http_response_code(400); echo 'Invalid file'; exit; }
$baseDir = __DIR__;
$zipPath = $baseDir . '/' . $zipName;
if (!file_exists($zipPath)) { http_response_code(404); echo 'ZIP not found'; exit; }
if (!class_exists('ZipArchive')) { http_response_code(500); echo 'ZipArchive not available'; exit; }
$zip = new ZipArchive();
if ($zip->open($zipPath) === TRUE) {
    $zip->extractTo($baseDir);
    $zip->close();
    @unlink($zipPath);
    echo 'OK';
    @unlink(__FILE__);
} else {
    http_response_code(500);
    echo 'ERROR';
}
?>";
    }

    /// <summary>
    /// Mirror mode makes the remote folder match localPath. Remote files missing locally are
    /// deleted, and Overwrite replaces the ones that exist.
    /// </summary>
    public async Task UploadUpdateAsync(string localPath, string remotePath, IProgress<FtpProgress>? progress)
    {
        using var client = CreateClient();
        await client.AutoConnect();
        await client.UploadDirectory(localPath, remotePath, FtpFolderSyncMode.Mirror, FtpRemoteExists.Overwrite, progress: progress);
        await client.Disconnect();
    }

    public async Task UploadFilesAsync(IEnumerable<string> localFiles, string remoteBasePath, IProgress<FtpProgress>? progress)
    {
        using var client = CreateClient();
        await client.AutoConnect();
        
        // UploadFile below is called with createRemoteDir set to false, so the base folder must
        // exist first. Subfolders are never created because every file lands directly in it.
        if (!await client.DirectoryExists(remoteBasePath)) {
            await client.CreateDirectory(remoteBasePath);
        }
        
        foreach (var file in localFiles)
        {
            var fileName = Path.GetFileName(file);
            // TrimEnd avoids a double slash: both "/updates" and "/updates/" with "a.zip" give
            // "/updates/a.zip". Only the file name is kept, so two local files with the same name
            // end at the same remote path and the later one wins.
            var remotePath = remoteBasePath.TrimEnd('/') + "/" + fileName;
            await client.UploadFile(file, remotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None, progress);
        }
        
        await client.Disconnect();
    }

    /// <summary>
    /// The mirror pass deletes anything remote that is not in sourceDir, so the manifest goes up
    /// after the directory and stays even when sourceDir does not contain it.
    /// </summary>
    public async Task UploadManifestAndUpdateAsync(string manifestPath, string sourceDir, string remotePath, IProgress<FtpProgress>? progress)
    {
        using var client = CreateClient();
        await client.AutoConnect();
        
        if (!await client.DirectoryExists(remotePath)) {
            await client.CreateDirectory(remotePath);
        }
        
        var manifestFileName = Path.GetFileName(manifestPath);
        var manifestRemotePath = remotePath.TrimEnd('/') + "/" + manifestFileName;
        await client.UploadDirectory(sourceDir, remotePath, FtpFolderSyncMode.Mirror, FtpRemoteExists.Overwrite, progress: progress);
        await client.UploadFile(manifestPath, manifestRemotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None, progress);
        
        await client.Disconnect();
    }

    /// <summary>
    /// The script goes through a temp file because UploadFile takes a local path. The finally block
    /// removes that file whether or not the upload succeeded. A failed delete is ignored so it
    /// cannot hide an upload error.
    /// </summary>
    public async Task EnsureDeployScriptAsync(string remoteBasePath)
    {
        string scriptContent = GetDeployScriptContent();
        string tempFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(tempFile, scriptContent);
        
        try
        {
            using var client = CreateClient();
            await client.AutoConnect();
            
            if (!await client.DirectoryExists(remoteBasePath)) {
                await client.CreateDirectory(remoteBasePath);
            }
            
            var remoteScriptPath = remoteBasePath.TrimEnd('/') + "/" + DeployScriptFileName;
            await client.UploadFile(tempFile, remoteScriptPath, FtpRemoteExists.Overwrite, false, FtpVerify.None);
            
            await client.Disconnect();
        }
        finally
        {
            try { File.Delete(tempFile); } catch { }
        }
    }

    /// <summary>
    /// The manifest is uploaded before the ZIP. Both land directly in remoteBasePath, the folder
    /// where the deploy script looks for the ZIP.
    /// </summary>
    public async Task UploadZipAndManifestAsync(
        string zipPath, string manifestPath, string remoteBasePath, 
        IProgress<FtpProgress>? progress)
    {
        using var client = CreateClient();
        await client.AutoConnect();
        
        if (!await client.DirectoryExists(remoteBasePath)) {
            await client.CreateDirectory(remoteBasePath);
        }
        
        var manifestName = Path.GetFileName(manifestPath);
        var manifestRemotePath = remoteBasePath.TrimEnd('/') + "/" + manifestName;
        await client.UploadFile(manifestPath, manifestRemotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None, progress);
        
        var zipName = Path.GetFileName(zipPath);
        var zipRemotePath = remoteBasePath.TrimEnd('/') + "/" + zipName;
        await client.UploadFile(zipPath, zipRemotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None, progress);
        
        await client.Disconnect();
    }
}
