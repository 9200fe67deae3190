/*
 * Drives a Bluetooth measuring device through the DorvoRixBluetooth plug-in. Callers scan and
 * connect, and SendCommand copies each 8-byte command into a static queue that the
 * HandleMessageQueue coroutine writes one at a time behind a 0x11 prefix. Plug-in callbacks
 * registered by Init run their work on the Unity main thread, where notifications are decoded by a
 * subtype byte into ready, shot, status, club and OS-version data for every registered
 * IDorvoRixBLEMessageHandler. After a connection, GetFirmwareVersionCoroutine reads the firmware
 * versions that choose the shot decoder and the detect payload, and only then marks the connector
 * connected and starts a 4-second status poll.
 */
using Velsalio.Services;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Velsalio.Services
{
    public class DRANOFENConnector : MonoBehaviour
    {
        public enum ConnectionStatus
        {
            DISCONNECTED,
            CONNECTING,
            CONNECTED,
            DISCONNECTING
        };

        /// <summary>
        /// Characteristic that every queued command is written to; HandleMessageQueue passes it
        /// with its character count.
        /// </summary>
        readonly string k_WriteUUID = "86602101-6b7e-439a-bdd1-489a3213e9bb";

        /// <summary>
        /// Listeners for every event; null until the first AddHandler, so each dispatch checks for
        /// null first.
        /// </summary>
        List<IDorvoRixBLEMessageHandler> m_Handlers;
        bool m_bInitialized;
        bool m_bIsScanning;

        /// <summary>
        /// Set true only at the end of GetFirmwareVersionCoroutine and false by a disconnected
        /// callback or OnDisable; it gates Disconnect and keeps the status loop running.
        /// </summary>
        bool m_bIsConnected;
        /// <summary>
        /// True right after Detect(1), false after Detect(0) or a shot message;
        /// DetectCheckCoroutine and the status handling read it to decide whether to send Detect(1)
        /// again.
        /// </summary>
        bool m_bIsDetecting;
        /// <summary>
        /// Chosen by SetSpinMode and read only when Detect builds byte 3.
        /// </summary>
        bool m_bSpinAdvancedMode;


        /// <summary>
        /// Transaction counter stamped into byte 1 of each command; only its low 8 bits are sent,
        /// so 255 is followed by 0.
        /// </summary>
        int _tx_id;
        /// <summary>
        /// Reusable command buffers, one per command kind, each filled in place before it is
        /// queued.
        /// </summary>
        byte[] _cmd_msg_detect = new byte[8];
        byte[] _cmd_msg_club = new byte[8];
        byte[] _cmd_msg_status = new byte[8];
        byte[] _cmd_msg_getclub = new byte[8];
        byte[] _cmd_msg_osversion = new byte[8];
        /// <summary>
        /// Counts status replies in a row that report a state below 3 while detecting.
        /// </summary>
        int _unmatchedStateCount;

        /// <summary>
        /// Write buffer of 9 bytes: the 0x11 prefix followed by one 8-byte command.
        /// </summary>
        byte[] _tx_cmd = new byte[9];
        /// <summary>
        /// Text of the last notification handled; a notification with identical text arriving next
        /// is ignored.
        /// </summary>
        string _previousMessage = String.Empty;

        /// <summary>
        /// Handle of the detection check scheduled by SetClub; null when none is pending.
        /// </summary>
        Coroutine m_DetectCheckCoroutine;

        /// <summary>
        /// Static, so every connector instance fills and drains the same queue.
        /// </summary>
        static Queue<byte[]> m_Queue = new Queue<byte[]>();
        static WaitForSeconds m_WaitForSeconds = new WaitForSeconds(0.01f);

        DorvoRixBluetooth.ScanResultHandler m_ScanResultHandler;
        DorvoRixBluetooth.ConnectionStateChangedHandler m_ConnectionStateChangedHandler;
        DorvoRixBluetooth.CharacteristicValueChangedHandler m_CharacteristicValueChangedHandler;

        /// <summary>
        /// Null until GetFirmwareVersionCoroutine has read and parsed the version characteristic
        /// after a connection.
        /// </summary>
        FirmwareVersion m_FirmwareVersion;


        #region Public Members

        public bool IsScanning { get { return m_bIsScanning; } }
        public bool IsConnected { get { return m_bIsConnected; } }
        public bool IsDetecting { get { return m_bIsDetecting; } }
        public FirmwareVersion FirmwareVersion { get { return m_FirmwareVersion; } }

        /// <summary>
        /// Opens the plug-in and registers the three callbacks; the delegates are kept in fields so
        /// the instances handed to the plug-in stay referenced while the connector lives.
        /// m_bInitialized is true only when _open returns 0, yet the callbacks are registered
        /// either way; an exception is logged and skips the steps after it.
        /// </summary>
        public void Init()
        {
            try
            {
                m_bInitialized = DorvoRixBluetooth._open() == 0;

                m_ScanResultHandler = new DorvoRixBluetooth.ScanResultHandler(OnScanResult);
                m_ConnectionStateChangedHandler = new DorvoRixBluetooth.ConnectionStateChangedHandler(OnConnectionStateChanged);
                m_CharacteristicValueChangedHandler = new DorvoRixBluetooth.CharacteristicValueChangedHandler(OnCharacteristicValueChanged);

                DorvoRixBluetooth._setScanResultHandler(m_ScanResultHandler);
                DorvoRixBluetooth._setConnectionStateChangedHandler(m_ConnectionStateChangedHandler);
                DorvoRixBluetooth._setCharacteristicValueChangedHandler(m_CharacteristicValueChangedHandler);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }





        void OnDisable()
        {
            // Closing the plug-in ends the connection, and with it the status loop.
            m_bIsConnected = false;
            try
            {
                DorvoRixBluetooth._setScanResultHandler(null);
                DorvoRixBluetooth._setConnectionStateChangedHandler(null);
                DorvoRixBluetooth._setCharacteristicValueChangedHandler(null);
                DorvoRixBluetooth._close();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// The write loop runs for the component's lifetime; commands queued before Start simply
        /// wait in the queue.
        /// </summary>
        void Start()
        {
            StartCoroutine(HandleMessageQueue());
        }

        /// <summary>
        /// Sends at most one queued command per wait, so commands reach the device in queue order
        /// at least 10 ms apart. A failed write is logged and that command is not retried.
        /// </summary>
        IEnumerator HandleMessageQueue()
        {
            while (true)
            {
                if (m_Queue.Count > 0)
                {
                    byte[] data = m_Queue.Dequeue();
                    _tx_cmd[0] = 0x11;
                    Array.Copy(data, 0, _tx_cmd, 1, data.Length);

                    try
                    {
                        DorvoRixBluetooth._write(k_WriteUUID, k_WriteUUID.Length, _tx_cmd, _tx_cmd.Length);
                        Debug.Log("DRANOFENWrite:: " + BitConverter.ToString(_tx_cmd));
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                yield return m_WaitForSeconds;
            }
        }

        /// <summary>
        /// A handler added twice receives each event twice; RemoveHandler takes away one occurrence
        /// and ignores unknown handlers.
        /// </summary>
        public void AddHandler(IDorvoRixBLEMessageHandler handler)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new List<IDorvoRixBLEMessageHandler>();
            }

            m_Handlers.Add(handler);
        }

        public void RemoveHandler(IDorvoRixBLEMessageHandler handler)
        {
            if (m_Handlers != null && m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }

        /// <summary>
        /// Stops detection, records whether mode equals SpinMode.advanced, then starts detection
        /// again; the flag has to be set before Detect(1) because that call builds byte 3 from it.
        /// The Detect(0) also cancels a pending SetClub check.
        /// </summary>
        public void SetSpinMode(int mode)
        {
            Detect(0);
            m_bSpinAdvancedMode = (mode == SpinMode.advanced);
            Detect(1);
        }

        /// <summary>
        /// Initializes on demand and returns at once while a scan is running; m_bIsScanning is set
        /// only when _startScan does not throw.
        /// </summary>
        public void StartScan()
        {
            if (!m_bInitialized)
            {
                Init();
            }

            if (m_bIsScanning)
            {
                return;
            }


            try
            {
                DorvoRixBluetooth._startScan(true);
                m_bIsScanning = true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }


        }

        public void StopScan()
        {
            if (!m_bInitialized)
            {
                return;
            }

            try
            {
                DorvoRixBluetooth._stopScan();
                m_bIsScanning = false;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public void Connect(string name)
        {
            if (!m_bInitialized)
            {
                return;
            }

            // Scanning is stopped before connecting.
            if (m_bIsScanning)
            {
                try
                {
                    DorvoRixBluetooth._stopScan();
                    m_bIsScanning = false;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            try
            {
                // The return value is not read here; the connected state is handled in
                // OnConnectionStateChanged.
                DorvoRixBluetooth._connect(name, name.Length);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

        }

        /// <summary>
        /// Returns without acting until m_bIsConnected is set, which happens only after the
        /// firmware version has been read; the flag is cleared by the disconnected callback, not by
        /// this method.
        /// </summary>
        public void Disconnect()
        {
            if (!m_bIsConnected)
            {
                return;
            }

            try
            {
                DorvoRixBluetooth._disconnect();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

        }

        /// <summary>
        /// Builds the detect command: 0x81, the next transaction id, the mode, and in byte 3 either
        /// 17 (firmware UseSpinMode and advanced spin mode both on) or 16. Until the firmware
        /// version is known byte 3 keeps its last value, 0 on the first send. m_bIsDetecting
        /// follows the requested mode at once, before the device answers.
        /// </summary>
        public void Detect(int mode)
        {
            _cmd_msg_detect[0] = 0x81;
            _cmd_msg_detect[1] = (byte)((_tx_id++) & 0xFF);
            _cmd_msg_detect[2] = (byte)mode;
            if (m_FirmwareVersion != null)
                _cmd_msg_detect[3] = (byte)((m_FirmwareVersion.UseSpinMode && m_bSpinAdvancedMode) ? 17 : 16);

            m_bIsDetecting = (mode == 1);
            SendCommand(_cmd_msg_detect);

            // Stopping detection also cancels any pending automatic restart scheduled by SetClub,
            // and clears its handle so the next SetClub schedules one again.
            if (mode == 0 && m_DetectCheckCoroutine != null)
            {
                StopCoroutine(m_DetectCheckCoroutine);
                m_DetectCheckCoroutine = null;
            }
        }

        /// <summary>
        /// Requests the OS version; the 0x10 reply is stored by OnCharacteristicValueChanged and
        /// ends the polling loop in GetFirmwareVersionCoroutine.
        /// </summary>
        public void GetOSVersion()
        {
            _cmd_msg_osversion[0] = 0x92;
            _cmd_msg_osversion[1] = (byte)((_tx_id++) & 0xFF);
            SendCommand(_cmd_msg_osversion);
        }

        /// <summary>
        /// Two-step read: the first call with a null buffer yields the size, the second fills a
        /// buffer one byte longer so a 0 can follow the data. When the first size is 0 or less,
        /// data stays null and that size is returned; callers treat null as nothing read.
        /// </summary>
        public int Read(string uuid, out byte[] data)
        {
            data = null;
            int length = 0;
            int size = 0;

            // First call to determine the size of the buffer needed
            size = DorvoRixBluetooth._read(uuid, uuid.Length, ref data, ref length);



            if (size > 0)
            {
                // Now that we know the size, allocate the buffer
                length = size;
                data = new byte[length + 1];

                // Second call to actually read the data
                size = DorvoRixBluetooth._read(uuid, uuid.Length, ref data, ref length);

                data[size] = 0;
                Debug.Log(data);
            }
            return size;
        }

        /// <summary>
        /// Returns the bytes of a fixed characteristic decoded with Encoding.Default, without the
        /// trailing 0 that Read adds; an empty string when nothing was read.
        /// </summary>
        public string GetDeviceUuid()
        {
            int size;
            byte[] output;

            size = Read("86602001-6b7e-439a-bdd1-489a3213e9bb", out output);
            if (size > 0)
            {
                byte[] returnData = new byte[size];
                System.Array.Copy(output, returnData, size);
                return System.Text.Encoding.Default.GetString(returnData);
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the club command with club_num, club_sel and handed in bytes 2, 3 and 4, which is
        /// not the parameter order, and schedules one detection check 1.5 s later unless one is
        /// already pending.
        /// </summary>
        public void SetClub(int handed, int club_sel, int club_num)
        {
            _cmd_msg_club[0] = 0x82;
            _cmd_msg_club[1] = (byte)((_tx_id++) & 0xFF);
            _cmd_msg_club[2] = (byte)club_num;
            _cmd_msg_club[3] = (byte)club_sel;
            _cmd_msg_club[4] = (byte)handed;
            SendCommand(_cmd_msg_club);

            if (m_DetectCheckCoroutine == null)
            {
                m_DetectCheckCoroutine = StartCoroutine(DetectCheckCoroutine());
            }
        }

        /// <summary>
        /// After 1.5 s, turns detection on unless something else already has; clearing the handle
        /// at the end lets the next SetClub schedule a new check.
        /// </summary>
        IEnumerator DetectCheckCoroutine()
        {
            yield return new WaitForSeconds(1.5f);

            if (!m_bIsDetecting)
            {
                Detect(1);
            }

            m_DetectCheckCoroutine = null;
        }

        /// <summary>
        /// Requests club data after a shot; the reply comes back as subtype 0x07.
        /// </summary>
        void GetClubData()
        {
            _cmd_msg_getclub[0] = 0x87;
            _cmd_msg_getclub[1] = (byte)((_tx_id++) & 0xFF);
            SendCommand(_cmd_msg_getclub);
        }

        /// <summary>
        /// Queues a copy because callers refill their command buffers for the next command.
        /// </summary>
        void SendCommand(byte[] cmd)
        {
            m_Queue.Enqueue((byte[])cmd.Clone());
        }

        #endregion

        #region Events


        /// <summary>
        /// Plug-in callback; the handler calls are moved to the main thread through
        /// UnityMainThreadDispatcher.
        /// </summary>
        void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                if (m_Handlers != null)
                {
                    for (int i = 0; i < m_Handlers.Count; i++)
                    {
                        m_Handlers[i].OnScanResult(addr, addrLength, name, nameLength, rssi);
                    }
                }
            });
        }

        /// <summary>
        /// Only states 0 and 2 are acted on; other values are ignored. On 2, handlers hear of the
        /// connection first, service discovery runs on a thread-pool task off the main thread, and
        /// the firmware coroutine starts at once, retrying its read each second until data arrives.
        /// </summary>
        void OnConnectionStateChanged(int state)
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                switch (state)
                {
                    case 0: // disconnected
                        m_bIsConnected = false;
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnBluetoothDisconnected();
                            }
                        }
                        break;
                    case 2: // connected
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnBluetoothConnected();
                            }
                        }

                        Task.Run(() => DorvoRixBluetooth._discoverServices());

                        StartCoroutine(GetFirmwareVersionCoroutine());
                        break;
                }
            });
        }

        /// <summary>
        /// value is a hex string whose first byte must be 0x11 and whose second byte selects the
        /// message kind. Example: "1102..." gives data[0] = 0x11 and msg[0] = 0x02, a shot. Only
        /// the notify characteristic, with or without braces and in any letter case, is decoded.
        /// </summary>
        void OnCharacteristicValueChanged(string uuid, int uuidLength, string value, int valueLength)
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                // The check runs before the characteristic is tested, so any notification whose
                // text equals the previous one is dropped, whatever characteristic it came from.
                if (value.Equals(_previousMessage))
                {
                    return;
                }
                _previousMessage = value;
                Debug.Log("OnCharacteristicValueChanged:: " + value);

                byte[] data = HexStringToByteArray(value);

                if (string.Equals(uuid, "86602102-6b7e-439a-bdd1-489a3213e9bb", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uuid, "{86602102-6b7e-439a-bdd1-489a3213e9bb}", StringComparison.OrdinalIgnoreCase))
                {
                    if (data.Length > 0)
                    {
                        // msg is data without the leading 0x11 byte, so each msg index is one
                        // below the matching data index.
                        byte[] msg = new byte[data.Length - 1];
                        System.Buffer.BlockCopy(data, 1, msg, 0, data.Length - 1);

                        switch (data[0])
                        {
                            case 0x11:
                                // Ready message: 0x64 in msg[2] reports state and club type as 0,
                                // otherwise msg[2] is the state and msg[3] the club type;
                                // OnReadyData takes them as (club_type, state).
                                if (msg[0] == 0x01)
                                {
                                    int state = 0;
                                    int club_type = 0;
                                    if (msg[2] != 0x64)
                                    {
                                        state = msg[2];
                                        club_type = msg[3];
                                    }

                                    if (m_Handlers != null)
                                    {
                                        for (int i = 0; i < m_Handlers.Count; i++)
                                        {
                                            m_Handlers[i].OnReadyData(club_type, state);
                                        }
                                    }
                                }
                                else if (msg[0] == 0x02)
                                {
                                    // The decoder is picked by UseValidFlag of the firmware
                                    // version read after connecting; afterwards club data is
                                    // requested and detection is marked off.
                                    Debug.Log("\n-------------------------------------------------------------------------------------------------" + DateTime.Now.ToString("ss.fff"));
                                    if (m_FirmwareVersion.UseValidFlag)
                                    {
                                        HandleShotDataMessageNew(msg);
                                    }
                                    else
                                    {
                                        HandleShotDataMessageOld(msg);
                                    }

                                    GetClubData();
                                    m_bIsDetecting = false;
                                }
                                else if (msg[0] == 0x03)
                                {
                                    // Status reply. While detecting, a state below 3 raises the
                                    // counter, and the second such reply in a row sends Detect(1)
                                    // again and resets it. Example: states 1 then 2 while
                                    // detecting give counts 1, then 2, which triggers Detect(1)
                                    // and returns the count to 0; any other reply resets the
                                    // count.
                                    int state = msg[2];
                                    if (m_FirmwareVersion.UseClubState)
                                    {
                                        int handed = msg[4];
                                        int cur_club_num = msg[5];
                                        int cur_club_sel = msg[6];
                                        int cur_ball_state = msg[7];
                                    }

                                    if ((m_bIsDetecting && state < 3))
                                    {
                                        _unmatchedStateCount++;
                                        if (_unmatchedStateCount > 1)
                                        {
                                            _unmatchedStateCount = 0;
                                            Detect(1);
                                        }
                                    }
                                    else
                                    {
                                        _unmatchedStateCount = 0;
                                    }
                                }
                                else if (msg[0] == 0x04 || msg[0] == 0x06)
                                {
                                    /*
                                    * 0x04 : Ready ACK
                                    * 0x06 : Detect ACK
                                    */
                                }
                                else if (msg[0] == 0x07)
                                {
                                    // Four signed 16-bit values at msg[2..9] in the machine's byte
                                    // order, each in hundredths; short.MinValue marks no value and
                                    // becomes 0. Example: bytes 0x2C 0x01 on a little-endian
                                    // machine give 300, so 3.00.
                                    float path, faceAngle, attackAngle, dynamicLoft;

                                    short svalue = BitConverter.ToInt16(msg, 2);
                                    path = (svalue == short.MinValue) ? 0 : svalue / 100.0f;
                                    svalue = BitConverter.ToInt16(msg, 4);
                                    faceAngle = (svalue == short.MinValue) ? 0 : svalue / 100.0f;
                                    svalue = BitConverter.ToInt16(msg, 6);
                                    attackAngle = (svalue == short.MinValue) ? 0 : svalue / 100.0f;
                                    svalue = BitConverter.ToInt16(msg, 8);
                                    dynamicLoft = (svalue == short.MinValue) ? 0 : svalue / 100.0f;

                                    if (m_Handlers != null)
                                    {
                                        for (int i = 0; i < m_Handlers.Count; i++)
                                        {
                                            m_Handlers[i].OnClubData(path, faceAngle, attackAngle, dynamicLoft);
                                        }
                                    }
                                }
                                else if (msg[0] == 0x10)
                                {
                                    // Two bytes joined with a dot, e.g. 2 and 5 give "2.5";
                                    // storing it ends the GetOSVersion loop.
                                    string version = $"{msg[2]}.{msg[3]}";
                                    m_FirmwareVersion.SetOSVersion(version);
                                }
                                break;
                        }
                    }
                }
            });
        }



        /// <summary>
        /// Shot decoder for firmware without a flag byte: each field is a signed 16-bit value in
        /// the machine's byte order, and short.MinValue both marks it invalid and zeroes it. Speed,
        /// angle, dir and launch azimuth are in hundredths, e.g. bytes 0xC4 0x09 give 2500, so
        /// 25.00; spin rate, back and side spin are whole units. angle and dir have no validity
        /// flag. A message too short for offset 14 makes BitConverter throw; the error is logged
        /// and no handler is called.
        /// </summary>
        void HandleShotDataMessageOld(byte[] message)
        {

            try
            {
                float speed, angle, dir;
                float launchAzimuth = float.NaN, spinRate = float.NaN, backSpin = float.NaN, sideSpin = float.NaN;
                bool isValidSpeed = true;
                bool isValidLaunchAzimuth = true;
                bool isValidSpinRate = true;
                bool isValidBackSpin = true;
                bool isValidSideSpin = true;
                short svalue;
                svalue = BitConverter.ToInt16(message, 2);
                isValidSpeed = svalue != short.MinValue;
                speed = (isValidSpeed) ? svalue / 100.0f : 0;


                svalue = BitConverter.ToInt16(message, 4);
                angle = (svalue == short.MinValue) ? 0 : svalue / 100.0f;

                svalue = BitConverter.ToInt16(message, 6);
                dir = (svalue == short.MinValue) ? 0 : svalue / 100.0f;

                svalue = BitConverter.ToInt16(message, 8);
                isValidSpinRate = svalue != short.MinValue;
                spinRate = (isValidSpinRate) ? svalue / 1.0f : 0;


                svalue = BitConverter.ToInt16(message, 10);
                isValidLaunchAzimuth = svalue != short.MinValue;
                launchAzimuth = (isValidLaunchAzimuth) ? svalue / 100.0f : 0;

                svalue = BitConverter.ToInt16(message, 12);
                isValidBackSpin = svalue != short.MinValue;
                backSpin = (isValidBackSpin) ? svalue / 1.0f : 0;

                svalue = BitConverter.ToInt16(message, 14);
                isValidSideSpin = svalue != short.MinValue;
                sideSpin = (isValidSideSpin) ? svalue / 1.0f : 0;

                if (m_Handlers != null)
                {
                    for (int i = 0; i < m_Handlers.Count; i++)
                    {
                        m_Handlers[i].OnShotData(speed, angle, dir, spinRate, launchAzimuth, backSpin, sideSpin, isValidSpeed, isValidSpinRate, isValidLaunchAzimuth, isValidBackSpin, isValidSideSpin);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("OnShotDate parsing error :" + e);
            }
        }

        /// <summary>
        /// Same layout and scaling as HandleShotDataMessageOld, but validity comes from the bits of
        /// message[1]: 0x01 speed, 0x02 spin rate, 0x04 launch azimuth, 0x10 back spin, 0x20 side
        /// spin. Example: 0x13 marks speed, spin rate and back spin valid and the other two
        /// invalid. short.MinValue still turns a value into 0 whatever its flag says.
        /// </summary>
        void HandleShotDataMessageNew(byte[] message)
        {

            try
            {
                float speed, angle, dir;
                float launchAzimuth = float.NaN, spinRate = float.NaN, backSpin = float.NaN, sideSpin = float.NaN;
                bool isValidSpeed = true;
                bool isValidLaunchAzimuth = true;
                bool isValidSpinRate = true;
                bool isValidBackSpin = true;
                bool isValidSideSpin = true;
                short svalue;

                byte valid_flag = message[1];

                isValidSpeed = (valid_flag & 0x01) != 0;
                isValidSpinRate = (valid_flag & 0x02) != 0;
                isValidLaunchAzimuth = (valid_flag & 0x04) != 0;
                isValidBackSpin = (valid_flag & 0x10) != 0;
                isValidSideSpin = (valid_flag & 0x20) != 0;

                svalue = BitConverter.ToInt16(message, 2);
                speed = (svalue == short.MinValue) ? 0 : svalue / 100.0f;


                svalue = BitConverter.ToInt16(message, 4);
                angle = (svalue == short.MinValue) ? 0 : svalue / 100.0f;

                svalue = BitConverter.ToInt16(message, 6);
                dir = (svalue == short.MinValue) ? 0 : svalue / 100.0f;

                svalue = BitConverter.ToInt16(message, 8);
                spinRate = (svalue == short.MinValue) ? 0 : svalue / 1.0f;


                svalue = BitConverter.ToInt16(message, 10);
                launchAzimuth = (svalue == short.MinValue) ? 0 : svalue / 100.0f;

                svalue = BitConverter.ToInt16(message, 12);
                backSpin = (svalue == short.MinValue) ? 0 : svalue / 1.0f;

                svalue = BitConverter.ToInt16(message, 14);
                sideSpin = (svalue == short.MinValue) ? 0 : svalue / 1.0f;

                if (m_Handlers != null)
                {
                    for (int i = 0; i < m_Handlers.Count; i++)
                    {
                        m_Handlers[i].OnShotData(speed, angle, dir, spinRate, launchAzimuth, backSpin, sideSpin, isValidSpeed, isValidSpinRate, isValidLaunchAzimuth, isValidBackSpin, isValidSideSpin);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("OnShotDate parsing error :" + e);
            }
        }

        /// <summary>
        /// Converts the two hex digits at each even index, e.g. "0A1F" gives {0x0A, 0x1F}; a
        /// non-hex pair makes Convert.ToByte throw, and an odd length makes Substring throw on the
        /// last digit.
        /// </summary>
        byte[] HexStringToByteArray(string s)
        {
            return Enumerable.Range(0, s.Length)
                 .Where(x => x % 2 == 0)
                 .Select(x => Convert.ToByte(s.Substring(x, 2), 16))
                 .ToArray();
        }

        /// <summary>
        /// Runs after each connection. Retries the version read every second until Read returns
        /// data, parses it as a JSON object of string values and builds FirmwareVersion from its
        /// "mmi" and "lm" entries. With UseClubState it then asks for the OS version each second
        /// until the 0x10 reply sets it; otherwise the OS version is fixed at "1.0".
        /// </summary>
        IEnumerator GetFirmwareVersionCoroutine()
        {
            WaitForSeconds sec = new WaitForSeconds(1);
            byte[] versionData = null;
            do
            {
                Read("86602003-6b7e-439a-bdd1-489a3213e9bb", out versionData);

                yield return sec;

            } while (versionData == null);

            Dictionary<string, string> versionDic = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.Default.GetString(versionData));
            // A version the device leaves out counts as 0, the oldest firmware.
            versionDic.TryGetValue("mmi", out string mmi);
            versionDic.TryGetValue("lm", out string lm);
            m_FirmwareVersion = new FirmwareVersion(mmi ?? "0", lm ?? "0");

            if (m_FirmwareVersion.UseClubState)
            {
                do
                {
                    GetOSVersion();
                    yield return sec;


                } while (string.IsNullOrEmpty(m_FirmwareVersion.OS));
            }
            else
            {
                m_FirmwareVersion.SetOSVersion("1.0");
            }

            Debug.Log(m_FirmwareVersion.ToString());

            // The guard keeps a second status loop from starting. The loop waits off the main
            // thread and hands a status command to the main thread every 4 s until disconnect,
            // since the command queue and the transaction id are used there.
            if (!m_bIsConnected)
            {
                m_bIsConnected = true;
                // 강제로 Get Status Message 보내기 loop 시작
                Task.Run(async () =>
                {
                    // The flag is checked only after each 4-second wait has queued its command, so
                    // one more status command can be queued after a disconnect.
                    while (m_bIsConnected)
                    {
                        await Task.Delay(4000);
                        UnityMainThreadDispatcher.Instance().Enqueue(() =>
                        {
                            _cmd_msg_status[0] = 0x83;
                            _cmd_msg_status[1] = (byte)((_tx_id++) & 0xFF);
                            SendCommand(_cmd_msg_status);
                        });
                    }

                    Debug.Log("Stop Send Get Status");
                });
            }
        }

        #endregion
    }
}
