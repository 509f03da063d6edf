using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Window sizing for the main window: a normal resizable window, and the simulator mode, which
/// maximizes the window and lets F11 switch it to full screen. Leaving simulator mode leaves full
/// screen and restores the window.
/// </summary>
public static class WindowSizeHelper
{
    public static bool IsTbasSimulatorMode { get; private set; }

    public static void Configure(Window window)
    {
        if (window.AppWindow?.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
            presenter.IsMinimizable = true;
        }
    }

    public static void SetTbasSimulatorMode(Window window)
    {
        IsTbasSimulatorMode = true;
        if (window.AppWindow?.Presenter is OverlappedPresenter presenter)
        {
            presenter.Maximize();
        }
    }

    public static void RestoreNormalMode(Window window)
    {
        if (!IsTbasSimulatorMode)
        {
            return;
        }

        IsTbasSimulatorMode = false;
        var appWindow = window.AppWindow;
        if (appWindow is null)
        {
            return;
        }

        if (appWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen)
        {
            appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        }

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Restore();
        }
    }

    public static void ToggleFullScreen(Window window)
    {
        var appWindow = window.AppWindow;
        if (appWindow is null)
        {
            return;
        }

        appWindow.SetPresenter(appWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
            ? AppWindowPresenterKind.Overlapped
            : AppWindowPresenterKind.FullScreen);
    }
}
