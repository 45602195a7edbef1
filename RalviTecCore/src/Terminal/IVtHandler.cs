namespace RalviTec.Core.Terminal;

/// <summary>Receives what the terminal parser recognizes: printable runes, control characters,
/// escape, CSI and OSC sequences.</summary>
public interface IVtHandler
{
    /// <summary>
    /// An int holds code points above U+FFFF, which a char cannot.
    /// </summary>
    void Print(int rune);
    void Control(char c);
    void Escape(char intermediate, char final);
    void Csi(char prefix, char intermediate, char final, IReadOnlyList<int[]> p);
    void Osc(string text);
}
