using System;
using System.Collections.Generic;
using System.Text;

namespace RalviTec.Core.Terminal;

/// <summary>
///     The virtual terminal's parser: bytes in, <see cref="IVtHandler"/> calls out. An ECMA-48 state machine;
///     UTF-8 is decoded here so that printable codepoints leave the parser as one call each. Bytes that don't fit
///     into any running sequence are dropped.
/// </summary>
/// <remarks>
///     ESC in the middle of a sequence restarts it instead of being swallowed. DCS/SOS/PM/APC content is skipped
///     up to ST.
/// </remarks>
public sealed class VtParser
{
    /// <summary>Parameters past this count are dropped.</summary>
    private const int MaxParams = 32;

    /// <summary>Parameter values are clamped to this.</summary>
    private const int MaxValue = 65535;

    /// <summary>OSC strings are collected at most this long.</summary>
    private const int MaxOsc = 4096;

    private enum State { Ground, Escape, Csi, CsiIgnore, Osc, OscEscape, IgnoreString, IgnoreStringEscape }

    private IVtHandler handler;

    public VtParser(IVtHandler handler)
    {
        this.handler = handler;
        // Invalid bytes become replacement characters instead of throwing.
        decoder = new UTF8Encoding(false, false).GetDecoder();
        // Room above MaxOsc for characters completed from bytes the decoder held over from the
        // previous chunk.
        chars = new char[MaxOsc + 4];
    }

    private readonly System.Text.Decoder decoder;
    private readonly char[] chars;     // decoder scratch buffer — nothing escapes the Feed call frame
    private readonly StringBuilder osc = new();
    private readonly List<int[]> @params = [];
    private readonly List<int> sub = [];        // parameter being entered, subparameters accumulate
    private State state = State.Ground;
    private char prefix;                        // private parameter marker (< = > ?)
    private char intermediate;                  // intermediate byte (0x20–0x2f), last wins
    private char high;                          // pending high surrogate (0 = none)
    private int value;                          // parameter being entered, -1 = no digits yet

