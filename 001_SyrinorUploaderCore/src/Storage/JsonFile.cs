using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrinor.Uploader.Core.Storage;

internal static class JsonFile
{
   /// <summary>
   /// Case-insensitive names let hand-edited files with different casing still load.
   /// </summary>
   private static readonly JsonSerializerOptions Opts = new()
   {
      WriteIndented = true,
      PropertyNameCaseInsensitive = true,
   };

   public static T? Read<T>(string path)
   {
      try
      {
         // A missing file returns default (null for reference types) without reading.
         return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Opts) : default;
      }
      catch (Exception e) when (e is JsonException or IOException)
      {
         return default; // corrupt: behave as if absent rather than crash
      }
   }

   public static void Write<T>(string path, T value)
   {
      // write-then-rename so a crash never leaves a half-written file
      var tmp = path + ".tmp";
      File.WriteAllText(tmp, JsonSerializer.Serialize(value, Opts));
      // Overwrite replaces the existing file. A stale .tmp left by an interrupted write is
      // replaced on the next write.
      File.Move(tmp, path, true);
   }
}
