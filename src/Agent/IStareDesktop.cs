/*
 * Describes the desktop the agent runs on, with stop and banner controls; three members have
 * default bodies.
 */
namespace ClearViewer.Core.Agent;

/// <summary>Starea desktopului pe care rulează agentul.</summary>
public interface IStareDesktop
{
    string TipDesktop { get; }

    bool DesktopIndisponibil { get; }

    bool OprireCeruta { get; }

    void SeteazaBanner(string nume, bool control);

    /// <summary>
    /// Defaults report no startup help, no unavailability reason and no pending warning.
    /// </summary>
    bool AjutorInPornire => false;

    string MotivIndisponibil => "";

    string? PreiaAvertizare() => null;
}
