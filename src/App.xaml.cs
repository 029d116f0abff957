using System.Windows;

namespace BrireTo.UploadUtility;

/// <summary>
/// Opens the main window, or with --minimized (the Run key's command line when "Start minimised to
/// the tray" is on) starts hidden in the tray. Only Quit shuts the app down.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        if (e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
        {
            window.HideToTray(showBalloon: false);
        }
        else
        {
            window.Show();
        }
    }
}
