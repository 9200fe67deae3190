/*
 * Simulates a device talking to a server over TCP. VirtualSimulatorManager creates a connector,
 * registers itself as its listener and wires the UI buttons. The connector registers with
 * SocketManager, records connection changes and turns incoming JSON commands into listener calls.
 * Arm, DisArm and PlayerData commands get an Ok ack back, and GetDeviceInfo gets a device-info
 * reply. The buttons parse input fields, clamp values into the DRANOFEN message types, serialize
 * them with Json.NET and log them to an on-screen console. They send only while connected. While
 * connected, a background task sends a HeartBeat every ten seconds.
 */
using System;
using System.Threading.Tasks;
using Velsalio;
using Velsalio.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bridges SocketManager to IDorvoRixMessageHandler listeners. Incoming JSON is routed by its
/// Command field, and outgoing text is sent as ASCII bytes.
/// </summary>
public class VirtualSimualtorConnector : ISocketMessageHandler
{
    /// <summary>
    /// Created by the first AddHandler and null until then, which is why every dispatch checks it.
    /// A handler added twice is called twice, and RemoveHandler removes one occurrence.
    /// </summary>
    private List<IDorvoRixMessageHandler> m_Handlers;

    private bool m_IsConnected = false;
    public bool IsConnected
    {
        get
        {
            return m_IsConnected;
        }
    }

    /// <summary>
    /// Each new connector registers itself with SocketManager, so every instance receives socket
    /// callbacks.
    /// </summary>
    public VirtualSimualtorConnector()
    {
        SocketManager.AddHandler(this);
    }

    public void AddHandler(IDorvoRixMessageHandler handler)
    {
        if (m_Handlers == null)
        {
            m_Handlers = new List<IDorvoRixMessageHandler>();
        }
        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IDorvoRixMessageHandler handler)
    {
        if (m_Handlers != null && m_Handlers.Contains(handler))
        {
            m_Handlers.Remove(handler);
        }
    }

    public void Connect(string host, int port)
    {
        SocketManager.StartClient(host, port);
    }

    public void Disconnect()
    {
        SocketManager.Disconnect();
    }

    /// <summary>
    /// Encoding.ASCII replaces any non-ASCII character with '?'. Exceptions are logged rather than
    /// rethrown, so callers cannot tell that a send failed.
    /// </summary>
    public void SendMessage(string jsonMessage)
    {
        try
        {
            SocketManager.SendMessage(System.Text.Encoding.ASCII.GetBytes(jsonMessage));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// The flag is stored before handlers are notified, so a handler that reads IsConnected inside
    /// its callback sees the new state. The manager's heartbeat loop depends on this, or it would
    /// exit at once.
    /// </summary>
    public void OnTCPConnectStateChanged(bool isConnect)
    {
        // Invoke OnTCPCOnnectionStateChanged
        m_IsConnected = isConnect;
        if (m_Handlers != null)
        {
            for (int i = 0; i < m_Handlers.Count; i++)
            {
                m_Handlers[i].OnTCPCOnnectionStateChanged(isConnect);
            }
        }
    }

    /// <summary>
    /// The command is lower-cased before matching, so "ShotComplete" and "SHOTCOMPLETE" both reach
    /// the "shotcomplete" case. Unknown commands fall to default and are ignored. A missing Command
    /// field, or a missing field read by a case, makes ToString fail on null; the exception is
    /// caught below and only logged.
    /// </summary>
    public void OnRecievedMessage(string message, int length)
    {
        // Invoke appropriate message handler
        try
        {
            Debug.Log(message);
            JObject json = JObject.Parse(message);
            string command = json["Command"].ToString().ToLower();

            switch (command)
            {
                case "arm":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnArmMessage(true);
                            }
                        }
                        break;
                    }
                case "disarm":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnArmMessage(false);
                            }
                        }
                        break;
                    }
                case "playerdata":
                    {
                        if (m_Handlers != null)
                        {
                            // These fields are read only when listeners exist, so a PlayerData
                            // message without them passes silently when no handler is registered.
                            string handedness = json["Handedness"].ToString();
                            string clubType = json["ClubType"].ToString();
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnPlayerDataMessage(handedness, clubType);
                            }
                        }
                        break;
                    }
                case "shotcomplete":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnShotCompleteMessage();
                            }
                        }
                        break;
                    }
                case "disconnect":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnDisconnectMessage();
                            }
                        }
                        break;
                    }
                case "ack":
                    {
                        if (m_Handlers != null)
                        {
                            // Both values are passed through as raw strings with their original
                            // case.
                            string received = json["Received"].ToString();
                            string status = json["Status"].ToString();
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnAckMessage(received, status);
                            }
                        }
                        break;
                    }
                case "getdeviceinfo":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnGetDeviceInfoMessage();
                            }
                        }
                        break;
                    }
                default:
                    break;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnSendMessage(byte[] message, int length)
    {
        // Do nothing..
    }

    /// <summary>
    /// Has no effect. The address used is the one passed to Connect.
    /// </summary>
    public void SetIP(string ip)
    {
    }

    public void SetPort(int port)
    {
    }
}

