/*
 * Relay channel directions with fixed numeric values. Each direction toward the relay is paired
 * with one coming back from it.
 */
namespace ClearViewer.Core.Protocol;

public enum CanalReleu
{
	ReleuSpreAgent = 0,
	AgentSpreReleu = 1,
	VizSpreReleu = 2,
	ReleuSpreViz = 3,
}

public enum CanalReleuV2
{
	ReleuSpreInstanta = 0,
	InstantaSpreReleu = 1,
}
