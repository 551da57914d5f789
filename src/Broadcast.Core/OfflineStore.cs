using System.Text.Json;
using System.Text.Json.Serialization;

namespace Broadcast.Core;

/// <summary>
/// The offline copies on disk: which recordings the user chose to keep, and what happened
/// to each. Found again on the next launch, which is what makes downloads survive quitting.
/// </summary>
public sealed class OfflineStore
{
   private readonly string file, removesFile;

   public OfflineStore(string file)
   {
      this.file = file;
      // The removes list sits beside the store file: offline.json gives offline-removes.json.
      removesFile = Path.Combine(Path.GetDirectoryName(file) ?? "",
         Path.GetFileNameWithoutExtension(file) + "-removes.json");
   }

   /// <summary>Never throws: a store that can't be read is an empty one, not a crash.</summary>
   public State Load()
   {
      try
      {
         var state = !File.Exists(file)
            ? new State()
            : JsonSerializer.Deserialize<State>(File.ReadAllText(file), Json.Options) ?? new State();
         // A recording id gets interpolated into a filesystem path; anything that isn't
         // a Guid never becomes a copy at all.
         return state with
         {
            Copies = (state.Copies ?? []).Where(c => Guid.TryParse(c.RecordingId, out _)).ToList()
         };
      }
      catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
      {
         return new State();
      }
   }

   public void Save(State state)
   {
      Directory.CreateDirectory(Path.GetDirectoryName(file)!);
      // Written to a temp file and then renamed, so a crash mid-write leaves the previous file
      // intact.
      var part = file + ".part";
      File.WriteAllText(part, JsonSerializer.Serialize(state, Json.Options));
      File.Move(part, file, overwrite: true);
   }

   public HashSet<string> LoadRemoves()
   {
      try
      {
         return File.Exists(removesFile)
            ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(removesFile), Json.Options)
                ?.Where(id => Guid.TryParse(id, out _)).ToHashSet() ?? []
            : [];
      }
      catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return []; }
   }

   public void SaveRemoves(IEnumerable<string> ids)
   {
      // Ordinal order means the same set always writes the same file.
      var list = ids.Order(StringComparer.Ordinal).ToList();
      if (list.Count == 0)
      {
         // An empty set removes the file rather than writing an empty list.
         File.Delete(removesFile);
         return;
      }
      Directory.CreateDirectory(Path.GetDirectoryName(removesFile)!);
      var part = removesFile + ".part";
      File.WriteAllText(part, JsonSerializer.Serialize(list, Json.Options));
      File.Move(part, removesFile, overwrite: true);
   }

   /// <summary>Every saved copy becomes a pending remove, and the store file is deleted.</summary>
   public void Abandon()
   {
      var removes = LoadRemoves();
      // Merged with earlier pending removes so none are lost; duplicates collapse in the set.
      removes.UnionWith(Load().Copies.Select(c => c.RecordingId));
      SaveRemoves(removes);
      // Removes are saved before the store is deleted. A crash in between leaves ids listed in
      // both files, never in neither.
      File.Delete(file);
   }

   /// <summary>Everything that has to survive a quit.</summary>
   public sealed record State
   {
      public List<OfflineCopy> Copies { get; init; } = [];

      public DateTimeOffset HighWater { get; init; }

      /// <summary>When the renewal last reached the server; null before it has ever
      /// succeeded.</summary>
      public DateTimeOffset? LastRenewAt { get; init; }

      /// <summary>The last successfully learned plan summary.</summary>
      public SubscriptionInfo? Plan { get; init; }
   }
}
