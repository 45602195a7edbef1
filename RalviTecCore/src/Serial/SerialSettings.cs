namespace RalviTec.Core.Serial;

/// <summary>How to drive a serial line: speed, format, flow control, and inter-line delay.</summary>
public sealed record SerialSettings
{
    public const string DefaultFormat = "8N1";

    public int Speed
	{
		get;
			// Speeds outside the list fall back to 9600, e.g. 14400 becomes 9600.
			init
				=> field = Speeds.Contains(value) ? value : 9600;
	} = 9600;

    public string Format
	{
		get;
			// Open reads characters 0 to 2 unchecked, so only listed formats are accepted.
			init
				=> field = Formats.Contains(value) ? value : DefaultFormat;
	} = DefaultFormat;

    public SerialFlow Flow
	{
		get;
			// Undefined values, e.g. an integer cast from a file, become None.
			init
				=> field = Enum.IsDefined(value) ? value : SerialFlow.None;
    } = SerialFlow.None;

    /// <summary>Milliseconds to wait after each line sent, for devices that lose input sent faster.</summary>
    public int LineDelay
	{
		get;
			init
				=> field = LineDelays.Contains(value) ? value : 0;
	} = 0;

    public static IReadOnlyList<int> Speeds { get; } = [300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 1000000, 1500000];

    /// <summary>Data bits, parity, stop bits: the shorthand every terminal program uses.</summary>
    public static IReadOnlyList<string> Formats { get; } = ["8N1", "8E1", "8O1", "8N2", "7E1", "7O1", "7N2"];

    public static IReadOnlyList<int> LineDelays { get; } = [0, 20, 50, 100, 250, 500, 1000];

    /// <summary>
    /// For example "115200 8N1". Flow control and line delay are not shown.
    /// </summary>
    public override string ToString() => $"{Speed} {Format}";
}
