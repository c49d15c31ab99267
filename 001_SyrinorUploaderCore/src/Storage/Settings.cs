namespace Syrinor.Uploader.Core.Storage;

public sealed class Settings
{
   /// <summary>Overrides the server baked into the build.</summary>
   public string? ServerUrl { get; set; }

   /// <summary>Overrides the update feed baked into the build.</summary>
   public string? UpdateUrl { get; set; }

   public bool Paused { get; set; }

   /// <summary>Anything played before this isn't uploaded, so install time doesn't replay history.</summary>
   public DateTime? WatchSinceUtc { get; set; }

   /// <summary>Extra folders to watch, for custom SC2 documents paths the detector misses.</summary>
   public List<string> ExtraReplayFolders { get; set; } = [];

   /// <summary>Sent with each upload.</summary>
   public bool UploadPrivately { get; set; }

   /// <summary>
   /// A missing or corrupt settings.json yields defaults rather than an error.
   /// </summary>
   public static Settings Load(UploaderHome home) => JsonFile.Read<Settings>(home.SettingsFile) ?? new();
   public void Save(UploaderHome home) => JsonFile.Write(home.SettingsFile, this);

   /// <summary>Environment beats config, config beats the baked build default.</summary>
   public string EffectiveServerUrl =>
      (Environment.GetEnvironmentVariable("SYRINOR_SERVER_URL") is { Length: > 0 } env
         ? env
         : string.IsNullOrEmpty(ServerUrl) ? BuildInfo.DefaultServerUrl : ServerUrl)
      .TrimEnd('/');

   /// <summary>
   /// Same precedence and trimming as EffectiveServerUrl.
   /// </summary>
   public string EffectiveUpdateUrl =>
      (Environment.GetEnvironmentVariable("SYRINOR_UPDATE_URL") is { Length: > 0 } env
         ? env
         : string.IsNullOrEmpty(UpdateUrl) ? BuildInfo.DefaultUpdateUrl : UpdateUrl)
      .TrimEnd('/');
}

/// <summary>Build-time defaults, stamped into the assembly as metadata.</summary>
public static class BuildInfo
{
   /// <summary>
   /// Empty when the assembly has no "ServerUrl" metadata, so EffectiveServerUrl is empty if
   /// nothing else is configured.
   /// </summary>
   public static string DefaultServerUrl =>
      typeof(BuildInfo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
         .OfType<System.Reflection.AssemblyMetadataAttribute>()
         .FirstOrDefault(a => a.Key == "ServerUrl")?.Value ?? "";

   public static string DefaultUpdateUrl =>
      typeof(BuildInfo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
         .OfType<System.Reflection.AssemblyMetadataAttribute>()
         .FirstOrDefault(a => a.Key == "UpdateUrl")?.Value ?? "";

   public static string Version => typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
