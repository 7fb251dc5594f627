/*
 * Interfaces for what the local user sees: consent prompts, verification codes,
 * password-connection notices, transfer progress and a session banner. The consent methods are
 * asynchronous and take both a timeout and a cancellation token, so a prompt can end without an
 * answer.
 */
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Core.Agent;

public interface IUiAccesParola
{
	void NotificaConectareCuParola(string numeAfisat, DrepturiSesiune drepturi);
}

public interface IUiCodVerificare
{
	void ArataCodVerificare(string sid, string cod);
}

public interface IUiConfirmareCod
{
	/// <summary>
	/// Returns a Task&lt;bool&gt; rather than an answer enum, so the result is only confirmed or
	/// not.
	/// </summary>
	Task<bool> ConfirmaCodAsync(string sid, string cod, TimeSpan timeout, CancellationToken ct);
}

public interface IUiFisiere
{
	void TransferSchimbat(string sid, InfoTransfer info);
}

/// <summary>
/// Because it extends IUiSesiune, an implementation must also provide session consent and the
/// banner members.
/// </summary>
public interface IUiInstanta : IUiSesiune
{
	Task<RaspunsConsimtamant> CereConsimtamantIdAsync(CererePrimita cerere, TimeSpan timeout, CancellationToken ct);
}

public interface IUiSesiune
{
	Task<RaspunsConsimtamant> CereConsimtamantAsync(string numeTehnician, string motiv, DrepturiSesiune drepturiCerute, TimeSpan timeout, CancellationToken ct);
	/// <summary>
	/// Takes the callback to run when stopping is requested from the banner, and returns a bool the
	/// caller can check.
	/// </summary>
	bool ArataBanner(string numeTehnician, Action laOprire);
	void AscundeBanner();
}
