/*
 * Builds the desktop main window and gives it a view model wired to per-profile client updaters
 * and launchers, a Linux client-mode store, a launcher self-updater, client settings and exit and
 * restart callbacks. One HttpClient is shared by every patch source and the self-updater. Closing
 * the window cancels the view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Launcher.App.ViewModels;
using Launcher.App.Views;
using Launcher.Core;
using Launcher.Core.SelfUpdate;

namespace Launcher.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static MainWindow CreateMainWindow()
    {
        var clientDirectory = LauncherConfig.ClientDirectory;
        var httpClient = new System.Net.Http.HttpClient();
        var isWindows = System.OperatingSystem.IsWindows();
        var window = new MainWindow();
        // Updater and launcher are factories taking a profile, so each profile gets its own
        // manifest source and executable. The updater's third argument is the executable name only
        // off Windows when it equals "Main", otherwise null. The user-folder delegate resolves
        // again on each call and loads the Linux launch config only off Windows.
        var viewModel = new MainWindowViewModel(
            profile => new ClientUpdater(
                new HttpPatchSource(httpClient, profile.ManifestUrl),
                clientDirectory,
                !isWindows && profile.ExecutableName == "Main"
                    ? profile.ExecutableName
                    : null),
            profile => new ClientLauncher(clientDirectory, profile.ExecutableName),
            new LinuxClientModeStore(clientDirectory),
            isWindows,
            new LauncherSelfUpdater(
                httpClient,
                "https://patch.example.com/launcher.json",
                LauncherConfig.CurrentLauncherVersion,
                LauncherConfig.CurrentExecutablePath,
                RuntimePlatform.Current()),
            new ClientConfig(
                clientDirectory,
                () => ClientUserFolder.Resolve(
                    isWindows,
                    isWindows ? null : LinuxLaunchConfig.Load(clientDirectory),
                    UserFolderEnvironment.Current(),
                    "MuMain").LocalPath),
            LauncherConfig.CurrentLauncherVersion,
            exitApplication: window.Close,
            restartApplication: () => LauncherRestart.RestartTo(LauncherConfig.CurrentExecutablePath));
        window.DataContext = viewModel;
        // Cancel runs on every close, including the one triggered by the exitApplication callback
        // through window.Close.
        window.Closing += (_, _) => viewModel.Cancel();
        return window;
    }
}
