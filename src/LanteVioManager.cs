/*
 * Bridges a Bluetooth launch monitor and a simulator connected over TCP. Awake builds both
 * connectors and registers this object as the handler of each, and Start tries the TCP connection
 * at once. Device callbacks become JSON sent to the simulator. Ball data from OnShotData waits in
 * _shotData until OnClubData completes and sends it, and ready state is sent only when it changes.
 * Simulator commands go the other way: they start or stop detection and select the club, and an
 * ack that does not report Ok makes the last stored shot or ready message go out again.
 */
using Velsalio;
using Velsalio.Models;
using Velsalio.Services;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Main window: drives the launch monitor over Bluetooth through DRANOFENConnector and relays shots,
/// readiness and device status to the simulator over LanteVioConnector.
/// </summary>
public class LanteVioManager : MonoBehaviour, IDorvoRixMessageHandler, IDorvoRixBLEMessageHandler
{
    // UI参照
    [Header("Scan Button")]
    [SerializeField] private Button scanButton;
    [SerializeField] private TMP_Text scanButtonText;

    [Space]

    [Header("Bluetooth List Dropdown")]
    [SerializeField] private TMP_Dropdown dropdown;

    [Space]

    [Header("Bluetooth Connect Button")]
    [SerializeField] private Button bleConnectButton;
    [SerializeField] private TMP_Text bleConnectButtonText;

    [Space]

    [Header("Bluetooth Connection State Circle")]
    [SerializeField] private Image bleCircle;

    [Space]

    [Header("Evrotor Connect Button")]
    [SerializeField] private Button evrotorConnectButton;
    [SerializeField] private TMP_Text evrotorConnectButtonText;

    [Space]

    [Header("Evrotor Connection State Circle")]
    [SerializeField] private Image evrotorCircle;

    [Space]

    [Header("Console log")]
    [SerializeField] private TMP_Text consolText;

    //===============================================================
    private LanteVioConnector m_EvrotorConnector;
    private DRANOFENConnector m_DRANOFENConnector;

    /// <summary>
    /// Converts metres per second to miles per hour; 40 m/s becomes about 89.48 mph.
    /// </summary>
    private readonly float k_ms2mph = 2.23694f;

    //===============================================================
    private Coroutine bleScanTimeCouroutine;

    /// <summary>
    /// The last shot built from device data; it is kept after sending so that a failed SendShot ack
    /// can resend it.
    /// </summary>
    private DRANOFENShotData _shotData;
    /// <summary>
    /// The last ready state sent, used both to skip repeats and to resend.
    /// </summary>
    private DRANOFENMessage _readyMessage;

    //===============================================================
    private void Awake()
    {
        Screen.SetResolution(450, 580, false);

        m_EvrotorConnector = new LanteVioConnector();
        m_EvrotorConnector.AddHandler(this);

        // Added as a component on this same GameObject, so it is destroyed along with it.
        m_DRANOFENConnector = gameObject.AddComponent<DRANOFENConnector>();
        m_DRANOFENConnector.Init();
        m_DRANOFENConnector.AddHandler(this);

        scanButton.onClick.AddListener(BTScanButton_Click);
        bleConnectButton.onClick.AddListener(BTConnectButton_Click);
        evrotorConnectButton.onClick.AddListener(evrotorConnectButton_Click);
    }

    // Start is called before the first frame update
    void Start()
    {
        // The connection to the simulator is tried once at start-up; any later attempt needs the
        // button.
        evrotorConnectButton_Click();
    }

    private void OnDestroy()
    {
        // Unregisters from both connectors so neither calls back into a destroyed component, and
        // closes the Bluetooth link; the TCP connection is left as it is.
        if (m_EvrotorConnector != null && this != null)
        {
            m_EvrotorConnector.RemoveHandler(this);
        }

        if (m_DRANOFENConnector != null && this != null)
        {
            m_DRANOFENConnector.RemoveHandler(this);
            m_DRANOFENConnector.Disconnect();
        }
    }

