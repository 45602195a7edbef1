using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using RalviTec.Core;
using RalviTec.Core.Serial;

namespace RalviTec.App;

// One serial port as the session dialog lists it: what it is called and what it
// is, when a driver says; and the line settings saved for it.
public sealed record SerialTarget(string Port, string Device, SerialSettings? Settings)
{
    /// <summary>
    /// Empty parts are dropped, so a port with no settings and no device shows no separator.
    /// </summary>
    public string Detail => string.Join(" · ",
        new[] { Settings?.ToString() ?? "", Device }.Where(s => s.Length > 0));
}

// The machine's serial ports and who drives them.
internal static class SerialPorts
{
    // The visibility key of the serial ports as a group.
    public const string VisibilityKey = "COM";

    // The port names come from SerialPort.GetPortNames; SetupAPI adds what device
    // each one is, where it says, and a failure there just means no device names.
    public static List<SerialTarget> Find()
    {
        // Names differing only in case are listed once.
        var names = System.IO.Ports.SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (names.Count == 0)
            return [];
        var devices = DeviceNames();
        // No saved settings for any port leaves every Settings null.
        var settings = AppSettings.Load().SerialPorts;
        // Shorter names first, so COM10 comes after COM9 rather than after COM1.
        return names.OrderBy(n => n.Length).ThenBy(static n => n, StringComparer.OrdinalIgnoreCase)
                    .Select(n => new SerialTarget(n,
                                                  devices.GetValueOrDefault(n, ""),
                                                  settings?.GetValueOrDefault(n)))
                    .ToList();
    }

    // Keeps a port's line settings for the next time it is listed.
    public static void SaveSettings(string port, SerialSettings settings)
    {
        var app = AppSettings.Load();
        // The saved ports are copied into a new dictionary with this port set or replaced. A
        // missing set starts empty.
        var all = new Dictionary<string, SerialSettings>(app.SerialPorts ?? new Dictionary<string, SerialSettings>())
            { [port] = settings };
        (app with { SerialPorts = all }).Save();
    }

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode)]
    static extern nint SetupDiGetClassDevs(in Guid deviceClass, string? enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll")]
    static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DeviceInfo info);

    [DllImport("setupapi.dll")]
    static extern nint SetupDiOpenDevRegKey(nint set, in DeviceInfo info, uint scope, uint profile,
                                            uint type, uint access);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode)]
    static extern bool SetupDiGetDeviceRegistryProperty(nint set, in DeviceInfo info, uint property,
                                                        nint type, byte[] buffer, int size, out int needed);

    [DllImport("setupapi.dll")]
    static extern bool SetupDiDestroyDeviceInfoList(nint set);

    // Every present Ports-class device's friendly name, keyed by its port, without
    // the "(COMn)" the name carries and the nuls that pad it.
    static Dictionary<string, string> DeviceNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var portsClass = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        // Only ports that are attached now are enumerated, so unplugged devices get no name.
        nint set = SetupDiGetClassDevs(portsClass, null, 0, DeviceInfoPresent);
        if (set == Invalid)
            return names;
        try
        {
            // The size field must be set before enumerating. The same struct is reused for every
            // index.
            var info = new DeviceInfo { Size = Marshal.SizeOf<DeviceInfo>() };
            // The loop stops at the first index the enumeration rejects, which ends the list.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
            {
                // The handle is owned here, so the device key is closed when the wrapper is
                // disposed.
                using var key = new Microsoft.Win32.SafeHandles.SafeRegistryHandle(
                    SetupDiOpenDevRegKey(set, info, DifGlobal, 0, DeviceKey, 131097), true);
                if (key.IsInvalid)
                    continue;
                using var open = Microsoft.Win32.RegistryKey.FromHandle(key);
                var buffer = new byte[1024];
                string? port = open.GetValue("PortName") as string;
                // A port without a PortName or a friendly name is left out, and Find shows it with
                // no device.
                if (port == null || !SetupDiGetDeviceRegistryProperty(set, info, RegistryPropertyFriendlyName, 0, buffer, buffer.Length, out int size))
                    continue;
                // Math.Min keeps the decode within the buffer. The padding nuls are then trimmed.
                string raw = Encoding.Unicode.GetString(buffer, 0, Math.Min(size, buffer.Length)).TrimEnd('\0');
                // "USB Serial Device (COM3)" becomes "USB Serial Device".
                names[port] = raw.Replace("(" + port + ")", "").Trim();
            }
        }
        finally
        {
            // The device list is released even when a read throws.
            SetupDiDestroyDeviceInfoList(set);
        }
        return names;
    }

    const nint Invalid = -1;
    const uint DeviceInfoPresent = 0x00000002;
    const uint DifGlobal = 1, DeviceKey = 1;
    const uint RegistryPropertyFriendlyName = 12;

    // SP_DEVINFO_DATA.
    [StructLayout(LayoutKind.Sequential)]
    struct DeviceInfo
    {
        public int Size;
        public Guid Class;
        public uint Instance;
        public nint Reserved;
    }
}

// One server the session dialog can connect to, and the group it is listed under.
internal sealed record ServerItem(RalviTec.Core.Team.DatabaseServer Server, string Group = "");
