/*
 * Turns a LauncherConfig into a compiled class library. Each config value becomes a static field
 * initializer of MuLauncher.Config.Settings in generated C# source, which Roslyn compiles in
 * memory against .NET 8 reference assemblies. On success the assembly bytes are written to
 * outputPath and the method returns true. On failure nothing is written, and the error diagnostics
 * come back as text in errorMsg.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using MuLauncher.Core.Models;

namespace MuLauncher.Admin.Services;

public class ConfigCompilerService
{
    /// <summary>
    /// Makes a value fit inside a regular C# string literal. Backslashes must be doubled before
    /// quotes are escaped: a"b becomes a\"b, but in the reverse order the quote's new backslash
    /// would be doubled too, giving a\\"b and ending the literal early. A null input becomes an
    /// empty string through the ?? fallback.
    /// </summary>
    internal static string Escape(string input)
    {
        return input?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
    }

    /// <summary>
    /// Returns true only when the compile succeeded and the file was written. errorMsg stays empty
    /// on success and holds one line per failing diagnostic otherwise.
    /// </summary>
    public bool CompileConfigDll(LauncherConfig config, string outputPath, out string errorMsg)
    {
        // An out parameter must be set on every path; starting empty lets the failure branch
        // append to it.
        errorMsg = string.Empty;
        // Every string field goes through Escape and booleans are lowered to true/false, because
        // they are pasted straight into C# source. Integers are formatted with the invariant
        // culture, so a negative value is always emitted with an ASCII minus sign.
        string sourceCode = FormattableString.Invariant($@"
using System;

namespace MuLauncher.Config
{{
    public static class Settings
    {{
        public static string ServerName = ""{Escape(config.ServerName)}"";
        public static string ServerHeader = ""{Escape(config.ServerHeader)}"";
        public static string HeaderFontFamily = ""{Escape(config.HeaderFontFamily)}"";
        public static string HeaderColor = ""{Escape(config.HeaderColor)}"";
        public static string GameVersion = ""{Escape(config.GameVersion)}"";
        public static string NewsUrl = ""{Escape(config.NewsUrl)}"";
        public static string RegisterUrl = ""{Escape(config.RegisterUrl)}"";
        public static string PatchListUrl = ""{Escape(config.PatchListUrl)}"";
        public static string LauncherBackgroundUrl = ""{Escape(config.LauncherBackgroundUrl)}"";
        public static string MainExePath = ""{Escape(config.MainExePath)}"";
        public static bool EnableServerStatus = {config.EnableServerStatus.ToString().ToLowerInvariant()};
        public static string ServerStatusIp = ""{Escape(config.ServerStatusIp)}"";
        public static int ServerStatusPort = {config.ServerStatusPort};
        public static string LicenseUser = ""{Escape(config.LicenseUser)}"";
        public static string LicensePassword = ""{Escape(config.LicensePassword)}"";
        public static string LicenseCheckUrl = ""{Escape(config.LicenseCheckUrl)}"";
        public static string LicenseDomain = ""{Escape(config.LicenseDomain)}"";

        public static int LauncherWidth = {config.LauncherWidth};
        public static int LauncherHeight = {config.LauncherHeight};

        public static bool UseCustomInterface = {config.UseCustomInterface.ToString().ToLowerInvariant()};
        public static int StartButtonX = {config.StartButtonX};
        public static int StartButtonY = {config.StartButtonY};
        public static int StartButtonWidth = {config.StartButtonWidth};
        public static int StartButtonHeight = {config.StartButtonHeight};
        public static int StartButtonCornerRadius = {config.StartButtonCornerRadius};

        public static int ProgressBarX = {config.ProgressBarX};
        public static int ProgressBarY = {config.ProgressBarY};
        public static int ProgressBarWidth = {config.ProgressBarWidth};
        public static int ProgressBarHeight = {config.ProgressBarHeight};

        public static int ServerStatusX = {config.ServerStatusX};
        public static int ServerStatusY = {config.ServerStatusY};

        public static int MarqueeX = {config.MarqueeX};
        public static int MarqueeY = {config.MarqueeY};
        public static int MarqueeWidth = {config.MarqueeWidth};
        public static int MarqueeHeight = {config.MarqueeHeight};
        public static int MarqueeCornerRadius = {config.MarqueeCornerRadius};

        public static int DropdownNewsX = {config.DropdownNewsX};
        public static int DropdownNewsY = {config.DropdownNewsY};
        public static int DropdownNewsWidth = {config.DropdownNewsWidth};
        public static int DropdownNewsHeight = {config.DropdownNewsHeight};
        public static int DropdownNewsCornerRadius = {config.DropdownNewsCornerRadius};

        public static int ServerTitleX = {config.ServerTitleX};
        public static int ServerTitleY = {config.ServerTitleY};
        public static int ServerVersionX = {config.ServerVersionX};
        public static int ServerVersionY = {config.ServerVersionY};
        public static int SocialMediaX = {config.SocialMediaX};
        public static int SocialMediaY = {config.SocialMediaY};

        public static int NewsButtonX = {config.NewsButtonX};
        public static int NewsButtonY = {config.NewsButtonY};
        public static int NewsButtonWidth = {config.NewsButtonWidth};
        public static int NewsButtonHeight = {config.NewsButtonHeight};
        public static int NewsButtonCornerRadius = {config.NewsButtonCornerRadius};

        public static int InfoButtonX = {config.InfoButtonX};
        public static int InfoButtonY = {config.InfoButtonY};
        public static int InfoButtonWidth = {config.InfoButtonWidth};
        public static int InfoButtonHeight = {config.InfoButtonHeight};
        public static int InfoButtonCornerRadius = {config.InfoButtonCornerRadius};

        public static int WebsiteButtonX = {config.WebsiteButtonX};
        public static int WebsiteButtonY = {config.WebsiteButtonY};
        public static int WebsiteButtonWidth = {config.WebsiteButtonWidth};
        public static int WebsiteButtonHeight = {config.WebsiteButtonHeight};
        public static int WebsiteButtonCornerRadius = {config.WebsiteButtonCornerRadius};

        public static int OptionsButtonX = {config.OptionsButtonX};
        public static int OptionsButtonY = {config.OptionsButtonY};
        public static int OptionsButtonWidth = {config.OptionsButtonWidth};
        public static int OptionsButtonHeight = {config.OptionsButtonHeight};
        public static int OptionsButtonCornerRadius = {config.OptionsButtonCornerRadius};

        // Colors
        public static string StartButtonBgColor = ""{Escape(config.StartButtonBgColor)}"";
        public static string StartButtonFgColor = ""{Escape(config.StartButtonFgColor)}"";
        public static string ProgressBarColor = ""{Escape(config.ProgressBarColor)}"";
        public static string ProgressBarBgColor = ""{Escape(config.ProgressBarBgColor)}"";
        public static string ProgressBarErrorColor = ""{Escape(config.ProgressBarErrorColor)}"";
        public static string ProgressBarStyle = ""{Escape(config.ProgressBarStyle)}"";
        public static string NewsButtonBgColor = ""{Escape(config.NewsButtonBgColor)}"";
        public static string NewsButtonFgColor = ""{Escape(config.NewsButtonFgColor)}"";
        public static string InfoButtonBgColor = ""{Escape(config.InfoButtonBgColor)}"";
        public static string InfoButtonFgColor = ""{Escape(config.InfoButtonFgColor)}"";
        public static string WebsiteButtonBgColor = ""{Escape(config.WebsiteButtonBgColor)}"";
        public static string WebsiteButtonFgColor = ""{Escape(config.WebsiteButtonFgColor)}"";
        public static string OptionsButtonBgColor = ""{Escape(config.OptionsButtonBgColor)}"";
        public static string OptionsButtonFgColor = ""{Escape(config.OptionsButtonFgColor)}"";

        // Button Styles
        public static string StartButtonStyle = ""{Escape(config.StartButtonStyle)}"";
        public static string NewsButtonStyle = ""{Escape(config.NewsButtonStyle)}"";
        public static string InfoButtonStyle = ""{Escape(config.InfoButtonStyle)}"";
        public static string WebsiteButtonStyle = ""{Escape(config.WebsiteButtonStyle)}"";
        public static string OptionsButtonStyle = ""{Escape(config.OptionsButtonStyle)}"";

        public static string MarqueeBgColor = ""{Escape(config.MarqueeBgColor)}"";
        public static string MarqueeFgColor = ""{Escape(config.MarqueeFgColor)}"";
        public static string MarqueeBorderColor = ""{Escape(config.MarqueeBorderColor)}"";
        public static string DropdownNewsBgColor = ""{Escape(config.DropdownNewsBgColor)}"";
        public static string DropdownNewsFgColor = ""{Escape(config.DropdownNewsFgColor)}"";
        public static string ServerTitleColor = ""{Escape(config.ServerTitleColor)}"";
        public static string ServerVersionBgColor = ""{Escape(config.ServerVersionBgColor)}"";
        public static string ServerVersionFgColor = ""{Escape(config.ServerVersionFgColor)}"";
    }}
}}");

        // Basic.Reference.Assemblies supplies the .NET 8 reference assemblies as in-memory
        // metadata. The compile therefore does not depend on which SDK or runtime is installed on
        // the admin machine.
        var references = Basic.Reference.Assemblies.Net80.References.All;
        // Parsing does not throw on bad source. Syntax errors in the generated text surface later
        // as diagnostics from Emit.
        var syntaxTree = CSharpSyntaxTree.ParseText(sourceCode);
        // DynamicallyLinkedLibrary makes Emit produce a DLL. An executable would need an entry
        // point, and the generated Settings class has none.
        var compilation = CSharpCompilation.Create("Launcher.Config")
            .WithOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
            .AddReferences(references)
            .AddSyntaxTrees(syntaxTree);

        // The image is emitted to memory first, so a failed compile leaves any existing file at
        // outputPath untouched.
        using var ms = new MemoryStream();
        var result = compilation.Emit(ms);

        if (!result.Success)
        {
            // Only errors and warnings promoted to errors are collected. Ordinary warnings cannot
            // make Emit fail and are left out of the message.
            var failures = result.Diagnostics.Where(diagnostic =>
                diagnostic.IsWarningAsError ||
                diagnostic.Severity == DiagnosticSeverity.Error);
            foreach (var diagnostic in failures)
            {
                // Each diagnostic becomes one line, for example "CS1002: ; expected", so the
                // caller can show the whole string as it is.
                errorMsg += $"{diagnostic.Id}: {diagnostic.GetMessage()}\n";
            }
            return false;
        }
        else
        {
            ms.Seek(0, SeekOrigin.Begin);
            // WriteAllBytes creates or overwrites outputPath. An IO failure here is not caught; it
            // propagates to the caller instead of returning false.
            File.WriteAllBytes(outputPath, ms.ToArray());
            return true;
        }
    }
}
