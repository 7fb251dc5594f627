using System;
using System.Collections.Generic;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Transfer;

/// <summary>Oferta primită: ce listează, scopul, totalul și, opțional, ecranul și poziția.</summary>
public sealed record OfertaPrimita(uint Tid, string Scop, IReadOnlyList<FisierOferit> Lista,
    long Total, int? Ecran, int? X, int? Y);

/// <summary>
/// Decizia pentru o ofertă: acceptată cu dosarul ales, ori refuzată cu motiv.
/// </summary>
public sealed record DecizieOferta(string? Dosar, string? Motiv)
{
    /// <summary>Acceptarea cu dosarul ales.</summary>
    public static DecizieOferta Accept(string dosar) => new(dosar, null);
    /// <summary>Refuzul cu motivul dat.</summary>
    public static DecizieOferta Refuz(string motiv) => new(null, motiv);
}

/// <summary>Eroare la operațiile cu fișiere, cu un cod.</summary>
public sealed class EroareFisiere : Exception
{
    public string Cod { get; }
    public EroareFisiere(string cod, string mesaj) : base(mesaj) { Cod = cod; }
}
