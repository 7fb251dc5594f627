/*
 * A desktop-side executor that combines capture, input and banner operations in one interface.
 * Unlike IInput, Mouse takes no monitor argument here.
 */
using ClearViewer.Core.Agent;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Serviciu;

public interface IExecutorBirou
{
	bool DesktopSecurizat();
	IReadOnlyList<InfoMonitor> Monitoare();
	IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cheie, int jpeg);
	bool PozitieCursor(int ecran, out int x, out int y);
	void Mouse(Mouse m);
	void Tasta(Tasta t);
	void Text(string text);
	void ElibereazaTot();
	bool Banner(string nume, bool control);
	/// <summary>
	/// A read-only property, so callers poll it instead of receiving a callback.
	/// </summary>
	bool OprireCeruta { get; }
}
