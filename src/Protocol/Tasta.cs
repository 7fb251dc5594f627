/*
 * Keyboard, text and frame-acknowledgement messages; a scancode counts as extended when its bits
 * from 8 up equal 0xE0, e.g. 0xE04B.
 */
using System.Text.Json;

namespace ClearViewer.Core.Protocol;

public sealed record Tasta(bool Apasata, int Scancode, bool Repetare)
    : MesajInterior { public bool Extinsa => (Scancode >> 8) == 0xE0; }

public sealed record TextUnicode(string Text) : MesajInterior;

public sealed record Confirmare(uint Cadru, int IntarziereMs) : MesajInterior;
