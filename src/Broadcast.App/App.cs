/*
 * Runs the app from the system tray. OnLaunched sets up logging, the theme, config, the engine (or
 * MissingEngine when none is found) and the AppModel, wires model and toast events, then creates
 * the flyout and tray icon and handles the launch activation. Later activations, toast clicks and
 * protocol links all pass through Activated and ToastClicked into OpenMain, OpenLink or model
 * calls. Callbacks from the model and background sources run on the UI dispatcher captured at
 * launch, and each secondary window is created on first use and then reused. Changed keeps the
 * tray icon, sign-in prompt, welcome window and tip in step with the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Broadcast.App.Platform;
using Broadcast.App.Views;
using Broadcast.Core;
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace Broadcast.App;

/// <summary>The tray app. Lives in the tray; everything else opens on demand.</summary>
internal sealed class App : Application, IShell, IXamlMetadataProvider
{
    /// <summary>
    /// Launch argument for starting hidden in the tray; the first activation skips OpenMain when it
    /// is present, and it is registered as the restart argument.
    /// </summary>
    public const string BackgroundArgument = "--background";

    /// <summary>
    /// UI thread dispatcher captured at the start of OnLaunched; engine callbacks, model events and
    /// activations are run through it.
    /// </summary>
    private DispatcherQueue? ui;
    /// <summary>
    /// These null! fields are assigned in OnLaunched before any handler can read them.
    /// </summary>
    private AppModel model = null!;
    private AppLog log = null!;
    private Toasts toasts = null!;
    private TaskbarIcon? tray;
    private FlyoutWindow flyout = null!;
    private WelcomeWindow? welcome;
    private SettingsWindow? settings;
    private ServiceWindow? service;
    private HowItWorksWindow? howItWorks;
    private SignInPromptWindow? signIn;
    private PlayerWindow? player;
    private StreamPlayerWindow? stream;
    private TipWindow? tip;
    /// <summary>
    /// Last status drawn on the tray; it stays null until the first UpdateTrayIcon call, so that
    /// call always draws.
    /// </summary>
    private RecorderStatus? trayStatus;
    /// <summary>
    /// Set by Quit so that a second call does nothing.
    /// </summary>
    private bool quitting;

    /// <summary>
    /// The IXamlMetadataProvider members forward to the WinUI controls provider so XAML can resolve
    /// its control types.
    /// </summary>
    public IXamlType GetXamlType(Type type) => controlTypes.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controlTypes.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controlTypes.GetXmlnsDefinitions();

    private readonly XamlControlsXamlMetaDataProvider controlTypes = new();

    public App()
    {
        RequestedTheme = ApplicationTheme.Dark;
        // Unhandled UI exceptions are written to the crash log with the tag ui.
        UnhandledException += (_, e) => Crash.Write("ui", e.Exception, e.Message);
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Captured first because the engine, model handlers and activation handlers below all
        // marshal through it.
        ui = DispatcherQueue.GetForCurrentThread();

        var stateDir = EngineLocation.DefaultStateDir();
        log = new AppLog(stateDir);
        log.Write($"Broadcast {AppInfo.Version} starting");

        Resources.MergedDictionaries.Add(new XamlControlsResources());
        UseBroadcastBlue();

        var values = Install.ConfigValues();
        var config = AppConfig.From(values);
        var http = AppInfo.NewHttpClient();

        IEngine engine;
        // When no engine is found, MissingEngine takes its place so the rest of startup runs the
        // same way.
        var found = EngineLocation.Find(AppContext.BaseDirectory);
        if (found != null)
        {
            // Engine callbacks are posted to the UI thread, and its output lines go to the app log
            // with an engine prefix.
            engine = new EngineClient(found, config.ApiUrl, a => UiThread.Run(ui, () => a()),
                line => log.Write($"engine: {line}"));
        }
        else
        {
            engine = new MissingEngine();
            log.Write("no engine in this build");
        }

        toasts = new Toasts();

        OfflineLibrary? offline = null;
        // If this throws, offline stays null, the exception type name is logged, and the model is
        // built without an offline library.
        try { offline = OfflineKey.Library(stateDir, http, log.Write); }
        catch (Exception e) { log.Write($"saved: off ({e.GetType().Name})"); }

        model = new AppModel(config, new CredentialManagerStore(), engine, new WindowsSystem(ActivateApp),
            new FilePreferences(stateDir), toasts, http, offline: offline);
        // Only one player is on screen at a time: a file play dismisses the stream player and a
        // stream watch dismisses the file player.
        model.PlayRequested += copy => UiThread.Run(ui, () =>
        {
            stream?.Dismiss();
            (player ??= new PlayerWindow(model)).Play(copy);
        });
        model.WatchRequested += session => UiThread.Run(ui, () =>
        {
            player?.Dismiss();
            (stream ??= new StreamPlayerWindow(model)).Play(session);
        });

        // Toast clicks go through ToastClicked on the UI thread, the same path that notification
        // activations take.
        toasts.Invoked += a => UiThread.Run(ui, () => ToastClicked(a));
        toasts.Register();
        model.Launch();
        Install.RegisterLinks();
        // Registers the background argument for restarts, so a relaunch through it stays in the
        // tray.
        Native.RegisterApplicationRestart(BackgroundArgument);

        flyout = new FlyoutWindow(model, this);
        CreateTray();
        // Subscribed only after the flyout and tray exist, because Changed updates the tray icon.
        model.Changed += Changed;
        new Platform.SystemEvents(model, ui).Start();
        new Updates(model, values.GetValueOrDefault("BroadcastUpdateURL"), log.Write).Start();

        // Activations redirected from a second copy arrive here and are moved to the UI thread;
        // the startup activation is handled directly with launched set to true.
        AppInstance.GetCurrent().Activated += (_, e) => UiThread.Run(ui, () => Activated(e, false));
        Activated(AppInstance.GetCurrent().GetActivatedEventArgs(), launched: true);
        // Brings the tray, sign-in prompt, welcome window and tip in line with the model's initial
        // state.
        Changed();
    }

    /// <summary>Brand blue across every control.</summary>
    private void UseBroadcastBlue()
    {
        void Brush(string key, Windows.UI.Color color)
        {
            Resources[key] = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        }

        var accent = Palette.Accent;
        foreach (var old in new[]
        {
            "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3",
            "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3"
        })
        {
            // Matches the Light1 to Light3 keys, which get a fixed lighter colour; the other keys
            // get the accent.
            Resources[old] = old.Contains("Light") ? Palette.Hex(0x4DA0FF, 0xFF) : accent;
        }
        foreach (var keep in new[] { "AccentFillColorDefaultBrush", "AccentFillColorSecondaryBrush", "AccentFillColorTertiaryBrush" })
        {
            Resources[keep] = new Microsoft.UI.Xaml.Media.SolidColorBrush(accent);
        }
        // An empty suffix is the rest state; pointer-over and pressed use lower alpha on the same
        // colour.
        foreach (var (suffix, alpha) in new[] { ("", (byte)0xFF), ("PointerOver", (byte)0xE6), ("Pressed", (byte)0xCC) })
        {
            Brush("AccentButtonBackground" + suffix, Palette.Hex(0x006AFF, alpha));
            Brush("AccentButtonBorderBrush" + suffix, Palette.Hex(0x006AFF, alpha));
            Brush("AccentButtonForeground" + suffix, Microsoft.UI.Colors.White);
            Brush("ToggleSwitchFillOn" + suffix, Palette.Hex(0x006AFF, alpha));
            Brush("ToggleSwitchStrokeOn" + suffix, Palette.Hex(0x006AFF, alpha));
            Brush("ToggleSwitchKnobFillOn" + suffix, Microsoft.UI.Colors.White);
        }

        Brush("NavigationViewSelectionIndicatorForeground", accent);
        var fill = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            MappingMode = Microsoft.UI.Xaml.Media.BrushMappingMode.Absolute,
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 2),
            RelativeTransform = new Microsoft.UI.Xaml.Media.ScaleTransform { ScaleY = -1, CenterY = 0.5 }
        };
        // Both stops sit at offset 1, so the brush changes sharply instead of fading, over a
        // two-unit absolute span that the transform flips vertically.
        fill.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Offset = 1, Color = accent });
        fill.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Offset = 1, Color = Palette.Hex(0xFFFFFF, 0x14) });
        Resources["TextControlBorderBrushFocused"] = fill;
    }

    private void Activated(AppActivationArguments e, bool launched)
    {
        log.Write($"activated: {e.Kind}{(launched ? " (launch)" : "")}");
        switch (e.Kind)
        {
            // Protocol links and notification clicks are handled here, and nothing else is opened
            // for them.
            case ExtendedActivationKind.Protocol when e.Data is IProtocolActivatedEventArgs link:
                OpenLink(link.Uri.AbsoluteUri);
                return;
            case ExtendedActivationKind.AppNotification when e.Data is Microsoft.Windows.AppNotifications.AppNotificationActivatedEventArgs note:
                ToastClicked(note.Arguments);
                return;
        }

        var launchArgs = e.Data is ILaunchActivatedEventArgs launch ? launch.Arguments : "";
        if (launchArgs.Contains("broadcast-recorder://", StringComparison.OrdinalIgnoreCase))
        {
            var index = launchArgs.IndexOf("broadcast-recorder://", StringComparison.OrdinalIgnoreCase);
            OpenLink(launchArgs[index..].Trim().Trim('"'));
            return;
        }
        // The main view opens on every activation except the first launch that carries the
        // background argument.
        if (!launched || !launchArgs.Contains(BackgroundArgument)) OpenMain();
    }

    private void OpenMain()
    {
        // While onboarding, the welcome window takes the place of the flyout.
        if (model.Onboarding) ShowWelcome();
        else flyout.ShowFlyout(focusSearch: true);
    }

    private void OpenLink(string text)
    {
        var link = AppLink.Parse(text);
        // Text that does not parse as a link is ignored.
        if (link == null) return;
        // The action depends on sign-in state, the account and the supported services; any action
        // other than sign-in or connect opens the flyout.
        switch (link.ActionFor(model.SignedIn, model.Me, model.Supported))
        {
            case AppLink.LinkAction.SignIn: ShowWelcome(); break;
            case AppLink.LinkAction.ConnectService connect: model.Connect(connect.Service); break;
            default: flyout.ShowFlyout(focusSearch: true); break;
        }
    }

    private void ToastClicked(IDictionary<string, string> a)
    {
        // A missing action leaves the value null, so it falls to the default branch.
        a.TryGetValue("action", out var action);
        switch (action)
        {
            case "watch" when a.TryGetValue("recording", out var id): model.Open(model.Config.WatchUrl(id)); break;
            case "connect" when a.TryGetValue("service", out var service): model.Connect(new ServiceId(service)); break;
            case "reveal" when a.TryGetValue("file", out var path): model.RevealDownload(new DownloadedFile("", "", path)); break;
            // Only existing .mp4 files are opened, with the shell's default handler. When a case's
            // condition fails, as with watch but no recording id, control reaches default and
            // opens the main view.
            case "play" when a.TryGetValue("file", out var file) && File.Exists(file) && file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase):
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                break;
            // A later action does nothing.
            case "later": break;
            default: OpenMain(); break;
        }
    }

    private void CreateTray()
    {
        Native.AllowDarkMenus();
        // Left click skips the double-click delay, then opens the welcome window while onboarding
        // and otherwise toggles the flyout.
        tray = new TaskbarIcon
        {
            ToolTipText = "Broadcast",
            NoLeftClickDelay = true,
            LeftClickCommand = new Command(() => { if (model.Onboarding) ShowWelcome(); else flyout.Toggle(); }),
            ContextFlyout = TrayMenu(),
            ContextMenuMode = ContextMenuMode.PopupMenu
        };
        UpdateTrayIcon();
        tray.ForceCreate(enablesEfficiencyMode: false);
    }

    private MenuFlyout TrayMenu()
    {
        MenuFlyoutItem Item(string text, Action run) => new()
        {
            Text = text,
            Command = new Command(run)
        };
        return new MenuFlyout
        {
            Items =
            {
                Item("Open Broadcast", OpenMain),
                new MenuFlyoutSeparator(),
                Item("Connect a Service…", ShowServices),
                Item("Account", () => ShowSettings(SettingsWindow.Section.Account)),
                Item("How It Works", ShowHowItWorks),
                Item("Settings", () => ShowSettings()),
                new MenuFlyoutSeparator(),
                Item("Quit Broadcast", Quit)
            }
        };
    }

    private void UpdateTrayIcon()
    {
        // Signed out always shows not recording. For example, signed in and recording on a light
        // taskbar gives TrayDarkRecording.ico, while signed out on a dark taskbar gives
        // TrayLight.ico and the tooltip Broadcast · Sign In.
        var status = model.SignedIn ? model.Status : RecorderStatus.NotRecording;
        // Because of this early return, the taskbar theme is read again only when the status
        // changes.
        if (status == trayStatus) return;
        trayStatus = status;
        var dark = TaskbarIsLight();
        var path = Path.Combine(AppContext.BaseDirectory, "Assets",
            (dark ? "TrayDark" : "TrayLight") + (status == RecorderStatus.Recording ? "Recording" : "") + ".ico");
        tray!.Icon = new System.Drawing.Icon(path);
        tray.ToolTipText = model.SignedIn ? $"Broadcast · {RecorderStatusWords.Label(status)}" : "Broadcast · Sign In";
    }

    private static bool TaskbarIsLight()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        // A missing key or a value that is not an integer counts as a dark taskbar.
        return key?.GetValue("SystemUsesLightTheme") is int v && v == 1;
    }

    private void Changed()
    {
        // The sign-in prompt window is created once a connection is in progress and is then kept.
        if ((model.Connecting != null || model.ConnectFlow != null)) signIn ??= new SignInPromptWindow(model);
        UpdateTrayIcon();
        // The visibility check keeps a welcome window that is already on screen from being
        // presented again on every change.
        if (model.Onboarding && !model.SignedIn && welcome?.AppWindow.IsVisible != true) ShowWelcome();
        if (model.ShowTip)
        {
            // The flag is cleared before the tip shows, so one request shows it once.
            model.ShowTip = false;
            (tip ??= new TipWindow()).ShowNearTray();
        }
    }

    /// <summary>
    /// Passed to WindowsSystem as its activate callback. A visible welcome window comes forward
    /// first, then a visible settings window; otherwise the flyout opens without focusing search.
    /// </summary>
    private void ActivateApp()
    {
        if (welcome?.AppWindow.IsVisible == true) { welcome.Present(); return; }
        if (settings?.AppWindow.IsVisible == true) { settings.Present(); return; }
        flyout.ShowFlyout(focusSearch: false);
    }

    private void ShowWelcome() { (welcome ??= new WelcomeWindow(model)).Present(); }

    public void ShowFlyout() => flyout.ShowFlyout(focusSearch: true);

    public void ShowServices()
    {
        // Each Show method here hides the flyout before opening its own window.
        flyout.Hide();
        // When signed out, the welcome window opens in place of the services page.
        if (!model.SignedIn) { ShowWelcome(); return; }
        ShowSettings(SettingsWindow.Section.Services);
    }

    public void ShowService(ServiceId which)
    {
        flyout.Hide();
        (service ??= new ServiceWindow(model)).Show(which);
    }

    public void ShowHowItWorks()
    {
        flyout.Hide();
        (howItWorks ??= new HowItWorksWindow(model)).Present();
    }

    public void ShowSettings(SettingsWindow.Section section = SettingsWindow.Section.General)
    {
        flyout.Hide();
        (settings ??= new SettingsWindow(model)).Show(section);
    }

    public void Quit()
    {
        if (quitting) return;
        quitting = true;
        log.Write("quitting");
        // The model stops first, then the toast registration and the tray icon are released, and
        // then the application exits.
        model.Quit();
        toasts.Unregister();
        tray?.Dispose();
        Exit();
    }

    private sealed class Command(Action run) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the change event is never raised and its accessors are
        /// empty.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
