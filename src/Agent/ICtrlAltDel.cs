/*
 * A single-method contract whose bool result tells the caller whether the attempt succeeded.
 */
namespace ClearViewer.Core.Agent;

public interface ICtrlAltDel
{
	bool TrimiteCtrlAltDel();
}
