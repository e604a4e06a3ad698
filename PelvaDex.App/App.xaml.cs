using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaDex.App.Services;
using PelvaDex.App.Views;
using PelvaDex.Core.Domain;

namespace PelvaDex.App;

public partial class App : Application
{
    /// <summary>The one composition root every page uses.</summary>
    public static AppServices Services { get; private set; } = null!;

    /// <summary>The main window; the player changes its presenter for fullscreen and picture in picture.</summary>
    public static Window? Window { get; private set; }

    public App()
    {
        InitializeComponent();
        Services = new AppServices();
        UnhandledException += (_, e) => Services.CaptureCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Services.CaptureCrash(e.ExceptionObject as Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var root = new Frame();
        Window = new Window { Title = "PelvaDex", Content = root };
        Nav.Root = root;
        root.Navigate(typeof(StatusPage));

        // The window shows the Shell while the device is Ready and the status page otherwise.
        Services.Session.StateChanged += state => root.DispatcherQueue.TryEnqueue(() =>
        {
            var ready = state is DeviceState.Ready;
            if (ready == root.Content is StatusPage)
            {
                root.Navigate(ready ? typeof(ShellPage) : typeof(StatusPage));
                root.BackStack.Clear();
            }
        });

        Window.Activate();
        Services.Session.Start();
        _ = Services.UploadPendingCrashesAsync();
    }
}
