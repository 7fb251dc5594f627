/*
 * Builds and parses the binary frames of the remote-viewing protocol. Byte 0 of every frame is a
 * type byte, followed by a fixed little header and, for some types, a payload. Decodeaza checks
 * length, ranges and sender direction before building a record: tiles and cursor frames may only
 * come from the agent, and input and confirmation frames only from the technician. Control frames
 * carry JSON and go through ValideazaControl, which applies a strict per-sender schema. The
 * Control* builders at the end produce control frames through CodeazaControl, so they share its
 * size limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ClearViewer.Core.Protocol;

/// <summary>Identificatorul de tip din fiecare cadru securizat.</summary>
public static class Mesaje
{
    /// <summary>
    /// Decodeaza switches on these values. 0x1x frames are accepted only from the agent, and 0x2x
    /// and 0x30 frames only from the technician.
    /// </summary>
    public const byte TipControl = 0x01;
    public const byte TipPlaca = 0x10;
    public const byte TipCursorPozitie = 0x11;
    public const byte TipCursorForma = 0x12;
    /// <summary>Mouse: un eveniment pe cadru securizat.</summary>
    public const byte TipMouse = 0x20;
    public const byte TipTasta = 0x21;
    public const byte TipText = 0x22;
    public const byte TipConfirmare = 0x30;

    /// <summary>
    /// ControlMaxim bounds the whole control frame, type byte included, both when encoding and when
    /// decoding. TextUnicodeMaxim bounds only the UTF-8 payload, so a text frame may be up to 4097
    /// bytes.
    /// </summary>
    public const int ControlMaxim = 65536;
    public const int TextUnicodeMaxim = 4096;
    /// <summary>Antetul plăcii.</summary>
    public const int AntetPlaca = 16;
    /// <summary>Antetul cursorului de formă: tip(1) + rezervat(1) + hot_x(2) + hot_y(2) + id_forma(4).</summary>
    public const int AntetCursorForma = 10;
    /// <summary>Flag-urile plăcii: sfîrșit de cadru și cheie.</summary>
    public const byte PlacaSfarsitCadru = 0x01;
    /// <summary>
    /// These are bits of byte 2 in a tile frame, so both set gives 0x03. Decoding rejects a frame
    /// with any other bit set.
    /// </summary>
    public const byte PlacaCheie = 0x02;
    /// <summary>Codul formatului de imagine JPEG.</summary>
    public const byte FormatJpeg = 1;
    /// <summary>Creditele de placă: default și maxim.</summary>
    public const int CrediteImplicite = 2;
    /// <summary>
    /// Upper bound for the "n" field of a technician "credite" message.
    /// </summary>
    public const int CrediteMaxime = 8;
    /// <summary>
    /// Every rejection in this class goes through here with the code "mesaj-invalid" and a short
    /// detail naming the failed frame or field.
    /// </summary>
    private static EroareProtocol Rau(string ce) => new("mesaj-invalid", ce);
    /// <summary>
    /// Inclusive range check on long, so int arguments of either sign fit. For example EU(255, 255)
    /// is true and EU(-1, 255) is false.
    /// </summary>
    private static bool EU(long v, long max) => v >= 0 && v <= max;

    // --------- Codare ---------

    /// <summary>Cadru placa_video (ecran + format de imagine).</summary>
    public static byte[] CodeazaPlaca(Placa p)
    {
        // Ranges are checked before the narrowing casts below. Without this, (byte)256 would
        // silently become 0 and the tile would go to the wrong screen.
        if (!EU(p.Ecran, 255) || !EU(p.Format, 255)) throw Rau("placa");
        if (!EU(p.X, 65535) || !EU(p.Y, 65535) || !EU(p.W, 65535) || !EU(p.H, 65535)
            || p.W == 0 || p.H == 0) throw Rau("placa");
        // An empty payload is refused here, and the decoder mirrors this by requiring more than
        // the 16 header bytes.
        if (p.Date.Length == 0) throw Rau("placa-goala");
        // Layout: type at 0, screen at 1, flags at 2, format at 3, frame number at 4..7, then X,
        // Y, W and H as 16-bit values at 8..15, and the image from 16. A 100-byte JPEG gives a
        // 116-byte frame.
        var brut = new byte[AntetPlaca + p.Date.Length];
        brut[0] = TipPlaca;
        brut[1] = (byte)p.Ecran;
        brut[2] = (byte)((p.SfarsitCadru ? PlacaSfarsitCadru : 0) | (p.Cheie ? PlacaCheie : 0));
        brut[3] = (byte)p.Format;
        Octeti.ScrieU32(brut, 4, p.Cadru);
        Octeti.ScrieU16(brut, 8, p.X);
        Octeti.ScrieU16(brut, 10, p.Y);
        Octeti.ScrieU16(brut, 12, p.W);
        Octeti.ScrieU16(brut, 14, p.H);
        Buffer.BlockCopy(p.Date, 0, brut, AntetPlaca, p.Date.Length);
        return brut;
    }

    /// <summary>Cadru cursor_pozitie (ecran + vizibilitate + coordonate per ecran).</summary>
    public static byte[] CodeazaCursorPozitie(CursorPozitie c)
    {
        // Math.Abs admits -32767..32767 for the signed 16-bit fields, so -32768 is refused even
        // though it would fit.
        if (!EU(c.Ecran, 255) || Math.Abs(c.X) > 32767 || Math.Abs(c.Y) > 32767) throw Rau("cursorPozitie");
        // Eight bytes: type, screen, visible flag (0 or 1), one zero byte at 3, then signed X at 4
        // and Y at 6. The decoder requires exactly this length and a flag of 0 or 1.
        byte[] brut = [TipCursorPozitie, (byte)c.Ecran, c.Vizibil ? (byte)1 : (byte)0, 0, 0, 0, 0, 0];
        Octeti.ScrieI16(brut, 4, c.X);
        Octeti.ScrieI16(brut, 6, c.Y);
        return brut;
    }

    /// <summary>Cadru cursor_forma (punct fierbinte + id de formă + PNG).</summary>
    public static byte[] CodeazaCursorForma(CursorForma c)
    {
        // Byte 1 stays zero. The PNG may be empty, giving a 10-byte frame, which the decoder
        // accepts.
        if (!EU(c.HotX, 65535) || !EU(c.HotY, 65535)) throw Rau("cursorForma");
        var brut = new byte[AntetCursorForma + c.Png.Length];
        brut[0] = TipCursorForma;
        Octeti.ScrieU16(brut, 2, c.HotX);
        Octeti.ScrieU16(brut, 4, c.HotY);
        Octeti.ScrieU32(brut, 6, c.IdForma);
        Buffer.BlockCopy(c.Png, 0, brut, AntetCursorForma, c.Png.Length);
        return brut;
    }

    /// <summary>Mouse — coordonatele sînt RELATIVE la ecranul ales.</summary>
    public static byte[] CodeazaMouse(Mouse m)
    {
        // Enum.IsDefined rejects integers cast into the enums that name no member, before the
        // casts to byte below.
        if (!Enum.IsDefined(m.Actiune) || !Enum.IsDefined(m.Buton)
            || !EU(m.Ecran, 255) || !EU(m.X, 65535) || !EU(m.Y, 65535)) throw Rau("mouse");
        // Rotița trece ca delta Windows (WHEEL_DELTA=120 pe clic): ±32767 acoperă zeci de clicuri.
        if (Math.Abs(m.Delta) > 32767) throw Rau("mouse");
        // Ten bytes: type, screen, action, button, then X at 4, Y at 6, and the signed wheel delta
        // at 8.
        byte[] brut = [TipMouse, (byte)m.Ecran, (byte)m.Actiune, (byte)m.Buton, 0, 0, 0, 0, 0, 0];
        Octeti.ScrieU16(brut, 4, m.X);
        Octeti.ScrieU16(brut, 6, m.Y);
        Octeti.ScrieI16(brut, 8, m.Delta);
        return brut;
    }

    /// <summary>Tastă fizică: scancode set 1, simplu sau cu prefixul extins 0xE0.</summary>
    public static byte[] CodeazaTasta(Tasta t)
    {
        // Zero is refused as a scancode.
        if (!EU(t.Scancode, 65535) || t.Scancode == 0) throw Rau("tasta");
        // The high byte must be 0 (plain code) or 224 (0xE0, extended prefix). For example 0xE01D
        // is accepted and 0x011D throws.
        if (t.Scancode >> 8 is not (0 or 224)) throw Rau("tasta");
        // Byte 1 is 1 for press and 2 for release, byte 4 marks auto-repeat, and byte 5 stays
        // zero.
        byte[] brut = [TipTasta, t.Apasata ? (byte)1 : (byte)2, 0, 0, 0, 0];
        Octeti.ScrieU16(brut, 2, t.Scancode);
        brut[4] = t.Repetare ? (byte)1 : (byte)0;
        return brut;
    }

    /// <summary>Tip_text: UTF-8, cel mult 4096 octeți, nevid.</summary>
    public static byte[] CodeazaText(string text)
    {
        byte[] utf8 = Octeti.Utf8(text);
        // The limit counts bytes, not characters: 2000 characters that take 3 bytes each give 6000
        // bytes and are rejected.
        if (utf8.Length == 0 || utf8.Length > TextUnicodeMaxim) throw Rau("text");
        return Octeti.Concat([TipText], utf8);
    }

    /// <summary>Cadru confirmare {intarziereMs, cadru} în binar.</summary>
    public static byte[] CodeazaConfirmare(Confirmare c)
    {
        // Byte 1 is left zero, the delay is a 16-bit value at 2, and the frame number a 32-bit
        // value at 4.
        var brut = new byte[8];
        brut[0] = TipConfirmare;
        // The delay is clamped rather than rejected, so 70000 is sent as 65535 and a negative
        // value as 0.
        Octeti.ScrieU16(brut, 2, Math.Clamp(c.IntarziereMs, 0, 65535));
        Octeti.ScrieU32(brut, 4, c.Cadru);
        return brut;
    }

    /// <summary>Cadru de control JSON (tip-octet 0x01, max 65536).</summary>
    public static byte[] CodeazaControl(IEnumerable<KeyValuePair<string, object?>> campuri)
    {
        // The size is checked after serialization and includes the type byte, so the JSON itself
        // can be at most 65535 bytes.
        byte[] c = Octeti.Concat([TipControl], JsonJs.Scrie(campuri));
        if (c.Length > ControlMaxim) throw Rau("control-prea-mare");
        return c;
    }

    /// <summary>Cadru de control dintr-un element JSON deja construit.</summary>
    public static byte[] CodeazaControl(JsonElement json)
    {
        // The element's raw text is sent as it stands, without being built again from fields.
        byte[] c = Octeti.Concat([TipControl], Octeti.Utf8(json.GetRawText()));
        if (c.Length > ControlMaxim) throw Rau("control-prea-mare");
        return c;
    }

    // --------- Decodare ---------

    /// <summary>Decodează un cadru cunoscut; cadrele de fișiere le decodează
    /// Fisiere. Un cadru primit din direcția greșită e eroare.</summary>
    public static MesajInterior Decodeaza(ReadOnlySpan<byte> b, Expeditor de)
    {
        // Checked first so that b[0] below always exists.
        if (b.Length < 1) throw Rau("gol");
        // Each binary case below rejects the wrong sender with "directie". Control frames pass the
        // sender on to ValideazaControl instead.
        bool deAgent = de == Expeditor.Agent;
        switch (b[0])
        {
            case TipControl:
                // The size is checked before parsing, so oversized input never reaches the JSON
                // parser. Only JSON and protocol errors are mapped to "control-json"; any other
                // exception propagates.
                if (b.Length > ControlMaxim) throw Rau("control-prea-mare");
                JsonElement json;
                try { json = JsonJs.Parseaza(Octeti.DinUtf8(b[1..])); }
                catch (Exception e) when (e is JsonException or EroareProtocol) { throw Rau("control-json"); }
                return ValideazaControl(json, de);
            case TipPlaca:
                if (!deAgent) throw Rau("directie");
                // At least one image byte must follow the header, matching the encoder's rule
                // against empty tiles.
                if (b.Length <= AntetPlaca) throw Rau("placa");
                int w = Octeti.CitesteU16(b, 12), h = Octeti.CitesteU16(b, 14);
                if (w == 0 || h == 0) throw Rau("placa");
                // Unknown flag bits, for example 0x04, make the frame invalid instead of being
                // ignored.
                if ((b[2] & ~(PlacaSfarsitCadru | PlacaCheie)) != 0) throw Rau("placa-flaguri");
                return new Placa(b[1], (b[2] & PlacaSfarsitCadru) != 0, (b[2] & PlacaCheie) != 0,
                    b[3], Octeti.CitesteU32(b, 4), Octeti.CitesteU16(b, 8), Octeti.CitesteU16(b, 10),
                    w, h, b[AntetPlaca..].ToArray());
            case TipCursorPozitie:
                if (!deAgent) throw Rau("directie");
                // The length must be exactly 8, and the visibility byte must be 0 or 1.
                if (b.Length != 8 || b[2] > 1) throw Rau("cursorPozitie");
                return new CursorPozitie(b[1], b[2] == 1, Octeti.CitesteI16(b, 4), Octeti.CitesteI16(b, 6));
            case TipCursorForma:
                if (!deAgent) throw Rau("directie");
                // A header with no PNG bytes is allowed. Reserved byte 1 is not checked.
                if (b.Length < AntetCursorForma) throw Rau("cursorForma");
                return new CursorForma(
                    Octeti.CitesteU16(b, 2), Octeti.CitesteU16(b, 4), Octeti.CitesteU32(b, 6),
                    b[AntetCursorForma..].ToArray());
            case TipMouse:
                if (deAgent) throw Rau("directie");
                // Action and button bytes above 4 are refused before being cast to their enums.
                if (b.Length != 10 || b[2] > 4 || b[3] > 4)
                    throw Rau("mouse");
                return new Mouse(b[1], (ActiuneMouse)b[2], (ButonMouse)b[3],
                    Octeti.CitesteU16(b, 4), Octeti.CitesteU16(b, 6), Octeti.CitesteI16(b, 8));
            case TipTasta:
                if (deAgent) throw Rau("directie");
                // Exactly 6 bytes, a press/release byte of 1 or 2, and a repeat byte of 0 or 1.
                if (b.Length != 6 || (b[1] != 1 && b[1] != 2) || b[4] > 1) throw Rau("tasta");
                int sc = Octeti.CitesteU16(b, 2);
                // The same scancode rule as in CodeazaTasta, applied on receipt.
                if (sc == 0 || (sc >> 8 is not (0 or 224))) throw Rau("tasta");
                return new Tasta(b[1] == 1, sc, b[4] == 1);
            case TipText:
                if (deAgent) throw Rau("directie");
                // At least one text byte is required, and at most 4096 bytes after the type byte.
                if (b.Length is < 2 or > 1 + TextUnicodeMaxim) throw Rau("text");
                return new TextUnicode(Octeti.DinUtf8(b[1..]));
            case TipConfirmare:
                if (deAgent) throw Rau("directie");
                if (b.Length != 8) throw Rau("confirmare");
                // The offsets match CodeazaConfirmare: frame number at 4, delay at 2.
                return new Confirmare(Octeti.CitesteU32(b, 4), Octeti.CitesteU16(b, 2));
            // File data frames are handed to Fisiere with the whole span, and no direction check
            // is made here.
            case Fisiere.TipFisierDate:
                return Fisiere.DecodeazaDate(b);
        }
        // Any other type byte ends here, and its decimal value is put in the error code.
        throw Rau($"tip-necunoscut-{b[0]}");
    }

    // --------- Validări ---------

    /// <summary>Abaterea de la schemă = mesaj rupt.</summary>
    private static void DoarCampuri(Dictionary<string, JsonElement> o, params string[] permise)
    {
        // Acts as an allowlist only: an extra key rejects the message, while a missing required
        // key is caught later by the field checks.
        foreach (string k in o.Keys)
        {
            if (!permise.Contains(k)) throw Rau("camp-necunoscut-" + k);
        }
    }

    /// <summary>
    /// The accepted values of "motiv" in an agent "stop" message.
    /// </summary>
    internal static readonly string[] MotiveStop = ["utilizator", "tehnician", "inactivitate", "durata-maxima", "revocare", "eroare"];
    /// <summary>
    /// The accepted values of "tip" in an agent "desktop" message.
    /// </summary>
    private static readonly string[] TipuriDesktop = ["utilizator", "winlogon", "blocat"];

    public static MesajControl ValideazaControl(JsonElement json, Expeditor de)
    {
        // A root that is not an object is rejected. A missing or non-string "t" leaves t null,
        // which falls to a default branch and gives "control-necunoscut-".
        Dictionary<string, JsonElement> o = JsonJs.Obiect(json) ?? throw Rau("control");
        string? t = JsonJs.SirSauNull(o, "t");
        // t! holds because every path reaching Ok has matched a non-null t.
        MesajControl Ok() => new(t!, o, json);

        // Messages valid in both directions are handled before the split by sender.
        if (t is "ping" or "pong")
        {
            DoarCampuri(o, "t", "id", "la");
            // The upper bound of "la" is 2^53-1, the largest integer a double represents exactly.
            if (!JsonJs.Intreg(o, "id", 0, 2147483648d, out _) || !JsonJs.Intreg(o, "la", 0, 9007199254740991d, out _))
                throw Rau(t);
            return Ok();
        }
        if (t == "clipboard")
        {
            DoarCampuri(o, "t", "text");
            if (!JsonJs.Sir(o, "text", 0, 60000, out _)) throw Rau("clipboard");
            return Ok();
        }
        // File control messages are validated by Fisiere, which is told whether the agent sent
        // them.
        if (t?.StartsWith("fisiere-", StringComparison.Ordinal) == true)
        {
            Fisiere.ValideazaControl(o, t, de == Expeditor.Agent);
            return Ok();
        }

        // Messages from the technician, each with its own allowed fields and ranges.
        if (de == Expeditor.Tehnician)
        {
            switch (t)
            {
                case "salut":
                    DoarCampuri(o, "t", "versiune", "aplicatie", "parola");
                    if (!JsonJs.Intreg(o, "versiune", 1, 255, out _) || !JsonJs.Sir(o, "aplicatie", 1, 100, out _))
                        throw Rau("salut");
                    // "parola" is optional, but if present it must have the proof's shape checked
                    // by EDovadaParola.
                    if (o.ContainsKey("parola") && !EDovadaParola(JsonJs.SirSauNull(o, "parola")))
                        throw Rau("salut");
                    break;
                case "calitate":
                    DoarCampuri(o, "t", "jpeg", "fpsMaxim");
                    if (!JsonJs.Intreg(o, "jpeg", 10, 95, out _) || !JsonJs.Intreg(o, "fpsMaxim", 1, 60, out _))
                        throw Rau("calitate");
                    break;
                case "credite":
                    DoarCampuri(o, "t", "n");
                    if (!JsonJs.Intreg(o, "n", 1, CrediteMaxime, out _)) throw Rau("credite");
                    break;
                case "monitor":
                    DoarCampuri(o, "t", "ecran");
                    if (!JsonJs.Intreg(o, "ecran", 0, 255, out _)) throw Rau("monitor");
                    break;
                case "reimprospatare":
                case "ctrlAltDel":
                    DoarCampuri(o, "t");
                    break;
                case "inchide":
                    DoarCampuri(o, "t", "motiv");
                    // A close request from the technician must give exactly "tehnician" as its
                    // reason.
                    if (!JsonJs.EgalCuSir(o, "motiv", "tehnician")) throw Rau("inchide");
                    break;
                default:
                    throw Rau("control-necunoscut-" + t);
            }
            return Ok();
        }

        // What remains comes from the agent.
        switch (t)
        {
            case "salut":
                DoarCampuri(o, "t", "versiune", "versiuneAgent", "utilizatorWindows", "drepturi");
                if (!JsonJs.Intreg(o, "versiune", 1, 255, out _)
                    || !JsonJs.Sir(o, "versiuneAgent", 1, 32, out _)
                    || !JsonJs.Sir(o, "utilizatorWindows", 0, 256, out _)) throw Rau("salut");
                // The rights text is valid only if Bilet.DrepturiDinText parses it into a non-null
                // value.
                if (Bilet.DrepturiDinText(JsonJs.SirSauNull(o, "drepturi")) is null) throw Rau("salut");
                break;
            case "monitoare":
                DoarCampuri(o, "t", "lista", "activ");
                // "lista" must be an array of 1 to 16 monitor objects.
                if (o.TryGetValue("lista", out JsonElement lista) is false
                    || lista.ValueKind != JsonValueKind.Array
                    || lista.GetArrayLength() is < 1 or > 16
                    || !JsonJs.Intreg(o, "activ", 0, 255, out _)) throw Rau("monitoare");
                foreach (JsonElement m in lista.EnumerateArray())
                {
                    Dictionary<string, JsonElement> om = JsonJs.Obiect(m) ?? throw Rau("monitoare");
                    // For each monitor, "nume" is optional and every other key is required.
                    // "principal" must be a JSON boolean and "scala" a number from 0.5 to 5.
                    DoarCampuri(om, "ecran", "x", "y", "w", "h", "principal", "scala", "nume");
                    if (!JsonJs.Intreg(om, "ecran", 0, 255, out _)
                        || !JsonJs.Intreg(om, "x", -65535, 65535, out _)
                        || !JsonJs.Intreg(om, "y", -65535, 65535, out _)
                        || !JsonJs.Intreg(om, "w", 1, 65535, out _)
                        || !JsonJs.Intreg(om, "h", 1, 65535, out _)
                        || !om.TryGetValue("principal", out JsonElement pr) || pr.ValueKind is not JsonValueKind.True and not JsonValueKind.False
                        || !om.TryGetValue("scala", out JsonElement sc) || !JsonJs.Numar(sc, out double f) || f < 0.5 || f > 5
                        || om.TryGetValue("nume", out JsonElement nm) && !JsonJs.Sir(nm, 0, 100, out _)) throw Rau("monitoare");
                }
                break;
            case "desktop":
                DoarCampuri(o, "t", "tip");
                // A missing "tip" gives null, which is in neither list, so the message is
                // rejected.
                if (!TipuriDesktop.Contains(JsonJs.SirSauNull(o, "tip"))) throw Rau("desktop");
                break;
            case "drepturi":
                DoarCampuri(o, "t", "drepturi");
                if (Bilet.DrepturiDinText(JsonJs.SirSauNull(o, "drepturi")) is null) throw Rau("drepturi");
                break;
            case "stop":
                DoarCampuri(o, "t", "motiv");
                if (!MotiveStop.Contains(JsonJs.SirSauNull(o, "motiv"))) throw Rau("stop");
                break;
            case "eroare":
                DoarCampuri(o, "t", "cod", "mesaj");
                if (!JsonJs.Sir(o, "cod", 1, 64, out _)
                    || (o.TryGetValue("mesaj", out JsonElement mg) && !JsonJs.Sir(mg, 0, 500, out _))) throw Rau("eroare");
                break;
            default:
                throw Rau("control-necunoscut-" + t);
        }
        return Ok();
    }

    // --------- Constructori ---------

    public static byte[] ControlSalutAgent(string versiuneAgent, string utilizatorWindows, DrepturiSesiune drepturi) =>
        CodeazaControl([
            new("t", "salut"), new("versiune", 1),
            new("versiuneAgent", versiuneAgent), new("utilizatorWindows", utilizatorWindows),
            new("drepturi", Bilet.TextDrepturi(drepturi))]);

    /// <summary>
    /// Builds one object per monitor. Scala is rounded to 4 decimals, and nume is cut to 100
    /// characters, the limit the validator applies.
    /// </summary>
    public static byte[] ControlMonitoare(IReadOnlyList<InfoMonitor> lista, int activ) =>
        CodeazaControl([
            new("t", "monitoare"),
            new("lista", lista.Select(m =>
            {
                var o = new List<KeyValuePair<string, object?>>
                {
                    new("ecran", m.Ecran), new("x", m.X), new("y", m.Y), new("w", m.W), new("h", m.H),
                    new("principal", m.Principal), new("scala", Math.Round(m.Scala, 4)),
                };
                if (m.Nume is not null) o.Add(new("nume", m.Nume.Length > 100 ? m.Nume[..100] : m.Nume));
                return o;
            }).ToList()),
            new("activ", activ)]);

    /// <summary>
    /// Produces a message with "t" and one more field, used by the single-field builders below.
    /// </summary>
    public static byte[] ControlSimplu(string t, string camp, object? valoare) =>
        CodeazaControl([new("t", t), new(camp, valoare)]);

    public static byte[] ControlPingPong(string t, long id, long la) =>
        CodeazaControl([new("t", t), new("id", id), new("la", la)]);

    /// <summary>
    /// The technician greeting always sends version 1, with the password proof as an optional
    /// field.
    /// </summary>
    public static byte[] ControlSalutTehnician(string aplicatie, byte[]? dovadaParola = null)
    {
        var c = new List<KeyValuePair<string, object?>>
        {
            new("t", "salut"), new("versiune", 1), new("aplicatie", aplicatie),
        };
        if (dovadaParola is not null)
        {
            // Only a 32-byte proof is accepted, which base64url encodes without padding as 43
            // characters, the exact shape EDovadaParola requires on receipt.
            if (dovadaParola.Length != ParolaAcces.LungimeCheie) throw new ArgumentException("dovada parolei");
            c.Add(new("parola", Octeti.B64u(dovadaParola)));
        }
        return CodeazaControl(c);
    }

    /// <summary>Forma dovezii de parolă: 32 de octeți codați base64url = 43 de caractere.</summary>
    public static bool EDovadaParola(string? s) =>
        s is { Length: 43 } && s.All(static c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
            or (>= '0' and <= '9') or '-' or '_');

    /// <summary>
    /// The values are not checked here. The receiver accepts jpeg 10..95 and fpsMaxim 1..60 and
    /// rejects the whole message otherwise.
    /// </summary>
    public static byte[] ControlCalitate(int jpeg, int fpsMaxim) =>
        CodeazaControl([new("t", "calitate"), new("jpeg", jpeg), new("fpsMaxim", fpsMaxim)]);

    public static byte[] ControlCredite(int n) => ControlSimplu("credite", "n", n);
    public static byte[] ControlMonitor(int ecran) => ControlSimplu("monitor", "ecran", ecran);
    public static byte[] ControlReimprospatare() => CodeazaControl([new("t", "reimprospatare")]);
    public static byte[] ControlCtrlAltDel() => CodeazaControl([new("t", "ctrlAltDel")]);
    public static byte[] ControlClipboard(string text) => ControlSimplu("clipboard", "text", text);
    public static byte[] ControlPing(long id, long la) => ControlPingPong("ping", id, la);
    public static byte[] ControlPong(long id, long la) => ControlPingPong("pong", id, la);
    /// <summary>
    /// Sends reason "tehnician", the only value ValideazaControl accepts for "inchide".
    /// </summary>
    public static byte[] ControlInchideTehnician() => ControlSimplu("inchide", "motiv", "tehnician");

    public static byte[] ControlEroare(string cod, string? mesaj = null)
    {
        var c = new List<KeyValuePair<string, object?>> { new("t", "eroare"), new("cod", cod) };
        // The message is cut to 500 characters to fit the validator's limit. The code is not
        // shortened, and the receiver requires 1 to 64 for it.
        if (mesaj is not null) c.Add(new("mesaj", mesaj.Length > 500 ? mesaj[..500] : mesaj));
        return CodeazaControl(c);
    }
}
