using ClearViewer.Core.Protocol;
using ClearViewer.Core.Transfer;

namespace ClearViewer.Core.Agent;

/// <summary>
/// Transferul de fișiere al unei sesiuni (v2 §7.5), pentru un capăt, în ambele direcții: oferta (și
/// listele care o continuă), răspunsul, bucățile de date ținute în <see cref="Fisiere.Fereastra"/>
/// octeți neconfirmați, gata și anularea. Numerele tid sunt ale expeditorului; „de” din anulare spune
/// al cui e tid-ul.
/// </summary>
public sealed class FisiereSesiune
{
    private readonly Func<byte[], CancellationToken, Task> _trimite;
    private readonly Func<IPrimireFisiere?> _primire;
    private readonly Action<InfoTransfer> _schimbat;
    private readonly bool _liste;
    private readonly object _lacat = new();
    private readonly Dictionary<uint, Transfer> _iesiri = [];
    private readonly Dictionary<uint, Transfer> _intrari = [];
    private uint _ultimulTid;

    /// <param name="trimite">Trimite un mesaj al sesiunii (criptat).</param>
    /// <param name="primire">Cine decide ofertele primite; null le refuză.</param>
    /// <param name="schimbat">Fiecare schimbare a unui transfer.</param>
    /// <param name="liste">Celălalt capăt știe „fisiere-lista” (capabilitatea fisiere2).</param>
    public FisiereSesiune(Func<byte[], CancellationToken, Task> trimite, Func<IPrimireFisiere?> primire,
        Action<InfoTransfer> schimbat, bool liste)
    {
        _trimite = trimite;
        _primire = primire;
        _schimbat = schimbat;
        _liste = liste;
    }

