/*
 * Provides the identity and pairing primitives for the encrypted link. EphemeralCertificate makes
 * a self-signed RSA certificate and derives a SHA-256 hex thumbprint from its raw DER bytes.
 * PairingCrypto turns a random PIN and that thumbprint into an HMAC proof and checks it in
 * constant time, so the proof is bound to the specific server certificate. TlsFactory wraps a
 * stream in TLS 1.2/1.3. The server presents the certificate, and the client validates only by
 * comparing the server's thumbprint to an optional pinned value.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WeltaVan.Shared.Protocol.Security;

/// <summary>Geçici kimlik — self-signed RSA sertifika.</summary>
public static class EphemeralCertificate
{
    public static X509Certificate2 Create(string commonName = "WeltaVan-Agent", int validDays = 3650)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            $"CN={commonName}",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The certificate is marked as a non-CA end-entity, usable for signing and key
        // encipherment, with both TLS server and client usages.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.1"), // serverAuth
                new Oid("1.3.6.1.5.5.7.3.2")  // clientAuth
            },
            false));

        // Backdating validity by a day keeps the certificate valid for a peer whose clock runs
        // slightly behind.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(validDays);
        var cert = request.CreateSelfSigned(notBefore, notAfter);

        // Private key'in export edilebilir olduğundan emin ol (PFX üzerinden yeniden yükle).
        return LoadExportable(cert);
    }

    public static string Thumbprint(X509Certificate certificate)
    {
        using var sha = SHA256.Create();
        // The hash covers the full DER encoding and is returned as 64 uppercase hex characters.
        // This value is what pinning and the pairing proof use.
        var hash = sha.ComputeHash(certificate.GetRawCertData());
        return Convert.ToHexString(hash);
    }

    private static X509Certificate2 LoadExportable(X509Certificate2 cert)
    {
        // The certificate is round-tripped through PFX with no password so the reloaded copy
        // carries an exportable private key.
        var pfx = cert.Export(X509ContentType.Pfx);
        return new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.Exportable);
    }
}

/// <summary>
/// PIN ile eşleştirme: sunucu sertifika thumbprint'i ve PIN kullanılarak bir HMAC
/// "pairing proof" hesaplanır; karşı taraf aynı HMAC'i hesaplayıp karşılaştırır.
///
/// Yanlış bir sunucuya bağlanılırsa thumbprint uyuşmaz → HMAC eşleşmez.
/// </summary>
public static class PairingCrypto
{
    public static string GeneratePin(int digits = 6)
    {
        var max = (int)Math.Pow(10, digits);
        // The PIN is uniform over 0 to 10^digits minus 1 and zero-padded by the format string. For
        // example, 42 with 6 digits becomes "000042".
        var n = RandomNumberGenerator.GetInt32(0, max);
        return n.ToString(new string('0', digits));
    }

    public static string DeriveProof(string pin, string serverThumbprint)
    {
        // The PIN is the HMAC key, and the data is a fixed prefix plus the thumbprint. The same
        // PIN therefore yields a different proof for a different server certificate.
        var key = Encoding.UTF8.GetBytes(pin);
        var data = Encoding.UTF8.GetBytes("weltavan-pairing|" + serverThumbprint);
        using var hmac = new HMACSHA256(key);
        var mac = hmac.ComputeHash(data);
        return Convert.ToHexString(mac);
    }

    public static bool VerifyProof(string pin, string serverThumbprint, string proof)
    {
        var expected = DeriveProof(pin, serverThumbprint);
        // The comparison is byte-for-byte, so the proof must be the same uppercase hex. Inputs of
        // unequal length return false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(proof));
    }

    /// <summary>
    /// Produces 32 random bytes as 64 hex characters; NewId gives a 32-character GUID without
    /// hyphens.
    /// </summary>
    public static string NewDeviceKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static string NewId() => Guid.NewGuid().ToString("N");
}

public static class TlsFactory
{
    public static async Task<SslStream> AuthenticateServerAsync(Stream inner, X509Certificate2 certificate,
        CancellationToken ct = default)
    {
        // With leaveInnerStreamOpen set to false, disposing the returned SslStream also closes the
        // inner stream.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        var options = new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            ClientCertificateRequired = false,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        };
        await ssl.AuthenticateAsServerAsync(options, ct).ConfigureAwait(false);
        return ssl;
    }

    public static async Task<SslStream> AuthenticateClientAsync(Stream inner, string targetHost,
        string? pinnedThumbprint, Action<string>? onServerThumbprint = null, CancellationToken ct = default)
    {
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, cert, _, _) =>
            {
                if (cert is null) return false;
                var thumb = EphemeralCertificate.Thumbprint(cert);
                onServerThumbprint?.Invoke(thumb);
                if (string.IsNullOrEmpty(pinnedThumbprint)) return true;
                return string.Equals(thumb, pinnedThumbprint, StringComparison.OrdinalIgnoreCase);
            });
        var options = new SslClientAuthenticationOptions
        {
            TargetHost = targetHost,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        };
        await ssl.AuthenticateAsClientAsync(options, ct).ConfigureAwait(false);
        return ssl;
    }
}
