using System.Text.Json.Serialization;

namespace Syrinor.Uploader.Core.Storage;

/// <summary>
/// One ledger record. Pending entries are retried once NextTryUtc has passed.
/// </summary>
public sealed class LedgerEntry
{
   public EntryState State { get; set; }
   public string? Sha256 { get; set; }
   public int? UploadId { get; set; }        // server upload id, for skipped/failed
   public string? Reason { get; set; }
   public int Attempts { get; set; }
   public DateTime? NextTryUtc { get; set; }
   public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// What we've already dealt with, keyed by path+size+mtime (no hash: hashing
/// every replay on startup would be slow). A file that changes gets one more look.
/// </summary>
public sealed class Ledger
{
   private readonly UploaderHome _home;
   private readonly Lock _gate = new();
   private Dictionary<string, LedgerEntry> _entries;

   public Ledger(UploaderHome home)
   {
      _home = home;
      _entries = JsonFile.Read<Dictionary<string, LedgerEntry>>(home.LedgerFile) ?? [];
   }

   /// <summary>
   /// Example key: "c:\…\game.sc2replay|123456|638…". The path is lowercased so case-only
   /// differences share a key; any size or write-time change makes a new key.
   /// </summary>
   public static string KeyOf(FileInfo f)
      => $"{f.FullName.ToLowerInvariant()}|{f.Length}|{f.LastWriteTimeUtc.Ticks}";

   public LedgerEntry? Get(string key)
   {
      lock (_gate)
         return _entries.GetValueOrDefault(key);
   }

   public void Set(string key, LedgerEntry entry)
   {
      lock (_gate)
      {
         // This timestamp decides which entries Prune drops first.
         entry.UpdatedUtc = DateTime.UtcNow;
         _entries[key] = entry;
         Prune();
         // Every Set rewrites the whole file while holding the lock.
         JsonFile.Write(_home.LedgerFile, _entries);
      }
   }

   public IReadOnlyList<(string Key, LedgerEntry Entry)> Pending(DateTime nowUtc)
   {
      lock (_gate)
         return _entries
            .Where(e => e.Value.State == EntryState.Pending && (e.Value.NextTryUtc ?? DateTime.MinValue) <= nowUtc)
            .Select(e => (e.Key, e.Value)).ToList();
   }

   public int CountPending()
   {
      lock (_gate)
         return _entries.Count(e => e.Value.State == EntryState.Pending);
   }

   /// <summary>"Retry now": make every pending entry, or those waiting for the given reason, due immediately.</summary>
   public void WakePending(string? reason = null)
   {
      lock (_gate)
      {
         foreach (var v in _entries.Values.Where(v => v.State == EntryState.Pending && (reason is null || v.Reason == reason)))
            v.NextTryUtc = null;
         JsonFile.Write(_home.LedgerFile, _entries);
      }
   }

   /// <summary>Keep the ledger bounded: past 5000 entries, drop the oldest finished ones down to 4000.</summary>
   private void Prune()
   {
      // Example: at 5001 entries, up to 1001 of the oldest non-pending entries go. Pending entries
      // are never removed.
      if (_entries.Count <= 5000) return;

      foreach (var k in _entries
         .Where(e => e.Value.State != EntryState.Pending)
         .OrderBy(e => e.Value.UpdatedUtc)
         .Take(_entries.Count - 4000)
         .Select(e => e.Key).ToList())
         _entries.Remove(k);
   }
}
