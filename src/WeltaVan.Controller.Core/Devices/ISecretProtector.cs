namespace WeltaVan.Controller.Core.Devices;

/// <summary>Kalıcı gizli anahtarları DPAPI veya benzeri bir platform mekanizmasıyla şifreler.</summary>
public interface ISecretProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
}
