/*
 * A minimal logging contract with one method that takes an already formatted message string.
 */
namespace ClearViewer.Core.Agent;

public interface IJurnal
{
	void Scrie(string mesaj);
}
