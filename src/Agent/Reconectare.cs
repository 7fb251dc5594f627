/*
 * Computes reconnection pauses and, after a failed connection, runs a background check of the
 * relay that only writes results to the journal. The check parses the address, resolves the host,
 * then tries a TCP connect, with one 5-second limit covering both steps.
 */
using System.Net;
using System.Net.Sockets;

namespace ClearViewer.Core.Agent;

/// <summary>Pauza dintre reconectări: 1 s, dublată la fiecare eșec, cel mult 60 s.</summary>
public static class ReconectareCu
{
    public static readonly TimeSpan DurataMinima = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan DurataMaxima = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Doubles the given pause and caps it at 60 s, e.g. 1, 2, 4, 8, 16, 32, then 60 instead of 64;
    /// a zero input stays zero.
    /// </summary>
    public static TimeSpan Urmatoarea(TimeSpan d) => TimeSpan.FromSeconds(Math.Min(DurataMaxima.TotalSeconds, d.TotalSeconds * 2));
}

/// <summary>După o conexiune eșuată, verifică în fundal dacă gazda releului se rezolvă și dacă portul
/// lui primește o conexiune TCP; rezultatul merge în jurnal.</summary>
public sealed class CercetasConexiuni
{
    public static readonly TimeSpan Limita = TimeSpan.FromSeconds(5);

    private readonly string _adresa;
    private readonly IJurnal _jurnal;

    public CercetasConexiuni(string adresa, IJurnal jurnal)
    {
        _adresa = adresa;
        _jurnal = jurnal;
    }

    /// <summary>
    /// Returns at once and the started task is never awaited.
    /// </summary>
    public void ProbeazaInFundal() => _ = Task.Run(ProbeazaAsync);

    private async Task ProbeazaAsync()
    {
        if (!Uri.TryCreate(_adresa, UriKind.Absolute, out var u) || u.Host.Length == 0)
        {
            _jurnal.Scrie($"diagnostic: adresa releului {_adresa} nu e valida");
            return;
        }
        try
        {
            // One token bounds DNS and connect together, so their combined time is limited.
            using var cts = new CancellationTokenSource(Limita);
            var ip = await Dns.GetHostAddressesAsync(u.Host, cts.Token).ConfigureAwait(false);
            _jurnal.Scrie($"diagnostic: {u.Host} -> {string.Join(", ", ip.Select(a => a.ToString()))}");
            using var tcp = new TcpClient();
            // u.Port is the explicit port or the scheme's default one.
            await tcp.ConnectAsync(ip, u.Port, cts.Token).ConfigureAwait(false);
            _jurnal.Scrie($"diagnostic: portul {u.Port} al releului raspunde");
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            // A timeout arrives as OperationCanceledException and is logged here like a socket
            // failure.
            _jurnal.Scrie($"diagnostic: releul {u.Host}:{u.Port} nu raspunde ({e.Message})");
        }
    }
}
