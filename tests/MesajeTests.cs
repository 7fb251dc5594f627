/*
 * Tests the binary message codec, the file-transfer checks and the relay's v1 text messages by
 * feeding each encoder's output back through the matching decoder or parser. Each value is decoded
 * once as coming from the side that should send it, which must succeed, and once from a side or
 * channel that should not, which must fail. Every rejection surfaces as EroareProtocol, except one
 * `ArgumentException` raised by a relay builder. Several assertions match an error code inside the
 * exception message by substring.
 */
using ClearViewer.Core.Protocol;

namespace ClearViewer.Core.Tests;

public class MesajeTests
{
    /// <summary>
    /// Decodes a frame as sent by the given side and fails the test unless the result has type T.
    /// It returns the typed message so callers can compare it with what was encoded.
    /// </summary>
    private static T Dus<T>(byte[] cadru, Expeditor de) => Assert.IsType<T>(Mesaje.Decodeaza(cadru, de));

    [Fact]
    public void FiecareTipSeCodeazaSiSeDecodeaza()
    {
        var placa = new Placa(1, true, true, Mesaje.FormatJpeg, 7, 64, 0, 64, 64, [1, 2, 3]);
        // Assert.Equivalent compares member by member, so the byte payload is compared by content
        // rather than by array reference; types without arrays use Assert.Equal.
        Assert.Equivalent(placa, Dus<Placa>(Mesaje.CodeazaPlaca(placa), Expeditor.Agent));
        // A negative X shows that coordinates come back with their sign.
        Assert.Equal(new CursorPozitie(0, true, -5, 300), Dus<CursorPozitie>(Mesaje.CodeazaCursorPozitie(new(0, true, -5, 300)), Expeditor.Agent));
        Assert.Equivalent(new CursorForma(1, 2, 3, [9]), Dus<CursorForma>(Mesaje.CodeazaCursorForma(new(1, 2, 3, [9])), Expeditor.Agent));
        var mouse = new Mouse(1, ActiuneMouse.Rotita, ButonMouse.Mijloc, 10, 20, -240);
        Assert.Equal(mouse, Dus<Mouse>(Mesaje.CodeazaMouse(mouse), Expeditor.Tehnician));
        // 0xE04B round-trips, but the encoder refuses 0x1E1E (last assertion of the next test), so
        // not every 16-bit code is accepted.
        Assert.Equal(new Tasta(false, 0xE04B, true), Dus<Tasta>(Mesaje.CodeazaTasta(new(false, 0xE04B, true)), Expeditor.Tehnician));
        // Romanian diacritics check that text is not limited to ASCII.
        Assert.Equal("ăîș", Dus<TextUnicode>(Mesaje.CodeazaText("ăîș"), Expeditor.Tehnician).Text);
        Assert.Equal(new Confirmare(9, 15), Dus<Confirmare>(Mesaje.CodeazaConfirmare(new(9, 15)), Expeditor.Tehnician));
        Assert.Equivalent(new FisierDate(2, 5, 100, [4]), Dus<FisierDate>(Fisiere.CodeazaDate(new FisierDate(2, 5, 100, [4])), Expeditor.Tehnician));

        // A monitor at a negative left edge with a fractional scale; the decoder gives a generic
        // MesajControl, so only the length of its "lista" array is checked.
        var monitoare = Dus<MesajControl>(Mesaje.ControlMonitoare([new InfoMonitor(0, -1920, 0, 1920, 1080, true, 1.25, "Stânga")], 0), Expeditor.Agent);
        Assert.Equal(1, monitoare.Campuri["lista"].GetArrayLength());
        // Controls sent by the agent only need to decode as MesajControl with Agent as sender;
        // their fields are not compared.
        foreach (var c in new[] { Mesaje.ControlSalutAgent("1.0.0", "ana", DrepturiSesiune.Vizualizare), Mesaje.ControlSimplu("desktop", "tip", "winlogon"),
                     Mesaje.ControlSimplu("stop", "motiv", "utilizator"), Mesaje.ControlEroare("x", "mesaj"), Mesaje.ControlPong(1, 2) })
            Dus<MesajControl>(c, Expeditor.Agent);
        foreach (var c in new[] { Mesaje.ControlSalutTehnician("viz fisiere", new byte[32]), Mesaje.ControlCalitate(80, 30), Mesaje.ControlCredite(8),
                     Mesaje.ControlMonitor(1), Mesaje.ControlReimprospatare(), Mesaje.ControlCtrlAltDel(), Mesaje.ControlClipboard("t"),
                     Mesaje.ControlPing(1, 2), Mesaje.ControlInchideTehnician() })
            Dus<MesajControl>(c, Expeditor.Tehnician);
    }

