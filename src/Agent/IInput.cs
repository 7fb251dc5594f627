/*
 * An input sink in which mouse events are paired with the target InfoMonitor, while keys, text and
 * clipboard calls take no monitor.
 */
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Agent;

public interface IInput
{
	void Mouse(Mouse m, InfoMonitor monitor);
	void Tasta(Tasta t);
	void Text(string text);
	void Clipboard(string text);
	void ElibereazaTot();
}
