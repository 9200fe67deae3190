// Stand-in for DorvoRixBluetooth, the launch monitor's native Bluetooth plug-in, and for the
// device behind it (not their code). While scanning it reports one device; connecting to that
// name reports state 2 and disconnecting state 0. Reading 86602003-… gives the firmware versions
// as {"mmi":…,"lm":…} (a null one left out) and 86602001-… the serial number; a written
// OS-version command (0x92) is answered on 86602102-… with the OS version. Other notifications
// are sent with Notify.
// Callbacks come from a worker thread, as a plug-in's do.
using System;
using System.Text;
using System.Threading.Tasks;

public static class DorvoRixBluetooth
{
    public delegate void ScanResultHandler(string addr, int addrLength, string name, int nameLength, int rssi);
    public delegate void ConnectionStateChangedHandler(int state);
    public delegate void CharacteristicValueChangedHandler(string uuid, int uuidLength, string value, int valueLength);

    const string k_NotifyUUID = "86602102-6b7e-439a-bdd1-489a3213e9bb";
    const string k_VersionUUID = "86602003-6b7e-439a-bdd1-489a3213e9bb";
    const string k_SerialUUID = "86602001-6b7e-439a-bdd1-489a3213e9bb";
    const string k_DeviceAddress = "C4:DE:E2:10:20:30";

    /// <summary>
    /// The device's advertised name; null means no device is powered on.
    /// </summary>
    public static string DeviceName { get; set; } = "DorvoRix-LM";
    public static string MMIVersion { get; set; } = "1.2.0";
    public static string LMVersion { get; set; } = "1.8.30";
    public static string OSVersion { get; set; } = "1.1";
    public static string SerialNumber { get; set; } = "DRX2400017";

    static ScanResultHandler s_ScanResult;
    static ConnectionStateChangedHandler s_ConnectionStateChanged;
    static CharacteristicValueChangedHandler s_CharacteristicValueChanged;
    static volatile bool s_Scanning;
    static volatile bool s_Connected;
    static readonly object s_Lock = new object();
    static Task s_Callbacks = Task.CompletedTask;

    /// <summary>
    /// Raises a callback on a worker thread, after the ones raised before it.
    /// </summary>
    static void Raise(Action callback)
    {
        lock (s_Lock)
        {
            s_Callbacks = s_Callbacks.ContinueWith(_ => callback(), TaskScheduler.Default);
        }
    }

    public static int _open() => 0;

    public static void _close()
    {
        s_Scanning = false;
        s_Connected = false;
    }

    public static void _setScanResultHandler(ScanResultHandler handler) => s_ScanResult = handler;
    public static void _setConnectionStateChangedHandler(ConnectionStateChangedHandler handler) => s_ConnectionStateChanged = handler;
    public static void _setCharacteristicValueChangedHandler(CharacteristicValueChangedHandler handler) => s_CharacteristicValueChanged = handler;

    public static void _startScan(bool activeScan)
    {
        s_Scanning = true;
        Task.Run(async () =>
        {
            await Task.Delay(500);
            string name = DeviceName;
            if (s_Scanning && name != null)
            {
                s_ScanResult?.Invoke(k_DeviceAddress, k_DeviceAddress.Length, name, name.Length, -58);
            }
        });
    }

    public static void _stopScan() => s_Scanning = false;

    public static void _connect(string name, int nameLength)
    {
        if (name == DeviceName)
        {
            s_Connected = true;
            Raise(() => s_ConnectionStateChanged?.Invoke(2));
        }
    }

    public static void _disconnect()
    {
        if (s_Connected)
        {
            s_Connected = false;
            Raise(() => s_ConnectionStateChanged?.Invoke(0));
        }
    }

    public static void _discoverServices() { }

    /// <summary>
    /// With a null buffer it returns the value's size; with a buffer it copies up to length bytes
    /// and returns how many. 0 when not connected or the characteristic is unknown.
    /// </summary>
    public static int _read(string uuid, int uuidLength, ref byte[] data, ref int length)
    {
        string value = !s_Connected ? null
            : uuid == k_VersionUUID ? "{" + (MMIVersion == null ? "" : $"\"mmi\":\"{MMIVersion}\",") + $"\"lm\":\"{LMVersion}\"}}"
            : uuid == k_SerialUUID ? SerialNumber
            : null;
        if (value == null)
        {
            return 0;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        if (data == null)
        {
            return bytes.Length;
        }
        int size = Math.Min(length, bytes.Length);
        Array.Copy(bytes, data, size);
        return size;
    }

    /// <summary>
    /// A command is [type 0x11, command, transaction id, …]. The OS-version command 0x92 is
    /// answered with [0x11, 0x10, transaction id, major, minor].
    /// </summary>
    public static void _write(string uuid, int uuidLength, byte[] data, int length)
    {
        if (s_Connected && length > 2 && data[1] == 0x92)
        {
            string[] os = OSVersion.Split('.');
            Notify($"1110{data[2]:X2}{int.Parse(os[0]):X2}{int.Parse(os[1]):X2}");
        }
    }

    /// <summary>
    /// Not a plug-in member: the device sends a notification (hex bytes) on 86602102-…, when it
    /// is connected.
    /// </summary>
    public static void Notify(string hex)
    {
        if (s_Connected)
        {
            Raise(() => s_CharacteristicValueChanged?.Invoke(k_NotifyUUID, k_NotifyUUID.Length, hex, hex.Length));
        }
    }
}
