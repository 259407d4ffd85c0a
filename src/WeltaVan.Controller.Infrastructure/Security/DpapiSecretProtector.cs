/*
 * Turns secret strings into Base64 text encrypted with Windows DPAPI for the current user, mixed
 * with a fixed entropy value, and turns them back. Empty input maps to empty output both ways, and
 * any decryption failure also yields an empty string, so callers cannot tell a missing key from an
 * unreadable one.
 */
using System.Security.Cryptography;
using WeltaVan.Controller.Core.Devices;

namespace WeltaVan.Controller.Infrastructure.Security;

/// <summary>
/// Protects device keys with Windows DPAPI (CurrentUser scope) + app entropy.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect must use identical entropy; changing these bytes makes every
    /// previously stored ciphertext fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("WeltaVan.v1.entropy");

    public string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return "";
        var data = System.Text.Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText)) return "";
        try
        {
            var data = Convert.FromBase64String(cipherText);
            var plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return ""; // corrupted or protected by a different user
        }
    }
}
