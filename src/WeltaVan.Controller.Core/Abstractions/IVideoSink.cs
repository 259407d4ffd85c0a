namespace WeltaVan.Controller.Core.Abstractions;

/// <summary>UI tarafına kare aktarım adaptörü.</summary>
public interface IVideoSink
{
    /// <summary>Çözülmüş kareyi yukarı verir.</summary>
    void PushFrame(int width, int height, string codec, ReadOnlyMemory<byte> data);
}
