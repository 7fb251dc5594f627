using System.Security.Cryptography;

namespace ClearViewer.Core.Protocol;

/// <summary>Canalul de trimitere și cel de primire ale unei sesiuni, eliberate împreună.</summary>
public sealed class CanaleSesiune : IDisposable
{
    public required CanalTrimitere Trimitere { get; init; }
    public required CanalPrimire Primire { get; init; }

    public void Dispose()
    {
        Trimitere.Dispose();
        Primire.Dispose();
    }
}
