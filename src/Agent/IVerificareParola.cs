/*
 * An asynchronous password-check contract where every call accepts a cancellation token. The check
 * receives a message and a proof as raw bytes, not a password string.
 */
namespace ClearViewer.Core.Agent;

public interface IVerificareParola
{
	Task<StareAccesParola> StareAsync(CancellationToken ct);
	Task<RezultatParola> VerificaAsync(byte[] mesaj, byte[] dovada, CancellationToken ct);
	Task BlocheazaAsync(TimeSpan durata, CancellationToken ct);
	Task SesiuneActivaAsync(bool activa, CancellationToken ct);
}