/// <summary>
/// Implements both listener interfaces. The socket commands and the BLE-style callbacks, which its
/// own buttons invoke here, share one set of methods and one connector.
/// </summary>
public class VirtualSimulatorManager : MonoBehaviour, IDorvoRixBLEMessageHandler, IDorvoRixMessageHandler
{
    [Header("Socket Info")]
    [SerializeField]
    private TMPro.TMP_InputField _ipInputField;
    [SerializeField]
    private TMPro.TMP_InputField _portInputField;
    [SerializeField]
    private UnityEngine.UI.Button _connectButton;
    [SerializeField]
    private UnityEngine.UI.Button _disconnectButton;
    [SerializeField]
    private UnityEngine.UI.Image _connectStateDotImage;

    [Space]
    [Header("Shot Data")]
    [SerializeField]
    private TMPro.TMP_InputField _speedInput;
    [SerializeField]
    private TMPro.TMP_InputField _launchAngleInput;
    [SerializeField]
    private TMPro.TMP_InputField _launchDirectionInput;
    [SerializeField]
    private TMPro.TMP_InputField _totalSpinInput;
    [SerializeField]
    private TMPro.TMP_InputField _spinAxisInput;
    [SerializeField]
    private TMPro.TMP_InputField _backSpinInput;
    [SerializeField]
    private TMPro.TMP_InputField _sideSpinInput;
    [Space]
    [Header("Club Data")]
    [SerializeField]
    private TMPro.TMP_InputField _clubPathInput;
    [SerializeField]
    private TMPro.TMP_InputField _faceAngleInput;
    [SerializeField]
    private TMPro.TMP_InputField _attackAngleInput;
    [SerializeField]
    private TMPro.TMP_InputField _dynamicLoftInput;

    [Space]
    [Header("Simulation Buttons")]
    [SerializeField]
    private UnityEngine.UI.Button _sendShotButton;
    [SerializeField]
    private UnityEngine.UI.Button _readyButton;
    [SerializeField]
    private UnityEngine.UI.Button _notReadyButton;
    [SerializeField]
    private UnityEngine.UI.Button _deviceConnectedButton;
    [SerializeField]
    private UnityEngine.UI.Button _deviceDisconnectedButton;

    [Space]
    [Header("Console")]
    [SerializeField]
    private TMPro.TMP_Text _console;
    [SerializeField]
    private UnityEngine.UI.Button _consoleClearButton;
    /// <summary>
    /// Holds every console line. Only the clear button empties it.
    /// </summary>
    private System.Text.StringBuilder _log = new System.Text.StringBuilder();

    private VirtualSimualtorConnector _connector;
    /// <summary>
    /// Set by OnShotData and read by OnClubData. It is null until a shot has been entered, so club
    /// data alone sends nothing.
    /// </summary>
    private DRANOFENShotData _shotData;
    /// <summary>
    /// The last ready state built, used to skip sending the same state twice.
    /// </summary>
    private DRANOFENMessage _readyData;

