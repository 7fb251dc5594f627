/*
 * A disposable capture source, so its owner must release it. It lists the monitors, and each
 * capture call returns a read-only list of PlacaCapturata items rather than a single image.
 */
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Agent;

public interface ICaptura : IDisposable
{
	IReadOnlyList<InfoMonitor> Monitoare();
	IReadOnlyList<PlacaCapturata> Captureaza(int ecran, bool cadruCheie, int calitateJpeg);
	bool PozitieCursor(int ecran, out int x, out int y);
}
