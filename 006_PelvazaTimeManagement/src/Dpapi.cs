using System.ComponentModel;
using System.Security.Cryptography;

namespace Pelvaza.TimeManagement;

/// <summary>
/// Windows keeps the server token, encrypted, where only that account can open it,
/// through the framework's data protection (DPAPI on Windows; Mono keeps a per-user key).
/// </summary>
public static class Dpapi
{
    public static byte[] Protect(byte[] data) => Run(data, protect: true);
    public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    private static byte[] Run(byte[] data, bool protect)
    {
        // No entropy and the user scope, so the blob is tied to the current user.
        try
        {
            return protect
                ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
                : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
        // A refusal reads as before, a Win32Exception, which ServerLink turns into "join again".
        catch (CryptographicException ex)
        {
            throw new Win32Exception(ex.HResult, ex.Message);
        }
    }
}
