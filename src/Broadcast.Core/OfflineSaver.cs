using System.Text;

namespace Broadcast.Core;

/// <summary>
/// Saves one recording's HLS into a private folder as an ordinary local playlist. Nothing
/// downloaded uses the extensions people would expect, so a copied folder can't be played by
/// app-specific imports or general video tools.
/// </summary>
public sealed class OfflineSaver
{
   private readonly HttpClient http;
   private readonly IOfflineSealer sealer;

   public const string PlaylistName = "index.m3u8";
   private const string Sealed = ".sealed";
   private const int Attempts = 3;

   public OfflineSaver(string root, HttpClient http, IOfflineSealer sealer)
   {
      this.http = http;
      this.sealer = sealer;
      Root = root;
      StallLimit = TimeSpan.FromSeconds(60);
      // By default this waits 2 s after the first failed attempt and 4 s after the second. The
      // third failure throws instead of waiting.
      Backoff = attempt => TimeSpan.FromSeconds(attempt * 2);
   }

   public string Root { get; }

   /// <summary>How long one request may go silent before it counts as a stall.</summary>
   public TimeSpan StallLimit { get; init; }

   /// <summary>Wait after the given attempt failed.</summary>
   public Func<int, TimeSpan> Backoff { get; init; }

   private string Folder(string recordingId)
   {
      // A Guid only, so the path part can never be .. or a drive.
      if (!Guid.TryParse(recordingId, out _))
         throw new ArgumentException("a recording id", nameof(recordingId));
      // Lowercased so one Guid in any case maps to one folder, matching the lowercased ids in
      // Sweep.
      return Path.Combine(Root, recordingId.ToLowerInvariant());
   }

   /// <summary>
   /// Downloads, seals and stores the best variant. Its playlist is re-written with local
   /// names, so every player uses one index.m3u8, and every downloaded file has an
   /// extension no importer recognises.
   /// </summary>
   public async Task<long> Save(string recordingId, Uri playlist, Action<double>? progress, CancellationToken ct)
   {
      var dir = Folder(recordingId);
      Directory.CreateDirectory(dir);

      // A previous partial attempt can't be trusted beside a possibly-new playlist.
      File.Delete(Path.Combine(dir, PlaylistName + Sealed));

      var text = await Text(playlist, ct);
      var media = playlist;
      if (text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal))
      {
         // The variant URI is resolved against the master's URL, and segments are later resolved
         // against the variant's.
         media = new Uri(playlist, Hls.BestVariant(text)
            ?? throw new InvalidDataException("no variant"));
         text = await Text(media, ct);
      }
      var (local, files) = Hls.Localize(text);
      // An empty playlist is rejected before any file is written.
      if (files.Count == 0)
         throw new InvalidDataException("no segments");

      var done = 0;
      foreach (var (remote, name) in files)
      {
         var target = Path.Combine(dir, name + Sealed);
         // Files sealed by an earlier attempt are kept, so a resumed save fetches only what is
         // missing. The rename means only complete files exist under the final name.
         if (!File.Exists(target))
         {
            var bytes = await Bytes(new Uri(media, remote), ct);
            var part = target + ".part"; // sealed to a temp, then renamed: no half file can survive
            await Task.Run(() =>
            {
               File.WriteAllBytes(part, sealer.Seal(bytes));
               File.Move(part, target, overwrite: true);
            }, ct);
         }
         done++;
         // Skipped files count too. With 3 of 12 done, progress reports 0.25.
         progress?.Invoke((double)done / files.Count);
      }

