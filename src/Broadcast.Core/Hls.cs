namespace Broadcast.Core;

/// <summary>
/// Just enough HLS to pick a playlist out of a master and rewrite that playlist to point
/// at local files. The segments are left opaque on purpose.
/// </summary>
public static class Hls
{
   /// <summary>The URI of the highest-bandwidth variant in a master, or null if this
   /// isn't a master at all.</summary>
   public static string? BestVariant(string master)
   {
      string? best = null;
      var bandwidth = -1L;
      var lines = master.Split('\n').Select(l => l.Trim()).ToList();
      for (var i = 0; i < lines.Count; i++)
      {
         if (!lines[i].StartsWith("#EXT-X-STREAM-INF", StringComparison.Ordinal))
            continue;
         var bw = Attribute(lines[i], "BANDWIDTH");
         // A missing or unparsable BANDWIDTH counts as 0. That still beats the starting -1, so
         // unlabelled variants can still be picked.
         var value = bw is not null && long.TryParse(bw, out var n) ? n : 0;
         // The URI is the next non-empty, non-tag line.
         var uri = lines.Skip(i + 1).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'));
         // A strict comparison keeps the earlier variant when two have the same bandwidth.
         if (uri is not null && value > bandwidth)
         {
            bandwidth = value;
            best = uri;
         }
      }
      return best;
   }

   /// <summary>
   /// Rewrites a media playlist so every file it names becomes a file in our own folder.
   /// Returns the rewritten text and what still has to be downloaded. A playlist with a key
   /// is refused rather than saved as something undecryptable.
   /// </summary>
   public static (string Playlist, IReadOnlyList<(string Remote, string Local)> Files) Localize(string media)
   {
      var files = new List<(string, string)>();
      var names = new Dictionary<string, string>();

      string Local(string remote)
      {
         // A URI named twice maps to one local name and is downloaded only once.
         if (names.TryGetValue(remote, out var existing))
            return existing;
         // The query string is dropped before taking the extension, and any extension not on the
         // list becomes .bin.
         var ext = Path.GetExtension(remote.Split('?')[0]).ToLowerInvariant();
         if (ext is not (".mp4" or ".m4s" or ".ts" or ".aac" or ".m4a" or ".vtt"))
            ext = ".bin";
         // Names come from the position in the list: the first file is 00000.mp4 and the eleventh
         // is 00010.ts. These are the five digits SafeName checks for.
         var name = $"{files.Count:D5}{ext}";
         names[remote] = name;
         files.Add((remote, name));
         return name;
      }

      var rewritten = new System.Text.StringBuilder();
      foreach (var raw in media.Split('\n'))
      {
         var line = raw.TrimEnd('\r');
         if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal))
         {
            var uri = Attribute(line, "URI");
            if (uri is not null)
               line = line.Replace($"URI=\"{uri}\"", $"URI=\"{Local(uri)}\"", StringComparison.Ordinal);
         }
         else if (line.StartsWith("#EXT-X-KEY", StringComparison.Ordinal))
         {
            // The first key tag aborts the whole rewrite, so nothing partly localized is returned.
            throw new InvalidDataException("encrypted HLS isn't saved");
         }
         else if (line.Length > 0 && !line.StartsWith('#'))
         {
            // Trimmed, so the same URI with stray spaces still maps to one file.
            line = Local(line.Trim());
         }
         rewritten.Append(line).Append('\n');
      }
      return (rewritten.ToString(), files);
   }

   /// <summary>A file name that can only have come out of <see cref="Localize"/>.</summary>
   public static bool SafeName(string name) =>
      name is "index.m3u8"
      || (name.Length is >= 7 and <= 10
          && name[..5].All(char.IsAsciiDigit) && name[5] == '.'
          && name[6..].All(char.IsAsciiLetterOrDigit));

   private static string? Attribute(string line, string key)
   {
      var start = line.IndexOf(key + "=", StringComparison.Ordinal);
      if (start < 0)
         return null;
      var rest = line[(start + key.Length + 1)..];
      if (rest.StartsWith('"'))
      {
         var end = rest.IndexOf('"', 1);
         // An unterminated quoted value yields null rather than the rest of the line.
         return end > 0 ? rest[1..end] : null;
      }
      var comma = rest.IndexOf(',');
      return comma >= 0 ? rest[..comma] : rest;
   }
}