    /// <summary>Feed raw terminal output.</summary>
    public void Feed(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            // Chunks are capped at MaxOsc bytes so their decoded characters always fit the scratch
            // buffer.
            var chunk = data[..Math.Min(MaxOsc, data.Length)];
            // With flush off, a UTF-8 sequence split across Feed calls is finished on the next
            // call.
            var count = decoder.GetChars(chunk, chars, flush: false);
            for (var i = 0; i < count; i++) Next(chars[i]);
            data = data[chunk.Length..];
        }
    }

    private void Next(char c)
    {
        switch (state)
        {
            // String states run before the shared ESC and CAN/SUB checks, because here ESC may
            // begin the ST terminator.
            case State.Osc:                     // BEL or C1 ST (0x9c) ends the string
                if (c == 7 || c == 0x9c) { EndOsc(); return; }
                if (c == 27) { state = State.OscEscape; return; }
                if (c == 24 || c == 26)         // CAN/SUB abort everywhere
                { state = State.Ground; return; }
                // not OSC strings: dropped
                if (osc.Length == 0 && c == 'R')
                { state = State.Ground; return; }
                // Once the text is P plus six hex digits, a further hex digit leaves the string
                // without dispatching it.
                if (osc.Length == 7 && osc[0] == 'P' && char.IsAsciiHexDigit(c) && IsHex(1))
                { state = State.Ground; return; }
                // Longer text is cut at MaxOsc characters but still dispatched.
                if (osc.Length < MaxOsc) osc.Append(c);
                return;
            case State.OscEscape:
                // The OSC is dispatched whether or not ESC is followed by a backslash. Any other
                // character starts a new escape sequence and is processed again.
                EndOsc();
                if (c != '\\') { BeginEscape(); Next(c); }
                return;
            case State.IgnoreString:
                if (c == 27) { state = State.IgnoreStringEscape; return; }
                // Content is dropped. BEL does not end these strings.
                if (c == 24 || c == 26 || c == 0x9c) { state = State.Ground; return; }
                return;
            case State.IgnoreStringEscape:
                if (c == '\\') { state = State.Ground; return; }
                BeginEscape(); Next(c); return;
        }

        // Prefix, intermediate and a pending high surrogate are discarded. Collected CSI
        // parameters are reset only when the next CSI begins.
        if (c == 27) { BeginEscape(); return; }           // restarts a sequence in any state
        if (c == 24 || c == 26) { state = State.Ground; return; }   // CAN/SUB abort everywhere

        // Inside CSI a C0 control runs without disturbing the parameters collected so far.
        if (c < 0x20) { handler.Control(c); return; }     // C0 controls: execute without state change
        if (c == 0x7f) return;

        switch (state)
        {
            case State.Ground:
                PrintChar(c);
                break;
            case State.Escape:
                OnEscape(c);
                break;
            case State.Csi:
                OnCsi(c);
                break;
            case State.CsiIgnore:
                if (c is >= '@' and <= '~') state = State.Ground;
                break;
        }
    }

    /// <summary>UTF-16 → codepoints: surrogate pairs joined, C1 controls (U+0080–U+009F) dropped.</summary>
    private void PrintChar(char c)
    {
        // A second high surrogate replaces the pending one.
        if (char.IsHighSurrogate(c)) { high = c; return; }
        if (char.IsLowSurrogate(c))
        {
            // A low surrogate with no pending high half is dropped.
            if (high != 0) handler.Print(char.ConvertToUtf32(high, c));
            high = '\0';
            return;
        }
        high = '\0';
        // The decoder yields these from two-byte UTF-8. In string states 0x9c is checked before
        // reaching here.
        if (c is >= (char)0x80 and <= (char)0x9f) return;
        handler.Print(c);
    }

    /// <summary>Enter the escape state with the sequence's markers cleared.</summary>
    private void BeginEscape()
    {
        state = State.Escape;
        // Clearing high also drops a surrogate pair that an escape sequence splits.
        prefix = intermediate = high = '\0';
    }

    private void OnEscape(char c)
    {
        switch (c)
        {
            case >= ' ' and <= '/':            // intermediate (0x20–0x2f)
                intermediate = c;
                return;
            // With an intermediate present, these characters dispatch as ordinary escape finals.
            case '[' or ']' or 'P' or 'X' or '^' or '_' when intermediate == 0:
                state = c switch
                {
                    '[' => State.Csi,
                    ']' => State.Osc,
                    _ => State.IgnoreString     // DCS (P), SOS (X), PM (^), APC (_)
                };
                if (state == State.Csi) { @params.Clear(); sub.Clear(); value = -1; }
                else if (state == State.Osc) osc.Clear();
                return;
        }
        state = State.Ground;
        // Characters above '~' end the sequence without dispatch.
        if (c <= '~') handler.Escape(intermediate, c);  // final byte: dispatch
    }

    private void OnCsi(char c)
    {
        switch (c)
        {
            case >= '0' and <= '9':             // value
                // -1 counts as 0 before the digit is added. "70000" reaches 70000 at its fifth
                // digit and is clamped to 65535. Later digits keep it there.
                value = Math.Min(MaxValue, Math.Max(0, value) * 10 + (c - '0'));
                break;
            case ':':                           // subparameter separator
                // A subparameter with no digits is stored as -1. Subparameters past MaxParams are
                // dropped.
                if (sub.Count < MaxParams) sub.Add(value);
                value = -1;
                break;
            case ';':                           // ends the parameter
                EndParam();
                break;
            // A prefix is accepted at any position, and the last one wins.
            case >= '<' and <= '?':
                prefix = c;                     // < = > ? private parameter characters
                break;
            case >= '@' and <= '~':             // final: execute
                // At least one entry is always added, so "CSI m" yields [[-1]] and "CSI 1;2:3m"
                // yields [[1],[2,3]].
                EndParam();                     // pending digits count as a parameter
                state = State.Ground;
                // The list is reused and cleared when the next CSI begins, so a handler keeping it
                // must copy it.
                handler.Csi(prefix, intermediate, c, @params);
                break;
            case >= ' ' and <= '/':
                intermediate = c;
                break;
            // Only characters above '~' get here.
            default:                            // anything else: skip to the final byte
                state = State.CsiIgnore;
                break;
        }
    }

    private void EndParam()
    {
        // A trailing separator adds an empty parameter, so "1;" yields [[1],[-1]].
        sub.Add(value);
        // Parameters past MaxParams are dropped, but the subparameter state is still reset.
        if (@params.Count < MaxParams) @params.Add(sub.ToArray());
        sub.Clear();
        value = -1;
    }

    /// <summary>Ends an OSC string and hands its text to the handler.</summary>
    private void EndOsc()
    {
        state = State.Ground;
        // The handler gets the text without its terminator.
        handler.Osc(osc.ToString());
    }

    /// <summary>Whether the collected OSC text consists of hex digits from the given index on.</summary>
    private bool IsHex(int from)
    {
        for (var i = from; i < osc.Length; i++) if (!char.IsAsciiHexDigit(osc[i])) return false;
        return true;
    }
}