    private sealed class Transfer
    {
        public required uint Tid { get; init; }
        public required bool Iesire { get; init; }
        public required string Scop { get; init; }
        public required List<FisierOferit> Lista { get; init; }
        public long Total { get; set; }
        public long Curent;
        public bool Incheiat { get; set; }
        // ieșire
        public List<SursaFisier> Surse { get; init; } = [];
        public TaskCompletionSource<string?> Raspuns { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Anulare { get; } = new();
        public string? MotivAnulare { get; set; }
        public TaskCompletionSource Progres { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // intrare
        public int Numar { get; init; }
        public (int ecran, int x, int y)? Punct { get; init; }
        public OfertaPrimita? Oferta { get; set; }
        public IPrimireFisiere? Primire { get; set; }
        public string? Dosar { get; set; }
        public string[]? Cai { get; set; }
        public Dictionary<int, FileStream> Deschise { get; } = [];
    }

    private InfoTransfer Info(Transfer t, StareTransfer stare, string? motiv = null) =>
        new(t.Tid, t.Iesire, t.Scop, t.Lista, t.Total, Interlocked.Read(ref t.Curent), stare, motiv!, t.Dosar!, t.Cai!);

    private void Schimba(Transfer t, StareTransfer stare, string? motiv = null)
    {
        var info = Info(t, stare, motiv);
        lock (t)
        {
            if (t.Incheiat) return;
            t.Incheiat = info.Final;
        }
        if (info.Final)
            lock (_lacat) (t.Iesire ? _iesiri : _intrari).Remove(t.Tid);
        try { _schimbat(info); } catch (InvalidOperationException) { }
    }

    // ---------------- ieșire ----------------

    /// <summary>Fișierele și dosarele de trimis; dosarele sunt parcurse în nume relative cu „/”.</summary>
    private static List<SursaFisier> Surse(IReadOnlyList<string> cai)
    {
        var surse = new List<SursaFisier>();
        void Adauga(string cale, string nume)
        {
            if (!Fisiere.NumeValid(nume)) throw new EroareFisiere("nume", "nume netransmisibil: " + nume);
            if (Directory.Exists(cale))
            {
                surse.Add(new SursaFisier(nume, cale, 0, true));
                foreach (var c in Directory.EnumerateFileSystemEntries(cale).Order(StringComparer.Ordinal))
                    Adauga(c, nume + "/" + Path.GetFileName(c));
            }
            else surse.Add(new SursaFisier(nume, cale, new FileInfo(cale).Length));
        }
        foreach (var c in cai) Adauga(c, Path.GetFileName(Path.TrimEndingDirectorySeparator(c)));
        return surse;
    }

    /// <summary>Oferă fișierele, așteaptă răspunsul, trimite bucățile în fereastră, apoi gata.
    /// Întoarce starea finală a transferului.</summary>
    public async Task<InfoTransfer> TrimiteAsync(IReadOnlyList<string> cai, string scop, CancellationToken ct)
    {
        var surse = Surse(cai);
        if (surse.Count == 0 || surse.Count > Fisiere.FisiereMaximeTransfer || (surse.Count > Fisiere.FisiereMaximeOferta && !_liste))
            throw new EroareFisiere("numar", $"{surse.Count} fisiere nu pot fi oferite");
        Transfer t;
        lock (_lacat)
        {
            t = new Transfer
            {
                Tid = ++_ultimulTid, Iesire = true, Scop = scop, Surse = surse,
                Lista = [.. surse.Select(s => new FisierOferit(s.Nume, s.Marime, s.Dosar))], Total = surse.Sum(s => s.Marime),
            };
            _iesiri[t.Tid] = t;
        }
        using var leg = CancellationTokenSource.CreateLinkedTokenSource(ct, t.Anulare.Token);
        try
        {
            var prima = t.Lista.Take(Fisiere.FisiereMaximeOferta).ToList();
            Schimba(t, StareTransfer.Oferit);
            await _trimite(Fisiere.Oferta(t.Tid, scop, prima, total: prima.Count < t.Lista.Count ? (t.Lista.Count, t.Total) : null), leg.Token).ConfigureAwait(false);
            for (int i = prima.Count; i < t.Lista.Count; i += Fisiere.FisiereMaximeOferta)
                await _trimite(Fisiere.Lista(t.Tid, [.. t.Lista.Skip(i).Take(Fisiere.FisiereMaximeOferta)]), leg.Token).ConfigureAwait(false);
            if (await t.Raspuns.Task.WaitAsync(leg.Token).ConfigureAwait(false) is { } refuz)
            {
                Schimba(t, StareTransfer.Refuzat, refuz);
                return Info(t, StareTransfer.Refuzat, refuz);
            }
            Schimba(t, StareTransfer.InCurs);
            long trimis = 0;
            var buf = new byte[Fisiere.BucataMaxima];
            for (int i = 0; i < t.Surse.Count; i++)
            {
                if (t.Surse[i].Dosar) continue;
                await using var f = File.OpenRead(t.Surse[i].Cale);
                for (long offset = 0; offset < t.Surse[i].Marime;)
                {
                    int n = await f.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, t.Surse[i].Marime - offset)), leg.Token).ConfigureAwait(false);
                    if (n == 0) throw new EroareFisiere("citire", "fisierul s-a scurtat: " + t.Surse[i].Cale);
                    await AsteaptaConfirmareaAsync(t, trimis + n - Fisiere.Fereastra, leg.Token).ConfigureAwait(false);
                    await _trimite(Fisiere.CodeazaDate(i, t.Tid, offset, buf.AsSpan(0, n)), leg.Token).ConfigureAwait(false);
                    offset += n;
                    trimis += n;
                }
            }
            await AsteaptaConfirmareaAsync(t, t.Total, leg.Token).ConfigureAwait(false);
            await _trimite(Fisiere.Gata(t.Tid), leg.Token).ConfigureAwait(false);
            Schimba(t, StareTransfer.Gata);
            return Info(t, StareTransfer.Gata);
        }
        catch (OperationCanceledException) when (t.MotivAnulare is not null)
        {
            return Info(t, StareTransfer.Anulat, t.MotivAnulare);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or EroareFisiere)
        {
            var cod = (e as EroareFisiere)?.Cod ?? "citire";
            await TrimiteAnulareaAsync(t.Tid, true, "eroare").ConfigureAwait(false);
            Schimba(t, StareTransfer.Eroare, cod);
            return Info(t, StareTransfer.Eroare, cod);
        }
    }

    /// <summary>Așteaptă până când confirmările ajung la <paramref name="octeti"/>.</summary>
    private static async Task AsteaptaConfirmareaAsync(Transfer t, long octeti, CancellationToken ct)
    {
        while (true)
        {
            var progres = t.Progres.Task;
            if (Interlocked.Read(ref t.Curent) >= octeti) return;
            await progres.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task TrimiteAnulareaAsync(uint tid, bool deLaExpeditor, string motiv)
    {
        try { await _trimite(Fisiere.Anulare(tid, deLaExpeditor, motiv), CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or System.Net.WebSockets.WebSocketException) { }
    }

    private void OpresteIesirea(Transfer t, string motiv)
    {
        lock (t) t.MotivAnulare ??= motiv;
        Schimba(t, StareTransfer.Anulat, motiv);
        try { t.Anulare.Cancel(); } catch (ObjectDisposedException) { }
    }

    // ---------------- intrare ----------------

    /// <summary>Un mesaj de fișiere primit de la celălalt capăt (controalele „fisiere-*” și bucățile).</summary>
    public async Task TrateazaAsync(MesajInterior mesaj, CancellationToken ct)
    {
        if (mesaj is FisierDate d)
        {
            await ScrieAsync(d, ct).ConfigureAwait(false);
            return;
        }
        if (mesaj is not MesajControl c) return;
        var tid = (uint)c.Intreg("tid");
        Transfer? Iesire() { lock (_lacat) return _iesiri.GetValueOrDefault(tid); }
        Transfer? Intrare() { lock (_lacat) return _intrari.GetValueOrDefault(tid); }
        switch (c.T)
        {
            case "fisiere-oferta":
            {
                var lista = Fisiere.ListaDin(c);
                var t = new Transfer
                {
                    Tid = tid, Iesire = false, Scop = c.Sir("scop"), Lista = lista,
                    Numar = c.Campuri.ContainsKey("numar") ? (int)c.Intreg("numar") : lista.Count,
                    Total = c.Campuri.ContainsKey("octeti") ? c.Intreg("octeti") : lista.Sum(f => f.Marime),
                    Punct = c.Campuri.ContainsKey("ecran") ? ((int)c.Intreg("ecran"), (int)c.Intreg("x"), (int)c.Intreg("y")) : null,
                };
                lock (_lacat) _intrari[tid] = t;
                if (t.Lista.Count >= t.Numar) await DecideAsync(t, ct).ConfigureAwait(false);
                break;
            }
            case "fisiere-lista" when Intrare() is { Oferta: null } t:
                t.Lista.AddRange(Fisiere.ListaDin(c));
                if (t.Lista.Count > t.Numar) throw new EroareProtocol("mesaj-invalid", "fisiere-lista");
                if (t.Lista.Count == t.Numar) await DecideAsync(t, ct).ConfigureAwait(false);
                break;
            case "fisiere-raspuns" when Iesire() is { } t:
                t.Raspuns.TrySetResult(c.Campuri["accept"].ValueKind == System.Text.Json.JsonValueKind.True ? null : c.Sir("motiv"));
                break;
            case "fisiere-confirmare" when Iesire() is { } t:
                Interlocked.Exchange(ref t.Curent, Math.Max(Interlocked.Read(ref t.Curent), c.Intreg("octeti")));
                t.Progres.TrySetResult();
                t.Progres = new(TaskCreationOptions.RunContinuationsAsynchronously);
                Schimba(t, StareTransfer.InCurs);
                break;
            case "fisiere-gata" when Intrare() is { Cai: not null } t:
                Termina(t);
                break;
            case "fisiere-anulare" when c.Sir("de") == "destinatar" && Iesire() is { } t:
                OpresteIesirea(t, c.Sir("motiv"));
                break;
            case "fisiere-anulare" when c.Sir("de") == "expeditor" && Intrare() is { } t:
                Curata(t, true);
                Schimba(t, StareTransfer.Anulat, c.Sir("motiv"));
                break;
        }
    }

    /// <summary>Oferta completă merge la <see cref="IPrimireFisiere"/>; acceptată, dosarele se fac și
    /// fiecare nume primește calea finală sub dosarul ales (un nume deja folosit sus primește „ (n)”).</summary>
    private async Task DecideAsync(Transfer t, CancellationToken ct)
    {
        t.Oferta = new OfertaPrimita(t.Tid, t.Scop, t.Lista, t.Total, t.Punct?.ecran, t.Punct?.x, t.Punct?.y);
        Schimba(t, StareTransfer.Oferit);
        t.Primire = _primire();
        string? motiv;
        try
        {
            var decizie = t.Primire?.Decide(t.Oferta) ?? DecizieOferta.Refuz("eroare");
            motiv = decizie.Dosar is null ? decizie.Motiv : null;
            if (decizie.Dosar is not null) t.Cai = CaiFinale(decizie.Dosar, t.Lista);
            t.Dosar = decizie.Dosar;
        }
        catch (EroareFisiere e) { motiv = e.Cod == "nume" ? "nume" : "eroare"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { motiv = "eroare"; }
        if (motiv is not null)
        {
            if (!Fisiere.MotiveRaspuns.Contains(motiv)) motiv = "eroare";
            await _trimite(Fisiere.RaspunsRefuz(t.Tid, motiv), ct).ConfigureAwait(false);
            Schimba(t, StareTransfer.Refuzat, motiv);
            return;
        }
        await _trimite(Fisiere.RaspunsAccept(t.Tid), ct).ConfigureAwait(false);
        Schimba(t, StareTransfer.InCurs);
    }

    private static string[] CaiFinale(string dosar, List<FisierOferit> lista)
    {
        var radacina = Path.GetFullPath(dosar);
        Directory.CreateDirectory(radacina);
        var sus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cai = new string[lista.Count];
        for (int i = 0; i < lista.Count; i++)
        {
            if (!Fisiere.NumeValid(lista[i].Nume)) throw new EroareFisiere("nume", lista[i].Nume);
            var parti = lista[i].Nume.Split('/');
            if (!sus.TryGetValue(parti[0], out var liber)) sus[parti[0]] = liber = NumeLiber(radacina, parti[0]);
            parti[0] = liber;
            var cale = Path.GetFullPath(Path.Combine([radacina, .. parti]));
            if (!cale.StartsWith(radacina + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new EroareFisiere("nume", lista[i].Nume);
            if (lista[i].Dosar) Directory.CreateDirectory(cale);
            cai[i] = cale;
        }
        return cai;
    }

    private static string NumeLiber(string dosar, string nume)
    {
        var rez = nume;
        for (int n = 2; File.Exists(Path.Combine(dosar, rez)) || Directory.Exists(Path.Combine(dosar, rez)); n++)
            rez = $"{Path.GetFileNameWithoutExtension(nume)} ({n}){Path.GetExtension(nume)}";
        return rez;
    }

    /// <summary>O bucată scrisă la offsetul ei și confirmată; ce nu se poate scrie oprește transferul cu
    /// codul <see cref="EroareFisiere"/>.</summary>
    private async Task ScrieAsync(FisierDate d, CancellationToken ct)
    {
        Transfer? t;
        lock (_lacat) t = _intrari.GetValueOrDefault(d.Tid);
        if (t?.Cai is null) return;
        long primit;
        try
        {
            lock (t)
            {
                if (t.Incheiat) return;
                if (d.Index >= t.Lista.Count || t.Lista[d.Index].Dosar || d.Offset + d.Date.Length > t.Lista[d.Index].Marime)
                    throw new EroareFisiere("date", $"bucata {d.Index}@{d.Offset} nu se potriveste cu oferta");
                if (!t.Deschise.TryGetValue(d.Index, out var f))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(t.Cai[d.Index])!);
                    t.Deschise[d.Index] = f = new FileStream(t.Cai[d.Index], FileMode.Create, FileAccess.Write);
                }
                f.Position = d.Offset;
                f.Write(d.Date);
                primit = Interlocked.Add(ref t.Curent, d.Date.Length);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or EroareFisiere)
        {
            var cod = (e as EroareFisiere)?.Cod ?? (e is UnauthorizedAccessException ? "acces" : "scriere");
            Curata(t, true);
            await TrimiteAnulareaAsync(t.Tid, false, "eroare").ConfigureAwait(false);
            Schimba(t, StareTransfer.Eroare, cod);
            return;
        }
        await _trimite(Fisiere.ControlConfirmare(t.Tid, primit), ct).ConfigureAwait(false);
        Schimba(t, StareTransfer.InCurs);
    }

    private void Termina(Transfer t)
    {
        try
        {
            Curata(t, false);
            for (int i = 0; i < t.Lista.Count; i++)
                if (!t.Lista[i].Dosar && !File.Exists(t.Cai![i])) File.Create(t.Cai[i]).Dispose();   // fișierele goale
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Schimba(t, StareTransfer.Eroare, "scriere");
            return;
        }
        Schimba(t, StareTransfer.Gata);
        t.Primire?.Terminat(t.Oferta!, t.Dosar!, t.Cai!);
    }

    /// <summary>Închide fișierele deschise; la anulare le șterge pe cele începute.</summary>
    private static void Curata(Transfer t, bool sterge)
    {
        lock (t)
        {
            foreach (var (i, f) in t.Deschise)
            {
                f.Dispose();
                if (sterge) try { File.Delete(t.Cai![i]); } catch (IOException) { }
            }
            t.Deschise.Clear();
        }
    }

    // ---------------- anulare ----------------

    /// <summary>Oprește un transfer al acestui capăt (ieșire) sau al celuilalt (intrare) și anunță.</summary>
    public async Task AnuleazaAsync(uint tid, bool iesire, string motiv = "utilizator")
    {
        Transfer? t;
        lock (_lacat) t = (iesire ? _iesiri : _intrari).GetValueOrDefault(tid);
        if (t is null) return;
        if (iesire) OpresteIesirea(t, motiv);
        else
        {
            Curata(t, true);
            Schimba(t, StareTransfer.Anulat, motiv);
        }
        await TrimiteAnulareaAsync(tid, iesire, motiv).ConfigureAwait(false);
    }

    /// <summary>Sesiunea se încheie: tot ce rulează se anulează cu „sesiune”.</summary>
    public async Task AnuleazaToateAsync()
    {
        Transfer[] toate;
        lock (_lacat) toate = [.. _iesiri.Values, .. _intrari.Values];
        foreach (var t in toate) await AnuleazaAsync(t.Tid, t.Iesire, "sesiune").ConfigureAwait(false);
    }
}
