using System.Security.Cryptography;
using System.Text;

namespace Syrinor.Uploader.Core.Storage;

/// <summary>
/// The upload token, encrypted with Windows DPAPI for the current user.
/// </summary>
public sealed class TokenStore(UploaderHome home)
{
   public string? Load()
   {
      try
      {
         if (!File.Exists(home.TokenFile)) return null;
         // CurrentUser scope: only the same Windows user can decrypt this file.
         var bytes = ProtectedData.Unprotect(File.ReadAllBytes(home.TokenFile), null, DataProtectionScope.CurrentUser);
         return Encoding.UTF8.GetString(bytes);
      }
      catch (Exception e) when (e is CryptographicException or IOException)
      {
         return null; // corrupt or from another user: treat as signed out
      }
   }

   public void Save(string token)
   {
      var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
      // token.dat holds only the DPAPI output. It is written directly, not through JsonFile's
      // temp-file rename.
      File.WriteAllBytes(home.TokenFile, bytes);
   }

   public void Clear()
   {
      // A missing file is a no-op.
      if (File.Exists(home.TokenFile)) File.Delete(home.TokenFile);
   }
}