    /// <summary>
    /// Every button here must be assigned in the Inspector, or AddListener throws and the remaining
    /// wiring is skipped.
    /// </summary>
    private void Awake()
    {
        Screen.SetResolution(1280, 720, false);

        _connector = new VirtualSimualtorConnector();
        _connector.AddHandler(this);

        _connectButton.onClick.AddListener(OnConnectButtonClick);
        _disconnectButton.onClick.AddListener(OnDisconnectButtonClick);

        _sendShotButton.onClick.AddListener(OnSendShotButtonClick);
        _readyButton.onClick.AddListener(OnReadyButtonClick);
        _notReadyButton.onClick.AddListener(OnNotReadyButtonClick);
        _deviceConnectedButton.onClick.AddListener(OnDeviceConnectedButtonClick);
        _deviceDisconnectedButton.onClick.AddListener(OnDeviceDisconnectedButtonClick);

        _consoleClearButton.onClick.AddListener(() =>
        {
            _log.Clear();
            // Appending string.Empty adds a blank line, so the console shows one empty line after
            // clearing.
            UpdateConsoleLog(string.Empty);
        });
    }

    /// <summary>
    /// The reply is always logged, even when not connected, in which case it is never sent.
    /// </summary>
    public void OnArmMessage(bool isArm)
    {
        UpdateConsoleLog("< " + (isArm ? "Arm" : "DisArm"));

        string serializedJson = JsonConvert.SerializeObject(new DRANOFENAck(isArm ? "Arm" : "DisArm", "Ok"));
        UpdateConsoleLog("> " + serializedJson);
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnPlayerDataMessage(string handed, string clubType)
    {
        UpdateConsoleLog("< Handedness : " + handed + ", Club : " + clubType);
        // player data message from server
        string serializedJson = JsonConvert.SerializeObject(new DRANOFENAck("PlayerData", "Ok"));
        UpdateConsoleLog("> " + serializedJson);
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {
        _connectStateDotImage.color = isConnected ? Color.green : Color.red;

        if (isConnected)
        {
            // The loop waits 10000 ms before each send, so the first HeartBeat goes out ten
            // seconds after connecting. A disconnect during the wait still leads to one more send
            // attempt, and SendMessage logs any exception from it.
            Task.Run(async () =>
            {
                DRANOFENMessage msg = new DRANOFENMessage();
                msg.Command = "HeartBeat";
                string serializedJson = JsonConvert.SerializeObject(msg);
                while (_connector != null && _connector.IsConnected)
                {
                    await Task.Delay(10000);
                    _connector.SendMessage(serializedJson);
                }
            });
        }
    }

    public void OnShotCompleteMessage()
    {
        UpdateConsoleLog("< Shot complete message from server");
    }

    public void OnAckMessage(string received, string status)
    {
        UpdateConsoleLog("< Get Ack message " + received + ", " + status);
    }

    public void OnGetDeviceInfoMessage()
    {
        UpdateConsoleLog("< Get device info message from server");
        // Unlike the other replies, the device-info reply is sent without being written to the
        // console.
        string serializedJson = JsonConvert.SerializeObject(new DRANOFENDeviceInfo("DorvoRix", "4c00142570d28782550"));
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnDisconnectMessage()
    {
        UpdateConsoleLog("< disconect message from server");
    }

    public void OnBluetoothConnected()
    {
        // The connection flag is sent as the string "True" or "False", not as a JSON boolean.
        string serializedJson = JsonConvert.SerializeObject(new DRANOFENDeviceStatus("True", "Ok"));
        UpdateConsoleLog("> " + serializedJson);
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnBluetoothDisconnected()
    {
        string serializedJson = JsonConvert.SerializeObject(new DRANOFENDeviceStatus("False", "Ok"));
        UpdateConsoleLog("> " + serializedJson);
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnReadyData(int bfind, int state)
    {
        if (_readyData != null)
        {
            // Skips a request matching the last state built. For example, after "Ready", state 1
            // gives true == true and returns, while state 0 gives false == true and sends
            // "NotReady". Any state other than 1 counts as not ready. The first call always sends.
            if ((state == 1) == _readyData.Command.Equals("Ready"))
            {
                return;
            }
        }

        // _readyData is updated even when not connected. A Ready pressed while disconnected is
        // remembered, so pressing Ready again after connecting is skipped.
        _readyData = new DRANOFENMessage();
        _readyData.Command = (state == 1) ? "Ready" : "NotReady";
        string serializedJson = JsonConvert.SerializeObject(_readyData);
        UpdateConsoleLog("> " + serializedJson);
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        if (_shotData == null)
        {
            return;
        }
        // Ranges are face -100..100, attack -40..40, path -40..40 and loft 0..90. Out-of-range values
        // are pinned, e.g. attack 55 becomes 40. The arguments go face, attack, path, loft, which
        // differs from this method's parameter order.
        _shotData.ClubData = new ClubData(Mathf.Clamp(faceAngle, -100, 100), Mathf.Clamp(attackAngle, -40, 40), Mathf.Clamp(path, -40, 40), Mathf.Clamp(dynamicLoft, 0, 90));
        // The whole shot is sent, with ball data from the last OnShotData. _shotData is kept
        // afterwards, so a later OnClubData resends that ball data with new club data.
        string serializedJson = JsonConvert.SerializeObject(_shotData);
        UpdateConsoleLog("> " + serializedJson);
        if (_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(serializedJson);
        }
    }

    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        // Do nothing..
    }

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside, bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin)
    {
        // Replaces any earlier shot, leaving ClubData null until OnClubData fills it. Values are
        // pinned to range: speed 250 becomes 223.694, and spin axis -120 becomes -90.
        _shotData = new DRANOFENShotData(null, null);
        _shotData.BallData = new BallData(Mathf.Clamp(speed, 0, 223.694f), Mathf.Clamp(angle, 0, 70), Mathf.Clamp(dir, -40, 40), Mathf.Clamp(srate, 0, 12000), Mathf.Clamp(saxis, -90, 90), Mathf.Clamp(sback, -2000, 12000), Mathf.Clamp(sside, -6000, 6000));
    }

    public void OnConnectButtonClick()
    {
        if (_connector.IsConnected) { return; }
        try
        {
            string ip = _ipInputField.text;
            // Int32.Parse throws on empty, non-numeric or overflowing text, and the catch reports
            // that as an invalid field. The port's range is not checked here.
            int port = Int32.Parse(_portInputField.text);
            _connector.Connect(ip, port);
            // Logged after Connect returns, so the line appears only if Connect did not throw.
            UpdateConsoleLog(String.Format("- Trying to connect {0}:{1}", ip, port));
        }
        catch
        {
            UpdateConsoleLog("- Invalid value on ip or port input field");
        }
    }

    public void OnDisconnectButtonClick()
    {
        if (!_connector.IsConnected) { return; }
        _connector.Disconnect();
    }

    public void OnSendShotButtonClick()
    {
        try
        {
            // All eleven fields are parsed before anything is built, so one bad field sends
            // nothing. float.Parse uses the current culture, so the decimal separator follows the
            // system locale. Exceptions from OnShotData and OnClubData also reach the same catch.
            float speed = float.Parse(_speedInput.text);
            float launchAngle = float.Parse(_launchAngleInput.text);
            float launchDirection = float.Parse(_launchDirectionInput.text);
            float totalSpin = float.Parse(_totalSpinInput.text);
            float spinAxis = float.Parse(_spinAxisInput.text);
            float backSpin = float.Parse(_backSpinInput.text);
            float sideSpin = float.Parse(_sideSpinInput.text);

            float path = float.Parse(_clubPathInput.text);
            float faceAngle = float.Parse(_faceAngleInput.text);
            float attackAngle = float.Parse(_attackAngleInput.text);
            float dynamicLoft = float.Parse(_dynamicLoftInput.text);

            OnShotData(speed, launchAngle, launchDirection, totalSpin, spinAxis, backSpin, sideSpin, true, true, true, true, true);
            OnClubData(path, faceAngle, attackAngle, dynamicLoft);
        }
        catch
        {
            UpdateConsoleLog("- Invalid value on shot or club data input field");
        }
    }

    public void OnReadyButtonClick()
    {
        OnReadyData(1, 1);
    }

    public void OnNotReadyButtonClick()
    {
        OnReadyData(1, 0);
    }

    public void OnDeviceConnectedButtonClick()
    {
        OnBluetoothConnected();
    }

    public void OnDeviceDisconnectedButtonClick()
    {
        OnBluetoothDisconnected();
    }

    /// <summary>
    /// Reassigns the full buffer on every call, so the console text keeps growing until it is
    /// cleared.
    /// </summary>
    void UpdateConsoleLog(string message)
    {
        _log.AppendLine(message);
        _console.text = _log.ToString();
    }
}
