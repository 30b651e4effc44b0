using System;
using System.Threading.Tasks;
using AiBoosterWinUI.Core;
using AiBoosterWinUI.Pages;
using Microsoft.UI.Xaml;

namespace AiBoosterWinUI;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();

        // An exception that escapes a XAML callback or a background task
        // would otherwise end the process without a log.  Each of these
        // paths records the real stack first.
        UnhandledException += OnXamlUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        AppLog.Write("=== app start ===");

        // We own the system-proxy lifecycle: if the last session was killed
        // (crash, update), the registry still points at a dead mixed port.
        SystemProxyManager.RepairOnStartup(AppSettings.Current.MixedPort);
    }

    private void OnXamlUnhandledException(
        object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Handled = true keeps the app alive: a dropped notification or a
        // misbehaving control should not take the whole app down.
        AppLog.WriteException("UNHANDLED (XAML)", e.Exception);
        LogsPage.AddLog($"Unexpected error: {e.Exception?.Message}");
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(
        object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed object, so anything that is not an Exception reaches the log as
        // null. This event cannot stop the process from ending.
        AppLog.WriteException("UNHANDLED (domain)", e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(
        object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLog.WriteException("UNOBSERVED (task)", e.Exception);
        // Marking it observed after logging keeps the runtime from escalating the same exception
        // again.
        e.SetObserved();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Held in a field so the main window stays referenced for the app's lifetime.
        _window = new MainWindow();
        _window.Activate();
    }
}
