using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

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