    [Fact]
    public void DirectiaGresitaCampulNecunoscutSiValoareaInAfaraIntervaluluiSuntRefuzate()
    {
        // Returns the exception message, which carries the error code the assertions below look
        // for.
        string Cod(byte[] cadru, Expeditor de) => Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(cadru, de)).Message;
        Assert.Contains("directie", Cod(Mesaje.CodeazaPlaca(new Placa(0, true, true, 1, 1, 0, 0, 1, 1, [1])), Expeditor.Tehnician));
        Assert.Contains("directie", Cod(Mesaje.CodeazaTasta(new Tasta(true, 0x1E, false)), Expeditor.Agent));
        // "calitate" is a technician control, so from the agent it is reported as an unknown
        // control whose type is appended to the code.
        Assert.Contains("control-necunoscut-calitate", Cod(Mesaje.ControlCalitate(50, 10), Expeditor.Agent));
        // A control with one extra field "x" is refused, so each control type accepts a fixed set
        // of fields.
        Assert.Contains("camp-necunoscut-x", Cod(Mesaje.CodeazaControl([new("t", "credite"), new("n", 2), new("x", 1)]), Expeditor.Tehnician));
        // The same control is accepted with 80 and 50 above but refused with 5, so quality has a
        // lower bound.
        Assert.Contains("calitate", Cod(Mesaje.ControlCalitate(5, 10), Expeditor.Tehnician));
        Assert.Contains("credite", Cod(Mesaje.ControlCredite(Mesaje.CrediteMaxime + 1), Expeditor.Tehnician));
        // The technician may send "inchide" only in the form built by ControlInchideTehnician;
        // this form with a "motiv" field is refused.
        Assert.Contains("inchide", Cod(Mesaje.ControlSimplu("inchide", "motiv", "utilizator"), Expeditor.Tehnician));
        var mouse = Mesaje.CodeazaMouse(new Mouse(0, ActiuneMouse.Miscare, ButonMouse.Stanga, 1, 1, 0));
        // Overwriting byte 2 of a valid mouse frame with 5 must make decoding fail with a mouse
        // error.
        mouse[2] = 5;
        Assert.Contains("mouse", Cod(mouse, Expeditor.Tehnician));
        Assert.Throws<EroareProtocol>(() => Mesaje.CodeazaTasta(new Tasta(true, 0x1E1E, false)));
    }
}

public class FisiereTests
{
    /// <summary>
    /// Only a relative path with forward slashes passes. Parent references, absolute paths,
    /// backslashes, colons, reserved device names, a trailing dot and a right-to-left override
    /// character are each refused.
    /// </summary>
    [Theory]
    [InlineData("dosar/fisier.txt", true)]
    [InlineData("../afara.txt", false)]
    [InlineData("/absolut", false)]
    [InlineData("a\\b", false)]
    [InlineData("flux:ascuns", false)]
    [InlineData("CON.txt", false)]
    [InlineData("final.", false)]
    [InlineData("factura\u202Etxt.exe", false)]
    public void NumeValid(string nume, bool valid) => Assert.Equal(valid, Fisiere.NumeValid(nume));

