namespace Syrinor.Uploader.Core.Storage;

/// <summary>Where uploader state lives: settings, token, ledger, log.</summary>
public sealed class UploaderHome
{
   public string Dir { get; }
   public string SettingsFile => Path.Combine(Dir, "settings.json");
   public string TokenFile => Path.Combine(Dir, "token.dat");
   public string LedgerFile => Path.Combine(Dir, "ledger.json");
   public string LogFile => Path.Combine(Dir, "uploader.log");

   public UploaderHome(string? dir = null)
   {
      // Precedence: the argument, then SYRINOR_UPLOADER_HOME, then a per-user SYRINORUploader folder under
      // LocalApplicationData.
      Dir = dir
         ?? Environment.GetEnvironmentVariable("SYRINOR_UPLOADER_HOME")
         ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRINORUploader");

      // Created up front so writes under Dir need no directory check; no-op if it exists.
      Directory.CreateDirectory(Dir);
   }
}