    // IDorvoRixBLEMessageHandler
    //===============================================================
    public void OnBluetoothConnected()
    {
        UpdateBTCircleColor(true);
        UpdateBTConnectButtonState(true);
        UpdateConsoleLog("Connected bluetooth");

        // The status is forwarded only while the simulator is connected; it is not queued for
        // later.
        DRANOFENDeviceStatus deviceStatus = new DRANOFENDeviceStatus("True", "Ok");
        string serializedJson = JsonConvert.SerializeObject(deviceStatus);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);
        }
    }

    public void OnBluetoothDisconnected()
    {
        UpdateBTCircleColor(false);
        UpdateBTConnectButtonState(false);
        UpdateConsoleLog("Disconnected bluetooth");

        DRANOFENDeviceStatus deviceStatus = new DRANOFENDeviceStatus("False", "Ok");
        string serializedJson = JsonConvert.SerializeObject(deviceStatus);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);

        }
    }

    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        // Adds the device name unless it is already listed, then cancels the scan timeout because
        // something was found.
        UpdateBTItmeDropdown(name);

        if (bleScanTimeCouroutine != null)
        {
            StopCoroutine(bleScanTimeCouroutine);
        }
    }

    public void OnReadyData(int bfind, int state)
    {
        // This reads as (state == 1) == (the last command is "Ready"), so a repeat of the last
        // state sent returns early. If the last command was "Ready", state 1 returns here, while
        // state 0 goes on and sends "NotReady". Any state other than 1 counts as not ready.
        if (_readyMessage != null && state == 1 == _readyMessage.Command.Equals("Ready"))
        {
            return;
        }

        _readyMessage = new DRANOFENMessage();
        _readyMessage.Command = state == 1 ? "Ready" : "NotReady";
        string serializedJson = JsonConvert.SerializeObject(_readyMessage);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);
        }
    }

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside,
        bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin)
    {
        Debug.Log("\n-------------------------------------------------------------------------------------------------");

        // Speed is converted before clamping, so the 223.694 cap below is in mph and equals 100
        // m/s.
        speed *= k_ms2mph;

        // A new shot with no club data; nothing is sent until OnClubData fills it in.
        _shotData = new DRANOFENShotData(null, null);
        _shotData.BallData = new BallData(
            Mathf.Clamp(speed, 0, 223.694f),
            Mathf.Clamp(angle, 0, 70),
            Mathf.Clamp(dir, -40, 40),
            Mathf.Clamp(srate, 0, 12000),
            Mathf.Clamp(saxis, -90, 90),
            Mathf.Clamp(sback, -2000, 12000),
            Mathf.Clamp(sside, -6000, 6000)
            );
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        // Club data that arrives with no earlier shot is dropped.
        if (_shotData == null)
        {
            return;
        }

        // The constructor takes face angle, attack angle, path and loft, which is not the order of
        // this method's parameters.
        _shotData.ClubData = new ClubData(
            Mathf.Clamp(faceAngle, -100, 100),
            Mathf.Clamp(attackAngle, -40, 40),
            Mathf.Clamp(path, -40, 40),
            Mathf.Clamp(dynamicLoft, 0, 90)
            );
        // _shotData is not cleared after sending, so a later club callback with no new shot sends
        // the old ball data with the new club data.
        string serializedJson = JsonConvert.SerializeObject(_shotData);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);
        }

        Debug.Log(string.Format("OnClubData::{0}, {1}, {2}, {3}", path, faceAngle, attackAngle, dynamicLoft));
    }

    // IDorvoRixMessageHandler
    //===============================================================

    int m_Handed = -1;
    /// <summary>
    /// Together with m_Handed and m_RealSel, holds the last club selection sent to the device. hand
    /// is always 0 or 1, so the starting -1 makes the first player data always call SetClub.
    /// </summary>
    int m_ClubNum = -1;
    int m_RealSel = -1;
    /// <summary>
    /// Keys must match the simulator's ClubType text exactly, including case. Several names share
    /// the same values, so switching between them does not call SetClub again.
    /// </summary>
    private readonly Dictionary<string, ClubInfo> m_ClubDic = new Dictionary<string, ClubInfo>()
    {
        { "Putter", new ClubInfo(ClubInfo.ClubType.putter, 7, 3, 1) },  //.putter 1
        { "Driver", new ClubInfo(ClubInfo.ClubType.driver, 4, 2, 2) },  //.driver 2
        { "2 Wood", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "3 Wood", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "4 Wood", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "2 Hybrid", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "3 Hybrid", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "5 Wood", new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5) },
        { "6 Wood", new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5) },
        { "7 Wood", new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5) },
        { "4 Hybrid", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "5 Hybrid", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "3 Iron", new ClubInfo(ClubInfo.ClubType.iron4, 6, 0, 4) },
        { "4 Iron", new ClubInfo(ClubInfo.ClubType.iron4, 6, 0, 4) },
        { "5 Iron", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
        { "6 Iron", new ClubInfo(ClubInfo.ClubType.iron6, 6, 0, 6) },
        { "7 Iron", new ClubInfo(ClubInfo.ClubType.iron7, 6, 0, 7) },
        { "8 Iron", new ClubInfo(ClubInfo.ClubType.iron8, 6, 0, 8) },
        { "9 Iron", new ClubInfo(ClubInfo.ClubType.iron9, 6, 0, 9) },
        { "Pitching Wedge", new ClubInfo(ClubInfo.ClubType.P_Wedge, 6, 0, 10) },
        { "Gap Wedge", new ClubInfo(ClubInfo.ClubType.A_Wedge, 6, 0, 11) },
        { "Sand Wedge", new ClubInfo(ClubInfo.ClubType.S_Wedge, 6, 0, 12) },
        { "Lob Wedge", new ClubInfo(ClubInfo.ClubType.S_Wedge, 6, 0, 12) },
    };

    public void OnPlayerDataMessage(string handed, string clubType)
    {
        Debug.Log("OnPlayerDataMessage:: " + handed + ", " + clubType);

        // Only the exact text "Left" gives 1; anything else, including "Right", gives 0.
        int hand = handed.Equals("Left") ? 1 : 0;
        if (string.IsNullOrEmpty(clubType))
        {
            return;
        }

        // The device is told only when the hand or club values differ from the cached ones.
        if (m_ClubDic.TryGetValue(clubType, out var clubInfo))
        {
            if (m_Handed != hand || m_ClubNum != clubInfo.num || m_RealSel != clubInfo.realSel)
            {
                // SetClub receives the hand, then realSel, then num from the table entry.
                m_DRANOFENConnector.SetClub(hand, clubInfo.realSel, clubInfo.num);
                m_Handed = hand;
                m_ClubNum = clubInfo.num;
                m_RealSel = clubInfo.realSel;
            }
        }

        // auto strat detecting after sending playerdata.
        if (!m_DRANOFENConnector.IsDetecting)
        {
            // This also runs when the club name was not found in the table.
            m_DRANOFENConnector.Detect(1);
        }

        // An unknown club name still gets the ack; an empty one returned above without it.
        DRANOFENAck message = new DRANOFENAck("PlayerData", "Ok");
        string serializedJson = JsonConvert.SerializeObject(message);

        // The ack is written to the console even when it cannot be sent.
        UpdateConsoleLog("> " + serializedJson);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);
        }
    }

    public void OnArmMessage(bool isArm)
    {
        Debug.Log(string.Format("OnArmMessage:: {0}", isArm));
        // Detection changes only when the requested state differs from the current one; the ack
        // below is sent either way.
        if (!m_DRANOFENConnector.IsDetecting && isArm)
        {
            m_DRANOFENConnector.Detect(1);
        }
        else if (m_DRANOFENConnector.IsDetecting && !isArm)
        {
            m_DRANOFENConnector.Detect(0);
        }

        // The ack names the command received, Arm or Disarm.
        DRANOFENAck message = new DRANOFENAck(isArm ? "Arm" : "Disarm", "Ok");
        string serializedJson = JsonConvert.SerializeObject(message);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);
        }
    }

    public void OnShotCompleteMessage()
    {
        // Only logged; no state changes and no ack is sent.
        Debug.Log("OnShotCompleteMessage");
    }

    public void OnDisconnectMessage()
    {
        Debug.Log("OnDisconnectMessage");
        // Only the Bluetooth link is closed; the TCP connection to the simulator stays open.
        if (m_DRANOFENConnector != null && m_DRANOFENConnector.IsConnected)
        {
            m_DRANOFENConnector.Disconnect();
        }
    }

    public void OnAckMessage(string received, string status)
    {
        Debug.Log("OnAckMessage::" + received + ", " + status);
        // Any status other than "Ok" resends the matching stored message; Ok acks and acks for
        // other commands are ignored.
        if (!status.Equals("Ok"))
        {
            if (received.Equals("SendShot"))
            {
                if (_shotData != null)
                {
                    string serializedJson = JsonConvert.SerializeObject(_shotData);
                    UpdateConsoleLog("Retry to send shot data");

                    if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
                    {
                        m_EvrotorConnector.SendMessage(serializedJson);
                    }
                }
            }
            else if (received.Equals("Ready") || received.Equals("NotReady"))
            {
                if (_readyMessage != null)
                {
                    string serializedJson = JsonConvert.SerializeObject(_readyMessage);
                    UpdateConsoleLog("Retry to send ready");

                    if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
                    {
                        m_EvrotorConnector.SendMessage(serializedJson);
                    }
                }
            }
        }
    }

    public void OnGetDeviceInfoMessage()
    {
        var deviceType = string.Empty;
        var deviceUuid = string.Empty;

        // With no Bluetooth connection both fields stay empty strings, and the reply is still
        // sent.
        if (m_DRANOFENConnector != null && m_DRANOFENConnector.IsConnected)
        {
            deviceType = "DorvoRix";
            deviceUuid = m_DRANOFENConnector.GetDeviceUuid();
        }

        Debug.Log("OnGetDeviceInfoMessage:: " +deviceType + ", " + deviceUuid);

        DRANOFENDeviceInfo message = new DRANOFENDeviceInfo(deviceType, deviceUuid);
        string serializedJson = JsonConvert.SerializeObject(message);
        if (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.SendMessage(serializedJson);
        }
    }

    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {
        UpdateEvrotorCircleColor(isConnected);
        if (isConnected)
        {
            UpdateConsoleLog("Connected LanteVio");
            // The button stays disabled while connected and is enabled again on disconnect.
            evrotorConnectButton.enabled = false;

            if (m_EvrotorConnector.IsConnected)
            {
                // Sends a heartbeat every 10 seconds from a thread-pool task. The connection is
                // checked before each wait, so the loop ends at the first check after a
                // disconnect, and each connect event starts its own loop.
                Task.Run(async () =>
                {
                    DRANOFENMessage heartBeatMessage = new DRANOFENMessage();
                    heartBeatMessage.Command = "HeartBeat";
                    string serializedJson = JsonConvert.SerializeObject(heartBeatMessage);
                    while (m_EvrotorConnector != null && m_EvrotorConnector.IsConnected)
                    {
                        await Task.Delay(10000);
                        m_EvrotorConnector.SendMessage(serializedJson);
                    }
                });
            }

        }
        else
        {
            UpdateConsoleLog("Disconnected from LanteVio");
            evrotorConnectButton.enabled = true;
        }
    }

    // UIイベント処理
    //===============================================================

    // Uluetooth

    private void BTScanButton_Click()
    {
        if (m_DRANOFENConnector.IsScanning)
        {
            // Stopping also cancels the pending scan timeout and sets the button text back to
            // "Scan".
            m_DRANOFENConnector.StopScan();
            UpdateConsoleLog("Stop scan ...");
            UpdateBTScanButtonState(false);

            if (bleScanTimeCouroutine != null)
            {
                StopCoroutine(bleScanTimeCouroutine);
                bleScanTimeCouroutine = null;
            }
        }
        else
        {
            m_DRANOFENConnector.StartScan();
            UpdateConsoleLog("Start scan ...");
            UpdateBTScanButtonState(true);

            // Gives the scan 10 seconds to find a device before the timeout below acts.
            bleScanTimeCouroutine = StartCoroutine(CheckBleConnectTimeOutCoroutine());
        }
    }

    IEnumerator CheckBleConnectTimeOutCoroutine()
    {
        // A realtime wait, so Time.timeScale does not affect it.
        yield return new WaitForSecondsRealtime(10.0f);
        // If nothing was found, calling the click handler takes its stop branch, provided the scan
        // is still running.
        if (dropdown.options.Count == 0)
        {
            UpdateConsoleLog("Make sure Bluetooth is available and the launch monitor is powered on.");
            BTScanButton_Click();
        }
    }

    private void BTConnectButton_Click()
    {
        if (m_DRANOFENConnector.IsConnected)
        {
            // Detection is stopped before disconnecting; the disconnect itself runs on a
            // thread-pool task.
            if (m_DRANOFENConnector.IsDetecting)
            {
                m_DRANOFENConnector.Detect(0);
            }

            Task.Run(() =>
            {
                m_DRANOFENConnector.Disconnect();

            });
        }
        else
        {
            if (m_DRANOFENConnector.IsScanning)
            {
                m_DRANOFENConnector.StopScan();
                UpdateConsoleLog("Stop scan ...");
                scanButtonText.text = "Scan";
            }

            // Connects to the name shown in the dropdown caption, which UpdateBTItmeDropdown sets
            // for the first device scanned.
            string name = dropdown.captionText.text;
            if (!string.IsNullOrEmpty(name))
            {
                Task.Run(() =>
                {
                    m_DRANOFENConnector.Connect(name);
                });

                // Stays disabled until OnBluetoothConnected or OnBluetoothDisconnected enables it
                // again through UpdateBTConnectButtonState.
                bleConnectButton.enabled = false;
            }
        }
    }

    // Evrotor
    private void evrotorConnectButton_Click()
    {
        if (m_EvrotorConnector == null)
        {
            return;
        }

        // Starts a connection only when not already connected, so repeated clicks do nothing once
        // linked.
        if (!m_EvrotorConnector.IsConnected)
        {
            m_EvrotorConnector.ConnectToLanteVio();
        }
    }


    // UI変更処理
    //===============================================================

    StringBuilder m_Log = new StringBuilder();

    /// <summary>
    /// Appends to a log that is never trimmed and redraws the whole text on every call.
    /// </summary>
    private void UpdateConsoleLog(string message)
    {
        m_Log.AppendLine(message);
        consolText.text = m_Log.ToString();
    }

    private void UpdateBTItmeDropdown(string name)
    {
        bool contain = false;
        // Names are compared exactly, including case; a device already listed is neither added nor
        // logged again.
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text.Equals(name))
            {
                contain = true;
                break;
            }
        }

        if (contain) return;

        dropdown.options.Add(new TMP_Dropdown.OptionData(name));

        // Adding to options does not change the caption, so the first entry is copied into it here
        // for the connect button to read.
        if (dropdown.options.Count == 1)
        {
            dropdown.captionText.text = dropdown.options[0].text;
        }

        UpdateConsoleLog("Scanned " + name + " ...");
    }

    private void UpdateBTCircleColor(bool isConnected)
    {
        bleCircle.color = isConnected ? Color.green : Color.red;
    }

    private void UpdateBTScanButtonState(bool isScanning)
    {
        scanButtonText.text = isScanning ? "Stop" : "Scan";
        scanButton.enabled = true;
    }
    private void UpdateBTConnectButtonState(bool isConnected)
    {
        bleConnectButtonText.text = isConnected ? "Disconnect" : "Connect";
        // Enables the connect button again after BTConnectButton_Click disabled it while a
        // connection was pending.
        bleConnectButton.enabled = true;
    }

    private void UpdateEvrotorCircleColor(bool isConnected)
    {
        evrotorCircle.color = isConnected ? Color.green : Color.red;
    }
}
