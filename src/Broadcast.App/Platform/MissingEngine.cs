using System;
using System.Threading.Tasks;
using Broadcast.Core;

namespace Broadcast.App.Platform;

/// <summary>
/// Stands in for the recorder when its binary could not be found or started. The
/// sign-in window opens anyway and reports this: one actionable line instead of an
/// unhandled startup exception or a window where sign-in simply does nothing.
/// </summary>
internal sealed class MissingEngine : IEngine
{
    private const string Why = "Broadcast's recorder is missing. Reinstall Broadcast from the website.";

    /// <summary>
    /// Handlers are discarded, not stored: no message is ever raised, and subscribers are not held.
    /// </summary>
    public event Action<EngineMessage>? Message { add { } remove { } }

    public void Start() { }
    public void SetCredential(DeviceCredential credential) { }
    public void SetConditions(EngineConditions conditions) { }

    /// <summary>
    /// Calls the user makes fail with the Why text, so the window shows the reinstall line.
    /// </summary>
    public Task<SignInResult> SignIn(ServiceId service, EngineWindowBounds? window)
        => Task.FromException<SignInResult>(new EngineFailure(Why, false));
    public Task ChooseProfile(ServiceId service, string name)
        => Task.FromException(new EngineFailure(Why, false));
    public void CancelSignIn() { }
    public void ConfirmSignIn() { }
    /// <summary>
    /// Background calls complete quietly, so only user actions surface the failure.
    /// </summary>
    public Task CheckSignIns() => Task.CompletedTask;
    public Task SignOut() => Task.CompletedTask;
    public Task Disconnect(ServiceId service) => Task.FromException(new EngineFailure(Why, false));
    public Task SystemWillSleep() => Task.CompletedTask;
    public Task SystemDidWake() => Task.CompletedTask;
    public void Stop() { }
}
