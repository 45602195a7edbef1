namespace RalviTec.Core.Serial;

public enum SerialFlow
{
    /// <summary>
    /// None is 0, so default(SerialFlow) uses no flow control.
    /// </summary>
    None = 0,
    XonXoff = 1,
    RtsCts = 2,
}
