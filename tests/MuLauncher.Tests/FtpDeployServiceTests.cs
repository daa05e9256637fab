/*
 * Each test gets its own in-process FubarDev FTP server that allows anonymous login and serves a
 * fresh temp folder. The test then reads the files the server wrote to disk to check
 * FtpDeployService's uploads. Through IAsyncLifetime, xUnit starts the server before each test and
 * stops it afterwards, because xUnit builds a new instance for every test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using MuLauncher.Admin.Services;
using Xunit;

namespace MuLauncher.Tests;

/// <summary>
/// Runs FtpDeployService against a real FTP server on 127.0.0.1, rooted in a temp folder.
/// </summary>
public sealed class FtpDeployServiceTests : IAsyncLifetime
{
    /// <summary>
    /// _serverRoot is the FTP root, so a remote path such as /public_html/updates maps to a folder
    /// under it; _local holds the files to upload.
    /// </summary>
    private readonly TempFolder _serverRoot = new TempFolder();
    private readonly TempFolder _local = new TempFolder();
    private ServiceProvider? _provider;
    private IFtpServerHost? _host;
    private int _port;

    public async Task InitializeAsync()
    {
        // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so that
        // the FTP server can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var services = new ServiceCollection();
        services.Configure<DotNetFileSystemOptions>(o => o.RootPath = _serverRoot.Path);
        services.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = _port; });
        services.AddFtpServer(b => b.UseDotNetFileSystem().EnableAnonymousAuthentication());
        services.AddSingleton<IAnonymousPasswordValidator>(new NoValidation());
        _provider = services.BuildServiceProvider();
        _host = _provider.GetRequiredService<IFtpServerHost>();
        await _host.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before its root folder is deleted. The null checks cover an
        // InitializeAsync that failed part-way.
        if (_host != null) await _host.StopAsync(CancellationToken.None);
        _provider?.Dispose();
        _serverRoot.Dispose();
        _local.Dispose();
    }

    /// <summary>
    /// Logs in as anonymous with an email-style password. Each call builds a new service with its
    /// own DeployScriptToken.
    /// </summary>
    private FtpDeployService Service() => new FtpDeployService("127.0.0.1", "anonymous", "admin@example.test", _port);

    [Fact]
    public async Task Deploy_UploadsScriptManifestAndZip_IntoANewRemoteFolder()
    {
        string zip = _local.Write("patch.zip", "PK-zip-bytes");
        string manifest = _local.Write("manifest.json", "{\"Signature\":\"AB\"}");
        var service = Service();

        // As BtnUpload_Click does.
        await service.EnsureDeployScriptAsync("/public_html/updates");
        // The remote folder does not exist beforehand, so these uploads must create it.
        await service.UploadZipAndManifestAsync(zip, manifest, "/public_html/updates", new Progress<FluentFTP.FtpProgress>());

        string remote = Path.Combine(_serverRoot.Path, "public_html", "updates");
        string script = File.ReadAllText(Path.Combine(remote, FtpDeployService.DeployScriptFileName));
        Assert.Equal(service.GetDeployScriptContent(), script);
        Assert.Contains("$token = '" + service.DeployScriptToken + "';", script);
        // A second service gets a different token, so tokens are made per instance rather than
        // being fixed.
        Assert.NotEqual(service.DeployScriptToken, Service().DeployScriptToken);
        Assert.Equal(File.ReadAllBytes(manifest), File.ReadAllBytes(Path.Combine(remote, "manifest.json")));
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(remote, "patch.zip")));
    }

    [Fact]
    public async Task UploadUpdate_MirrorsTheLocalFolder()
    {
        // stale.bmd exists only on the server, so its removal shows that the upload mirrors the
        // folder and deletes remote files that have no local copy.
        File.WriteAllText(Path.Combine(_serverRoot.Path, "stale.bmd"), "old");
        _local.Write("main.exe", "exe");
        _local.Write("Data/Player.bmd", "player");

        // null is passed as the progress argument, so the service must also run without progress
        // reporting.
        await Service().UploadUpdateAsync(_local.Path, "/", null);

        Assert.False(File.Exists(Path.Combine(_serverRoot.Path, "stale.bmd")));
        Assert.Equal("exe", File.ReadAllText(Path.Combine(_serverRoot.Path, "main.exe")));
        Assert.Equal("player", File.ReadAllText(Path.Combine(_serverRoot.Path, "Data", "Player.bmd")));
    }

    [Fact]
    public async Task UploadManifestAndUpdate_KeepsAManifestFromOutsideTheSourceFolder()
    {
        using var output = new TempFolder();
        // The manifest sits outside the source folder and must still be uploaded next to the
        // mirrored files.
        string manifest = output.Write("manifest.json", "{\"Signature\":\"AB\"}");
        _local.Write("main.exe", "exe");

        await Service().UploadManifestAndUpdateAsync(manifest, _local.Path, "/updates", null);

        string remote = Path.Combine(_serverRoot.Path, "updates");
        Assert.Equal(File.ReadAllBytes(manifest), File.ReadAllBytes(Path.Combine(remote, "manifest.json")));
        Assert.Equal("exe", File.ReadAllText(Path.Combine(remote, "main.exe")));
    }
}
