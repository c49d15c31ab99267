namespace Syrinor.Uploader.Core.Watching;

/// <summary>
/// Finds SC2's Multiplayer replay folders without scanning a whole drive.
/// </summary>
public static class ReplayFolders
{
   /// <summary>Everything we should watch, known locations first, stable order.</summary>
   public static IReadOnlyList<string> Discover(IEnumerable<string> extra, string? documentsOverride = null)
   {
      // Precedence: the explicit argument, then SYRINOR_DOCUMENTS, then the user's Documents folder.
      var documents = documentsOverride
         ?? Environment.GetEnvironmentVariable("SYRINOR_DOCUMENTS")
         ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

      var found = new List<string>();

      var accounts = Path.Combine(documents, "StarCraft II", "Accounts");
      if (Directory.Exists(accounts))
      {
         // Expects Accounts/<region>/<account>/Replays/Multiplayer; only these two levels are
         // enumerated, never deeper.
         foreach (var region in Directory.EnumerateDirectories(accounts))
            foreach (var account in Directory.EnumerateDirectories(region))
            {
               var candidate = Path.Combine(account, "Replays", "Multiplayer");
               if (Directory.Exists(candidate)) found.Add(candidate);
            }
      }

      found.AddRange(extra.Where(Directory.Exists));

      // The case-insensitive dedupe keeps the first occurrence, so an extra folder that was also
      // discovered stays in its discovered position.
      return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
   }

   /// <summary>
   /// Turns whatever the player picked into replay folders.
   /// Picking the Multiplayer folder itself works, so does Accounts, a whole
   /// region or an account, so you never need to know where the folder hides.
   /// </summary>
   public static IReadOnlyList<string> Resolve(string? path)
   {
      try
      {
         if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return [];

         // Trailing separators are trimmed so GetFileName returns the last folder name instead of
         // an empty string.
         var full = Path.GetFullPath(path).TrimEnd('\\', '/');

         // Already a replay folder: done.
         if (Path.GetFileName(full).Equals("Multiplayer", StringComparison.OrdinalIgnoreCase)
             || Directory.EnumerateFiles(full, "*.SC2Replay").Any())
            return [full];

         var found = new List<string>();
         var visited = 0;

         void Walk(string dir, int depth)
         {
            // The picked folder is depth 0; the depth 5 and 4000-directory caps bound a walk
            // started from a drive root.
            if (depth > 5 || visited > 4000) return;
            IEnumerable<string> children;
            try { children = Directory.EnumerateDirectories(dir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

            foreach (var child in children)
            {
               visited++;
               // Only a Multiplayer folder directly under Replays counts; any other folder named
               // Multiplayer is walked into like a normal directory.
               if (Path.GetFileName(child).Equals("Multiplayer", StringComparison.OrdinalIgnoreCase)
                   && Path.GetFileName(Path.GetDirectoryName(child) ?? "").Equals("Replays", StringComparison.OrdinalIgnoreCase))
               {
                  found.Add(child);
                  continue; // don't walk inside replay folders
               }

               Walk(child, depth + 1);
            }
         }

         Walk(full, 0);

         return found;
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
      {
         // A bad path or an unreadable top folder gives an empty list, not an exception.
         return [];
      }
   }
}
