/*
 * These are the JSON shapes the server sends, plus the helpers every API call goes through.
 * Http.Request serializes a body with the shared Json.Options, Http.Join builds the address, and
 * Http.Decode either reads a successful answer as T or throws an ApiException carrying the error
 * body's code, episodes and hours. HttpFileDownloader streams a file through a ".part" name and
 * reports progress as a fraction. DownloadFiles.Unique picks a free local name, and
 * DownloadProgress and DownloadedFile describe a download's state and result.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>
/// String properties default to "", so a field missing from the answer reads as empty rather than
/// null, while Computer stays null when absent.
/// </summary>
public sealed record DeviceResponse {
  [JsonPropertyName("token")] public string Token { get; init; } = "";
  [JsonPropertyName("recorderId")] public string RecorderId { get; init; } = "";
  [JsonPropertyName("computer")] public ComputerInfo? Computer { get; init; }
  public sealed record ComputerInfo(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("platform")] string? Platform
  );
}
public sealed record ApiErrorBody {
  [JsonPropertyName("error")] public string? Error { get; init; }
  [JsonPropertyName("message")] public string? Message { get; init; }
  [JsonPropertyName("episodes")] public int? Episodes { get; init; }
  [JsonPropertyName("hours")] public int? Hours { get; init; }
}
public sealed record RecordingDownload {
  [JsonPropertyName("id")] public string Id { get; init; } = "";
  [JsonPropertyName("state")] public string State { get; init; } = "";
  [JsonPropertyName("fileName")] public string FileName { get; init; } = "";
  [JsonPropertyName("sizeBytes")] public long? SizeBytes { get; init; }
  [JsonPropertyName("url")] public string? Url { get; init; }
}
public sealed record PlaybackLink {
  [JsonPropertyName("recordingId")] public string RecordingId { get; init; } = "";
  [JsonPropertyName("playlistPath")] public string PlaylistPath { get; init; } = "";
  [JsonPropertyName("expiresAt")] public string ExpiresAt { get; init; } = "";
  [JsonPropertyName("live")] public bool Live { get; init; }
  [JsonPropertyName("durationSeconds")] public double? DurationSeconds { get; init; }
  [JsonPropertyName("positionSeconds")] public double? PositionSeconds { get; init; }
  [JsonPropertyName("markers")] public LinkMarkers? Markers { get; init; }
  [JsonPropertyName("liveStartSeconds")] public double? LiveStartSeconds { get; init; }
  public sealed record LinkMarkers {
    [JsonPropertyName("captureRanges")] public IReadOnlyList<CaptureRange>? CaptureRanges { get; init; }
  }
  public sealed record CaptureRange([property: JsonPropertyName("start")] double Start, [property: JsonPropertyName("end")] double End);
}

/// <summary>The one set of JSON rules: camelCase names, the enums and services as their server strings,
/// and a null left out of a body.</summary>
public static class Json {
  public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
  };
}

/// <summary>A request the server refused, with its code and what it said about it.</summary>
public sealed class ApiException(int status, string? code, int? episodes = null, int? hours = null)
  : Exception($"{status} {code}") {
  public int Status { get; } = status;
  public string? Code { get; } = code;
  public int? Episodes { get; } = episodes;
  public int? Hours { get; } = hours;
}

/// <summary>Builds requests and reads answers, one way for every API.</summary>
public static class Http {
  public static HttpRequestMessage Request(HttpMethod method, Uri uri, object? body = null) {
    var request = new HttpRequestMessage(method, uri);
    // Serializing by body.GetType() writes every property of the runtime type, even when the
    // caller passes the body as object or a base type.
    if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json.Options);
    return request;
  }

  public static Uri Join(Uri baseUrl, string path, IEnumerable<KeyValuePair<string, string>>? query = null) {
    var url = baseUrl.ToString().TrimEnd('/') + "/" + path.TrimStart('/');
    if (query is not null && query.Any())
      url += "?" + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));
    return new Uri(url);
  }

  public static async Task<T> Decode<T>(HttpResponseMessage response, CancellationToken ct = default) {
    if (!response.IsSuccessStatusCode) {
      ApiErrorBody? error = null;
      // An error body that isn't JSON is ignored, leaving Code null, so the exception message is
      // just the status and a space; other read failures still propagate.
      try { error = await response.Content.ReadFromJsonAsync<ApiErrorBody>(Json.Options, ct); }
      catch (Exception e) when (e is JsonException or NotSupportedException) { }
      throw new ApiException((int)response.StatusCode, error?.Error, error?.Episodes, error?.Hours);
    }
    // Asking for Empty skips reading the body, for calls whose success answer has no content to
    // decode.
    if (typeof(T) == typeof(Empty)) return (T)(object)new Empty();
    // A body that is the JSON literal null deserializes to null and is turned into a
    // JsonException.
    return await response.Content.ReadFromJsonAsync<T>(Json.Options, ct)
      ?? throw new JsonException("empty answer");
  }
}

/// <summary>Streams a file to a temporary name beside its destination, then moves it into place.</summary>
public sealed class HttpFileDownloader(HttpClient http) : IFileDownloader {
  public async Task Download(Uri url, string destination, Action<double> progress, CancellationToken ct = default) {
    // The partial file sits beside the target, so "a.mp4" streams into "a.mp4.part" and the final
    // move stays within one folder.
    var part = destination + ".part";
    try {
      // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks rather
      // than buffered whole in memory.
      using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
      if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, "download_failed");
      var length = response.Content.Headers.ContentLength;
      await using (var source = await response.Content.ReadAsStreamAsync(ct))
      await using (var target = File.Create(part)) {
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0) {
          await target.WriteAsync(buffer.AsMemory(0, read), ct);
          done += read;
          // Progress is only reported when a positive length is known, and Math.Min caps it at 1
          // if more bytes arrive than declared; 40960 of 81920 bytes reports 0.5.
          if (length is > 0) progress(Math.Min(1, (double)done / length.Value));
        }
      }
      // The move happens only after both streams are disposed and replaces any existing
      // destination. The final progress(1) is sent even when no length was known.
      File.Move(part, destination, overwrite: true);
      progress(1);
    } catch {
      // Any failure, cancellation included, removes the partial file before rethrowing;
      // File.Delete does not throw when the file was never created.
      File.Delete(part);
      throw;
    }
  }
}

public static class DownloadFiles {
  /// <summary>A name free in the folder, from the file-name part of what the server sent:
  /// "Name.mp4", then "Name (2).mp4" and on.</summary>
  public static string Unique(string name, string folder, Func<string, bool>? exists) {
    exists ??= File.Exists;
    // Backslashes become slashes so GetFileName strips a folder part on every platform:
    // "a\\b\\c.mp4" gives "c.mp4".
    var file = Path.GetFileName(name.Replace('\\', '/'));
    // ':' is added because on Unix the invalid-character list holds only '/' and the null
    // character.
    foreach (var bad in Path.GetInvalidFileNameChars().Append(':')) file = file.Replace(bad, '_');
    if (file.Trim('.', ' ').Length == 0) file = "Recording.mp4";
    var stem = Path.GetFileNameWithoutExtension(file);
    var extension = Path.GetExtension(file);
    var path = Path.Combine(folder, file);
    // Numbering starts at 2: with "Name.mp4" and "Name (2).mp4" taken, the result is "Name
    // (3).mp4".
    for (var n = 2; exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}){extension}");
    return path;
  }
}

/// <summary>Where a download stands.</summary>
public abstract record DownloadProgress {
  public sealed record Preparing : DownloadProgress;
  public sealed record Downloading(double Fraction) : DownloadProgress;
  public sealed record Done(string File) : DownloadProgress;
}

/// <summary>A recording's file that finished downloading.</summary>
public sealed record DownloadedFile(string RecordingId, string Name, string File) {
  /// <summary>
  /// A recording with an episode is named with its title, a space, then Words.Episode of its season
  /// and episode; otherwise the title alone is used.
  /// </summary>
  public static DownloadedFile From(LibraryRecording recording, string file) =>
    new(recording.Id, recording.Episode is { } e
      ? recording.Title.Name + " " + Words.Episode(e.Season, e.Episode)
      : recording.Title.Name, file);
}
