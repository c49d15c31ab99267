namespace Syrinor.Uploader.Core.Watching;

/// <summary>
/// Watches the replay folders for new games.
/// FileSystemWatcher is the fast path, but FSW is best-effort and does drop
/// events, so a slow periodic rescan backstops it.
/// </summary>
public sealed class ReplayWatcher : IDisposable
{
   private readonly Func<IReadOnlyList<string>> _folders;
   private readonly Action<string> _onFile;
   private readonly List<FileSystemWatcher> _watchers = [];
   private readonly Timer _rescan;

   public ReplayWatcher(Func<IReadOnlyList<string>> folders, Action<string> onFile, TimeSpan rescanEvery)
   {
      _folders = folders;
      _onFile = onFile;
      // The first rescan after 2 seconds catches replays that existed before the watchers started.
      // Timer callbacks run on pool threads, so _onFile can run concurrently with watcher events.
      _rescan = new Timer(_ => Rescan(), null, TimeSpan.FromSeconds(2), rescanEvery);
      Refresh();
   }

   /// <summary>(Re)creates one watcher per current replay folder.</summary>
   public void Refresh()
   {
      // Old watchers are disposed first so a folder still in the list is never watched twice.
      foreach (var w in _watchers) w.Dispose();
      _watchers.Clear();

      foreach (var folder in _folders())
         try
         {
            var watcher = new FileSystemWatcher(folder, "*.SC2Replay")
            {
               IncludeSubdirectories = false,
               NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
               InternalBufferSize = 64 * 1024, // bigger buffer = less chance of dropped events
            };
            // Created, Changed and Renamed all report, so one replay can arrive several times
            // while it is being written; _onFile must tolerate repeats.
            watcher.Created += (_, e) => _onFile(e.FullPath);
            watcher.Changed += (_, e) => _onFile(e.FullPath);
            watcher.Renamed += (_, e) => _onFile(e.FullPath);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
         }
         catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
         {
            // folder vanished or is unreadable right now; the rescan will try again
         }
   }

   public void Rescan()
   {
      foreach (var folder in _folders())
      {
         try
         {
            // Every existing replay is reported on each pass, not only new ones.
            foreach (var file in Directory.EnumerateFiles(folder, "*.SC2Replay"))
               _onFile(file);
         }
         catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
      }
   }

   public void Dispose()
   {
      _rescan.Dispose();
      foreach (var w in _watchers) w.Dispose();
   }
}
