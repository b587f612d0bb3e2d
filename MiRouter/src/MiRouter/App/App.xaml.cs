using System.Windows;
using System.Windows.Threading;
using Meldeza.Licensing;
using MiRouter.Core;

namespace MiRouter.App;

/// <summary>
/// The start: theme, splash, main window, licence (saved key, else the activation dialog), renewal
/// every minute and the update check. On exit the engine is stopped, which ends every control.
/// </summary>
public partial class App : Application
{
    private readonly LicensedEngine _engine = new(new FilterServiceEngine());
    private readonly DispatcherTimer _renewal = new() { Interval = TimeSpan.FromMinutes(1) };

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.Initialize();
        var splash = new SplashWindow();
        splash.Show();
        var main = new MainWindow(new MainViewModel(_engine, new HotspotService()));
        MainWindow = main;
        var licensed = true;
        try { await LicenseGuard.RenewAsync(); }
        catch { licensed = false; }
        main.Show();
        splash.Close();
        if (!licensed && new ActivationWindow { Owner = main }.ShowDialog() != true)
        {
            Shutdown();
            return;
        }
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // A failed renewal leaves the main window showing its pending state until one succeeds.
        _renewal.Tick += async (_, _) => { try { await LicenseGuard.RenewAsync(); } catch { } };
        _renewal.Start();
        if (await Updates.CheckAsync(LicensePublicKey.Pem, "HALLEYCUT", typeof(App).Assembly.GetName().Version!) is { } notice)
            MessageBox.Show(main, $"Hay una nueva versión de HALLEYCUT: {notice.Version}\n{notice.PageUrl}", "HALLEYCUT");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _renewal.Stop();
        // Runs off the dispatcher, so the engine's continuations don't wait for the closing UI thread.
        if (_engine.IsRunning)
            try { Task.Run(() => _engine.StopAsync()).Wait(TimeSpan.FromSeconds(8)); } catch { }
        base.OnExit(e);
    }
}
