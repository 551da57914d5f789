using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>The line-by-line transport to the engine.</summary>
public interface IEngineTransport
{
    /// <summary>
    /// Each call carries one line of the line-by-line transport.
    /// </summary>
    void Send(string line);
    void Close();
}

/// <summary>Everything preference-shaped the shell persists.</summary>
public interface IPreferences
{
    bool KeepAwake { get; set; }
    bool WakeToRecord { get; set; }
    bool NotifyWhenReady { get; set; }
    /// <summary>
    /// A set, so each service appears at most once.
    /// </summary>
    IReadOnlySet<ServiceId> EverSignedIn { get; set; }
    PanelTab PanelTab { get; set; }
    bool KeepOpenShown { get; set; }
}

/// <summary>Downloads a file to a destination, reporting progress as it goes.</summary>
public interface IFileDownloader
{
    /// <summary>
    /// Cancellation is optional; the default token never cancels.
    /// </summary>
    Task Download(Uri url, string destination, Action<double> progress,
        CancellationToken ct = default);
}
