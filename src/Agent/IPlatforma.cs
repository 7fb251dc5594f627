/*
 * Platform abstractions split into small interfaces that a host may implement separately.
 * IPlatforma reports the user, creates capture and input objects, and says whether a user is
 * present. The other interfaces add file receiving with clipboard watching, a capture-and-input
 * pair per session, and asynchronous drag capture.
 */
using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Core.Agent;

public interface IPlatforma
{
	string UtilizatorWindows { get; }
	bool UtilizatorPrezent();
	ICaptura CreeazaCaptura();
	IInput CreeazaInput();
}

public interface IPlatformaFisiere
{
	/// <summary>
	/// Both arguments are delegates, so the permission check and the monitor list are read each
	/// time they are invoked rather than fixed at creation.
	/// </summary>
	IPrimireFisiere PrimireTinta(Func<bool> poateControla, Func<IReadOnlyList<InfoMonitor>> monitoare);
	IDisposable UrmaresteClipboard(Action<IReadOnlyList<string>> laFisiereCopiate);
}

public interface IPlatformaSesiune
{
	(ICaptura, IInput) CreeazaPentruSesiune();
}

public interface IPlatformaTragere
{
	Task<IReadOnlyList<string>> CapteazaTragereAsync(CancellationToken ct);
}
