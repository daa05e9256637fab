/*
 * Hooks two global exception handlers at startup and appends plain-text log entries to files next
 * to the executable. Exceptions on the UI thread are logged, shown in a message box and marked
 * handled, so the application keeps running. Exceptions the dispatcher does not see, such as those
 * on other threads, reach the domain handler, which only logs them. Both logging helpers swallow
 * every I/O error, so a failed write never raises a second exception.
 */
using System;
using System.Windows;

namespace MuLauncher.Admin {
public partial class App : Application {
protected override void OnStartup(StartupEventArgs e)
{
    this.DispatcherUnhandledException += App_DispatcherUnhandledException;
    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

    LogInfo("Aplicación iniciando");

    base.OnStartup(e);
}

private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
{
    LogException(e.Exception);
    MessageBox.Show(e.Exception.Message, "Error no controlado", MessageBoxButton.OK, MessageBoxImage.Error);
    // Marking the exception handled stops WPF from ending the process after the dialog closes.
    e.Handled = true;
}

private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
{
    var ex = e.ExceptionObject as Exception;
    if (ex != null) LogException(ex);
}

public static void LogInfo(string message)
{
    try
    {
        string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "admin_startup.log");
        System.IO.File.AppendAllText(logPath, DateTime.Now + " INFO " + message + Environment.NewLine);
    }
    catch { }
}

private static void LogException(Exception ex)
{
    try
    {
        string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "admin_crash.log");
        System.IO.File.AppendAllText(logPath, DateTime.Now + Environment.NewLine + ex?.ToString() + Environment.NewLine + new string('-', 16) + Environment.NewLine);
    }
    catch { }
}
}
}
