/*
 * Tests the JSON device store against a real file, together with the secret protector it uses for
 * device keys. The tests cover replacement on upsert, renaming, trust, removal, reopening from
 * disk, an unreadable file, and protector round trips and failures.
 */
using WeltaVan.Controller.Core.Devices;
using WeltaVan.Controller.Infrastructure.Security;
using WeltaVan.Controller.Infrastructure.Storage;

namespace WeltaVan.Tests.Infrastructure;

public sealed class DeviceStoreTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, because xUnit makes a new instance per test, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("weltavan-store-").FullName;
    /// <summary>
    /// The first test never creates the devices subfolder, so the store must create it when
    /// writing.
    /// </summary>
    private string Path => System.IO.Path.Combine(_dir, "devices", "devices.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task KeepsDevicesWithTheirKeyProtectedOnDisk()
    {
        var store = new JsonDeviceStore(Path, new DpapiSecretProtector());
        await store.UpsertAsync(new RegisteredDevice { DeviceId = "a", DisplayName = "Phone", DeviceKey = "key-of-phone-a" });
        await store.UpsertAsync(new RegisteredDevice { DeviceId = "b", DisplayName = "Tablet" });
        // A second upsert of "a" replaces its entry rather than adding one, as the later Single
        // count after removing "b" confirms.
        await store.UpsertAsync(new RegisteredDevice { DeviceId = "a", DisplayName = "Phone 2", DeviceKey = "key-of-phone-a" });
        await store.RenameAsync("b", "Kitchen");
        await store.SetTrustedAsync("a", true);

        var onDisk = File.ReadAllText(Path);
        Assert.Contains("Phone 2", onDisk);
        // The device key must not appear in plain text in the saved file.
        Assert.DoesNotContain("key-of-phone-a", onDisk);

        var reopened = new JsonDeviceStore(Path, new DpapiSecretProtector());
        var a = await reopened.GetAsync("a");
        Assert.Equal(("Phone 2", "key-of-phone-a", true), (a!.DisplayName, a.DeviceKey, a.IsTrusted));
        Assert.Equal(new[] { "b:Kitchen", "a:Phone 2" }, (await reopened.GetAllAsync()).Select(d => $"{d.DeviceId}:{d.DisplayName}"));

        await reopened.RemoveAsync("b");
        Assert.Null(await reopened.GetAsync("b"));
        Assert.Single(await reopened.GetAllAsync());
    }

    [Fact]
    public async Task AnUnreadableFileGivesAnEmptyListAndIsNotOverwritten()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, "{ not json");
        var store = new JsonDeviceStore(Path, new DpapiSecretProtector());
        Assert.Empty(await store.GetAllAsync());
        // Reading an unreadable file gives an empty list, but writing throws a JsonException and
        // leaves the file's text untouched.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => store.UpsertAsync(new RegisteredDevice { DeviceId = "a" }));
        Assert.Equal("{ not json", File.ReadAllText(Path));
    }

    [Fact]
    public void ProtectorRoundTripsAndGivesEmptyForCorruptOrForeignText()
    {
        var protector = new DpapiSecretProtector();
        var cipher = protector.Protect("s3cret");
        // Protecting the same text twice gives different ciphertext, and an empty string protects
        // to an empty string.
        Assert.NotEqual(cipher, protector.Protect("s3cret"));
        Assert.Equal("s3cret", protector.Unprotect(cipher));
        Assert.Equal("", protector.Protect(""));

        var changed = Convert.FromBase64String(cipher);
        changed[^1] ^= 1;
        // Flipping one bit, bytes the protector never produced, and text that is not base64 all
        // unprotect to "" instead of throwing.
        Assert.Equal("", protector.Unprotect(Convert.ToBase64String(changed)));
        Assert.Equal("", protector.Unprotect(Convert.ToBase64String(new byte[40])));
        Assert.Equal("", protector.Unprotect("not base64!"));
    }
}
