/*
 * Edits and publishes everything a game launcher needs. It saves admin settings as JSON, packs an
 * update folder into a manifest plus ZIP, uploads both by FTP and triggers a deploy script over
 * HTTP. It also compiles a launcher config DLL from a drag-and-drop simulator, reads such a DLL
 * back into the editor, and edits an XML news and social-media file. The normalized license domain
 * in _licenseDomainHost is shared state: ApplyLicenseDomainToUi turns it into the https prefix
 * shown for every URL, and the compiled config builds its URLs from it. The per-button style keys
 * decide whether element colours and corner radii are editable and are written into the config. In
 * the simulator, mouse down selects and starts a drag, mouse move repositions within the canvas
 * and recomputes alignment guides, and Alt key shortcuts apply the snap values that CheckAlignment
 * last stored.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using MuLauncher.Admin.Services;
using MuLauncher.Core.Models;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Linq;
using MuLauncher.Admin.Controls;
using Path = System.IO.Path;

namespace MuLauncher.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds a bare host, optionally "host:port", as produced by NormalizeLicenseDomain. An empty
    /// value means no domain is configured: the license group box is shown and every domain prefix
    /// field stays empty.
    /// </summary>
    private string _licenseDomainHost = "";
    /// <summary>
    /// Shown only in the About box.
    /// </summary>
    private const string AdminVersion = "v2.5";
    /// <summary>
    /// Both services are created once in the constructor and reused for every build, upload and
    /// compile.
    /// </summary>
    private readonly ManifestBuilderService _builderService;
    private readonly ConfigCompilerService _compilerService;
    
    /// <summary>
    /// A relative path, so it resolves against the process working directory at each read and
    /// write, not against the executable folder.
    /// </summary>
    private const string SettingsFile = "admin_settings.json";
    /// <summary>
    /// Also relative to the working directory; BtnSaveNews_Click always writes here, even after a
    /// file was loaded from elsewhere.
    /// </summary>
    private const string NewsConfigFile = "Complementos.xml";
    /// <summary>
    /// Per-button style resource keys. "ClassicMinimal" (or empty) is the classic mode, where the
    /// editor's colour pickers and corner-radius template apply; any other key is a resource style
    /// that owns those properties.
    /// </summary>
    private string _startButtonStyle = "ClassicMinimal";
    private string _newsButtonStyle = "ClassicMinimal";
    private string _infoButtonStyle = "ClassicMinimal";
    private string _websiteButtonStyle = "ClassicMinimal";
    private string _optionsButtonStyle = "ClassicMinimal";
    /// <summary>
    /// Empty means the application-wide "CustomProgressBarStyle" with editable colours; a non-empty
    /// key hides the progress bar colour pickers in UpdatePropertyPanel.
    /// </summary>
    private string _progressBarStyle = "";

    /// <summary>
    /// In-memory news and social config. Loading replaces it, the grid and checkboxes edit it, and
    /// BtnSaveNews_Click serializes it.
    /// </summary>
    private NewsConfig _newsConfig = new NewsConfig();

    /// <summary>
    /// Selection state is set together in SelectElement and reset together in ClearSelection; the
    /// adorner exists only if the element has an adorner layer.
    /// </summary>
    private FrameworkElement? _selectedElement;
    private AdornerLayer? _adornerLayer;
    private ResizeAdorner? _resizeAdorner;
    /// <summary>
    /// Non-null only between Element_MouseDown and Element_MouseUp; Window_KeyDown prefers it over
    /// the selected element.
    /// </summary>
    private FrameworkElement? _draggingElement;
    /// <summary>
    /// _startDragPoint is the pointer position at mouse down, in canvas coordinates, used for the
    /// drag threshold; _dragOffset is that point minus the element's top-left, so the element keeps
    /// its grip point instead of jumping to the cursor.
    /// </summary>
    private Point _startDragPoint;
    private Point _dragOffset;
    /// <summary>
    /// Snapshot of the closest other element and its bounds at the last CheckAlignment call; Alt+C,
    /// W, E and S use these stored numbers, not the target's live position.
    /// </summary>
    private FrameworkElement? _alignTarget;
    private double _alignTargetLeft;
    private double _alignTargetTop;
    private double _alignTargetWidth;
    private double _alignTargetHeight;
    /// <summary>
    /// Best X and Y positions found by the last CheckAlignment; when no other element qualifies
    /// they equal the checked element's own left and top, so Alt+V and Alt+H change nothing.
    /// </summary>
    private double _snapX;
    private double _snapY;

    /// <summary>
    /// InitializeComponent must run before LoadAdminSettings, because loading writes straight into
    /// the named controls.
    /// </summary>
    public MainWindow()
    {
        App.LogInfo("MainWindow constructor inicio");
        InitializeComponent();
        _builderService = new ManifestBuilderService();
        _compilerService = new ConfigCompilerService();
        LoadAdminSettings();
        
        // Default source dir if empty
        if (string.IsNullOrEmpty(TxtSourceDir.Text)) TxtSourceDir.Text = Path.Combine(Environment.CurrentDirectory, "UpdateFiles");
    }

    // Recibe los datos de la licencia
    public void SetLicenseData(string user, string pass, string expirationMsg, string expirationDate, string licenseDomain = null)
    {
        // Overwrites whatever LoadAdminSettings put in the license fields with the values handed
        // in by the caller.
        TxtLicenseUser.Text = user;
        TxtLicensePass.Password = pass;
        TxtLicenseInfo.Text = expirationMsg;
        
        // Set default license URL if empty
        if (string.IsNullOrWhiteSpace(TxtLicenseUrl.Text)) TxtLicenseUrl.Text = "https://licencias.launcher.example/check_license.php";

        // Only a non-blank domain replaces the stored one; a blank argument keeps the domain
        // loaded from settings.
        if (!string.IsNullOrWhiteSpace(licenseDomain))
        {
            _licenseDomainHost = NormalizeLicenseDomain(licenseDomain);
            ApplyLicenseDomainToUi();
        }
        
        // DateTime.TryParse uses the current culture; a blank or unparsable date shows the
        // unknown-date text instead of a countdown.
        if (!string.IsNullOrWhiteSpace(expirationDate) && DateTime.TryParse(expirationDate, out DateTime dtExpiration))
        {
            // Only whole days and the hours component are shown. For example, 3 days 5 hours 40
            // minutes remaining displays 3 days and 5 hours, and the minutes are dropped.
            TimeSpan timeLeft = dtExpiration - DateTime.Now;
            if (timeLeft.TotalSeconds > 0)
            {
                TxtExpirationInfo.Text = $"Tu Licencia expira en: {timeLeft.Days} Días, {timeLeft.Hours} Horas";
            }
            else
            {
                TxtExpirationInfo.Text = "Tu Licencia ha expirado";
            }
        }
        else
        {
            TxtExpirationInfo.Text = "Fecha de expiración desconocida";
        }
    }

    #region Language & General Config

    /// <summary>
    /// Only items whose Tag is a string code switch language; code "en" would load
    /// "Resources/Strings.en.xaml" relative to the application.
    /// </summary>
    private void CmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbLanguage.SelectedItem is ComboBoxItem item && item.Tag is string code)
        {
            var dict = new ResourceDictionary();
            dict.Source = new Uri("Resources/Strings." + code + ".xaml", UriKind.Relative);
            // Clearing removes every application-level merged dictionary, including the
            // ButtonStyles dictionary that EnsureButtonStylesLoaded adds. That method detects it
            // by Source and adds it again only when it is next called.
            Application.Current.Resources.MergedDictionaries.Clear();
            Application.Current.Resources.MergedDictionaries.Add(dict);
        }
    }

    /// <summary>
    /// The null check is needed because RadioButton Checked can fire while InitializeComponent is
    /// still building the tree. The grid size chosen here is what BtnGenerateConfig writes as
    /// LauncherWidth and LauncherHeight.
    /// </summary>
    private void RbDimension_Checked(object sender, RoutedEventArgs e)
    {
        if (SimulatorHostGrid == null) return;
        if (RbDimensionDefault.IsChecked == true)
        {
            SimulatorHostGrid.Width = 800;
            SimulatorHostGrid.Height = 600;
        }
        else if (RbDimensionHD.IsChecked == true)
        {
            SimulatorHostGrid.Width = 1080;
            SimulatorHostGrid.Height = 720;
        }
    }

    #endregion

    #region Settings Persistence

    /// <summary>
    /// Reads admin_settings.json from the working directory. Any exception, including bad JSON, is
    /// swallowed and leaves the controls at their XAML values.
    /// </summary>
    private void LoadAdminSettings()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                string json = File.ReadAllText(SettingsFile);
                var settings = JsonConvert.DeserializeObject<AdminSettings>(json);
                if (settings != null)
                {
                    TxtSourceDir.Text = settings.SourceDir ?? "";
                    TxtPatchName.Text = settings.PatchName ?? "";
                    TxtVersion.Text = settings.Version ?? "";
                    
                    TxtFtpHost.Text = settings.FtpHost ?? "";
                    TxtFtpUser.Text = settings.FtpUser ?? "";
                    // FtpPort is numeric in the settings, so a missing value shows as its default
                    // rather than blank.
                    TxtFtpPort.Text = settings.FtpPort.ToString();
                    TxtFtpPass.Password = settings.FtpPassword ?? "";
                    TxtFtpRemotePath.Text = settings.FtpRemotePath ?? "";
                    
                    TxtLicenseUser.Text = settings.LicenseUser ?? "";
                    TxtLicensePass.Password = settings.LicensePassword ?? "";
                    TxtLicenseUrl.Text = settings.LicenseUrl ?? "";
                    // NormalizeLicenseDomain turns a null or blank stored domain into an empty
                    // string, which ApplyLicenseDomainToUi treats as not configured.
                    _licenseDomainHost = NormalizeLicenseDomain(settings.LicenseDomain);
                    ApplyLicenseDomainToUi();
                    
                    if (!string.IsNullOrEmpty(settings.BaseUrl))
                    {
                        TxtBaseUrl_Path.Text = ExtractPathFromUrl(settings.BaseUrl, _licenseDomainHost).TrimStart('/');
                    }
                }
            }
        }
        catch { }
    }

    private string NormalizeLicenseDomain(string value)
    {
        string normalized = (value ?? string.Empty).Trim();
        if (normalized == string.Empty)
            return string.Empty;

        normalized = normalized.ToLowerInvariant();
        // Uri parsing is tried only when a scheme separator is present. An input such as
        // "a.com:8080" would otherwise parse with "a.com" as its scheme.
        if (normalized.Contains("://", StringComparison.Ordinal) &&
            Uri.TryCreate(normalized, UriKind.Absolute, out Uri? absolute))
        {
            return absolute.IsDefaultPort ? absolute.Host : $"{absolute.Host}:{absolute.Port}";
        }

        // Input without a scheme is cut at the first slash, so any path part is dropped and a port
        // such as ":8080" is kept.
        int slashIndex = normalized.IndexOf('/');
        if (slashIndex >= 0)
            normalized = normalized.Substring(0, slashIndex);

        return normalized;
    }

    private void ApplyLicenseDomainToUi()
    {
        string normalized = _licenseDomainHost?.Trim() ?? "";
        string scheme = string.IsNullOrWhiteSpace(normalized) ? "" : "https://" + normalized;

        // Every control is null-checked, so the method can run whichever named controls exist at
        // the time it is called.
        if (TxtLicenseDomain != null)
        {
            TxtLicenseDomain.Text = normalized;
        }

        if (TxtNewsDomain != null)
        {
            TxtNewsDomain.Text = scheme;
        }

        if (TxtRegisterDomain != null)
        {
            TxtRegisterDomain.Text = scheme;
        }

        if (TxtPatchDomain != null)
        {
            TxtPatchDomain.Text = scheme;
        }

        if (TxtBaseUrlDomain != null)
        {
            TxtBaseUrlDomain.Text = scheme;
        }

        if (GroupLicenseBox != null)
        {
            GroupLicenseBox.Visibility = string.IsNullOrWhiteSpace(normalized)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private bool IsValidDomain(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return false;
        // Permitir solo el host y puerto, sin esquema
        return Regex.IsMatch(domain, @"^[a-zA-Z0-9.-]+(:[0-9]+)?$");
    }

    /// <summary>
    /// BaseUrl is saved as one full URL rebuilt from the prefix field and the path box;
    /// LoadAdminSettings splits it apart again. A non-numeric port is saved as 21.
    /// </summary>
    private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = new AdminSettings
            {
                SourceDir = TxtSourceDir.Text,
                PatchName = TxtPatchName.Text,
                BaseUrl = BuildUrlFromDomainAndPath(TxtBaseUrlDomain.Text, TxtBaseUrl_Path.Text),
                Version = TxtVersion.Text,
                FtpHost = TxtFtpHost.Text,
                FtpUser = TxtFtpUser.Text,
                FtpPort = int.TryParse(TxtFtpPort.Text, out int p) ? p : 21,
                FtpPassword = TxtFtpPass.Password,
                FtpRemotePath = TxtFtpRemotePath.Text,
                LicenseUser = TxtLicenseUser.Text,
                LicensePassword = TxtLicensePass.Password,
                LicenseUrl = TxtLicenseUrl.Text,
                LicenseDomain = _licenseDomainHost
            };

            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(SettingsFile, json);
            MessageBox.Show("Configuración guardada correctamente.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al guardar configuración: " + ex.Message);
        }
    }

    /// <summary>
    /// The source folder text changes only when the dialog is confirmed.
    /// </summary>
    private void BtnBrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        dlg.Title = "Seleccionar carpeta de archivos para el update";
        dlg.Multiselect = false;
        if (dlg.ShowDialog() == true)
        {
            TxtSourceDir.Text = dlg.FolderName;
        }
    }

    /// <summary>
    /// Exceptions from LoadConfigFromDll, including the invalid-DLL exception it throws, are caught
    /// here and shown in a message box.
    /// </summary>
    private void BtnLoadConfig_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog();
        dlg.Title = "Seleccionar Launcher.Config.dll";
        dlg.Filter = "DLL Files (*.dll)|*.dll";
        dlg.FileName = "Launcher.Config.dll";
        if (dlg.ShowDialog() == true)
        {
            try
            {
                LoadConfigFromDll(dlg.FileName);
                MessageBox.Show("Configuración cargada correctamente en los campos.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al leer la DLL: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Copies the DLL's public static fields of "MuLauncher.Config.Settings" back into the editor
    /// controls and simulator. Reading the bytes first means Assembly.Load(byte[]) does not keep
    /// the file open. The assembly stays loaded in this process.
    /// </summary>
    private void LoadConfigFromDll(string dllPath)
    {
        // Leemos la DLL sin bloquearla (Load from stream)
        var dllBytes = File.ReadAllBytes(dllPath);
        var assembly = Assembly.Load(dllBytes);
        var type = assembly.GetType("MuLauncher.Config.Settings");

        // Any DLL without that type is rejected before any field is touched, so the editor is left
        // unchanged.
        if (type == null) throw new Exception("No es una DLL de configuración válida.");

        // Every value comes back as text. A missing field or null value gives "", an int gives
        // "800" and a bool gives "True", which bool.TryParse accepts.
        string GetStr(string name) => type.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString() ?? "";

        TxtServerName.Text = GetStr("ServerName");
        TxtServerHeader.Text = GetStr("ServerHeader");
        
        // Fuente
        string font = GetStr("HeaderFontFamily");
        // The font is selected only if a combo item's text matches exactly; otherwise the previous
        // selection stays.
        if (!string.IsNullOrEmpty(font))
        {
            foreach (ComboBoxItem item in CmbHeaderFont.Items)
            {
                if (item.Content?.ToString() == font)
                {
                    CmbHeaderFont.SelectedItem = item;
                    break;
                }
            }
        }
        
        TxtHeaderColor.Text = GetStr("HeaderColor");
        TxtGameVersion.Text = GetStr("GameVersion");
        
        string newsUrl = GetStr("NewsUrl");
        string registerUrl = GetStr("RegisterUrl");
        string patchUrl = GetStr("PatchListUrl");
        string licenseDomain = GetStr("LicenseDomain");
        if (!string.IsNullOrWhiteSpace(licenseDomain))
        {
            _licenseDomainHost = NormalizeLicenseDomain(licenseDomain);
            ApplyLicenseDomainToUi();
        }

        TxtNewsPath.Text = ExtractPathFromUrl(newsUrl, _licenseDomainHost).TrimStart('/');
        TxtRegisterPath.Text = ExtractPathFromUrl(registerUrl, _licenseDomainHost).TrimStart('/');
        TxtPatchPath.Text = ExtractPathFromUrl(patchUrl, _licenseDomainHost).TrimStart('/');
        
        // Cargar fondo personalizado
        string bgUrl = GetStr("LauncherBackgroundUrl");
        // The background preview is refreshed from the value in the DLL. If that value is a
        // "base64:" string, the loader finds no file and may not show an image.
        if (TxtCustomBackground != null) TxtCustomBackground.Text = bgUrl;
        UpdateSimulatorBackground(bgUrl); 

        TxtMainExePath.Text = GetStr("MainExePath");

        // A missing or unparsable flag unchecks the box.
        string enableServerStatus = GetStr("EnableServerStatus");
        if (bool.TryParse(enableServerStatus, out bool esChecked))
        {
            ChkEnableServerStatus.IsChecked = esChecked;
        }
        else
        {
            ChkEnableServerStatus.IsChecked = false;
        }
        // Visibility is set directly, because Checked and Unchecked do not fire when IsChecked
        // already had the new value.
        PanelServerStatus.Visibility = ChkEnableServerStatus.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        string serverStatusIp = GetStr("ServerStatusIp");
        // The IP and port replace the current values only when present, and the port only when it
        // is positive.
        if (!string.IsNullOrWhiteSpace(serverStatusIp))
        {
            TxtServerStatusIp.Text = serverStatusIp;
        }

        string serverStatusPort = GetStr("ServerStatusPort");
        if (int.TryParse(serverStatusPort, out int ssPort) && ssPort > 0)
        {
            TxtServerStatusPort.Text = ssPort.ToString();
        }

        // Load Initial License Config
        string licUser = GetStr("LicenseUser");
        // Each license value overwrites the form only when the DLL holds a non-blank value.
        if (!string.IsNullOrWhiteSpace(licUser)) TxtLicenseUser.Text = licUser;
        
        string licPass = GetStr("LicensePassword");
        if (!string.IsNullOrWhiteSpace(licPass)) TxtLicensePass.Password = licPass;

        string licUrl = GetStr("LicenseCheckUrl");
        if (!string.IsNullOrWhiteSpace(licUrl)) TxtLicenseUrl.Text = licUrl;

        // An unparsable flag leaves both radio buttons as they were.
        string useCustom = GetStr("UseCustomInterface");
        if (bool.TryParse(useCustom, out bool ucVal))
        {
            RbCustomInterface.IsChecked = ucVal;
            RbDefaultInterface.IsChecked = !ucVal;
        }
        
        string gWidth = GetStr("LauncherWidth");
        string gHeight = GetStr("LauncherHeight");
        // Only an exact 1080x720 selects HD; any other parsed size selects the default, and
        // RbDimension_Checked then resizes the simulator to 800x600.
        if (int.TryParse(gWidth, out int launcherWidth) && int.TryParse(gHeight, out int launcherHeight))
        {
            if (launcherWidth == 1080 && launcherHeight == 720) RbDimensionHD.IsChecked = true;
            else RbDimensionDefault.IsChecked = true;
        }

        // Elementos Visuales
        if (SimStartButton != null)
        {
            // Each property is applied only if it parses, so missing fields keep the designer
            // layout. ApplyCornerRadius stores r in Tag first, so the radius is carried into the
            // next compiled config even if the button's visual style is later replaced.
            if (int.TryParse(GetStr("StartButtonX"), out int x)) Canvas.SetLeft(SimStartButton, x);
            if (int.TryParse(GetStr("StartButtonY"), out int y)) Canvas.SetTop(SimStartButton, y);
            if (int.TryParse(GetStr("StartButtonWidth"), out int w)) SimStartButton.Width = w;
            if (int.TryParse(GetStr("StartButtonHeight"), out int h)) SimStartButton.Height = h;
            if (int.TryParse(GetStr("StartButtonCornerRadius"), out int r)) ApplyCornerRadius(SimStartButton, r);
        }

        if (SimProgressBar != null)
        {
            // The progress bar has no corner radius; its Tag is used for the error colour instead,
            // see LoadElementColors.
            if (int.TryParse(GetStr("ProgressBarX"), out int x)) Canvas.SetLeft(SimProgressBar, x);
            if (int.TryParse(GetStr("ProgressBarY"), out int y)) Canvas.SetTop(SimProgressBar, y);
            if (int.TryParse(GetStr("ProgressBarWidth"), out int w)) SimProgressBar.Width = w;
            if (int.TryParse(GetStr("ProgressBarHeight"), out int h)) SimProgressBar.Height = h;
        }

        if (SimServerStatus != null)
        {
            // Text-only elements store just a position.
            if (int.TryParse(GetStr("ServerStatusX"), out int x)) Canvas.SetLeft(SimServerStatus, x);
            if (int.TryParse(GetStr("ServerStatusY"), out int y)) Canvas.SetTop(SimServerStatus, y);
        }

        if (SimMarquee != null)
        {
            if (int.TryParse(GetStr("MarqueeX"), out int x)) Canvas.SetLeft(SimMarquee, x);
            if (int.TryParse(GetStr("MarqueeY"), out int y)) Canvas.SetTop(SimMarquee, y);
            if (int.TryParse(GetStr("MarqueeWidth"), out int w)) SimMarquee.Width = w;
            if (int.TryParse(GetStr("MarqueeHeight"), out int h)) SimMarquee.Height = h;
            if (int.TryParse(GetStr("MarqueeCornerRadius"), out int r)) ApplyCornerRadius(SimMarquee, r);
        }

        if (SimDropdownNews != null)
        {
            if (int.TryParse(GetStr("DropdownNewsX"), out int x)) Canvas.SetLeft(SimDropdownNews, x);
            if (int.TryParse(GetStr("DropdownNewsY"), out int y)) Canvas.SetTop(SimDropdownNews, y);
            if (int.TryParse(GetStr("DropdownNewsWidth"), out int w)) SimDropdownNews.Width = w;
            if (int.TryParse(GetStr("DropdownNewsHeight"), out int h)) SimDropdownNews.Height = h;
            if (int.TryParse(GetStr("DropdownNewsCornerRadius"), out int r)) ApplyCornerRadius(SimDropdownNews, r);
        }

        if (SimServerTitle != null)
        {
            if (int.TryParse(GetStr("ServerTitleX"), out int x)) Canvas.SetLeft(SimServerTitle, x);
            if (int.TryParse(GetStr("ServerTitleY"), out int y)) Canvas.SetTop(SimServerTitle, y);
        }

        if (SimServerVersion != null)
        {
            if (int.TryParse(GetStr("ServerVersionX"), out int x)) Canvas.SetLeft(SimServerVersion, x);
            if (int.TryParse(GetStr("ServerVersionY"), out int y)) Canvas.SetTop(SimServerVersion, y);
        }

        if (SimSocialMedia != null)
        {
            if (int.TryParse(GetStr("SocialMediaX"), out int x)) Canvas.SetLeft(SimSocialMedia, x);
            if (int.TryParse(GetStr("SocialMediaY"), out int y)) Canvas.SetTop(SimSocialMedia, y);
        }

        if (SimNewsButton != null)
        {
            if (int.TryParse(GetStr("NewsButtonX"), out int x)) Canvas.SetLeft(SimNewsButton, x);
            if (int.TryParse(GetStr("NewsButtonY"), out int y)) Canvas.SetTop(SimNewsButton, y);
            if (int.TryParse(GetStr("NewsButtonWidth"), out int w)) SimNewsButton.Width = w;
            if (int.TryParse(GetStr("NewsButtonHeight"), out int h)) SimNewsButton.Height = h;
            if (int.TryParse(GetStr("NewsButtonCornerRadius"), out int r)) ApplyCornerRadius(SimNewsButton, r);
        }

        if (SimInfoButton != null)
        {
            if (int.TryParse(GetStr("InfoButtonX"), out int x)) Canvas.SetLeft(SimInfoButton, x);
            if (int.TryParse(GetStr("InfoButtonY"), out int y)) Canvas.SetTop(SimInfoButton, y);
            if (int.TryParse(GetStr("InfoButtonWidth"), out int w)) SimInfoButton.Width = w;
            if (int.TryParse(GetStr("InfoButtonHeight"), out int h)) SimInfoButton.Height = h;
            if (int.TryParse(GetStr("InfoButtonCornerRadius"), out int r)) ApplyCornerRadius(SimInfoButton, r);
        }

        if (SimWebsiteButton != null)
        {
            if (int.TryParse(GetStr("WebsiteButtonX"), out int x)) Canvas.SetLeft(SimWebsiteButton, x);
            if (int.TryParse(GetStr("WebsiteButtonY"), out int y)) Canvas.SetTop(SimWebsiteButton, y);
            if (int.TryParse(GetStr("WebsiteButtonWidth"), out int w)) SimWebsiteButton.Width = w;
            if (int.TryParse(GetStr("WebsiteButtonHeight"), out int h)) SimWebsiteButton.Height = h;
            if (int.TryParse(GetStr("WebsiteButtonCornerRadius"), out int r)) ApplyCornerRadius(SimWebsiteButton, r);
        }

        if (SimOptionsButton != null)
        {
            if (int.TryParse(GetStr("OptionsButtonX"), out int x)) Canvas.SetLeft(SimOptionsButton, x);
            if (int.TryParse(GetStr("OptionsButtonY"), out int y)) Canvas.SetTop(SimOptionsButton, y);
            if (int.TryParse(GetStr("OptionsButtonWidth"), out int w)) SimOptionsButton.Width = w;
            if (int.TryParse(GetStr("OptionsButtonHeight"), out int h)) SimOptionsButton.Height = h;
            if (int.TryParse(GetStr("OptionsButtonCornerRadius"), out int r)) ApplyCornerRadius(SimOptionsButton, r);
        }

        // Style keys are read only after all positions are applied; an empty key becomes
        // "ClassicMinimal", while an empty progress bar key stays empty to mean the default style.
        _startButtonStyle = GetStr("StartButtonStyle");
        if (string.IsNullOrEmpty(_startButtonStyle)) _startButtonStyle = "ClassicMinimal";

        _newsButtonStyle = GetStr("NewsButtonStyle");
        if (string.IsNullOrEmpty(_newsButtonStyle)) _newsButtonStyle = "ClassicMinimal";

        _infoButtonStyle = GetStr("InfoButtonStyle");
        if (string.IsNullOrEmpty(_infoButtonStyle)) _infoButtonStyle = "ClassicMinimal";
        
        _websiteButtonStyle = GetStr("WebsiteButtonStyle");
        if (string.IsNullOrEmpty(_websiteButtonStyle)) _websiteButtonStyle = "ClassicMinimal";
        
        _optionsButtonStyle = GetStr("OptionsButtonStyle");
        if (string.IsNullOrEmpty(_optionsButtonStyle)) _optionsButtonStyle = "ClassicMinimal";

        _progressBarStyle = GetStr("ProgressBarStyle");
        // The button styles must be available before they are applied below.
        EnsureButtonStylesLoaded();
        
        // Colours are loaded after the style keys, because LoadElementColors skips buttons that
        // use a non-classic style.
        LoadElementColors(GetStr);

        // Deferred to Loaded priority so pending layout and loading finish first. For classic
        // buttons the colours set above survive, because ApplyStyleToSimButton clears local
        // colours only for other styles.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ApplyStyleToSimButton(SimStartButton, _startButtonStyle);
            ApplyStyleToSimButton(SimNewsButton, _newsButtonStyle);
            ApplyStyleToSimButton(SimInfoButton, _infoButtonStyle);
            ApplyStyleToSimButton(SimWebsiteButton, _websiteButtonStyle);
            ApplyStyleToSimButton(SimOptionsButton, _optionsButtonStyle);
            ApplyStyleToSimProgressBar(_progressBarStyle);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// An empty key applies the application's "CustomProgressBarStyle" and keeps local colours. A
    /// named key is looked up on the window first, then the application; if it is not found,
    /// nothing changes.
    /// </summary>
    private void ApplyStyleToSimProgressBar(string styleKey)
    {
        if (SimProgressBar == null) return;
        if (string.IsNullOrEmpty(styleKey))
        {
            var defaultStyle = Application.Current.TryFindResource("CustomProgressBarStyle") as Style;
            if (defaultStyle != null) SimProgressBar.Style = defaultStyle;
        }
        else
        {
            try
            {
                var style = this.TryFindResource(styleKey) as Style;
                if (style == null) style = Application.Current.TryFindResource(styleKey) as Style;
                if (style != null)
                {
                    SimProgressBar.Style = style;
                    // Local values outrank style setters in WPF, so colours, border and Height
                    // from the loaded config are cleared to let the named style show as designed.
                    SimProgressBar.ClearValue(Control.BackgroundProperty);
                    SimProgressBar.ClearValue(Control.ForegroundProperty);
                    SimProgressBar.ClearValue(Control.BorderBrushProperty);
                    SimProgressBar.ClearValue(Control.BorderThicknessProperty);
                    SimProgressBar.ClearValue(FrameworkElement.HeightProperty);
                    SimProgressBar.UpdateLayout();
                    SimProgressBar.InvalidateVisual();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// An empty key falls back to "ClassicMinimal". Lookup is application-level only, and a missing
    /// style shows a message box instead of silently keeping the old look.
    /// </summary>
    private void ApplyStyleToSimButton(Button? btn, string styleKey)
    {
        if (btn == null) return;
        if (string.IsNullOrEmpty(styleKey)) styleKey = "ClassicMinimal";
        
        try
        {
            var style = Application.Current.TryFindResource(styleKey) as Style;
            if (style != null)
            {
                btn.Style = style;
                // Classic buttons keep their local colours because those are what the colour
                // pickers edit; any other style needs them cleared, since local values would
                // override its setters.
                if (!IsClassicStyle(styleKey))
                {
                    btn.ClearValue(Control.BackgroundProperty);
                    btn.ClearValue(Control.ForegroundProperty);
                    btn.ClearValue(Control.BorderBrushProperty);
                    btn.ClearValue(Control.BorderThicknessProperty);
                }
                btn.UpdateLayout();
                btn.InvalidateVisual();
            }
            else
            {
                MessageBox.Show($"No se pudo encontrar el estilo: {styleKey}\nVerifica que ButtonStyles.xaml esté correctamente cargado.");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error aplicando estilo {styleKey} al botón {btn.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Empty counts as classic, so elements without a style key, which is every non-button in
    /// GetCurrentStyleKey, pass as classic.
    /// </summary>
    private bool IsClassicStyle(string style)
    {
        return string.IsNullOrEmpty(style) || style == "ClassicMinimal";
    }

    /// <summary>
    /// getVal is the DLL field reader. Button colours are applied only for classic buttons. The
    /// progress bar always gets colours, which ApplyStyleToSimProgressBar clears later when it has
    /// a named style.
    /// </summary>
    private void LoadElementColors(Func<string, string> getVal)
    {
        if (IsClassicStyle(_startButtonStyle))
        {
            SetElementColor(SimStartButton, getVal("StartButtonBgColor"), true);
            SetElementColor(SimStartButton, getVal("StartButtonFgColor"), false);
        }

        if (IsClassicStyle(_newsButtonStyle))
        {
            SetElementColor(SimNewsButton, getVal("NewsButtonBgColor"), true);
            SetElementColor(SimNewsButton, getVal("NewsButtonFgColor"), false);
        }

        if (IsClassicStyle(_infoButtonStyle))
        {
            SetElementColor(SimInfoButton, getVal("InfoButtonBgColor"), true);
            SetElementColor(SimInfoButton, getVal("InfoButtonFgColor"), false);
        }

        if (IsClassicStyle(_websiteButtonStyle))
        {
            SetElementColor(SimWebsiteButton, getVal("WebsiteButtonBgColor"), true);
            SetElementColor(SimWebsiteButton, getVal("WebsiteButtonFgColor"), false);
        }

        if (IsClassicStyle(_optionsButtonStyle))
        {
            SetElementColor(SimOptionsButton, getVal("OptionsButtonBgColor"), true);
            SetElementColor(SimOptionsButton, getVal("OptionsButtonFgColor"), false);
        }

        SetElementColor(SimProgressBar, getVal("ProgressBarBgColor"), true);
        SetElementColor(SimProgressBar, getVal("ProgressBarColor"), false);
        // The error colour is kept as a string in Tag, where UpdatePropertyPanel reads it back and
        // BtnGenerateConfig writes it out.
        string progErr = getVal("ProgressBarErrorColor");
        if (!string.IsNullOrEmpty(progErr))
            SimProgressBar.Tag = progErr;

        SetElementColor(SimMarquee, getVal("MarqueeBgColor"), true);
        SetElementColor(SimMarquee, getVal("MarqueeFgColor"), false);
        // Set separately because SetElementColor has no border-brush mode; an unparsable colour
        // string throws inside and is ignored.
        if (SimMarquee != null && !string.IsNullOrEmpty(getVal("MarqueeBorderColor")))
        {
            try
            {
                var brush = new BrushConverter().ConvertFrom(getVal("MarqueeBorderColor")) as SolidColorBrush;
                if (brush != null) SimMarquee.BorderBrush = brush;
            }
            catch { }
        }

        SetElementColor(SimDropdownNews, getVal("DropdownNewsBgColor"), true);
        SetElementColor(SimDropdownNews, getVal("DropdownNewsFgColor"), false);

        // The server title takes only a foreground colour.
        if (SimServerTitle != null && !string.IsNullOrEmpty(getVal("ServerTitleColor")))
        {
            SetElementColor(SimServerTitle, getVal("ServerTitleColor"), false);
        }
        
        if (SimServerVersion != null)
        {
            SetElementColor(SimServerVersion, getVal("ServerVersionBgColor"), true);
            SetElementColor(SimServerVersion, getVal("ServerVersionFgColor"), false);
        }
    }

    /// <summary>
    /// BrushConverter accepts forms such as "#RGB", "#AARRGGBB" or a named colour; anything else
    /// throws and is ignored. A Border has no Foreground, so its foreground goes to the child
    /// element instead.
    /// </summary>
    private void SetElementColor(FrameworkElement? element, string colorHex, bool isBackground)
    {
        if (element == null || string.IsNullOrEmpty(colorHex)) return;
        try
        {
            var brush = new BrushConverter().ConvertFrom(colorHex) as SolidColorBrush;
            if (brush == null) return;
            
            if (element is Control ctrl)
            {
                if (isBackground) ctrl.Background = brush;
                else ctrl.Foreground = brush;
            }
            else if (element is Border b)
            {
                if (isBackground) b.Background = brush;
                else
                {
                    if (b.Child is Control ctrl2) ctrl2.Foreground = brush;
                    else if (b.Child is TextBlock tb) tb.Foreground = brush;
                    else if (b.Child is Panel p) SetPanelForeground(p, brush);
                }
            }
            else if (element is Panel p)
            {
                if (isBackground) p.Background = brush;
                else SetPanelForeground(p, brush);
            }
        }
        catch { }
    }

    /// <summary>
    /// Recurses into nested panels, but a Border inside the panel gets only its direct Control or
    /// TextBlock child coloured; a panel inside that Border is not reached.
    /// </summary>
    private void SetPanelForeground(Panel panel, Brush brush)
    {
        foreach (var child in panel.Children)
        {
            if (child is Control c) c.Foreground = brush;
            else if (child is TextBlock tb) tb.Foreground = brush;
            else if (child is Panel pnl) SetPanelForeground(pnl, brush);
            else if (child is Border b)
            {
                if (b.Child is Control c2) c2.Foreground = brush;
                else if (b.Child is TextBlock tb2) tb2.Foreground = brush;
            }
        }
    }

    private string ExtractPathFromUrl(string url, string domainHost)
    {
        string normalizedUrl = (url ?? string.Empty).Trim();
        if (normalizedUrl == string.Empty)
            return string.Empty;

        string normalizedHost = (domainHost ?? string.Empty).Trim();
        if (normalizedHost != string.Empty)
        {
            int domainIndex = normalizedUrl.IndexOf(normalizedHost, StringComparison.OrdinalIgnoreCase);
            if (domainIndex >= 0)
            {
                string extracted = normalizedUrl.Substring(domainIndex + normalizedHost.Length);
                if (extracted == string.Empty)
                    return "/";
                if (!extracted.StartsWith("/", StringComparison.Ordinal))
                    extracted = "/" + extracted;
                return extracted;
            }
        }

        if (Uri.TryCreate(normalizedUrl, UriKind.Absolute, out Uri? uri))
        {
            string absolutePath = uri.PathAndQuery;
            if (string.IsNullOrEmpty(absolutePath))
                return "/";
            return absolutePath;
        }

        // Any other text is treated as a relative path: "news.html" becomes "/news.html".
        if (normalizedUrl.StartsWith("/", StringComparison.Ordinal))
            return normalizedUrl;

        return "/" + normalizedUrl;
    }


    private string BuildUrlFromDomainAndPath(string domainHost, string path)
    {
        string normalizedDomain = (domainHost ?? string.Empty).Trim();
        string normalizedPath = (path ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedDomain))
            return string.Empty;

        string prefix = normalizedDomain;
        if (!prefix.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !prefix.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            prefix = "https://" + normalizedDomain.TrimEnd('/');
        }
        else
        {
            prefix = normalizedDomain.TrimEnd('/');
        }

        if (string.IsNullOrWhiteSpace(normalizedPath))
            return prefix;

        if (!normalizedPath.StartsWith("/", StringComparison.Ordinal))
            normalizedPath = "/" + normalizedPath;

        return prefix + normalizedPath;
    }



    /// <summary>
    /// Shows or hides the IP and port inputs; BtnGenerateConfig validates them only while the box
    /// is checked.
    /// </summary>
    private void ChkEnableServerStatus_Checked(object sender, RoutedEventArgs e)
    {
        PanelServerStatus.Visibility = Visibility.Visible;
    }

    private void ChkEnableServerStatus_Unchecked(object sender, RoutedEventArgs e)
    {
        PanelServerStatus.Visibility = Visibility.Collapsed;
    }
    #endregion

    #region Build Logic
    /// <summary>
    /// Writes manifest.json and the ZIP into "GeneratedUpdates" under the working directory, which
    /// is created if missing. Unlike the upload path, other files already in that folder are left
    /// in place.
    /// </summary>
    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string sourceDir = TxtSourceDir.Text;
            // Guardamos en una carpeta temporal "GeneratedUpdates" para preparar los archivos
            string destDir = Path.Combine(Environment.CurrentDirectory, "GeneratedUpdates");
            
            string patchName = TxtPatchName.Text;
            
            string baseUrl = BuildUrlFromDomainAndPath(TxtBaseUrlDomain.Text, TxtBaseUrl_Path.Text); 
            string version = TxtVersion.Text;

            // The source folder is checked before anything is created or built.
            if (!Directory.Exists(sourceDir))
            {
                MessageBox.Show("La carpeta del Update no existe. Por favor selecciona una carpeta válida.");
                return;
            }
            
            Directory.CreateDirectory(destDir);

            // 1. Generate Manifest.json
            LblStatus.Text = "Generando Manifiesto firmado (calculando CRC32)...";
            // The manifest is built from the source folder with the typed version and the base URL
            // rebuilt from prefix and path, then saved as manifest.json.
            var signedManifest = _builderService.BuildAndSignManifest(sourceDir, version, baseUrl);
            _builderService.SaveSignedManifest(signedManifest, Path.Combine(destDir, "manifest.json"));

            // 2. Compress to ZIP
            LblStatus.Text = "Comprimiendo archivos en .zip...";
            // "" gives "patch.zip", "upd1" gives "upd1.zip", and "upd1.ZIP" is kept as typed.
            string zipName = string.IsNullOrWhiteSpace(patchName) ? "patch.zip" : (patchName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? patchName : patchName + ".zip");
            string zipPath = Path.Combine(destDir, zipName);
            
            // ZipFile.CreateFromDirectory throws if the target file already exists, so an earlier
            // ZIP of the same name is deleted first.
            if (File.Exists(zipPath)) File.Delete(zipPath);

            // With includeBaseDirectory false, entries are stored relative to the source folder
            // root, with no top-level folder name.
            ZipFile.CreateFromDirectory(sourceDir, zipPath, CompressionLevel.Optimal, false);

            LblStatus.Text = $"Manifiesto generado: {signedManifest.Manifest.Files.Count} archivos.";
            MessageBox.Show($"¡Listo!\n\nSe han generado los siguientes archivos en:\n{destDir}\n\n1. manifest.json\n2. {zipName}\n\nPara aplicar el update, sube estos dos archivos a tu servidor en la carpeta de actualizaciones.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
        }
    }
    #endregion

    #region FTP Upload
    /// <summary>
    /// async void event handler: the upload button is disabled for the whole run and re-enabled in
    /// finally, including after the early returns and errors.
    /// </summary>
    private async void BtnUpload_Click(object sender, RoutedEventArgs e)
    {
        BtnUploadFiles.IsEnabled = false;
        try
        {
            // 1. Prepare local content
            string sourceDir = TxtSourceDir.Text;
            int port = int.TryParse(TxtFtpPort.Text, out int p) ? p : 21;
            
            // The FTP service is created with the typed host, user, password and port (21 when not
            // numeric) before any local work runs.
            var ftpService = new FtpDeployService(TxtFtpHost.Text, TxtFtpUser.Text, TxtFtpPass.Password, port);

            // Progress<T> is created on the UI thread, so its callback runs there and can set
            // PbStatus directly; FluentFTP reports Progress as a percentage.
            var ftpProgress = new Progress<FluentFTP.FtpProgress>(d =>
            {
                PbStatus.Value = d.Progress;
            });

            // The output folder is deleted and recreated on every upload, so only the manifest and
            // ZIP built below are in it.
            string outputDir = Path.Combine(Environment.CurrentDirectory, "GeneratedUpdates");
            // Always regenerate the output to ensure consistency between manifest and ZIP
            if (Directory.Exists(outputDir))
            {
                Directory.Delete(outputDir, true);
            }
            Directory.CreateDirectory(outputDir);

            // Generate manifest and zip now before upload
            var signedManifest = _builderService.BuildAndSignManifest(sourceDir, TxtVersion.Text, BuildUrlFromDomainAndPath(TxtBaseUrlDomain.Text, TxtBaseUrl_Path.Text));
            string manifestPath = Path.Combine(outputDir, "manifest.json");
            _builderService.SaveSignedManifest(signedManifest, manifestPath);

            // This check runs after the manifest has already been built from the same folder.
            if (!Directory.Exists(sourceDir))
            {
                MessageBox.Show("La carpeta Source no existe.");
                return;
            }

            string remotePath = TxtFtpRemotePath.Text;
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                // Default to public_html/updates for standard hosting, NOT inside wwwroot
                remotePath = "/public_html/updates";
                
                // Si la BaseUrl incluye una ruta, intentamos subirlo a esa misma ruta
                try
                {
                    if (Uri.TryCreate(BuildUrlFromDomainAndPath(TxtBaseUrlDomain.Text, TxtBaseUrl_Path.Text), UriKind.Absolute, out Uri? uri))
                    {
                        string urlPath = uri.AbsolutePath;
                        if (!string.IsNullOrWhiteSpace(urlPath) && urlPath != "/")
                        {
                            // Asegurarnos de que empiece con /
                            if (!urlPath.StartsWith("/")) urlPath = "/" + urlPath;
                            remotePath = urlPath;
                        }
                    }
                }
                catch { }
            }

            // Remove trailing slash to avoid double slash issues, especially if subdomain is used
            if (remotePath.EndsWith("/") && remotePath.Length > 1)
                remotePath = remotePath.TrimEnd('/');

            // Re-compress so the zip always matches the manifest when the server downloads it.
            string zipName = string.IsNullOrWhiteSpace(TxtPatchName.Text) ? "patch.zip" : (TxtPatchName.Text.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? TxtPatchName.Text : TxtPatchName.Text + ".zip");
            // The ZIP is rebuilt from the same source folder right after the manifest, and any old
            // file is deleted first because CreateFromDirectory will not overwrite.
            string zipPath = Path.Combine(outputDir, zipName);
            if (File.Exists(zipPath)) File.Delete(zipPath);
            ZipFile.CreateFromDirectory(sourceDir, zipPath, CompressionLevel.Optimal, false);

            // 2. Upload via FTP Service
            LblStatus.Text = $"Conectando al FTP (Puerto {port})...";
            
            // Runs before the upload, against the same remote folder that receives the ZIP and
            // manifest.
            await ftpService.EnsureDeployScriptAsync(remotePath);
            
            LblStatus.Text = "Subiendo ZIP y manifiesto...";
            await ftpService.UploadZipAndManifestAsync(zipPath, manifestPath, remotePath, ftpProgress);

            // 3. Trigger HTTP Deploy Script
            string deployUrl = BuildUrlFromDomainAndPath(TxtBaseUrlDomain.Text, TxtBaseUrl_Path.Text);
            if (!deployUrl.EndsWith("/")) deployUrl += "/";
            
            Uri scriptUrl = new Uri(new Uri(deployUrl), FtpDeployService.DeployScriptFileName);
            using var httpClient = new HttpClient();
            
            // The ZIP name and the service's token are URL-encoded into the query; the query is
            // then appended to the script URL's string form.
            string query = $"?file={System.Net.WebUtility.UrlEncode(zipName)}&token={System.Net.WebUtility.UrlEncode(ftpService.DeployScriptToken)}";
            
            LblStatus.Text = "Desplegando parche en el servidor...";
            var response = await httpClient.GetAsync(new Uri(scriptUrl + query));
            string responseBody = await response.Content.ReadAsStringAsync();

            // Success needs both a 2xx status and a body containing "OK" in any case; anything
            // else shows the status code and raw body, and returns without the completion message.
            if (!response.IsSuccessStatusCode || !responseBody.Contains("OK", StringComparison.OrdinalIgnoreCase))
            {
               MessageBox.Show($"El script de despliegue devolvió un error:\nCódigo: {(int)response.StatusCode}\nRespuesta: {responseBody}");
               return;
            }

            LblStatus.Text = "Subida completada.";
            MessageBox.Show($"Sincronización completada en:\n{remotePath}\n\nSe subió '{zipName}' y 'manifest.json' y se desplegó en el servidor.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error FTP: " + ex.Message);
        }
        finally
        {
            BtnUploadFiles.IsEnabled = true;
        }
    }
    #endregion

    #region Generate Config Compilation
    /// <summary>
    /// Compiles Launcher.Config.dll from the editor state. If no domain is stored, the text typed
    /// in the license domain box is normalized and adopted, and it also updates every prefix field.
    /// </summary>
    private void BtnGenerateConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
        	string configDomain = _licenseDomainHost?.Trim() ?? "";
        	if (string.IsNullOrWhiteSpace(configDomain))
        	{
        		string enteredDomain = NormalizeLicenseDomain(TxtLicenseDomain.Text);
        		if (!string.IsNullOrWhiteSpace(enteredDomain))
        		{
        			_licenseDomainHost = enteredDomain;
        			ApplyLicenseDomainToUi();
        			configDomain = _licenseDomainHost;
        		}
        	}

        	if (string.IsNullOrWhiteSpace(configDomain))
        	{
        		MessageBox.Show("Debes configurar el dominio permitido para el launcher en tu panel de licencias web.");
        		return;
        	}

            // Positions are cast to int, which truncates: 120.7 becomes 120. Sizes use the
            // explicit Width when set, else ActualWidth. Corner radii come from the Tag that
            // ApplyCornerRadius stores, with 0 when none. A non-numeric status port becomes 55901.
            // The marquee background and server title colour are fixed values. Colours come from
            // GetColorHex, so a non-solid brush is written as "".
            var config = new LauncherConfig
            {
                LauncherWidth = (int)SimulatorHostGrid.Width,
                LauncherHeight = (int)SimulatorHostGrid.Height,
                ServerName = TxtServerName.Text ?? "",
                ServerHeader = TxtServerHeader.Text ?? "",
                HeaderFontFamily = (CmbHeaderFont.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Arial",
                HeaderColor = TxtHeaderColor.Text ?? "",
                GameVersion = TxtGameVersion.Text ?? "",
                NewsUrl = BuildUrlFromDomainAndPath(configDomain, TxtNewsPath.Text ?? ""),
                RegisterUrl = BuildUrlFromDomainAndPath(configDomain, TxtRegisterPath.Text ?? ""),
                PatchListUrl = BuildUrlFromDomainAndPath(configDomain, TxtPatchPath.Text ?? ""),
                LauncherBackgroundUrl = TxtCustomBackground?.Text ?? "",
                MainExePath = TxtMainExePath.Text ?? "",
                EnableServerStatus = ChkEnableServerStatus.IsChecked == true,
                ServerStatusIp = TxtServerStatusIp.Text ?? "",
                ServerStatusPort = int.TryParse(TxtServerStatusPort.Text, out int port) ? port : 55901,
                
                LicenseUser = TxtLicenseUser.Text ?? "",
                LicensePassword = TxtLicensePass.Password ?? "",
                LicenseCheckUrl = TxtLicenseUrl.Text ?? "",
                LicenseDomain = configDomain,

                UseCustomInterface = RbCustomInterface.IsChecked == true,

                StartButtonX = (int)Canvas.GetLeft(SimStartButton),
                StartButtonY = (int)Canvas.GetTop(SimStartButton),
                StartButtonWidth = (int)(!double.IsNaN(SimStartButton.Width) ? SimStartButton.Width : SimStartButton.ActualWidth),
                StartButtonHeight = (int)(!double.IsNaN(SimStartButton.Height) ? SimStartButton.Height : SimStartButton.ActualHeight),
                StartButtonCornerRadius = Convert.ToInt32(SimStartButton.Tag ?? 0),

                ProgressBarX = (int)Canvas.GetLeft(SimProgressBar),
                ProgressBarY = (int)Canvas.GetTop(SimProgressBar),
                ProgressBarWidth = (int)(!double.IsNaN(SimProgressBar.Width) ? SimProgressBar.Width : SimProgressBar.ActualWidth),
                ProgressBarHeight = (int)(!double.IsNaN(SimProgressBar.Height) ? SimProgressBar.Height : SimProgressBar.ActualHeight),

                ServerStatusX = (int)Canvas.GetLeft(SimServerStatus),
                ServerStatusY = (int)Canvas.GetTop(SimServerStatus),

                MarqueeX = (int)Canvas.GetLeft(SimMarquee),
                MarqueeY = (int)Canvas.GetTop(SimMarquee),
                MarqueeWidth = (int)(!double.IsNaN(SimMarquee.Width) ? SimMarquee.Width : SimMarquee.ActualWidth),
                MarqueeHeight = (int)(!double.IsNaN(SimMarquee.Height) ? SimMarquee.Height : SimMarquee.ActualHeight),
                MarqueeCornerRadius = Convert.ToInt32(SimMarquee.Tag ?? 0),

                DropdownNewsX = (int)Canvas.GetLeft(SimDropdownNews),
                DropdownNewsY = (int)Canvas.GetTop(SimDropdownNews),
                DropdownNewsWidth = (int)(!double.IsNaN(SimDropdownNews.Width) ? SimDropdownNews.Width : SimDropdownNews.ActualWidth),
                DropdownNewsHeight = (int)(!double.IsNaN(SimDropdownNews.Height) ? SimDropdownNews.Height : SimDropdownNews.ActualHeight),
                DropdownNewsCornerRadius = Convert.ToInt32(SimDropdownNews.Tag ?? 0),

                ServerTitleX = (int)Canvas.GetLeft(SimServerTitle),
                ServerTitleY = (int)Canvas.GetTop(SimServerTitle),

                ServerVersionX = (int)Canvas.GetLeft(SimServerVersion),
                ServerVersionY = (int)Canvas.GetTop(SimServerVersion),

                SocialMediaX = (int)Canvas.GetLeft(SimSocialMedia),
                SocialMediaY = (int)Canvas.GetTop(SimSocialMedia),

                NewsButtonX = (int)Canvas.GetLeft(SimNewsButton),
                NewsButtonY = (int)Canvas.GetTop(SimNewsButton),
                NewsButtonWidth = (int)(!double.IsNaN(SimNewsButton.Width) ? SimNewsButton.Width : SimNewsButton.ActualWidth),
                NewsButtonHeight = (int)(!double.IsNaN(SimNewsButton.Height) ? SimNewsButton.Height : SimNewsButton.ActualHeight),
                NewsButtonCornerRadius = Convert.ToInt32(SimNewsButton.Tag ?? 0),

                InfoButtonX = (int)Canvas.GetLeft(SimInfoButton),
                InfoButtonY = (int)Canvas.GetTop(SimInfoButton),
                InfoButtonWidth = (int)(!double.IsNaN(SimInfoButton.Width) ? SimInfoButton.Width : SimInfoButton.ActualWidth),
                InfoButtonHeight = (int)(!double.IsNaN(SimInfoButton.Height) ? SimInfoButton.Height : SimInfoButton.ActualHeight),
                InfoButtonCornerRadius = Convert.ToInt32(SimInfoButton.Tag ?? 0),

                WebsiteButtonX = (int)Canvas.GetLeft(SimWebsiteButton),
                WebsiteButtonY = (int)Canvas.GetTop(SimWebsiteButton),
                WebsiteButtonWidth = (int)(!double.IsNaN(SimWebsiteButton.Width) ? SimWebsiteButton.Width : SimWebsiteButton.ActualWidth),
                WebsiteButtonHeight = (int)(!double.IsNaN(SimWebsiteButton.Height) ? SimWebsiteButton.Height : SimWebsiteButton.ActualHeight),
                WebsiteButtonCornerRadius = Convert.ToInt32(SimWebsiteButton.Tag ?? 0),

                OptionsButtonX = (int)Canvas.GetLeft(SimOptionsButton),
                OptionsButtonY = (int)Canvas.GetTop(SimOptionsButton),
                OptionsButtonWidth = (int)(!double.IsNaN(SimOptionsButton.Width) ? SimOptionsButton.Width : SimOptionsButton.ActualWidth),
                OptionsButtonHeight = (int)(!double.IsNaN(SimOptionsButton.Height) ? SimOptionsButton.Height : SimOptionsButton.ActualHeight),
                OptionsButtonCornerRadius = Convert.ToInt32(SimOptionsButton.Tag ?? 0),

                StartButtonStyle = _startButtonStyle,
                NewsButtonStyle = _newsButtonStyle,
                InfoButtonStyle = _infoButtonStyle,
                WebsiteButtonStyle = _websiteButtonStyle,
                OptionsButtonStyle = _optionsButtonStyle,
                ProgressBarStyle = _progressBarStyle,
                
                // Save descriptive colors
                StartButtonBgColor = GetColorHex(SimStartButton.Background),
                StartButtonFgColor = GetColorHex(SimStartButton.Foreground),
                ProgressBarBgColor = GetColorHex(SimProgressBar.Background),
                ProgressBarColor = GetColorHex(SimProgressBar.Foreground),
                ProgressBarErrorColor = SimProgressBar.Tag?.ToString() ?? "#FF0000",
                NewsButtonBgColor = GetColorHex(SimNewsButton.Background),
                NewsButtonFgColor = GetColorHex(SimNewsButton.Foreground),
                InfoButtonBgColor = GetColorHex(SimInfoButton.Background),
                InfoButtonFgColor = GetColorHex(SimInfoButton.Foreground),
                WebsiteButtonBgColor = GetColorHex(SimWebsiteButton.Background),
                WebsiteButtonFgColor = GetColorHex(SimWebsiteButton.Foreground),
                OptionsButtonBgColor = GetColorHex(SimOptionsButton.Background),
                OptionsButtonFgColor = GetColorHex(SimOptionsButton.Foreground),
                MarqueeBgColor = "#99000000",
                MarqueeFgColor = GetElementForeground(SimMarquee),
                MarqueeBorderColor = GetColorHex(SimMarquee.BorderBrush),
                
                DropdownNewsBgColor = GetColorHex(SimDropdownNews.Background),
                DropdownNewsFgColor = GetElementForeground(SimDropdownNews),
                
                ServerTitleColor = "#FFD700",
                
                ServerVersionBgColor = GetColorHex(SimServerVersion.Background),
                ServerVersionFgColor = GetElementForeground(SimServerVersion),

            };

            // The status IP and port are validated only when status is enabled; the port must be
            // in 1 to 65535.
            if (config.EnableServerStatus)
            {
                if (string.IsNullOrWhiteSpace(config.ServerStatusIp))
                {
                    MessageBox.Show("Debes especificar la IP del servidor cuando el status está activado.");
                    return;
                }

                if (config.ServerStatusPort <= 0 || config.ServerStatusPort > 65535)
                {
                    MessageBox.Show("Debes especificar un puerto válido para el servidor.");
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(config.LicenseDomain))
            {
                MessageBox.Show("Debes especificar el dominio permitido para el launcher.");
                return;
            }
            // A domain normalized to "host:port" still passes, because IsValidDomain allows an
            // optional numeric port.
            if (!IsValidDomain(config.LicenseDomain))
            {
                MessageBox.Show("El dominio permitido para el launcher es inválido. Usa un dominio como launcher.midominio.com.");
                return;
            }

            // Determinar carpeta destino: junto al Admin, o su carpeta padre si el Admin está en Data
            string targetDir = AppDomain.CurrentDomain.BaseDirectory;
            // If the executable runs from a folder named "Data", output goes to its parent;
            // DirectoryInfo.Name ignores the trailing separator of BaseDirectory. Failure keeps
            // BaseDirectory.
            try
            {
                var dirInfo = new DirectoryInfo(targetDir);
                if (dirInfo.Name.Equals("Data", StringComparison.OrdinalIgnoreCase) && dirInfo.Parent != null)
                {
                    targetDir = dirInfo.Parent.FullName;
                }
            }
            catch { }

            // Background image: copied to the Data folder, or to the root if that folder cannot be created
            if (!string.IsNullOrWhiteSpace(TxtCustomBackground?.Text) && File.Exists(TxtCustomBackground.Text))
            {
                // Only an existing local file is processed here. A URL typed in the box reaches
                // the config unchanged through LauncherBackgroundUrl.
                try
                {
                    var fileInfo = new FileInfo(TxtCustomBackground.Text);
                    
                    // Files under 5 MiB (5,242,880 bytes) are embedded as "base64:" followed by
                    // the Base64 text, which is about 4/3 the file size. Larger files clear the
                    // URL so the launcher relies on the copied file.
                    if (fileInfo.Length < 5 * 1024 * 1024)
                    {
                        byte[] imageBytes = File.ReadAllBytes(TxtCustomBackground.Text);
                        string base64 = Convert.ToBase64String(imageBytes);
                        config.LauncherBackgroundUrl = "base64:" + base64;
                    }
                    else
                    {
                        // Image too large - fallback to external file
                        config.LauncherBackgroundUrl = "";
                        MessageBox.Show("La imagen de fondo es demasiado grande para incrustarse en la configuración (>5MB).\nSe usará el modo archivo externo (debes copiar Data/fondo.png junto con el launcher).");
                    }

                    // Copy to Data folder (always do this)
                    string fondoPathClient = Path.Combine(targetDir, "Data", "fondo.png");
                    // The copy goes to Data/fondo.png under the target folder, or to the target
                    // folder itself if Data cannot be created. It is always named fondo.png
                    // whatever the source extension, and it overwrites any existing file.
                    if (!Directory.Exists(Path.GetDirectoryName(fondoPathClient))) 
                    {
                        try { Directory.CreateDirectory(Path.Combine(targetDir, "Data")); } 
                        catch { fondoPathClient = Path.Combine(targetDir, "fondo.png"); }
                    }
                    
                    File.Copy(TxtCustomBackground.Text, fondoPathClient, true);
                }
                catch (Exception exImg)
                {
                    MessageBox.Show($"Advertencia: Error al procesar imagen de fondo.\n{exImg.Message}");
                }
            }

            // The compiled DLL overwrites any Launcher.Config.dll in the target folder; on failure
            // the compiler's output text is shown.
            string outputDll = Path.Combine(targetDir, "Launcher.Config.dll");
            bool success = _compilerService.CompileConfigDll(config, outputDll, out string output);

            if (success)
            {
                MessageBox.Show($"Configuración generada exitosamente:\n{outputDll}\n\nCopia 'Launcher.Config.dll' a la carpeta del Launcher.");
            }
            else
            {
                MessageBox.Show($"Error al compilar configuración:\n{output}");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error crítico: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the text colour the same way SetElementColor writes it: a Control's own Foreground, or
    /// the first text child of a Border or Panel. It falls back to "#FFFFFF" when nothing readable
    /// is found.
    /// </summary>
    private string GetElementForeground(FrameworkElement element)
    {
        if (element is Control c) return GetColorHex(c.Foreground);
        if (element is Border b)
        {
            if (b.Child is Control c2) return GetColorHex(c2.Foreground);
            if (b.Child is TextBlock tb) return GetColorHex(tb.Foreground);
            if (b.Child is Panel p) return GetPanelForegroundHex(p);
        }
        if (element is Panel p2) return GetPanelForegroundHex(p2);
        return "#FFFFFF";
    }

    /// <summary>
    /// Returns at the first child that can hold a colour. A nested panel always ends the search,
    /// since it returns "#FFFFFF" itself when it has no text children.
    /// </summary>
    private string GetPanelForegroundHex(Panel panel)
    {
        foreach (var child in panel.Children)
        {
            if (child is Control c) return GetColorHex(c.Foreground);
            if (child is TextBlock tb) return GetColorHex(tb.Foreground);
            if (child is Panel p) { var hex = GetPanelForegroundHex(p); if (!string.IsNullOrEmpty(hex)) return hex; }
            if (child is Border b2)
            {
                if (b2.Child is Control c2) return GetColorHex(c2.Foreground);
                if (b2.Child is TextBlock tb2) return GetColorHex(tb2.Foreground);
            }
        }
        return "#FFFFFF";
    }

    /// <summary>
    /// Color.ToString gives "#AARRGGBB", so opaque red is written as "#FFFF0000"; gradient or image
    /// brushes give "".
    /// </summary>
    private string GetColorHex(Brush brush)
    {
        if (brush is SolidColorBrush scb) return scb.Color.ToString();
        return "";
    }
    #endregion
    
    #region Complementos Logic

    /// <summary>
    /// All five social checkboxes and URLs are reset first, so platforms absent from the config
    /// appear unchecked. Names are matched case-insensitively, unknown platforms are ignored, and
    /// for duplicates the last item wins.
    /// </summary>
    private void ApplyNewsConfigToUi()
    {
        ChkShowNews.IsChecked = _newsConfig.ShowNewsButton;
        TxtMainMarquee.Text = _newsConfig.MainMarqueeNews;
        
        ChkDiscord.IsChecked = false;
        ChkFacebook.IsChecked = false;
        ChkTwitter.IsChecked = false;
        ChkWhatsapp.IsChecked = false;
        ChkTikTok.IsChecked = false;
        TxtDiscordUrl.Text = "";
        TxtFacebookUrl.Text = "";
        TxtTwitterUrl.Text = "";
        TxtWhatsappUrl.Text = "";
        TxtTikTokUrl.Text = "";
        
        foreach (var item in _newsConfig.SocialMediaItems)
        {
            switch (item.Platform.ToLower())
            {
                case "discord": ChkDiscord.IsChecked = item.IsEnabled; TxtDiscordUrl.Text = item.Url; break;
                case "facebook": ChkFacebook.IsChecked = item.IsEnabled; TxtFacebookUrl.Text = item.Url; break;
                case "twitter": ChkTwitter.IsChecked = item.IsEnabled; TxtTwitterUrl.Text = item.Url; break;
                case "whatsapp": ChkWhatsapp.IsChecked = item.IsEnabled; TxtWhatsappUrl.Text = item.Url; break;
                case "tiktok": ChkTikTok.IsChecked = item.IsEnabled; TxtTikTokUrl.Text = item.Url; break;
            }
        }
        
        BindNewsGrid();
    }

    /// <summary>
    /// The social list is rebuilt from checked boxes only: an unchecked platform is dropped with
    /// its URL, and every added item is enabled.
    /// </summary>
    private void UpdateNewsConfigFromUi()
    {
        _newsConfig.ShowNewsButton = ChkShowNews.IsChecked == true;
        _newsConfig.MainMarqueeNews = TxtMainMarquee.Text.Trim();
        
        _newsConfig.SocialMediaItems.Clear();
        if (ChkDiscord.IsChecked == true) _newsConfig.SocialMediaItems.Add(new SocialMediaItem { Platform = "Discord", Url = TxtDiscordUrl.Text.Trim(), IsEnabled = true });
        if (ChkFacebook.IsChecked == true) _newsConfig.SocialMediaItems.Add(new SocialMediaItem { Platform = "Facebook", Url = TxtFacebookUrl.Text.Trim(), IsEnabled = true });
        if (ChkTwitter.IsChecked == true) _newsConfig.SocialMediaItems.Add(new SocialMediaItem { Platform = "Twitter", Url = TxtTwitterUrl.Text.Trim(), IsEnabled = true });
        if (ChkWhatsapp.IsChecked == true) _newsConfig.SocialMediaItems.Add(new SocialMediaItem { Platform = "Whatsapp", Url = TxtWhatsappUrl.Text.Trim(), IsEnabled = true });
        if (ChkTikTok.IsChecked == true) _newsConfig.SocialMediaItems.Add(new SocialMediaItem { Platform = "TikTok", Url = TxtTikTokUrl.Text.Trim(), IsEnabled = true });
    }

    /// <summary>
    /// The placeholder text appears only in the preview; the config keeps the empty marquee text.
    /// </summary>
    private void TxtMainMarquee_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SimMarquee?.Child is TextBlock tb)
        {
            tb.Text = TxtMainMarquee.Text;
            if (string.IsNullOrWhiteSpace(tb.Text))
            {
                tb.Text = "Noticia principal (Movimiento horizontal)...";
            }
        }
    }

    /// <summary>
    /// Replaces the whole in-memory config from the chosen file; a null deserialization result
    /// becomes an empty config. Saving still writes to NewsConfigFile in the working directory.
    /// </summary>
    private void BtnLoadNews_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog();
        dlg.Title = "Cargar archivo de complementos";
        dlg.Filter = "XML Files (*.xml)|*.xml";
        dlg.FileName = NewsConfigFile;
        if (dlg.ShowDialog() == true)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(NewsConfig));
                using (var fs = new FileStream(dlg.FileName, FileMode.Open))
                    _newsConfig = serializer.Deserialize(fs) as NewsConfig ?? new NewsConfig();
                ApplyNewsConfigToUi();
                MessageBox.Show("Configuración cargada correctamente.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar archivo: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Called from Window_Loaded; a missing file gives an empty config, and the UI is refreshed in
    /// both cases.
    /// </summary>
    private void LoadNewsConfig()
    {
        try
        {
            if (File.Exists(NewsConfigFile))
            {
                var serializer = new XmlSerializer(typeof(NewsConfig));
                using (var fs = new FileStream(NewsConfigFile, FileMode.Open))
                    _newsConfig = serializer.Deserialize(fs) as NewsConfig ?? new NewsConfig();
            }
            else 
                _newsConfig = new NewsConfig();
            ApplyNewsConfigToUi();
        }
        catch (Exception ex) { MessageBox.Show("Error al cargar configuración de complementos: " + ex.Message); }
    }

    /// <summary>
    /// Setting ItemsSource to the same list would be a no-op, so it is cleared first to force the
    /// grid to rebuild rows after the list was changed in place.
    /// </summary>
    private void BindNewsGrid()
    {
        DgNews.ItemsSource = null;
        DgNews.ItemsSource = _newsConfig.Items;
    }

    /// <summary>
    /// At most five news items; both title and URL are required, and the input boxes are cleared
    /// only after a successful add.
    /// </summary>
    private void BtnAddNews_Click(object sender, RoutedEventArgs e)
    {
        if (_newsConfig.Items.Count >= 5) { MessageBox.Show("Solo se permiten hasta 5 noticias.", "Noticias", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        string title = TxtNewNewsTitle.Text.Trim();
        string url = TxtNewNewsUrl.Text.Trim();
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(url)) { MessageBox.Show("Debes ingresar un título y una URL."); return; }
        _newsConfig.Items.Add(new NewsItem { Title = title, Url = url });
        TxtNewNewsTitle.Text = "";
        TxtNewNewsUrl.Text = "";
        BindNewsGrid();
    }

    private void BtnRemoveNews_Click(object sender, RoutedEventArgs e)
    {
        // Each row's remove button carries its NewsItem as DataContext; List.Remove removes only
        // the first matching item.
        if (sender is FrameworkElement fe && fe.DataContext is NewsItem item)
        {
            _newsConfig.Items.Remove(item);
            BindNewsGrid();
        }
    }

    private void BtnSaveNews_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The UI is copied into the config before serializing, so the checkbox and marquee
            // state is saved along with the news items.
            UpdateNewsConfigFromUi();
            _newsConfig.ButtonText = ""; // Limpiar campo obsoleto del XML

            var serializer = new XmlSerializer(typeof(NewsConfig));
            using (var writer = new StreamWriter(NewsConfigFile)) serializer.Serialize(writer, _newsConfig);

            MessageBox.Show("Configuración guardada exitosamente en:\n" + Path.GetFullPath(NewsConfigFile) + "\n\nEste archivo debe ser distribuido junto con el Launcher o subido al servidor de updates.");
        }
        catch (Exception ex) { MessageBox.Show("Error al guardar: " + ex.Message); }
    }
    #endregion

    #region Background Logic

    /// <summary>
    /// Setting the text already triggers a silent preview through TextChanged; the explicit call
    /// repeats it so load errors are shown.
    /// </summary>
    private void BtnBrowseBackground_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog();
        dlg.Title = "Seleccionar Imagen de Fondo";
        dlg.Filter = "Image Files (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";
        if (dlg.ShowDialog() == true)
        {
            TxtCustomBackground.Text = dlg.FileName;
            UpdateSimulatorBackground(dlg.FileName);
        }
    }

    private void BtnPreviewBackground_Click(object sender, RoutedEventArgs e)
    {
        UpdateSimulatorBackground(TxtCustomBackground.Text);
    }

    /// <summary>
    /// Silent, so partly typed paths do not pop error boxes on every keystroke.
    /// </summary>
    private void TxtCustomBackground_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSimulatorBackground(TxtCustomBackground.Text, true);
    }

    /// <summary>
    /// A blank input searches the listed fondo.png locations in order and uses the first file that
    /// exists. If none is found, the current preview image is kept.
    /// </summary>
    private void UpdateSimulatorBackground(string pathOrUrl, bool silent = false)
    {
        string resolvedPath = pathOrUrl;
        
        // Si no hay ruta (ej: inicio de app), intentar buscar fondo.png localmente
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            string[] potentialPaths = new string[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fondo.png"), // BaseDirectory/fondo.png
                Path.Combine(Environment.CurrentDirectory, "fondo.png"),          // CWD/fondo.png
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../fondo.png")), // BaseDirectory/../fondo.png
                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../MuLauncher.Client/fondo.png")), // bin -> MuLauncher.Client/fondo.png
                Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../MuLauncher.Client/fondo.png"))       // CWD/../MuLauncher.Client/fondo.png
            };

            foreach (var p in potentialPaths)
            {
                try
                {
                    if (File.Exists(p))
                    {
                        resolvedPath = p;
                        break;
                    }
                }
                catch { }
            }
        }

        if (string.IsNullOrWhiteSpace(resolvedPath)) return;

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            
            // An existing file becomes a file URI; otherwise any text that parses as an absolute
            // URI, such as an http address, is handed to BitmapImage; anything else leaves the
            // preview unchanged.
            if (File.Exists(resolvedPath))
            {
                bitmap.UriSource = new Uri(resolvedPath, UriKind.Absolute);
            }
            else if (Uri.TryCreate(resolvedPath, UriKind.Absolute, out Uri? uri))
            {
                bitmap.UriSource = uri;
            }
            else
            {
                // No valid path found
                return;
            }

            // OnLoad reads the image fully during EndInit, so a local file is not kept open after
            // preview.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();

            if (SimBackgroundImage != null)
            {
                SimBackgroundImage.Source = bitmap;
            }
        }
        catch (Exception ex)
        {
            // Errors are shown only for explicit, non-silent requests; the automatic fondo.png
            // search never shows a message box.
            if (!silent && !string.IsNullOrWhiteSpace(pathOrUrl))
            {
                MessageBox.Show("Error al cargar imagen: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Order matters: the button styles must be loaded before InitializeSimulatorButtonStyles, or
    /// each ApplyStyleToSimButton call shows a missing-style message. A blank license URL, or one
    /// still containing the placeholder domain, is replaced by the built-in check URL.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        LoadNewsConfig();
        
        // Ensure Default Values if not loaded
        if (string.IsNullOrWhiteSpace(TxtLicenseUrl.Text) || TxtLicenseUrl.Text.Contains("tu-subdominio.com"))
        {
             TxtLicenseUrl.Text = "https://licencias.launcher.example/check_license.php";
        }

        ApplyLicenseDomainToUi();
        
        EnsureButtonStylesLoaded();
        
        UpdateSimulatorBackground(null); 
        InitializeSimulatorButtonStyles();
    }

    /// <summary>
    /// Skips loading when any merged dictionary's Source contains "ButtonStyles". Otherwise it
    /// tries the four URI forms in order, and the first whose Source assignment does not throw is
    /// added.
    /// </summary>
    private void EnsureButtonStylesLoaded()
    {
        try
        {
            // Intentar múltiples rutas de cargado
            var uris = new[]
            {
                new Uri("Resources/ButtonStyles.xaml", UriKind.Relative),
                new Uri("/MuLauncher.Admin;component/Resources/ButtonStyles.xaml", UriKind.Relative),
                new Uri("pack://application:,,,/Resources/ButtonStyles.xaml"),
                new Uri("pack://application:,,,/MuLauncher.Admin;component/Resources/ButtonStyles.xaml")
            };
            
            bool alreadyLoaded = Application.Current.Resources.MergedDictionaries.Any(d => 
                d.Source != null && d.Source.ToString().Contains("ButtonStyles"));
                
            if (!alreadyLoaded)
            {
                ResourceDictionary? dict = null;
                Exception? lastEx = null;
                foreach (var uri in uris)
                {
                    try
                    {
                        dict = new ResourceDictionary { Source = uri };
                        break;
                    }
                    catch (Exception loadEx) { lastEx = loadEx; }
                }
                if (dict != null)
                {
                    Application.Current.Resources.MergedDictionaries.Add(dict);
                }
                else
                {
                    MessageBox.Show("No se pudo cargar ButtonStyles.xaml desde ninguna ruta.\nÚltimo error: " + lastEx?.Message);
                    return;
                }
            }

            // Verificar que todos los estilos necesarios existan
            var requiredStyles = new[] { "ClassicMinimal", "CrystalDeep", "GoldenRoyal", "CyberNeon", "MetallicSteel", "EarthStone" };
            var missing = requiredStyles.Where(s => Application.Current.TryFindResource(s) == null).ToList();
            
            if (missing.Any())
            {
                var available = Application.Current.Resources.MergedDictionaries
                    .SelectMany(d => d.Keys.OfType<string>())
                    .Where(k => k.Contains("Style") || k.Contains("Classic") || k.Contains("Crystal"))
                    .ToList();
                MessageBox.Show($"ESTILOS FALTANTES:\n{string.Join(", ", missing)}\n\n" +
                                $"RECURSOS DISPONIBLES:\n{string.Join("\n", available)}\n\n" +
                                $"Verifica que ButtonStyles.xaml esté en la carpeta Resources y tenga Build Action = Resource");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error cargando estilos de botones: {ex.Message}\n\nStackTrace:\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Applies the current five style keys, the defaults or those read from a DLL, to the simulator
    /// buttons at window load.
    /// </summary>
    private void InitializeSimulatorButtonStyles()
    {
        ApplyStyleToSimButton(SimStartButton, _startButtonStyle);
        ApplyStyleToSimButton(SimNewsButton, _newsButtonStyle);
        ApplyStyleToSimButton(SimInfoButton, _infoButtonStyle);
        ApplyStyleToSimButton(SimWebsiteButton, _websiteButtonStyle);
        ApplyStyleToSimButton(SimOptionsButton, _optionsButtonStyle);
    }

    #endregion

    /// <summary>
    /// Shows a fixed message together with AdminVersion.
    /// </summary>
    private void BtnAbout_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Este software es una creación de Juan Pérez para la comunidad de Mu Online.\nSu distribución y uso están estrictamente reservados.\n\nVersión: " + AdminVersion, "Información", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// SelectionChanged bubbles up from combo boxes and grids inside the tabs; the e.Source check
    /// keeps only the tab control's own changes. The simulator tab is recognised by its header
    /// text.
    /// </summary>
    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source is TabControl && sender is TabControl tabControl)
        {
            var tab = tabControl.SelectedItem as TabItem;
            // Si seleccionamos la pestaña del simulador, maximizar y USAR la pantalla entera
            if (tab != null && tab.Header.ToString() == "Configurar Interfaz")
            {
                if (WindowState != WindowState.Maximized)
                {
                    // The earlier state is remembered only when this handler maximizes the window,
                    // so leaving the tab never restores a maximize the user did manually.
                    _previousWindowState = WindowState;
                    WindowState = WindowState.Maximized;
                    _wasMaximizedByTab = true;
                }
            }
            else
            {
                // Si salimos del simulador y lo habíamos maximizado, restaurar
                if (_wasMaximizedByTab)
                {
                    WindowState = _previousWindowState;
                    _wasMaximizedByTab = false;
                }
            }
        }
    }

    /// <summary>
    /// The null check covers Checked firing during InitializeComponent, before the panel exists.
    /// </summary>
    private void RbInterfaceMode_Checked(object sender, RoutedEventArgs e)
    {
        if (PanelCustomInterfaceControls == null) return;
        PanelCustomInterfaceControls.IsEnabled = RbCustomInterface.IsChecked == true;
    }

    /// <summary>
    /// _wasMaximizedByTab marks that the simulator tab changed the window state, so that leaving
    /// the tab restores _previousWindowState exactly once.
    /// </summary>
    private WindowState _previousWindowState = WindowState.Normal;
    private bool _wasMaximizedByTab = false;

    // ------------------------------------------
    // --- Interfaz: Movimiento y Alineación ---
    // ------------------------------------------
    private bool _isDragging = false;
    /// <summary>
    /// True while UpdatePropertyPanel writes into the property controls; every change handler
    /// checks it, so programmatic updates do not feed back into the element.
    /// </summary>
    private bool _updatingPanel = false;

    /// <summary>
    /// Matches by element name; any non-button returns "", which IsClassicStyle treats as classic.
    /// </summary>
    private string GetCurrentStyleKey(FrameworkElement element)
    {
        if (element == null) return "";
        if (element.Name == "SimStartButton") return _startButtonStyle;
        if (element.Name == "SimNewsButton") return _newsButtonStyle;
        if (element.Name == "SimInfoButton") return _infoButtonStyle;
        if (element.Name == "SimWebsiteButton") return _websiteButtonStyle;
        if (element.Name == "SimOptionsButton") return _optionsButtonStyle;
        return "";
    }

    /// <summary>
    /// One handler serves three colour pickers, told apart by Name. The background of a non-classic
    /// button is ignored, and the error colour is stored only for the progress bar, as a hex string
    /// in Tag.
    /// </summary>
    private void TxtElemColor_ColorChanged(object sender, RoutedEventArgs e)
    {
        if (_updatingPanel || _selectedElement == null) return;
        if (sender is not ColorPickerButton picker) return;

        var color = picker.SelectedColor;
        if (picker.Name == "TxtElemBgColor")
        {
            if (_selectedElement is Button btn)
            {
                string styleKey = GetCurrentStyleKey(btn);
                if (!IsClassicStyle(styleKey))
                {
                    return; // Ignoramos el cambio directo en modo Crystal
                }
            }

            if (_selectedElement is Control ctrl) ctrl.Background = color;
            else if (_selectedElement is Border b) b.Background = color;
            else if (_selectedElement is Panel p) p.Background = color;
        }
        else if (picker.Name == "TxtElemFgColor")
        {
            // The foreground has no style guard here; UpdatePropertyPanel disables this picker for
            // non-classic buttons instead.
            if (_selectedElement is Control ctrl) ctrl.Foreground = color;
            else if (_selectedElement is Border b)
            {
                if (b.Child is Control c2) c2.Foreground = color;
                else if (b.Child is TextBlock tb) tb.Foreground = color;
                else if (b.Child is Panel pnl) SetPanelForeground(pnl, color);
            }
            else if (_selectedElement is Panel p) SetPanelForeground(p, color);
        }
        else if (picker.Name == "TxtElemErrorColor")
        {
            if (_selectedElement.Name == "SimProgressBar")
            {
                _selectedElement.Tag = GetColorHex(color);
            }
        }
    }

    /// <summary>
    /// Pointer (150,200) on an element at (100,180) gives offset (50,20). Capturing the mouse keeps
    /// move and up events coming when the pointer leaves the element, and Focus lets Window_KeyDown
    /// receive the Alt shortcuts.
    /// </summary>
    private void Element_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        
        SelectElement(element);

        _draggingElement = element;
        _startDragPoint = e.GetPosition(SimulatorCanvas);

        double left = Canvas.GetLeft(element);
        double top = Canvas.GetTop(element);
        if (double.IsNaN(left)) left = 0;
        if (double.IsNaN(top)) top = 0;

        _dragOffset = new Point(_startDragPoint.X - left, _startDragPoint.Y - top);
        
        _isDragging = false;
        element.CaptureMouse();
        
        Focus();
        // Marked handled so the canvas's own MouseDown, which clears the selection, does not run
        // for clicks on an element.
        e.Handled = true;
    }

    /// <summary>
    /// Only clicks that land on empty canvas reach here, since element clicks are marked handled.
    /// </summary>
    private void SimulatorCanvas_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        ClearSelection();
    }

    private void Element_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_draggingElement == null) return;

        Point currentPoint = e.GetPosition(SimulatorCanvas);

        // _isDragging starts false on every mouse down and turns true only after the pointer moves
        // more than 2 pixels on either axis, so a plain click selects without nudging.
        if (!_isDragging)
        {
            if (Math.Abs(currentPoint.X - _startDragPoint.X) > 2 || Math.Abs(currentPoint.Y - _startDragPoint.Y) > 2)
            {
                _isDragging = true;
            }
        }

        if (_isDragging)
        {
            double newLeft = currentPoint.X - _dragOffset.X;
            double newTop = currentPoint.Y - _dragOffset.Y;

            // Top is clamped to 30 to keep clear of the launcher title bar. The right and bottom
            // clamps run afterwards, so with a 200-wide element on an 800-wide canvas a computed
            // left of 650 becomes 600.
            if (newLeft < 0) newLeft = 0;
            if (newTop < 30) newTop = 30; // Barra de titulo del launcher

            if (newLeft + _draggingElement.ActualWidth > SimulatorCanvas.ActualWidth) 
                newLeft = SimulatorCanvas.ActualWidth - _draggingElement.ActualWidth;
            if (newTop + _draggingElement.ActualHeight > SimulatorCanvas.ActualHeight) 
                newTop = SimulatorCanvas.ActualHeight - _draggingElement.ActualHeight;

            // CheckAlignment only draws guides and records snap values; the element moves to the
            // raw position, and snapping happens only through the Alt shortcuts.
            CheckAlignment(_draggingElement, newLeft, newTop);
            
            Canvas.SetLeft(_draggingElement, newLeft);
            Canvas.SetTop(_draggingElement, newTop);
            
            UpdatePropertyPanel();
        }
    }

    private void Element_MouseUp(object? sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        if (_draggingElement != null)
        {
            _draggingElement.ReleaseMouseCapture();
            _draggingElement = null;
        }

        // Guides and the tooltip are removed only when nothing is selected; a selected element
        // keeps the guides from its last check.
        if (_selectedElement == null)
        {
            HideAlignmentTooltip();
            AlignmentCanvas?.Children.Clear();
            _alignTarget = null;
        }
    }
    
    // Selection & Properties
    private void SelectElement(FrameworkElement element)
    {
        // Reselecting the same element keeps its adorner and panel. Otherwise the previous
        // selection is cleared, which removes its adorner and SizeChanged handler.
        if (_selectedElement == element) return;
        ClearSelection();

        _selectedElement = element;
        _adornerLayer = AdornerLayer.GetAdornerLayer(element);
        if (_adornerLayer != null)
        {
            _resizeAdorner = new ResizeAdorner(element);
            _adornerLayer.Add(_resizeAdorner);
        }

        if (PanelElementProperties != null)
        {
            PanelElementProperties.Visibility = Visibility.Visible;
            TxtSelectedElement.Text = "Elemento: " + element.Name;
        }

        // Resizing through the adorner changes size, and this handler refreshes the panel;
        // ClearSelection removes it, so each element has at most one subscription.
        element.SizeChanged += Element_SizeChanged;
        
        if (PanelVisualButtonStyle != null)
        {
            // The visual-style panel appears for any element whose name contains "button",
            // ignoring case.
            PanelVisualButtonStyle.Visibility = element.Name.ToLower().Contains("button") 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        if (PanelProgressBarStyle != null)
        {
            PanelProgressBarStyle.Visibility = element.Name == "SimProgressBar" ? Visibility.Visible : Visibility.Collapsed;
        }

        UpdatePropertyPanel();

        // Enable Alignment immediately upon selection
        double left = Canvas.GetLeft(element);
        double top = Canvas.GetTop(element);
        CheckAlignment(element, double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top);
    }

    /// <summary>
    /// Unhooks and removes everything SelectElement added, then hides the panel, tooltip and
    /// guides; it does nothing harmful when nothing is selected.
    /// </summary>
    private void ClearSelection()
    {
        if (_selectedElement != null)
        {
            _selectedElement.SizeChanged -= Element_SizeChanged;
            if (_adornerLayer != null && _resizeAdorner != null)
            {
                _adornerLayer.Remove(_resizeAdorner);
            }
        }
        
        _selectedElement = null;
        _resizeAdorner = null;
        _adornerLayer = null;
        
        if (PanelElementProperties != null) PanelElementProperties.Visibility = Visibility.Collapsed;
        HideAlignmentTooltip();
        AlignmentCanvas?.Children.Clear();
        _alignTarget = null;
    }

    private void Element_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdatePropertyPanel();
    }

    /// <summary>
    /// Resets every colour row to visible with default labels, then hides rows per element: no
    /// background for the marquee, no colours for social, status and title, and no colour rows at
    /// all for a progress bar with a named style.
    /// </summary>
    private void UpdatePropertyPanel()
    {
        if (_selectedElement == null) return;
        _updatingPanel = true;

        if (LblBgColor != null)
        {
            LblBgColor.Visibility = Visibility.Visible;
            LblBgColor.Text = "Color Fondo:";
        }
        if (TxtElemBgColor != null) TxtElemBgColor.Visibility = Visibility.Visible;

        if (LblFgColor != null) 
        { 
            LblFgColor.Visibility = Visibility.Visible; 
            LblFgColor.Text = "Color Texto:";
        }
        if (TxtElemFgColor != null) TxtElemFgColor.Visibility = Visibility.Visible;
        
        if (LblErrorColor != null) LblErrorColor.Visibility = Visibility.Collapsed;
        if (TxtElemErrorColor != null) TxtElemErrorColor.Visibility = Visibility.Collapsed;

        if (_selectedElement.Name == "SimMarquee")
        {
            if (LblBgColor != null) LblBgColor.Visibility = Visibility.Collapsed;
            if (TxtElemBgColor != null) TxtElemBgColor.Visibility = Visibility.Collapsed;
        }
        else if (_selectedElement.Name == "SimSocialMedia")
        {
            if (LblBgColor != null) LblBgColor.Visibility = Visibility.Collapsed;
            if (TxtElemBgColor != null) TxtElemBgColor.Visibility = Visibility.Collapsed;
            if (LblFgColor != null) LblFgColor.Visibility = Visibility.Collapsed;
            if (TxtElemFgColor != null) TxtElemFgColor.Visibility = Visibility.Collapsed;
        }
        else if (_selectedElement.Name == "SimServerStatus" || _selectedElement.Name == "SimServerTitle")
        {
            if (LblBgColor != null) LblBgColor.Visibility = Visibility.Collapsed;
            if (TxtElemBgColor != null) TxtElemBgColor.Visibility = Visibility.Collapsed;
            if (LblFgColor != null) LblFgColor.Visibility = Visibility.Collapsed;
            if (TxtElemFgColor != null) TxtElemFgColor.Visibility = Visibility.Collapsed;
        }
        else if (_selectedElement.Name == "SimProgressBar")
        {
            if (LblFgColor != null) LblFgColor.Text = "Color de Barra:";
            if (LblErrorColor != null) LblErrorColor.Visibility = Visibility.Visible;
            if (TxtElemErrorColor != null) 
            { 
                TxtElemErrorColor.Visibility = Visibility.Visible; 
                // A Tag of "Error" or "Normal", or no Tag, shows red; any other Tag is parsed as a
                // colour, and an unparsable one leaves the picker as it was.
                if (_selectedElement.Tag != null && (_selectedElement.Tag as string != "Error" && _selectedElement.Tag as string != "Normal"))
                {
                    try
                    {
                        if (_selectedElement.Tag != null)
                        {
                            string tagStr = _selectedElement.Tag.ToString();
                            if (!string.IsNullOrEmpty(tagStr))
                            {
                                var brush = new BrushConverter().ConvertFromString(tagStr) as SolidColorBrush;
                                if (brush != null) TxtElemErrorColor.SelectedColor = brush;
                            }
                        }
                    } 
                    catch { }
                }
                else
                {
                    TxtElemErrorColor.SelectedColor = Brushes.Red;
                }
            }
            
            // Selects the progress bar style item whose Tag equals _progressBarStyle; without a
            // match the combo keeps its selection.
            if (CmbProgressBarStyle != null)
            {
                foreach (ComboBoxItem item in CmbProgressBarStyle.Items)
                {
                    if (item.Tag?.ToString() == _progressBarStyle)
                    {
                        CmbProgressBarStyle.SelectedItem = item;
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(_progressBarStyle))
            {
                if (LblBgColor != null) LblBgColor.Visibility = Visibility.Collapsed;
                if (TxtElemBgColor != null) TxtElemBgColor.Visibility = Visibility.Collapsed;
                if (LblFgColor != null) LblFgColor.Visibility = Visibility.Collapsed;
                if (TxtElemFgColor != null) TxtElemFgColor.Visibility = Visibility.Collapsed;
                if (LblErrorColor != null) LblErrorColor.Visibility = Visibility.Collapsed;
                if (TxtElemErrorColor != null) TxtElemErrorColor.Visibility = Visibility.Collapsed;
            }
        }

        // An unset Width is NaN and shows as such. Math.Round rounds halves to even, so 10.5 shows
        // 10.
        if (TxtElemWidth != null) TxtElemWidth.Text = Math.Round(_selectedElement.Width).ToString();
        if (TxtElemHeight != null) TxtElemHeight.Text = Math.Round(_selectedElement.Height).ToString();
        
        double left = Canvas.GetLeft(_selectedElement);
        double top = Canvas.GetTop(_selectedElement);
        if (TxtElemX != null) TxtElemX.Text = Math.Round(double.IsNaN(left) ? 0 : left).ToString();
        if (TxtElemY != null) TxtElemY.Text = Math.Round(double.IsNaN(top) ? 0 : top).ToString();

        // Only solid brushes are copied into the pickers; a gradient leaves the pickers showing
        // the previous element's colours.
        if (_selectedElement is Control ctrl)
        {
            if (ctrl.Background is SolidColorBrush bgBrush && TxtElemBgColor != null) TxtElemBgColor.SelectedColor = bgBrush;
            if (ctrl.Foreground is SolidColorBrush fgBrush && TxtElemFgColor != null) TxtElemFgColor.SelectedColor = fgBrush;
        }
        else if (_selectedElement is Border b)
        {
            if (b.Background is SolidColorBrush bgBrush && TxtElemBgColor != null) TxtElemBgColor.SelectedColor = bgBrush;
            
            if (b.Child is TextBlock tb && tb.Foreground is SolidColorBrush fgBrush && TxtElemFgColor != null)
                TxtElemFgColor.SelectedColor = fgBrush;
            else if (b.Child is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock textUI)
                    {
                        if (textUI.Foreground is SolidColorBrush fBrush && TxtElemFgColor != null)
                            TxtElemFgColor.SelectedColor = fBrush;
                        break;
                    }
                }
            }
        }
        else if (_selectedElement is Panel p)
        {
            if (p.Background is SolidColorBrush bgBrush && TxtElemBgColor != null) TxtElemBgColor.SelectedColor = bgBrush;
        }

        if (CmbElemStyle != null)
        {
            // Only a Border's CornerRadius is read; every other element, buttons included, shows
            // index 0.
            if (_selectedElement is Border bRad)
            {
                CmbElemStyle.SelectedIndex = bRad.CornerRadius.TopLeft > 0 ? 1 : 0;
            }
            else
            {
                CmbElemStyle.SelectedIndex = 0;
            }

            // The visual style combo is synced to the selected button's key while _updatingPanel
            // suppresses its change handler.
            if (_selectedElement.Name == "SimStartButton" && CmbVisualButtonStyle != null)
                SelectComboBoxByTag(CmbVisualButtonStyle, _startButtonStyle);
            else if (_selectedElement.Name == "SimNewsButton" && CmbVisualButtonStyle != null)
                SelectComboBoxByTag(CmbVisualButtonStyle, _newsButtonStyle);
            else if (_selectedElement.Name == "SimInfoButton" && CmbVisualButtonStyle != null)
                SelectComboBoxByTag(CmbVisualButtonStyle, _infoButtonStyle);
            else if (_selectedElement.Name == "SimWebsiteButton" && CmbVisualButtonStyle != null)
                SelectComboBoxByTag(CmbVisualButtonStyle, _websiteButtonStyle);
            else if (_selectedElement.Name == "SimOptionsButton" && CmbVisualButtonStyle != null)
                SelectComboBoxByTag(CmbVisualButtonStyle, _optionsButtonStyle);
        }
        
        // Non-classic buttons lock the corner combo and both pickers; the progress bar always
        // locks the corner combo, since its Tag holds a colour.
        if (_selectedElement is Button)
        {
            string styleKey = GetCurrentStyleKey(_selectedElement);
            bool isClassic = IsClassicStyle(styleKey);
            
            if (CmbElemStyle != null) CmbElemStyle.IsEnabled = isClassic;
            if (TxtElemBgColor != null) TxtElemBgColor.IsEnabled = isClassic;
            if (TxtElemFgColor != null) TxtElemFgColor.IsEnabled = isClassic;
        }
        else
        {
            if (CmbElemStyle != null) CmbElemStyle.IsEnabled = true;
            if (TxtElemBgColor != null) TxtElemBgColor.IsEnabled = true;
            if (TxtElemFgColor != null) TxtElemFgColor.IsEnabled = true;
            
            if (_selectedElement.Name == "SimProgressBar" && CmbElemStyle != null)
            {
                CmbElemStyle.IsEnabled = false;
            }
        }

        _updatingPanel = false;
    }

    /// <summary>
    /// Stores the chosen key in the field of the selected button, found by name, so the compiled
    /// config picks it up. Then the style is applied.
    /// </summary>
    private void CmbVisualButtonStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingPanel || _selectedElement == null) return;
        var combo = sender as ComboBox;
        if (combo?.SelectedItem is not ComboBoxItem selectedItem) return;

        string styleTag = selectedItem.Tag?.ToString() ?? "";

        if (_selectedElement.Name == "SimStartButton") _startButtonStyle = styleTag;
        else if (_selectedElement.Name == "SimNewsButton") _newsButtonStyle = styleTag;
        else if (_selectedElement.Name == "SimInfoButton") _infoButtonStyle = styleTag;
        else if (_selectedElement.Name == "SimWebsiteButton") _websiteButtonStyle = styleTag;
        else if (_selectedElement.Name == "SimOptionsButton") _optionsButtonStyle = styleTag;

        if (_selectedElement is Button btn)
        {
            ApplyStyleToSimButton(btn, styleTag);

            // Moving from a non-classic style back to classic restores the picker colours, which
            // ApplyStyleToSimButton had cleared, and re-applies a positive corner radius kept in
            // Tag.
            if (IsClassicStyle(styleTag))
            {
                if (TxtElemBgColor?.SelectedColor is Brush bg) btn.Background = bg;
                if (TxtElemFgColor?.SelectedColor is Brush fg) btn.Foreground = fg;
                if (double.TryParse(btn.Tag?.ToString(), out double radius) && radius > 0)
                {
                    ApplyCornerRadius(btn, radius);
                }
            }
        }

        UpdatePropertyPanel();
    }

    private void CmbProgressBarStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only acts while the progress bar is selected; the chosen key is what BtnGenerateConfig
        // writes as ProgressBarStyle.
        if (_updatingPanel || _selectedElement == null || _selectedElement.Name != "SimProgressBar") return;
        var combo = sender as ComboBox;
        if (combo?.SelectedItem is not ComboBoxItem selectedItem) return;

        string styleTag = selectedItem.Tag?.ToString() ?? "";
        _progressBarStyle = styleTag;
        ApplyStyleToSimProgressBar(styleTag);

        // The default style keeps local colours, so the picker colours are re-applied to the bar.
        if (string.IsNullOrEmpty(styleTag))
        {
            if (_selectedElement is Control ctrl)
            {
                if (TxtElemFgColor?.SelectedColor is Brush fg) ctrl.Foreground = fg;
                if (TxtElemBgColor?.SelectedColor is Brush bg) ctrl.Background = bg;
            }
        }
        UpdatePropertyPanel();
    }

    /// <summary>
    /// Selecting an item raises SelectionChanged, which the handlers ignore because this runs only
    /// inside UpdatePropertyPanel.
    /// </summary>
    private void SelectComboBoxByTag(ComboBox combo, string tag)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            if (item.Tag?.ToString() == tag)
            {
                combo.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Both boxes are parsed on any change, and each size is applied only if its text parses;
    /// partial input such as "-" is ignored.
    /// </summary>
    private void TxtElemSize_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingPanel || _selectedElement == null) return;

        if (double.TryParse(TxtElemWidth.Text, out double w)) _selectedElement.Width = w;
        if (double.TryParse(TxtElemHeight.Text, out double h)) _selectedElement.Height = h;
    }

    /// <summary>
    /// Non-classic buttons ignore the change. The item's Tag is the radius, and a missing or
    /// non-numeric tag gives 0, which means square corners.
    /// </summary>
    private void CmbElemStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingPanel || _selectedElement == null) return;
        
        if (_selectedElement is Button)
        {
            string styleKey = GetCurrentStyleKey(_selectedElement);
            if (!IsClassicStyle(styleKey))
                return; // Ignoramos el cambio en modo Crystal
        }

        var selectedItem = CmbElemStyle.SelectedItem as ComboBoxItem;
        // selectedItem can be null here; double.TryParse then fails and the radius stays 0.
        string tag = selectedItem?.Tag?.ToString();
        
        double radius = 0;
        if (double.TryParse(tag, out double r)) radius = r;

        ApplyCornerRadius(_selectedElement, radius);
    }

    /// <summary>
    /// The radius goes into Tag first for every element, including non-classic buttons, so it still
    /// reaches the compiled config. Borders get it directly; for other non-button elements only Tag
    /// changes.
    /// </summary>
    private void ApplyCornerRadius(FrameworkElement element, double radius)
    {
        element.Tag = radius; // Store it for Config

        if (element is Button)
        {
            string styleKey = GetCurrentStyleKey(element);
            if (!IsClassicStyle(styleKey))
                return; // Ignoramos en botones Crystal Glass
        }

        if (element is Border border)
        {
            border.CornerRadius = new CornerRadius(radius);
        }
        else if (element is Button btn)
        {
            // A classic button gets a new Style whose template is a Border bound to Background,
            // BorderBrush and BorderThickness, with centered content. This replaces the button's
            // whole Style, so setters from the ClassicMinimal resource no longer apply to it.
            var style = new Style(typeof(Button));
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            borderFactory.AppendChild(contentFactory);
            template.VisualTree = borderFactory;
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            
            btn.Style = style;
        }
    }

    /// <summary>
    /// Tag comes first and is truncated, so 2.9 gives 2; a non-numeric Tag, like the progress bar's
    /// colour, falls back to a Border's top-left radius or 0.
    /// </summary>
    private int GetCornerRadius(FrameworkElement element)
    {
        // Check Tag first as it persists the combo selection
        if (element.Tag != null && double.TryParse(element.Tag.ToString(), out double val))
        {
            return (int)val;
        }
        
        // Fallback to reading from the element itself
        if (element is Border b) return (int)b.CornerRadius.TopLeft;
        return 0;
    }

    /// <summary>
    /// Compares the element's left, right and centre against the left, right and centre of every
    /// other positioned "Sim" element. Within 12 px it draws a dashed cyan guide. The snap with the
    /// smallest distance over all elements becomes _snapX or _snapY, and on equal distances the
    /// earlier guide wins.
    /// </summary>
    private void CheckAlignment(FrameworkElement dragged, double left, double top)
    {
        if (AlignmentCanvas == null) return;
        AlignmentCanvas.Children.Clear();
        _snapX = left;
        _snapY = top;
        _alignTarget = null;

        double threshold = 12;
        double draggedW = dragged.ActualWidth;
        double draggedH = dragged.ActualHeight;
        double right = left + draggedW;
        double bottom = top + draggedH;
        double hCenterDragged = left + draggedW / 2;
        double vCenterDragged = top + draggedH / 2;

        List<string> hints = new List<string>();
        FrameworkElement? closestElement = null;
        double minCenterDist = double.MaxValue;

        double minDistX = double.MaxValue;
        double minDistY = double.MaxValue;

        foreach (UIElement child in SimulatorCanvas.Children)
        {
            // The element itself, the background image, elements not named "Sim…" and elements
            // without a Canvas position are skipped.
            if (child == dragged || child == SimBackgroundImage) continue;
            if (child is not FrameworkElement fe || fe.Name?.StartsWith("Sim") != true) continue;

            double otherLeft = Canvas.GetLeft(fe);
            double otherTop = Canvas.GetTop(fe);
            if (double.IsNaN(otherLeft) || double.IsNaN(otherTop)) continue;

            double otherW = fe.ActualWidth;
            double otherH = fe.ActualHeight;
            double otherRight = otherLeft + otherW;
            double otherBottom = otherTop + otherH;
            
            double otherHCenter = otherLeft + otherW / 2;
            double otherVCenter = otherTop + otherH / 2;

            // Track closest element
            double centerDist = Math.Sqrt(Math.Pow(hCenterDragged - otherHCenter, 2) + Math.Pow(vCenterDragged - otherVCenter, 2));
            // The nearest element by centre distance becomes the align target, whether or not any
            // guide was close enough to draw.
            if (centerDist < minCenterDist)
            {
                minCenterDist = centerDist;
                closestElement = fe;
            }

            // X Snapping Lines
            var xGuides = new[] {
                new { Val = otherLeft, Snap = otherLeft }, 
                new { Val = otherRight, Snap = otherRight - draggedW }, 
                new { Val = otherRight, Snap = otherRight }, 
                new { Val = otherLeft, Snap = otherLeft - draggedW }, 
                new { Val = otherHCenter, Snap = otherHCenter - draggedW / 2 }   
            };

            // Dragged left 103 and width 50 (right 153, centre 128) against another element at
            // left 100 and width 80: the otherLeft guide has distance 3, so a line is drawn at 100
            // and _snapX becomes 100. The centre guide at 140 gives 12, which is not under the
            // threshold.
            foreach (var guide in xGuides)
            {
                double dist = Math.Min(Math.Abs(left - guide.Val), Math.Abs(right - guide.Val));
                dist = Math.Min(dist, Math.Abs(hCenterDragged - guide.Val));
                
                if (dist < threshold)
                {
                    // Guides extend 20 px past the outer extent of both elements.
                    var line = new Line { X1 = guide.Val, Y1 = Math.Min(top, otherTop) - 20, X2 = guide.Val, Y2 = Math.Max(bottom, otherBottom) + 20, Stroke = Brushes.Cyan, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 } };
                    AlignmentCanvas.Children.Add(line);
                }
                
                if (dist < minDistX)
                {
                    minDistX = dist;
                    _snapX = guide.Snap;
                }
            }

            // Y Snapping Lines
            var yGuides = new[] {
                new { Val = otherTop, Snap = otherTop }, 
                new { Val = otherBottom, Snap = otherBottom - draggedH }, 
                new { Val = otherBottom, Snap = otherBottom }, 
                new { Val = otherTop, Snap = otherTop - draggedH }, 
                new { Val = otherVCenter, Snap = otherVCenter - draggedH / 2 }   
            };

            foreach (var guide in yGuides)
            {
                double dist = Math.Min(Math.Abs(top - guide.Val), Math.Abs(bottom - guide.Val));
                dist = Math.Min(dist, Math.Abs(vCenterDragged - guide.Val));
                
                if (dist < threshold)
                {
                    var line = new Line { X1 = Math.Min(left, otherLeft) - 20, Y1 = guide.Val, X2 = Math.Max(right, otherRight) + 20, Y2 = guide.Val, Stroke = Brushes.Cyan, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 } };
                    AlignmentCanvas.Children.Add(line);
                }

                if (dist < minDistY)
                {
                    minDistY = dist;
                    _snapY = guide.Snap;
                }
            }
        }

        // The target's bounds are copied now; if the target moves later, the shortcuts use these
        // stored values until the next check.
        if (closestElement != null)
        {
            _alignTarget = closestElement;
            _alignTargetWidth = closestElement.ActualWidth;
            _alignTargetHeight = closestElement.ActualHeight;
            _alignTargetLeft = Canvas.GetLeft(closestElement);
            _alignTargetTop = Canvas.GetTop(closestElement);

            // The hints list H, V, C and S; Window_KeyDown also handles W and E.
            hints.Add("Alt+H: Snapshot Horizontal ↔");
            hints.Add("Alt+V: Snapshot Vertical ↕");
            hints.Add($"Alt+C: Centrar con {closestElement.Name.Replace("Sim", "")}");
            hints.Add($"Alt+S: Clonar Tamaño ({_alignTargetWidth:0}x{_alignTargetHeight:0})");
            
            ShowAlignmentTooltip(hints);
        }
        else
        {
            HideAlignmentTooltip();
        }
    }

    /// <summary>
    /// An empty hint list hides the box instead of showing it blank.
    /// </summary>
    private void ShowAlignmentTooltip(List<string> hints)
    {
        if (AlignHelperBox != null && TxtAlignHints != null && hints.Count > 0)
        {
            TxtAlignHints.Text = string.Join("\n", hints);
            AlignHelperBox.Visibility = Visibility.Visible;
        }
        else
        {
            HideAlignmentTooltip();
        }
    }

    private void HideAlignmentTooltip()
    {
        if (AlignHelperBox != null)
        {
            AlignHelperBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Works on the dragged element if any, else the selected one. With Alt held, WPF reports
    /// Key.System and puts the real key in SystemKey, so the key is taken from there.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        var el = _draggingElement ?? _selectedElement;
        if (el == null) return;

        bool isAltPressed = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
        if (!isAltPressed && e.SystemKey == 0) return;

        bool handled = false;
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        switch (key)
        {
            // Alt+H aligns horizontally by moving only the top to _snapY; Alt+V moves only the
            // left to _snapX.
            case Key.H:
                Canvas.SetTop(el, _snapY);
                handled = true;
                break;
            case Key.V:
                Canvas.SetLeft(el, _snapX);
                handled = true;
                break;
            // Centres on the stored target bounds: a target at left 100, width 80, top 50, height
            // 40 puts a 40x20 element at left 120, top 60.
            case Key.C:
                if (_alignTarget != null)
                {
                    Canvas.SetLeft(el, _alignTargetLeft + _alignTargetWidth / 2 - el.ActualWidth / 2);
                    Canvas.SetTop(el, _alignTargetTop + _alignTargetHeight / 2 - el.ActualHeight / 2);
                    handled = true;
                }
                break;
            case Key.W:
                if (_alignTarget != null)
                {
                    el.Width = _alignTargetWidth;
                    handled = true;
                }
                break;
            case Key.E:
                if (_alignTarget != null)
                {
                    el.Height = _alignTargetHeight;
                    handled = true;
                }
                break;
            case Key.S:
                if (_alignTarget != null)
                {
                    el.Width = _alignTargetWidth;
                    el.Height = _alignTargetHeight;
                    handled = true;
                }
                break;
        }

        // After a shortcut, the panel is refreshed and alignment is recomputed from the new
        // position, so the next key press uses fresh snap values.
        if (handled)
        {
            e.Handled = true;
            UpdatePropertyPanel();
            
            double left = Canvas.GetLeft(el);
            double top = Canvas.GetTop(el);
            CheckAlignment(el, double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top);
        }
    }
}
