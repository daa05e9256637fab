/*
 * Drives the login window. On construction it derives a machine identifier, self-checks the
 * identifier validator, restores saved settings and language, and prefills the credentials when
 * remembering is on. Clicking login validates the input locally, then posts the user, password,
 * client type and identifier to the license endpoint. On an ok status it saves or clears the
 * credentials, opens the main window with the license data and closes itself. All settings live in
 * one private object, written to a JSON file whenever the language or the credentials change. The
 * update and missing-domain prompts are raised inside the license check, before the caller sees
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace MuLauncher.Admin {
public partial class LoginWindow : Window {
        private const string AdminVersion = "v2.5";
        private const string LicenseUrl = "https://license-server.example/check_license.php";
/// <summary>
/// This is a relative path, so it resolves against the process working directory, not necessarily
/// the executable folder that App uses for its logs.
/// </summary>
const string LoginSettingsFile = "admin_login.json";

/// <summary>
/// Starts with defaults and is replaced wholesale by LoadLoginSettings when the file deserializes;
/// the constructor, the login handler and the language combo all mutate this one instance.
/// </summary>
LoginSettings _settings = new LoginSettings();

public LoginWindow()
{
    App.LogInfo("LoginWindow constructor");
    InitializeComponent();

    // Generar y mostrar Hardware ID al inicio
    TxtHardwareId.Text = GenerateHardwareId();
    // Runs before settings load; a failing check throws out of the constructor, so the window
    // cannot be created.
    RunHardwareIdValidationTests();

    LoadLoginSettings();
    ApplyLanguage(_settings.Language);
    // Setting the combo selection can raise its SelectionChanged handler, which reapplies and
    // rewrites the same language.
    SetLanguageSelection(_settings.Language);
    if (_settings.Remember)
    {
        TxtUser.Text = _settings.User;
        TxtPass.Password = _settings.Password;
        ChkRemember.IsChecked = true;
    }
}

async void BtnLogin_Click(object sender, RoutedEventArgs e) {
    string user = TxtUser.Text.Trim();
    // The password is trimmed too, so leading or trailing spaces are never sent or remembered.
    string pass = TxtPass.Password.Trim();
    string hwid = TxtHardwareId.Text.Trim(); // Obtengo el ID visual

    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) {
        TxtStatus.Text = (string)Application.Current.Resources["LoginStatusEmpty"];
        TxtStatus.Foreground = Brushes.Red;
        return;
    }

    // Checks the identifier shown on screen. The machine-name fallback from GenerateHardwareId
    // fails here unless it happens to be 64 hex characters, so login stops before any network
    // call.
    if (!IsValidHardwareId(hwid))
    {
        TxtStatus.Text = "Hardware ID inválido o vacío. Configura tu Hardware ID en el panel de licencias.";
        TxtStatus.Foreground = Brushes.Red;
        MessageBox.Show("Hardware ID inválido o vacío.\nCopia el Hardware ID que muestra la Central y regístralo en tu panel de licencias.", "Hardware ID requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
    }

    TxtStatus.Text = (string)Application.Current.Resources["LoginStatusChecking"];
    TxtStatus.Foreground = Brushes.Blue;
    // Disabled during the request to block a second concurrent submission; the finally block
    // re-enables it on every path.
    BtnLogin.IsEnabled = false;

    try {
        // Envío el HWID al servidor para validar
        var result = await CheckLicenseAsync(user, pass, hwid);

        if (result.success) {
            // IsChecked is a bool?, so the explicit comparison treats null the same as unchecked.
            if (ChkRemember.IsChecked == true)
            {
                _settings.User = user;
                _settings.Password = pass;
                _settings.Remember = true;
            }
            else
            {
                _settings.User = "";
                _settings.Password = "";
                _settings.Remember = false;
            }
            // Runs only on success, so a failed login leaves the stored credentials untouched.
            SaveLoginSettings();
            var main = new MainWindow();
            main.SetLicenseData(user, pass, result.expiration, result.expirationDate, result.licenseDomain);
            // Reassigning MainWindow before closing this window means shutdown rules tied to the
            // main window follow the new window.
            Application.Current.MainWindow = main;
            main.Show();
            this.Close();
        } else {
            TxtStatus.Text = result.message;
            TxtStatus.Foreground = Brushes.Red;
            MessageBox.Show(result.message, "Error de Licencia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    } catch (Exception ex) {
        // Reached for network or HTTP transport failures. Non-success HTTP statuses do not land
        // here, and malformed bodies are turned into a failure result inside CheckLicenseAsync.
        TxtStatus.Text = "Error de conexión.";
        TxtStatus.Foreground = Brushes.Red;
        MessageBox.Show("Error al conectar con el servidor de licencias:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    } finally {
        BtnLogin.IsEnabled = true;
    }
}

private void LoadLoginSettings()
{
    try
    {
        // A missing, unreadable or invalid file leaves the defaults in place; a file holding JSON
        // null deserializes to null and is ignored as well.
        if (File.Exists(LoginSettingsFile))
        {
            string json = File.ReadAllText(LoginSettingsFile);
            var loaded = JsonConvert.DeserializeObject<LoginSettings>(json);
            if (loaded != null) _settings = loaded;
        }
    }
    catch { }
}

private void SaveLoginSettings()
{
    try
    {
        string json = JsonConvert.SerializeObject(_settings, Formatting.Indented);
        // Overwrites the whole file. Write errors are swallowed, so the settings may silently stay
        // in memory only.
        File.WriteAllText(LoginSettingsFile, json);
    }
    catch { }
}

private void ApplyLanguage(string lang)
{
    var dict = new ResourceDictionary();
    // The language code comes from settings or a combo item tag; for example, "es" loads
    // Resources/Strings.es.xaml.
    dict.Source = new Uri($"Resources/Strings.{lang}.xaml", UriKind.Relative);
    // Clearing removes every merged dictionary, not only the previous language, so the string
    // table must be the only merged dictionary the app relies on.
    Application.Current.Resources.MergedDictionaries.Clear();
    Application.Current.Resources.MergedDictionaries.Add(dict);
}

private void SetLanguageSelection(string lang)
{
    foreach (var item in CmbLoginLanguage.Items)
    {
        // Tags are matched case-insensitively; if no item matches, the selection is left
        // unchanged.
        if (item is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag is string tag && string.Equals(tag, lang, System.StringComparison.OrdinalIgnoreCase))
        {
            CmbLoginLanguage.SelectedItem = cbi;
            return;
        }
    }
}

private void CmbLoginLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
{
    // Items without a string Tag are ignored, so nothing is changed or saved for them.
    if (CmbLoginLanguage.SelectedItem is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag is string lang)
    {
        _settings.Language = lang;
        ApplyLanguage(lang);
        SaveLoginSettings();
    }
}

/// <summary>
/// Serialized as-is to the JSON file; keys missing from the file keep these property defaults.
/// </summary>
private class LoginSettings
{
    public bool Remember { get; set; }
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Language { get; set; } = "es";
}

/// <summary>
/// On success the message slot is empty and the expiration slot carries a greeting built from the
/// server message; on failure only the message is filled.
/// </summary>
async Task<(bool success, string message, string expiration, string expirationDate, string licenseDomain)> CheckLicenseAsync(string user, string pass, string hwid) {
    using (var client = new HttpClient()) {
        // IMPORTANTE: Enviamos "hwid" también en el POST
        var content = new FormUrlEncodedContent(new[] {
            new KeyValuePair<string,string>("user", user),
            new KeyValuePair<string,string>("pass", pass),
                    new KeyValuePair<string,string>("client_type", "admin"),
            new KeyValuePair<string,string>("hwid", hwid) 
        });

        // The HTTP status code is not checked; whatever body comes back is parsed as JSON.
        var response = await client.PostAsync(LicenseUrl, content);
        string body = await response.Content.ReadAsStringAsync();

        try {
            // A parse failure falls to the catch below and becomes a generic failure result.
            var json = JObject.Parse(body);
            // Any status other than the exact string "ok", including a missing key, counts as a
            // failure.
            string status = json["status"]?.ToString() ?? "error";
            string message = json["message"]?.ToString() ?? "Error desconocido";
            string licenseDomain = json["license_domain"]?.ToString() ?? "";

            if (status == "ok") {
                string expirationMsg = "Hola " + user + ", " + message;
                string expirationDate = json["expires_at"]?.ToString() ?? "";

                // Removing every lowercase v normalizes both sides, so "v2.5" and "2.5" compare
                // equal. Any difference, whether older or newer, triggers the prompt.
                string normalizedLatest = (json["admin_version"]?.ToString() ?? "").Trim().Replace("v", "");
                string normalizedCurrent = AdminVersion.Trim().Replace("v", "");
                if (!string.IsNullOrWhiteSpace(normalizedLatest) && !string.Equals(normalizedLatest, normalizedCurrent, StringComparison.OrdinalIgnoreCase))
                {
                    string adminUpdateUrl = json["admin_update_url"]?.ToString() ?? "";
                    // Only absolute http or https URLs are offered for opening; anything else
                    // falls back to an informational message without a link.
                    if (Uri.TryCreate(adminUpdateUrl.Trim(), UriKind.Absolute, out var adminUpdateUri)
                        && (adminUpdateUri.Scheme == Uri.UriSchemeHttps || adminUpdateUri.Scheme == Uri.UriSchemeHttp))
                    {
                        var result = MessageBox.Show(
                            $"Hay una nueva versión de la Central disponible (actual: {AdminVersion}, última: {normalizedLatest}).\n\n¿Deseas descargarla ahora?",
                            "Actualización disponible",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);
                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // Shell execution hands the URL to the default handler. A launch
                                // failure is ignored and login continues.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = adminUpdateUri.AbsoluteUri, UseShellExecute = true });
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            $"Hay una nueva versión de la Central disponible (actual: {AdminVersion}, última: {normalizedLatest}).",
                            "Actualización disponible",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }

                // This is informational only: a blank domain still returns success.
                if (string.IsNullOrWhiteSpace(licenseDomain))
                {
                    MessageBox.Show(
                        "Tu licencia aún no tiene un dominio configurado en el panel web.\nPuedes configurarlo en el panel de licencias o escribirlo manualmente en la Central.",
                        "Dominio no configurado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return (true, "", expirationMsg, expirationDate, licenseDomain);
            }

            // Si falla (ej: HWID no coincide), mostramos el mensaje del servidor
            return (false, message, "", "", "");
        } catch {
            return (false, "Error al procesar respuesta del servidor.", "", "", "");
        }
    }
}

/// <summary>
/// Accepts exactly 64 hex digits of either case, which is the length of the hex SHA-256 digest
/// produced by GenerateHardwareId.
/// </summary>
bool IsValidHardwareId(string hwid)
{
    if (string.IsNullOrWhiteSpace(hwid)) return false;
    if (hwid.Length != ExpectedHardwareIdHexLength) return false;

    foreach (var c in hwid)
    {
        if (!Uri.IsHexDigit(c)) return false;
    }

    return true;
}

void RunHardwareIdValidationTests()
{
    // Checks one accepting case and one rejecting case; any mismatch throws.
    var validHwid = new string('a', ExpectedHardwareIdHexLength);
    if (!IsValidHardwareId(validHwid))
    {
        throw new Exception("Validación de Hardware ID falló para un valor hexadecimal de 64 caracteres.");
    }

    if (IsValidHardwareId("123"))
    {
        throw new Exception("Validación de Hardware ID aceptó un valor demasiado corto.");
    }
}

private const int ExpectedHardwareIdHexLength = 64;

// --- FUNCIÓN MEJORADA DE HWID ---
string GenerateHardwareId() {
    // Any failure in this block, including the registry read, lands in the catch, which returns
    // the bare machine name instead of a hash.
    try {
        // 1. Intentamos obtener el GUID único de la máquina desde el Registro
        // Esto es mucho más único que solo el nombre del equipo
        string machineGuid = "";
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
            if (key != null) machineGuid = key.GetValue("MachineGuid", "")?.ToString() ?? "";
        }

        // 2. Si falla, usamos datos de sistema
        if (string.IsNullOrWhiteSpace(machineGuid)) machineGuid = Environment.MachineName;
        
        // Because the user name and the OS version string are included, the identifier differs per
        // Windows account and changes with the OS version, even on the same machine.
        string rawData = machineGuid + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
        
        using (var sha256 = System.Security.Cryptography.SHA256.Create()) {
            var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));
            var sb = new System.Text.StringBuilder();
            // Writes two lowercase hex digits per byte, so the 32 digest bytes become the 64
            // characters IsValidHardwareId expects.
            foreach (var b in hashBytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    } catch {
        return Environment.MachineName;
    }
}

private void BtnCopyHardwareId_Click(object sender, RoutedEventArgs e)
{
    try
    {
        // Empty or whitespace text is not copied, and clipboard errors are ignored.
        var text = TxtHardwareId?.Text ?? "";
        if (!string.IsNullOrWhiteSpace(text))
            Clipboard.SetText(text);
    }
    catch { }
}

private void BtnOpenLicensePanel_Click(object sender, RoutedEventArgs e)
{
    try
    {
        // Intentamos abrir la ruta principal de login del dominio de licencias
        string url = LicenseUrl;
        try
        {
            var baseUri = new Uri(LicenseUrl);
            // Swaps only the script name: a path ending in /check_license.php becomes /login.php.
            // Any other path opens the license URL unchanged.
            if (baseUri.AbsolutePath.EndsWith("check_license.php", StringComparison.OrdinalIgnoreCase))
            {
                var builder = new UriBuilder(baseUri);
                builder.Path = baseUri.AbsolutePath.Replace("check_license.php", "login.php");
                url = builder.Uri.ToString();
            }
        }
        catch
        {
            // Si falla el parseo, usamos la URL base tal cual
            url = LicenseUrl;
        }

        // Any launch failure is swallowed, so the button then does nothing visible.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }
    catch { }
}
}
}
