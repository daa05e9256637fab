/*
 * Starts the admin application after hooking assembly resolution. Any assembly the runtime cannot
 * find is then looked up under the base directory: satellite resources in Languages/<culture>,
 * everything else in Libs.
 */
using System;

namespace MuLauncher.Admin;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static System.Reflection.Assembly? CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        try
        {
            var assemblyName = new System.Reflection.AssemblyName(args.Name);
            var simpleName = assemblyName.Name;
            if (string.IsNullOrEmpty(simpleName)) return null;

            var runtimeDir = AppDomain.CurrentDomain.BaseDirectory;

            // Resource requests never fall through to Libs. For example, a request for
            // "X.resources" with culture "es" loads Languages/es/X.resources.dll if present. A
            // neutral-culture request returns null, so the runtime falls back to the main
            // assembly's resources.
            if (simpleName.EndsWith(".resources"))
            {
                var culture = assemblyName.CultureInfo?.Name;
                if (!string.IsNullOrEmpty(culture))
                {
                    var localePath = System.IO.Path.Combine(runtimeDir, "Languages", culture, simpleName + ".dll");
                    if (System.IO.File.Exists(localePath))
                    {
                        return System.Reflection.Assembly.LoadFrom(localePath);
                    }
                }
                return null;
            }

            var libsDir = System.IO.Path.Combine(runtimeDir, "Libs");
            var path = System.IO.Path.Combine(libsDir, simpleName + ".dll");
            if (System.IO.File.Exists(path))
            {
                return System.Reflection.Assembly.LoadFrom(path);
            }
        }
        catch
        {
        }

        return null;
    }
}