    [Fact]
    public void OfertaSeDecodeazaIarScopulSiDirectiaSuntVerificate()
    {
        // The offer holds a directory entry "d" and a file inside it, with the directory listed
        // first.
        var oferta = Fisiere.Oferta(3, "plasare", [new FisierOferit("d", 0, true), new FisierOferit("d/a.txt", 5)], (0, 10, 10), (2, 5));
        var m = Assert.IsType<MesajControl>(Mesaje.Decodeaza(oferta, Expeditor.Tehnician));
        Assert.Equal([new FisierOferit("d", 0, true), new FisierOferit("d/a.txt", 5)], Fisiere.ListaDin(m));
        // The same "plasare" offer is valid from the technician but not from the agent.
        Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(oferta, Expeditor.Agent));
        // The scope "trimitere" is refused from the technician.
        Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(Fisiere.Oferta(3, "trimitere", [new FisierOferit("a", 1)]), Expeditor.Tehnician));
        // Two names that differ only by letter case are refused in one offer.
        Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(Fisiere.Oferta(3, "lipire", [new FisierOferit("a", 1), new FisierOferit("A", 1)]), Expeditor.Tehnician));
        // A request and a refusal reply are both refused when decoded as coming from the agent.
        Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(Fisiere.Cere(1), Expeditor.Agent));
        Assert.Throws<EroareProtocol>(() => Mesaje.Decodeaza(Fisiere.RaspunsRefuz(1, "altceva"), Expeditor.Agent));
    }
}

public class ReleuV1Tests
{
    [Fact]
    public void MesajeleConstruiteTrecPeCanalulLor()
    {
        var cheie = Chei.ExportaPublicaRaw(Chei.GenereazaEcdsa());
        // Each builder's output must parse on the agent-to-relay channel; any mismatch throws and
        // fails the test.
        foreach (var m in new[] { Releu.Autentificare(ScopConexiuneAgent.Control, "agent-1", null, "1.0", new byte[64]),
                     Releu.Autentificare(ScopConexiuneAgent.Date, "agent-1", "sid-1", "1.0", new byte[64]),
                     Releu.RefuzAgent("sid-1", "ocupat"), Releu.HandshakeAgent("sid-1", cheie, new byte[64], "ana"), Releu.InchideAgent("sid-1", "retea") })
            Releu.Parseaza(m, CanalReleu.AgentSpreReleu);
        Assert.Equal("bilet", Releu.Parseaza(Releu.BiletVizualizator("cv1.a.b"), CanalReleu.VizSpreReleu).T);
        // "inchide" is accepted on three channels, not only on one.
        foreach (var canal in new[] { CanalReleu.ReleuSpreAgent, CanalReleu.VizSpreReleu, CanalReleu.ReleuSpreViz })
            Assert.Equal("inchide", Releu.Parseaza(Releu.Inchide("sid-1", "utilizator"), canal).T);
        Assert.Throws<EroareProtocol>(() => Releu.Parseaza(Releu.BiletVizualizator("cv1.a.b"), CanalReleu.AgentSpreReleu));
        // The refusal reason is checked when the message is built, not only when it is parsed.
        Assert.Throws<ArgumentException>(() => Releu.RefuzAgent("sid-1", "oricare"));
    }

    /// <summary>
    /// Each text must be refused on the relay-to-agent channel, because of an extra field, a type
    /// not allowed there or a malformed value.
    /// </summary>
    [Theory]
    [InlineData("{\"t\":\"autentificat\",\"x\":1}")]
    [InlineData("{\"t\":\"bilet\",\"sid\":\"s\"}")]
    [InlineData("{\"t\":\"inchide\",\"sid\":\"s 1\",\"motiv\":\"retea\"}")]
    [InlineData("{\"t\":\"eroare\",\"cod\":\"Mare\"}")]
    public void SetulDeCampuriEInchis(string text) =>
        Assert.Throws<EroareProtocol>(() => Releu.Parseaza(text, CanalReleu.ReleuSpreAgent));
}
