using System;
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Agent;

/// <summary>Cererea pe care o vede utilizatorul la agent: ce cere un observator la distanță.</summary>
public sealed record CererePrimita(string Sid, string DeLa, byte[] CheieSolicitant, string Nume,
    DrepturiSesiune Drepturi, byte[] Angajament, string Motiv, bool AccesParola = false);

/// <summary>Starea accesului cu parolă.</summary>
public sealed record StareAccesParola(bool Activ, DateTimeOffset? BlocatPana, byte[]? Sare, int Iteratii)
{
    public static readonly StareAccesParola Oprit = new(false, null, null, 0);

    /// <summary>Activ, neblocat, cu sare de 16 octeți și număr pozitiv de iterații.</summary>
    public bool Utilizabil => Activ && !BlocatPana.HasValue && Sare is { Length: ParolaAcces.LungimeSare } && Iteratii > 0;
}

/// <summary>Jurnal care scrie în consolă, cu marcaj de timp.</summary>
public sealed class JurnalConsola : IJurnal
{
    public void Scrie(string mesaj) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mesaj}");
}