      // The playlist is written last and deleted first, so its presence (see Has) means every file
      // it lists is stored.
      await File.WriteAllBytesAsync(Path.Combine(dir, PlaylistName + Sealed),
         sealer.Seal(Encoding.UTF8.GetBytes(local)), ct);
      // Counts sealed bytes on disk, including any leftover .part files.
      return Size(recordingId);
   }

   /// <summary>The decrypted bytes of a stored file, or null if the name is unsafe or
   /// nothing is stored under it.</summary>
   public byte[]? Read(string recordingId, string name)
   {
      // Only names Localize could produce get through, so no separator or .. ever reaches
      // Path.Combine.
      if (!Hls.SafeName(name))
         return null;
      var path = Path.Combine(Folder(recordingId), name + Sealed);
      // Open throws instead of returning null if the file was altered or sealed under another key.
      return File.Exists(path) ? sealer.Open(File.ReadAllBytes(path)) : null;
   }

   public bool Has(string recordingId) =>
      File.Exists(Path.Combine(Folder(recordingId), PlaylistName + Sealed));

   public long Size(string recordingId)
   {
      var dir = Folder(recordingId);
      return Directory.Exists(dir)
         ? new DirectoryInfo(dir).EnumerateFiles().Sum(f => f.Length) : 0;
   }

   public void Remove(string recordingId)
   {
      var dir = Folder(recordingId);
      if (Directory.Exists(dir))
         Directory.Delete(dir, recursive: true);
   }

   public void RemoveAll()
   {
      if (Directory.Exists(Root))
         Directory.Delete(Root, recursive: true);
   }

   /// <summary>Deletes the folder of anything that's no longer saved.</summary>
   public void Sweep(IEnumerable<string> keep)
   {
      if (!Directory.Exists(Root))
         return;
      // Folder names are lowercased Guids, so the kept ids are lowercased before comparing.
      var kept = keep.Select(id => id.ToLowerInvariant()).ToHashSet();
      // The listing is copied first because folders are deleted while it is walked.
      foreach (var folder in Directory.EnumerateDirectories(Root).ToList())
         if (!kept.Contains(Path.GetFileName(folder)))
            try { Directory.Delete(folder, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
   }

   private async Task<string> Text(Uri url, CancellationToken ct) =>
      Encoding.UTF8.GetString(await Bytes(url, ct));

   /// <summary>
   /// One request with stall timeout and retry. A retry restarts the whole file from
   /// byte zero. 401, 403 and 404 fail immediately: the signed link no longer works, so
   /// saving can't succeed.
   /// </summary>
   private async Task<byte[]> Bytes(Uri url, CancellationToken ct)
   {
      // There is no bound in the condition. Each pass returns, throws, or waits, and at most
      // Attempts passes run.
      for (var attempt = 1; ; attempt++)
      {
         using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
         // This timer covers connecting and the headers. Body re-arms it for every read.
         stall.CancelAfter(StallLimit);
         try
         {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
               return await Body(response, stall);

            // These throw even on the first attempt, and none of the retry filters below catches
            // them.
            if (status is 401 or 403 or 404)
               throw new OfflineLinkException(status); // signed link missing or wrong
            // Only 5xx and 429 are retried. On the last attempt any failing status throws.
            if (attempt >= Attempts || !(status >= 500 || status == 429))
               throw new InvalidDataException($"HTTP {status}"); // other permanent codes
         }
         catch (HttpRequestException) when (attempt < Attempts && !ct.IsCancellationRequested)
         {
         }
         catch (IOException) when (attempt < Attempts && !ct.IsCancellationRequested)
         {
         }
         catch (OperationCanceledException) when (!ct.IsCancellationRequested)
         {
            // Outer cancel propagates; inner stall timeout retries.
            if (attempt >= Attempts)
               throw new TimeoutException("saving stalled");
         }
         // The delay uses the outer token, so a cancel during the wait propagates instead of
         // retrying.
         await Task.Delay(Backoff(attempt), ct);
      }
   }

   /// <summary>Reads the body under the stall limit. If nothing moves for that long,
   /// cancels and throws so the caller's retry loop can restart the whole segment.</summary>
   private async Task<byte[]> Body(HttpResponseMessage response, CancellationTokenSource stall)
   {
      await using var stream = await response.Content.ReadAsStreamAsync(stall.Token);
      // The buffer is presized only for a known length below 512,000,000 bytes, which keeps the
      // int cast in range. Otherwise it grows as bytes arrive.
      using var buffer = response.Content.Headers.ContentLength is > 0 and < 512_000_000
         ? new MemoryStream((int)response.Content.Headers.ContentLength!.Value) : new MemoryStream();
      // Reset the stall clock every pass: it must never fire while bytes are flowing.
      var chunk = new byte[81920];
      for (;;)
      {
         stall.CancelAfter(StallLimit);
         // A stall here surfaces as OperationCanceledException, which the retry loop in Bytes
         // handles.
         var read = await stream.ReadAsync(chunk, stall.Token);
         if (read == 0)
            break;
         buffer.Write(chunk, 0, read);
      }

      return buffer.ToArray(); // always a fresh array: a retry never reuses partial bytes
   }
}

/// <summary>The server refused the signed link. Not retryable.</summary>
public sealed class OfflineLinkException(int status) : Exception($"HTTP {status}")
{
   public int Status { get; } = status;
}
