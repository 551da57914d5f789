/*
 * Declares the contracts the core works through: IEngine for the recording engine, INotifier for
 * posting notices, ISystem for the host machine, and IOfflineSealer for sealing offline bytes. The
 * app drives the engine through its methods and hears back from it only through the Message event.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>The engine's speech, set beside the words the app works in.</summary>
public interface IEngine
{
    event Action<EngineMessage> Message;
    void Start();

    void SetCredential(DeviceCredential credential);
    void SetConditions(EngineConditions conditions);

    /// <summary>
    /// Sign-in takes the same EngineWindowBounds type that ISystem.SignInWindowBounds returns, and
    /// its outcome comes back as a SignInResult.
    /// </summary>
    Task<SignInResult> SignIn(ServiceId service, EngineWindowBounds window);
    Task ChooseProfile(ServiceId service, string name);
    void CancelSignIn();
    void ConfirmSignIn();
    Task CheckSignIns();
    Task SignOut();
    Task Disconnect(ServiceId service);

    Task SystemWillSleep();
    Task SystemDidWake();
    void Stop();
}

public interface INotifier { void Post(AppNotice notice); }

public interface ISystem
{
    void Open(Uri url);
    void SetStartWithWindows(bool on);
    bool StartsWithWindows { get; }

    bool OnACPower { get; }
    bool IsLaptop { get; }
    int DisplayCount { get; }
    int? BatteryPercent { get; }
    string ComputerName { get; }
    EngineWindowBounds SignInWindowBounds();
    void BringToFront(int pid);
    void ActivateApp();
    string DownloadsFolder { get; }
    void Reveal(string file);
    bool ChromeInstalled();
    void SetWakeTimer(DateTimeOffset? at);
    void SetKeepAwake(bool on);
}

public interface IOfflineSealer
{
    /// <summary>
    /// Seal and Open are a pair over raw bytes, and Open takes the sealed form that Seal returns.
    /// </summary>
    byte[] Seal(ReadOnlySpan<byte> plain);
    byte[] Open(ReadOnlySpan<byte> sealedBytes);
}
