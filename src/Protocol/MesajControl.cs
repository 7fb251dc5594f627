/*
 * Control messages keep their type tag, their fields and the raw JSON. The getters fall back to 0,
 * 0.0 or an empty string when JsonJs yields no usable value, so callers never get null.
 * InfoMonitor describes one screen's bounds and scale.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace ClearViewer.Core.Protocol;

public sealed record MesajControl(string T, Dictionary<string, JsonElement> Campuri, JsonElement Json)
    : MesajInterior
{
    public long Intreg(string camp)
    {
        return JsonJs.Intreg(Campuri, camp, double.MinValue, double.MaxValue, out var v) ? v : 0L;
    }

    public double Numar(string camp)
    {
        return Campuri.TryGetValue(camp, out var t) && JsonJs.Numar(t, out var d) ? d : 0.0;
    }

    public string Sir(string camp)
    {
        return JsonJs.SirSauNull(Campuri, camp) ?? "";
    }
}

public sealed record InfoMonitor(
    int Ecran, int X, int Y, int W, int H,
    bool Principal, double Scala, string? Nume = null);
