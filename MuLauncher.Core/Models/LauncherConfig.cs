/*
 * Holds plain values only, with no logic: every string starts as "" and every number or flag as
 * zero or false, so a setting left untouched still compiles, as an empty string or a zero field.
 * Quotes and backslashes in a string survive compilation, as ConfigCompilerServiceTests checks,
 * but a string holding a line break makes CompileConfigDll fail and write no DLL.
 */
namespace MuLauncher.Core.Models;

/// <summary>
/// The launcher's settings that ConfigCompilerService compiles into Launcher.Config.dll; each
/// property becomes a static field of the same name and type in MuLauncher.Config.Settings.
/// </summary>
public class LauncherConfig
{
    /// <summary>
    /// Identity and header text; HeaderColor is a colour string like the other colour properties
    /// below.
    /// </summary>
    public string ServerName { get; set; } = "";
    public string ServerHeader { get; set; } = "";
    public string HeaderFontFamily { get; set; } = "";
    public string HeaderColor { get; set; } = "";
    public string GameVersion { get; set; } = "";
    /// <summary>
    /// Web addresses and MainExePath are stored as plain strings, and nothing here checks their
    /// form.
    /// </summary>
    public string NewsUrl { get; set; } = "";
    public string RegisterUrl { get; set; } = "";
    public string PatchListUrl { get; set; } = "";
    public string LauncherBackgroundUrl { get; set; } = "";
    public string MainExePath { get; set; } = "";
    /// <summary>
    /// The status address and port are compiled even when EnableServerStatus is false, as an empty
    /// string and zero unless they are set.
    /// </summary>
    public bool EnableServerStatus { get; set; }
    public string ServerStatusIp { get; set; } = "";
    public int ServerStatusPort { get; set; }
    /// <summary>
    /// The license fields compile to static string fields like every other setting, and
    /// LicenseDomain stays "" when it is not set, as the compiler test checks.
    /// </summary>
    public string LicenseUser { get; set; } = "";
    public string LicensePassword { get; set; } = "";
    public string LicenseCheckUrl { get; set; } = "";
    public string LicenseDomain { get; set; } = "";
    /// <summary>
    /// The launcher's window size as integers, zero unless set.
    /// </summary>
    public int LauncherWidth { get; set; }
    public int LauncherHeight { get; set; }
    /// <summary>
    /// UseCustomInterface and the placement numbers below are stored independently. Each control
    /// has X and Y, and most also have Width, Height and CornerRadius, all plain integers with no
    /// range check.
    /// </summary>
    public bool UseCustomInterface { get; set; }
    public int StartButtonX { get; set; }
    public int StartButtonY { get; set; }
    public int StartButtonWidth { get; set; }
    public int StartButtonHeight { get; set; }
    public int StartButtonCornerRadius { get; set; }
    public int ProgressBarX { get; set; }
    public int ProgressBarY { get; set; }
    public int ProgressBarWidth { get; set; }
    public int ProgressBarHeight { get; set; }
    public int ServerStatusX { get; set; }
    public int ServerStatusY { get; set; }
    public int MarqueeX { get; set; }
    public int MarqueeY { get; set; }
    public int MarqueeWidth { get; set; }
    public int MarqueeHeight { get; set; }
    public int MarqueeCornerRadius { get; set; }
    public int DropdownNewsX { get; set; }
    public int DropdownNewsY { get; set; }
    public int DropdownNewsWidth { get; set; }
    public int DropdownNewsHeight { get; set; }
    public int DropdownNewsCornerRadius { get; set; }
    public int ServerTitleX { get; set; }
    public int ServerTitleY { get; set; }
    public int ServerVersionX { get; set; }
    public int ServerVersionY { get; set; }
    public int SocialMediaX { get; set; }
    public int SocialMediaY { get; set; }
    public int NewsButtonX { get; set; }
    public int NewsButtonY { get; set; }
    public int NewsButtonWidth { get; set; }
    public int NewsButtonHeight { get; set; }
    public int NewsButtonCornerRadius { get; set; }
    public int InfoButtonX { get; set; }
    public int InfoButtonY { get; set; }
    public int InfoButtonWidth { get; set; }
    public int InfoButtonHeight { get; set; }
    public int InfoButtonCornerRadius { get; set; }
    public int WebsiteButtonX { get; set; }
    public int WebsiteButtonY { get; set; }
    public int WebsiteButtonWidth { get; set; }
    public int WebsiteButtonHeight { get; set; }
    public int WebsiteButtonCornerRadius { get; set; }
    public int OptionsButtonX { get; set; }
    public int OptionsButtonY { get; set; }
    public int OptionsButtonWidth { get; set; }
    public int OptionsButtonHeight { get; set; }
    public int OptionsButtonCornerRadius { get; set; }
    /// <summary>
    /// Colours are strings and are not parsed here; the compiler test uses '#' followed by eight
    /// hex digits, as in "#FFFFFFFF".
    /// </summary>
    public string StartButtonBgColor { get; set; } = "";
    public string StartButtonFgColor { get; set; } = "";
    public string ProgressBarColor { get; set; } = "";
    public string ProgressBarBgColor { get; set; } = "";
    public string ProgressBarErrorColor { get; set; } = "";
    public string ProgressBarStyle { get; set; } = "";
    public string NewsButtonBgColor { get; set; } = "";
    public string NewsButtonFgColor { get; set; } = "";
    public string InfoButtonBgColor { get; set; } = "";
    public string InfoButtonFgColor { get; set; } = "";
    public string WebsiteButtonBgColor { get; set; } = "";
    public string WebsiteButtonFgColor { get; set; } = "";
    public string OptionsButtonBgColor { get; set; } = "";
    public string OptionsButtonFgColor { get; set; } = "";
    /// <summary>
    /// Style names such as "CyberNeon" are free text, and nothing here limits them to a known set.
    /// </summary>
    public string StartButtonStyle { get; set; } = "";
    public string NewsButtonStyle { get; set; } = "";
    public string InfoButtonStyle { get; set; } = "";
    public string WebsiteButtonStyle { get; set; } = "";
    public string OptionsButtonStyle { get; set; } = "";
    /// <summary>
    /// The marquee, news dropdown, title and version colours take the same string form as the
    /// button colours above.
    /// </summary>
    public string MarqueeBgColor { get; set; } = "";
    public string MarqueeFgColor { get; set; } = "";
    public string MarqueeBorderColor { get; set; } = "";
    public string DropdownNewsBgColor { get; set; } = "";
    public string DropdownNewsFgColor { get; set; } = "";
    public string ServerTitleColor { get; set; } = "";
    public string ServerVersionBgColor { get; set; } = "";
    public string ServerVersionFgColor { get; set; } = "";
}
