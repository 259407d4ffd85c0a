/*
 * Checks the pairing and transport security helpers. A PIN-based proof must verify only for the
 * same PIN and certificate thumbprint. Random keys and ids must have fixed hex formats. A
 * throwaway certificate must report its SHA-256 thumbprint. A TLS pair over loopback must pass
 * data and refuse a server whose thumbprint differs from the pinned one.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using WeltaVan.Shared.Protocol.Security;
using static WeltaVan.Tests.TestHelpers;

namespace WeltaVan.Tests.Protocol;

public class SecurityTests
{
    [Fact]
    public void ProofVerifiesOnlyWithTheSamePinAndThumbprint()
    {
        var pin = PairingCrypto.GeneratePin();
        Assert.Matches("^[0-9]{6}$", pin);
        var proof = PairingCrypto.DeriveProof(pin, "AB12");
        Assert.True(PairingCrypto.VerifyProof(pin, "AB12", proof));
        // Picks a PIN sure to differ from the generated one, even when that one is 000000.
        Assert.False(PairingCrypto.VerifyProof(pin == "000000" ? "111111" : "000000", "AB12", proof));
        Assert.False(PairingCrypto.VerifyProof(pin, "AB13", proof));
    }

    [Fact]
    public void KeysAndIdsAreRandomHex()
    {
        // Device keys are 64 upper-case hex characters and ids 32 lower-case ones; two calls in a
        // row must differ.
        Assert.Matches("^[0-9A-F]{64}$", PairingCrypto.NewDeviceKey());
        Assert.NotEqual(PairingCrypto.NewDeviceKey(), PairingCrypto.NewDeviceKey());
        Assert.Matches("^[0-9a-f]{32}$", PairingCrypto.NewId());
        Assert.NotEqual(PairingCrypto.NewId(), PairingCrypto.NewId());
    }

    [Fact]
    public void CertificateHasAPrivateKeyAndASha256Thumbprint()
    {
        using var cert = EphemeralCertificate.Create("Test");
        Assert.True(cert.HasPrivateKey);
        Assert.Equal("CN=Test", cert.Subject);
        // Thumbprint is expected to be the SHA-256 hash in the same upper-case hex form
        // GetCertHashString gives.
        Assert.Equal(cert.GetCertHashString(HashAlgorithmName.SHA256), EphemeralCertificate.Thumbprint(cert));
    }

    /// <summary>
    /// Returns the server side as a pending task because both handshakes must run at once; awaiting
    /// the server before starting the client would never finish.
    /// </summary>
    private static async Task<(Task<Stream> server, Stream client)> TlsPairAsync(string? pinned, Action<string>? seen)
    {
        var cert = EphemeralCertificate.Create();
        var (tcpClient, tcpServer) = await LoopbackPairAsync();
        var server = TlsFactory.AuthenticateServerAsync(tcpServer, cert).ContinueWith(t => (Stream)t.Result);
        // The value "server" stands for the certificate's own thumbprint; any other value is
        // pinned as given, and null pins nothing.
        var client = await TlsFactory.AuthenticateClientAsync(tcpClient, "localhost",
            pinned == "server" ? EphemeralCertificate.Thumbprint(cert) : pinned, seen);
        return (server, client);
    }

    [Fact]
    public async Task ClientAndServerTalkOverTlsAndReportTheThumbprint()
    {
        string? seen = null;
        var (serverTask, client) = await TlsPairAsync("server", t => seen = t);
        var server = await serverTask;
        await client.WriteAsync("hi"u8.ToArray());
        var buf = new byte[2];
        await server.ReadExactlyAsync(buf);
        Assert.Equal("hi"u8.ToArray(), buf);
        Assert.Matches("^[0-9A-F]{64}$", seen);
    }

    [Fact]
    public async Task APinnedThumbprintThatDiffersIsRefused() =>
        await Assert.ThrowsAsync<AuthenticationException>(() => TlsPairAsync(new string('0', 64), null));
}
