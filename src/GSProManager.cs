/*
 * Bridges a Bluetooth launch monitor, driven through DRANOFENConnector, to the simulator
 * connection in GSProConnector, and runs a small UI for scanning, connecting and logging. In Awake
 * the manager registers itself as a handler on both connectors and builds one GSPro.ShotData that
 * every outgoing message reuses. Ready, shot and club callbacks from the device set that object's
 * fields and option flags and send it. Player info from the simulator picks a club entry and
 * pushes handedness and selector settings to the device, ready and round-ended signals start and
 * stop detection, and a reply coded 500 or above resends the last shot until one is confirmed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Velsalio.Services;
using Velsalio.Models;

/// <summary>
/// Implements both handler interfaces, so both connectors call back into this one component;
/// because m_ShotData is shared, each send carries whatever fields earlier callbacks left in it.
/// </summary>
public class GSProManager : MonoBehaviour, IGSProMessageHandler, IDorvoRixBLEMessageHandler
{
    [Header("Scan Button")]
    [SerializeField]
    private Button scanButton;
    [SerializeField]
    private TMP_Text scanButtonText;

    [Space]
    [Header("Bluetooth List Dropdown")]
    [SerializeField]
    private TMP_Dropdown dropdown;

    [Space]
    [Header("Bluetooth Connect Button")]
    [SerializeField]
    private Button bleConnectButton;
    [SerializeField]
    private TMP_Text bleConnectButtonText;

    [Space]
    [Header("Bluetooth Connection State Circle")]
    [SerializeField]
    private Image bleCircle;

    [Space]
    [Header("GSPro Connect Button")]
    [SerializeField]
    private Button gsproConnectButton;
    [SerializeField]
    private TMP_Text gsproConnectButtonText;

    [Space]
    [Header("GSPro Connection State Circle")]
    [SerializeField]
    private Image gsproCircle;

    [Space]
    [Header("Console log")]
    [SerializeField]
    private TMP_Text consolText;

    [Space]
    [Header("Audio")]
    [SerializeField]
    private AudioPlayer audioPlayer;

    [Space]
    [SerializeField]
    private GSProConnector m_GSProConnector;
    [SerializeField]
    private DRANOFENConnector m_DRANOFENConnector;

    /// <summary>
    /// One message object reused for every send; each callback changes only its own parts, so ball
    /// and club values from earlier messages stay in it.
    /// </summary>
    private GSPro.ShotData m_ShotData;
    /// <summary>
    /// Starts at 1 and is pre-incremented in OnShotData, so the first shot sent is number 2, and
    /// that includes the zero shot sent on connect.
    /// </summary>
    private int m_ShotNumber = 1;
    /// <summary>
    /// Keeps the ready sound to once per ready phase; set when the sound plays or on a 200 reply,
    /// cleared by state 0 and after each shot.
    /// </summary>
    private bool m_HasPlayedReadyEffect = false;
    /// <summary>
    /// Set only by a 200 "Ball Data received" reply and cleared after each shot; while it is false,
    /// a 500+ reply resends the shot.
    /// </summary>
    private bool m_IsSendingShotDataSuccess = false;
    /// <summary>
    /// While false, player info is ignored; OnRoundEndedSignal clears it and OnReadySignal sets it
    /// again.
    /// </summary>
    private bool m_IsRounding = true;

    /// <summary>
    /// Pick the virtual selector instead of the real one, for non-putter clubs and for the putter;
    /// changed only through SetSwingStickMode.
    /// </summary>
    private bool m_IsSwingStickDRIR = false;
    private bool m_IsSwingStickPT = false;

    private Coroutine bleScanTimeCouroutine;

    private StringBuilder m_Log = new StringBuilder();
    /// <summary>
    /// -1 marks "nothing sent yet": handedness is 0 or 1, so the first usable player info differs
    /// and triggers SetClub.
    /// </summary>
    private int m_Handed = -1;
    private int m_ClubNum = -1;
    private int m_ClubSel = -1;
    /// <summary>
    /// Metres per second to miles per hour; a device speed of 50 is sent as about 111.85.
    /// </summary>
    private readonly float k_ms2mph = 2.23694f;

    /// <summary>
    /// Maps each club code the simulator reports to a ClubInfo; several codes share the same
    /// values, e.g. W2 to H5 all use the wood3 entry and SW and LW are identical, so the device is
    /// told the same club for them.
    /// </summary>
    private readonly Dictionary<string, ClubInfo> m_ClubDic = new Dictionary<string, ClubInfo>
    {
        { "DR", new ClubInfo(ClubInfo.ClubType.driver, 4, 2, 2) },
        { "W2", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
         { "W3", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
          { "W4", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
           { "W5", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
            { "W6", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
             { "W7", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
        { "H2", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
         { "H3", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
          { "H4", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
           { "H5", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
            { "H6", new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5) },
            { "H7", new ClubInfo(ClubInfo.ClubType.iron4, 6, 0, 4) },
        { "I2", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
         { "I3", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
          { "I4", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
           { "I5", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
            { "I6", new ClubInfo(ClubInfo.ClubType.iron6, 6, 0, 6) },
        { "I7", new ClubInfo(ClubInfo.ClubType.iron7, 6, 0, 7) },
        { "I8", new ClubInfo(ClubInfo.ClubType.iron8, 6, 0, 8) },
        { "I9", new ClubInfo(ClubInfo.ClubType.iron9, 6, 0, 9) },
        { "PW", new ClubInfo(ClubInfo.ClubType.P_Wedge, 6, 0, 10) },
        { "GW", new ClubInfo(ClubInfo.ClubType.A_Wedge, 6, 0, 11) },
        { "SW", new ClubInfo(ClubInfo.ClubType.S_Wedge, 6, 0, 12) },
        { "LW", new ClubInfo(ClubInfo.ClubType.S_Wedge, 6, 0, 12) },
        { "PT", new ClubInfo(ClubInfo.ClubType.putter, 7, 3, 1) }
    };

    #region Life Cycle
    void Awake()
    {
        // Sets a 450x580 windowed player size.
        Screen.SetResolution(450, 580, false);
        // Registration happens here, before Start triggers the first simulator connect, so
        // connection callbacks already reach this object.
        if (m_GSProConnector != null)
        {
            m_GSProConnector.AddHandler(this);
        }
        if (m_DRANOFENConnector != null)
        {
            // The device connector is initialised before any scan or connect from the buttons can
            // use it.
            m_DRANOFENConnector.Init();
            m_DRANOFENConnector.AddHandler(this);
        }

        // The identifying fields are copied from the connector once; the sub-objects created here
        // let the null checks in the callbacks pass for the component's lifetime.
        m_ShotData = new GSPro.ShotData()
        {
            DeviceID = m_GSProConnector.k_DeviceID,
            Units = m_GSProConnector.k_Units,
            APIversion = m_GSProConnector.k_APIversion
        };
        m_ShotData.ShotNumber = m_ShotNumber;
        m_ShotData.BallData = new GSPro.BalllData();
        m_ShotData.ClubData = new GSPro.ClubData();
        m_ShotData.ShotDataOptions = new GSPro.ShotDataOptions();

        scanButton.onClick.AddListener(BTScanButton_Click);
        bleConnectButton.onClick.AddListener(BTConnectButton_Click);
        gsproConnectButton.onClick.AddListener(GSProConnectButton_Click);
    }

    void Start()
    {
        // Tries the simulator connection at once; the same handler serves the button, which is
        // shown again whenever the connection drops.
        GSProConnectButton_Click();
    }

    void OnDestroy()
    {
        if (m_GSProConnector != null && this != null)
        {
            m_GSProConnector.RemoveHandler(this);
        }
        if (m_DRANOFENConnector != null && this != null)
        {
            m_DRANOFENConnector.RemoveHandler(this);
            // Removing the handler first keeps any callback raised during Disconnect from reaching
            // this component while it is destroyed.
            m_DRANOFENConnector.Disconnect();
        }
    }
    #endregion
    #region BLE MESSAGE HANDLER
    public void OnBluetoothConnected()
    {
        Debug.Log("===========Bluetooth Connected=============");
        UpdateBTCircleColor(true);
        UpdateBTConnectButtonState(true);
        UpdateConsoleLog("Connected bluetooth");
        // If the simulator is not connected yet, OnTCPCOnnectionStateChanged sends the same zero
        // shot once it connects.
        if (m_GSProConnector.IsConnected)
        {
            // Waits 8 s off the main thread, then sends an all-zero shot from the main thread so
            // the simulator sees the device once it has connected.
            Task.Run(async () =>
            {
                await Task.Delay(8000);
                // The zero shot goes through OnShotData, so it also takes a new shot number.
                UnityMainThreadDispatcher.Instance().Enqueue(() => OnShotData(0, 0, 0, 0, 0, 0, 0, false, false, false, false, false));
            });
        }
    }

    public void OnBluetoothDisconnected()
    {
        Debug.Log("===========Bluetooth Disconnected=============");
        UpdateBTCircleColor(false);
        UpdateBTConnectButtonState(false);
        UpdateConsoleLog("Disconnected bluetooth");
    }
    
    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        // Each result adds its name to the dropdown unless it is already listed.
        UpdateBTItemDropdown(name);
        // Any result cancels the 10 s timeout, so its warning and automatic scan toggle only run
        // when nothing was found.
        if (bleScanTimeCouroutine != null)
        {
            StopCoroutine(bleScanTimeCouroutine);
        }
    }
    public void OnReadyData(int bfind, int state)
    {
        bool ballReady = false;
        // Selectors above 3 treat state 1 as ready, and all others, including the -1 before any
        // club is set, wait for state 2.
        if (m_ClubSel > 3)
        {
            if (state == 1 && !m_HasPlayedReadyEffect)
            {
                m_HasPlayedReadyEffect = true;
                audioPlayer.PlayReadySound();
            }
            ballReady = state == 1;
        }
        else
        {
            // For these selectors state 1 re-arms the sound, so a 1 then 2 sequence plays it once
            // on the 2 and a repeated 2 does not replay it.
            if (state == 1 && m_HasPlayedReadyEffect)
            {
                m_HasPlayedReadyEffect = false;
            }
            else if (state == 2 && !m_HasPlayedReadyEffect)
            {
                m_HasPlayedReadyEffect = true;
                audioPlayer.PlayReadySound();
            }
            ballReady = state == 2;
        }

        // State 0 resets both for any selector, so the next ready state plays the sound again.
        if (state == 0)
        {
            m_HasPlayedReadyEffect = false;
            ballReady = false;
        }

        // Only the options change: the ball and club values left from earlier messages stay in the
        // object but are flagged as absent.
        if (m_ShotData.ShotDataOptions != null)
        {
            m_ShotData.ShotDataOptions.ContainsBallData = false;
            m_ShotData.ShotDataOptions.ContainsClubData = false;
            m_ShotData.ShotDataOptions.LaunchMonitorIsReady = ballReady;
            m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = bfind == 1;
            m_ShotData.ShotDataOptions.IsHeartBeat = false;
        }
        // Sent on every ready update, including repeats of the same state.
        m_GSProConnector.SendMessage(m_ShotData);
    }

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside, bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin)
    {
        m_ShotData.ShotNumber = ++m_ShotNumber;
        if (m_ShotData.BallData != null)
        {
            m_ShotData.BallData.Speed = speed * k_ms2mph;
            m_ShotData.BallData.VLA = angle;
            m_ShotData.BallData.HLA = dir;
            m_ShotData.BallData.TotalSpin = srate;
            m_ShotData.BallData.SpinAxis = -saxis; // Flip spinAxis value for GSPro
            m_ShotData.BallData.BackSpin = sback;
            m_ShotData.BallData.SideSpin = -sside; // Flip sSide value for GSPro
        }
        if (m_ShotData.ShotDataOptions != null)
        {
            m_ShotData.ShotDataOptions.ContainsBallData = true;
            m_ShotData.ShotDataOptions.ContainsClubData = false;
            // LaunchMonitorIsReady and LaunchMonitorBallDetected are left as the last ready update
            // set them.
            m_ShotData.ShotDataOptions.IsHeartBeat = true;
        }
        Debug.Log($"OnShotData[{m_ShotData.ShotNumber}]::{speed}, {angle}, {dir}, {srate}, {saxis}, {sback}, {sside}");
        m_GSProConnector.SendMessage(m_ShotData);
        // Clearing both flags after sending re-arms the ready sound and lets a 500+ reply in
        // OnResponseMessage resend this shot until a 200 "Ball Data received" arrives.
        m_HasPlayedReadyEffect = false;
        m_IsSendingShotDataSuccess = false;
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        if (m_ShotData.ClubData != null)
        {
            m_ShotData.ClubData.Path = path;
            m_ShotData.ClubData.FaceToTarget = faceAngle;
            m_ShotData.ClubData.AngleOfAttack = attackAngle;
            m_ShotData.ClubData.Loft = dynamicLoft;
        }
        if (m_ShotData.ShotDataOptions != null)
        {
            // Only club data is marked present; the ball fields still hold the last shot and are
            // not claimed by this message.
            m_ShotData.ShotDataOptions.ContainsBallData = false;
            m_ShotData.ShotDataOptions.ContainsClubData = true;
            m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
            m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
            m_ShotData.ShotDataOptions.IsHeartBeat = true;
        }
        m_GSProConnector.SendMessage(m_ShotData);
    }

    #endregion

    #region GSPRO MESSAGE HANDLER
    public void OnPlayerInfoMessage(GSPro.Player player)
    {
        // Between OnRoundEndedSignal and the next OnReadySignal, player info is dropped.
        if (!m_IsRounding)
        {
            return;
        }
        Debug.Log($"OnPlayerInfoMessage:: {player.Handed}, {player.Club}, {player.DistanceToTarget}, {player.Surface}");
        // Any value other than "LH", null included, counts as right-handed (0).
        int handed = player.Handed == "LH" ? 1 : 0;
        // A distance of exactly 0 is skipped too, leaving the device's club setting unchanged.
        if (player.Club == null || player.DistanceToTarget == 0)
        {
            //Avoid looking up a null club in the dictionary
            return;
        }

        // Club codes missing from the table are ignored without a log.
        if (m_ClubDic.TryGetValue(player.Club, out ClubInfo clubInfo))
        {
            int clubSel;
            // The putter follows the PT flag and every other club the DR/IR flag; DR with the
            // DR/IR flag off uses its real selector.
            if (clubInfo.clubType == ClubInfo.ClubType.putter)
            {
                clubSel = m_IsSwingStickPT ? clubInfo.virtualSel : clubInfo.realSel;
                Debug.Log($"{m_IsSwingStickPT}, {clubSel}");
            }
            else
            {
                clubSel = m_IsSwingStickDRIR ? clubInfo.virtualSel : clubInfo.realSel;
            }

            // SetClub goes out only when handedness, club number or selector changed, so repeated
            // player info for one club sends nothing; the cached values are also read by
            // OnReadyData and SetSwingStickMode.
            if (m_Handed != handed || m_ClubNum != clubInfo.num || m_ClubSel != clubSel)
            {
                m_DRANOFENConnector.SetClub(handed, clubSel, clubInfo.num);
                m_Handed = handed;
                m_ClubNum = clubInfo.num;
                m_ClubSel = clubSel;
            }
        }
    }
    public void OnReadySignal()
    {
        Debug.Log("OnReadySignal");
        // Re-enables the player info handling that OnRoundEndedSignal switched off.
        m_IsRounding = true;
        if (!m_DRANOFENConnector.IsDetecting)
        {
            // Detection starts on the main thread after a 1 s delay, and only if the device is not
            // already detecting.
            Task.Run(async () =>
            {
                await Task.Delay(1000);
                UnityMainThreadDispatcher.Instance().Enqueue(() => m_DRANOFENConnector.Detect(1));
            });
        }
    }

    public void OnRoundEndedSignal()
    {
        Debug.Log("OnRoundEndedSignal");
        m_IsRounding = false;
        // Detection stops at once, unlike the delayed start in OnReadySignal.
        if (m_DRANOFENConnector.IsDetecting)
        {
            m_DRANOFENConnector.Detect(0);
        }
    }

    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {
        UpdateGSProCircleColor(isConnected);
        if (isConnected)
        {
            UpdateConsoleLog("Connected GSPro");
            // The connect button is hidden while connected and shown again on disconnect so the
            // user can retry through GSProConnectButton_Click.
            gsproConnectButton.gameObject.SetActive(false);
            if (m_DRANOFENConnector.IsConnected)
            {
                // Covers the case where the device connected first and OnBluetoothConnected
                // skipped its zero shot.
                OnShotData(0, 0, 0, 0, 0, 0, 0, false, false, false, false, false);
            }
        }
        else
        {
            UpdateConsoleLog("Disconnected from GSPro");
            gsproConnectButton.gameObject.SetActive(true);
        }
    }

    public void OnResponseMessage(int code, string message)
    {
        Debug.Log($"OnResponseMessage::{code}, {message}");
        // Only a reply with this exact text confirms ball data; with code 200 it marks the shot
        // delivered and holds the ready sound until a state 0 update or the next shot re-arms it.
        if (message.Equals("Ball Data received"))
        {
            Debug.Log("\n-------------------------------------------------------------------------------------------------" + System.DateTime.Now.ToString("ss.fff"));
            if (code == 200)
            {
                m_HasPlayedReadyEffect = true;
                m_IsSendingShotDataSuccess = true;
            }
        }
        // Any 500+ reply resends while the last shot is unconfirmed, whatever its message; ready
        // or club updates may have changed the shared options since, so they are set back to ball
        // data first.
        if (code >= 500 && !m_IsSendingShotDataSuccess)
        {
            Debug.Log("Resend Shot Data");
            if (m_ShotData.ShotDataOptions != null)
            {
                m_ShotData.ShotDataOptions.ContainsBallData = true;
                m_ShotData.ShotDataOptions.ContainsClubData = false;
                m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
                m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
                m_ShotData.ShotDataOptions.IsHeartBeat = true;
            }
            m_GSProConnector.SendMessage(m_ShotData);
        }
    }
    #endregion

    #region COROUTINE
    /// <summary>
    /// Started with each scan; after 10 real-time seconds with an empty dropdown it logs a hint and
    /// calls BTScanButton_Click, which stops the scan if it is still running.
    /// </summary>
    IEnumerator CheckBleConnectTimeOutCoroutine()
    {
        yield return new WaitForSecondsRealtime(10);
        if (dropdown.options.Count == 0)
        {
            UpdateConsoleLog("Make sure Bluetooth is available and the launch monitor is powered on.");
            BTScanButton_Click();
        }
    }
    #endregion
    #region UI CLICK HANDLER
    void BTScanButton_Click()
    {
        if (m_DRANOFENConnector.IsScanning)
        {
            m_DRANOFENConnector.StopScan();
            UpdateConsoleLog("Stop scan ...");
            UpdateBTScanButtonState(false);
            if (bleScanTimeCouroutine != null)
            {
                StopCoroutine(bleScanTimeCouroutine);
                // Cleared so the next stop does not act on a finished coroutine.
                bleScanTimeCouroutine = null;
            }
        }
        else
        {
            m_DRANOFENConnector.StartScan();
            UpdateConsoleLog("Start scan ...");
            UpdateBTScanButtonState(true);
            // Each start replaces the reference; the timeout fires only if no scan result arrives
            // first.
            bleScanTimeCouroutine = StartCoroutine(CheckBleConnectTimeOutCoroutine());
        }
    }

    void BTConnectButton_Click()
    {
        if (m_DRANOFENConnector.IsConnected)
        {
            // Detection is stopped on this thread before the disconnect starts.
            if (m_DRANOFENConnector.IsDetecting)
            {
                m_DRANOFENConnector.Detect(0);
            }
            // Disconnect runs on a pool thread, so this handler returns at once; the button text
            // changes only in OnBluetoothDisconnected.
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
                // Sets the label directly instead of through UpdateBTScanButtonState.
                scanButtonText.text = "Scan";
            }

            // The device is chosen by caption text, which UpdateBTItemDropdown fills with the
            // first scanned name; an empty caption does nothing.
            string name = dropdown.captionText.text;
            if (!string.IsNullOrEmpty(name))
            {
                Task.Run(() =>
                {
                    m_DRANOFENConnector.Connect(name);
                });
                // The button stays disabled until UpdateBTConnectButtonState re-enables it from a
                // connect or disconnect callback.
                bleConnectButton.enabled = false;
            }
        }
    }

    void GSProConnectButton_Click()
    {
        if (m_GSProConnector == null)
        {
            return;
        }

        // Calls ConnectToGSPro only when not connected, so repeated clicks or the call from Start
        // do not start it again.
        if (m_GSProConnector.IsConnected == false)
        {
            m_GSProConnector.ConnectToGSPro();
        }
    }
    #endregion

    #region UI METHODS
    public void UpdateConsoleLog(string message)
    {
        // The log only grows, and the whole text is copied into the label on every message.
        m_Log.AppendLine(message);
        consolText.text = m_Log.ToString();
    }

    void UpdateBTItemDropdown(string name)
    {
        bool isDuplicate = false;
        // Exact-text duplicate check, so a device reported by many scan results is listed once.
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text.Equals(name))
            {
                isDuplicate = true;
                break;
            }
        }

        if (isDuplicate)
        {
            return;
        }

        dropdown.options.Add(new TMP_Dropdown.OptionData(name));
        // The first option also becomes the caption, which BTConnectButton_Click reads as the
        // device to connect.
        if (dropdown.options.Count == 1)
        {
            dropdown.captionText.text = dropdown.options[0].text;
        }

        UpdateConsoleLog("Scanned " + name + " ...");
    }

    void UpdateBTCircleColor(bool isConnected)
    {
        bleCircle.color = isConnected ? Color.green : Color.red;
    }

    void UpdateBTScanButtonState(bool isScanning)
    {
        scanButtonText.text = (isScanning) ? "Stop" : "Scan";
        scanButton.enabled = true;
    }

    void UpdateBTConnectButtonState(bool isConnected)
    {
        bleConnectButtonText.text = (isConnected) ? "Disconnect" : "Connect";
        bleConnectButton.enabled = true;
    }

    void UpdateGSProCircleColor(bool isConnected)
    {
        gsproCircle.color = (isConnected) ? Color.green : Color.red;
    }
    #endregion

    /// <summary>
    /// Mirrors the selector around 3 (s becomes 6 - s, e.g. 5 becomes 1) to switch between real
    /// (0-2) and virtual (4-6) selectors, as the DR/IR flag asks. After that, the putter's real
    /// selector 3 and virtual selector 7 are swapped according to the PT flag. The result is then
    /// sent to the device.
    /// </summary>
    public void SetSwingStickMode(bool isSwingStickDRIR, bool isSwingStickPT)
    {
        m_IsSwingStickDRIR = isSwingStickDRIR;
        m_IsSwingStickPT = isSwingStickPT;

        if (isSwingStickDRIR && m_ClubSel < 3)
        {
            // With the DR/IR flag on, real selector 2 becomes 2 - (2 - 3) * 2 = 4; with it off,
            // virtual 5 becomes 5 + (3 - 5) * 2 = 1.
            m_ClubSel -= (m_ClubSel - 3) * 2;
        }
        else if (!isSwingStickDRIR && m_ClubSel > 3 && m_ClubSel < 7)
        {
            m_ClubSel += ((3 - m_ClubSel) * 2);
        }

        // Selectors 3 and 7 fall outside both ranges above, so only this step moves the putter.
        if (isSwingStickPT && m_ClubSel == 3)
        {
            m_ClubSel = 7;
        }
        else if (!isSwingStickPT && m_ClubSel == 7)
        {
            m_ClubSel = 3;
        }

        // Sends even when nothing changed; m_Handed and m_ClubNum are resent as
        // OnPlayerInfoMessage last cached them.
        m_DRANOFENConnector.SetClub(m_Handed, m_ClubSel, m_ClubNum);
    }
}
