using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Velsalio.Services;
using Xunit;

/// <summary>
/// The GSPro connector's jobs, from the bootstrap scene, with a TCP listener on 127.0.0.1:921 as GSPro.
/// </summary>
public class GSProTests
{
    // 50 m/s, 12.5° up, 1.5° left, 3000 rpm, axis 5°, back 2950, side 260; then its club data.
    public const string Shot = "1102378813E2046AFFB80BF401860B0401";
    public const string Club = "110700FA0088FFD4FEAA05";

    static bool IsGSProConnected() => Object.FindObjectOfType<GSProConnector>().IsConnected;

    /// <summary>
    /// Connects GSPro by its button, after the launch monitor, so the connect's zero shot comes now.
    /// </summary>
    static Simulator ConnectGSPro(App app)
    {
        // The listener exists before the click, so the connect can find it.
        var gspro = new Simulator(921);
        app.Do("click gsproConnectButton");
        app.Until(IsGSProConnected, what: "GSPro connected");
        return gspro;
    }

    /// <summary>
    /// Ready messages carry no ball data, and the connect's shot has zero speed, so both are left
    /// out and only real shots count.
    /// </summary>
    static JObject[] BallData(Simulator gspro) =>
        gspro.Received.Where(m => (bool)m["ShotDataOptions"]["ContainsBallData"] && (float)m["BallData"]["Speed"] > 0).ToArray();

    [Fact]
    public void ConnectsToGSProAtStartAndByItsButton()
    {
        // Started before the app, so the connect at start finds GSPro.
        var gspro = new Simulator(921);
        using var app = new App("GSPro");
        app.Until(() => GameObject.Find("gsproCircle")?.GetComponent<Image>().color == Color.green, what: "green circle");
        Assert.Contains("Connected GSPro", app.Console());
        Assert.False(App.Object("gsproConnectButton").activeSelf);

        gspro.Close();
        app.Until(() => App.Find<Image>("gsproCircle").color == Color.red, what: "red circle");
        Assert.Contains("Disconnected from GSPro", app.Console());
        // Freed before a new simulator binds port 921 again.
        gspro.Dispose();

        using var again = new Simulator(921);
        app.Do("click gsproConnectButton");
        // Accepted as well, so the connection is known to reach the new listener.
        app.Until(() => again.Accepted && IsGSProConnected(), what: "reconnect");
    }

    [Fact]
    public void AddressFieldsSetTheAddressAndFallBackOnABadValue()
    {
        using var app = new App("GSPro");
        // Nothing listens on 921, and the failed connect is shown.
        app.Until(() => app.Console().Contains("Disconnected from GSPro"), what: "failed connect");
        var connector = Object.FindObjectOfType<GSProConnector>();
        var firstField = App.Find<TMP_InputField>("_inputFields[0]");
        // One octet is typed, and the other fields keep their values, so the host becomes
        // 10.0.0.1.
        app.Do("type _inputFields[0] 10");
        Assert.Equal("10.0.0.1", connector._host);
        // 300 is out of the 0 to 255 octet range, so the text turns red and the host falls back to
        // 127.0.0.1.
        app.Do("type _inputFields[0] 300");
        Assert.Equal(Color.red, firstField.textComponent.color);
        Assert.Equal("127.0.0.1", connector._host);
        app.Do("type _inputFields[0] 127");
        Assert.Equal(Color.black, firstField.textComponent.color);

        // 70000 is above the highest port, 65535, so the port stays 921.
        app.Do("type _inputField 70000");
        Assert.Equal(Color.red, App.Find<TMP_InputField>("_inputField").textComponent.color);
        Assert.Equal(921, connector._port);
        // A free port, so this listener can't be mistaken for one on 921.
        int port = Simulator.FreePort();
        using var gspro = new Simulator(port);
        app.Do($"type _inputField {port}");
        app.Do("click gsproConnectButton");
        app.Until(() => gspro.Accepted && connector.IsConnected, what: "connected on the typed port");
    }

    [Fact]
    public void ScanListsTheLaunchMonitorAndStops()
    {
        using var app = new App("GSPro");
        var dropdown = App.Find<TMP_Dropdown>("dropdown");
        app.Do("click scanButton");
        Assert.Equal("Stop", App.Find<TMP_Text>("scanButtonText").text);
        app.Until(() => dropdown.options.Count == 1, what: "scan result");
        Assert.Equal("DorvoRix-LM", dropdown.captionText.text);
        Assert.Contains("Scanned DorvoRix-LM ...", app.Console());

        app.Do("click scanButton");
        Assert.Equal("Scan", App.Find<TMP_Text>("scanButtonText").text);
        Assert.False(Object.FindObjectOfType<DRANOFENConnector>().IsScanning);
    }

    [Fact]
    public void ScanGivesUpAfterTenSecondsWhenNothingIsFound()
    {
        using var app = new App("GSPro");
        DorvoRixBluetooth.DeviceName = null;
        app.Frames(0.05);
        app.Do("click scanButton");
        // After 9 s the scan has not yet given up. The 2 s wait that follows puts the timeout near
        // 10 s.
        app.Frames(9);
        Assert.DoesNotContain("Make sure Bluetooth", app.Console());
        app.Until(() => app.Console().Contains("Make sure Bluetooth is available and the launch monitor is powered on."), 2);
        Assert.Equal("Scan", App.Find<TMP_Text>("scanButtonText").text);
        Assert.False(Object.FindObjectOfType<DRANOFENConnector>().IsScanning);
    }

    [Fact]
    public void ConnectsReadsVersionsPollsStatusAndDisconnects()
    {
        using var app = new App("GSPro");
        // This device reports no MMI version.
        DorvoRixBluetooth.MMIVersion = null;
        int mark = app.Mark();
        var connector = app.ConnectLaunchMonitor();
        Assert.Equal("1.8.30", connector.FirmwareVersion.LM);
        Assert.Equal("1.1", connector.FirmwareVersion.OS);
        Assert.Contains(app.Writes(mark), w => w.StartsWith("11-92"));
        Assert.Equal(Color.green, App.Find<Image>("bleCircle").color);
        Assert.Equal("Disconnect", App.Find<TMP_Text>("bleConnectButtonText").text);
        Assert.Contains("Connected bluetooth", app.Console());

        int connected = app.Mark();
        // The status poll is looked for only among writes after the connect, within 5 s.
        app.Until(() => app.Writes(connected).Any(w => w.StartsWith("11-83")), 5, "status poll");

        app.Do("click bleConnectButton");
        app.Until(() => !connector.IsConnected, what: "disconnected");
        Assert.Equal(Color.red, App.Find<Image>("bleCircle").color);
        Assert.Equal("Connect", App.Find<TMP_Text>("bleConnectButtonText").text);
        Assert.Contains("Disconnected bluetooth", app.Console());
    }

    [Fact]
    public void ReadyReachesGSProAndTheClipPlaysOncePerArming()
    {
        using var app = new App("GSPro");
        app.ConnectLaunchMonitor();
        using var gspro = ConnectGSPro(app);
        int mark = app.Mark();
        // Ready, ready again, not ready, then ready. The clip plays on the first and the last,
        // since the repeat doesn't re-arm and the third disarms.
        foreach (var ready in new[] { "1101000200", "1101010201", "1101000000", "1101000201" })
        {
            int count = gspro.Received.Length;
            app.Do("ble " + ready);
            app.Until(() => gspro.Received.Length > count, what: "ready message " + ready);
        }
        // Skip(1) drops the zero shot sent on the connect.
        var options = gspro.Received.Skip(1).Select(m => m["ShotDataOptions"]).ToArray();
        Assert.Equal(new[] { true, true, false, true }, options.Select(o => (bool)o["LaunchMonitorIsReady"]));
        Assert.Equal(new[] { false, true, false, true }, options.Select(o => (bool)o["LaunchMonitorBallDetected"]));
        Assert.All(options, o => Assert.False((bool)o["ContainsBallData"]));
        Assert.Equal(2, app.Log(mark).Count(l => l == "AudioSource.PlayOneShot: ReadySound"));
    }

    /// <summary>
    /// Both firmware versions must give the same message.
    /// </summary>
    [Theory]
    [InlineData("1.8.30")]
    [InlineData("1.6.0")]
    public void ShotReachesGSProInMphWithAxisAndSideSpinFlippedThenClubData(string firmware)
    {
        using var app = new App("GSPro");
        DorvoRixBluetooth.LMVersion = firmware;
        app.ConnectLaunchMonitor();
        using var gspro = ConnectGSPro(app);
        int mark = app.Mark();
        app.Do("ble " + Shot);
        app.Until(() => BallData(gspro).Length == 1, what: "shot");
        var ball = BallData(gspro)[0]["BallData"];
        // 50 m/s × 2.23694 = 111.847 mph.
        Assert.Equal(111.847f, (float)ball["Speed"], 3);
        // 1.5° left is -1.5. Axis 5 and side 260 arrive negated.
        Assert.Equal(new[] { 12.5f, -1.5f, 3000f, -5f, 2950f, -260f },
            new[] { "VLA", "HLA", "TotalSpin", "SpinAxis", "BackSpin", "SideSpin" }.Select(k => (float)ball[k]));
        // The club data is only sent once the connector has asked for it after the shot.
        app.Until(() => app.Writes(mark).Any(w => w.StartsWith("11-87")), what: "club data request");

        app.Do("ble " + Club);
        app.Until(() => gspro.Received.Any(m => (bool)m["ShotDataOptions"]["ContainsClubData"]), what: "club data");
        var club = gspro.Received.Last()["ClubData"];
        Assert.Equal(new[] { 2.5f, -1.2f, -3f, 14.5f },
            new[] { "Path", "FaceToTarget", "AngleOfAttack", "Loft" }.Select(k => (float)club[k]));
    }

    [Fact]
    public void GSProRepliesSetTheClubStartAndStopDetectionAndResendTheShot()
    {
        using var app = new App("GSPro");
        app.ConnectLaunchMonitor();
        using var gspro = ConnectGSPro(app);
        int mark = app.Mark();
        gspro.Send("{\"Code\":201,\"Message\":\"Player Info\",\"Player\":{\"Handed\":\"LH\",\"Club\":\"I7\",\"DistanceToTarget\":150}}");
        app.Until(() => app.Writes(mark).Any(w => Regex.IsMatch(w, "^11-82-..-07-00-01")), what: "club command");
        gspro.Send("{\"Code\":203,\"Message\":\"Round ended\"}");
        app.Until(() => app.Writes(mark).Any(w => Regex.IsMatch(w, "^11-81-..-00")), what: "stop detection");
        gspro.Send("{\"Code\":202,\"Message\":\"Ready\"}");
        app.Until(() => app.Writes(mark).Any(w => Regex.IsMatch(w, "^11-81-..-01")), 3, "start detection");

        app.Do("ble " + Shot);
        app.Until(() => BallData(gspro).Length == 1, what: "shot");
        // A 501 resends the same shot, with the same ShotNumber.
        gspro.Send("{\"Code\":501,\"Message\":\"Failed\"}");
        app.Until(() => BallData(gspro).Length == 2, what: "resent shot");
        Assert.Equal((int)BallData(gspro)[0]["ShotNumber"], (int)BallData(gspro)[1]["ShotNumber"]);
        int replies = app.Mark();
        // Both replies come in one read. The 200 comes first, so the 501 after it must not resend;
        // 0.3 s is long enough for a resend to show.
        gspro.Send("{\"Code\":200,\"Message\":\"Ball Data received\"}{\"Code\":501,\"Message\":\"Failed\"}");
        app.UntilLogged("OnResponseMessage::501", replies);
        app.Frames(0.3);
        Assert.Equal(2, BallData(gspro).Length);

        // The shot stopped detection; a new club restarts it 1.5 s later, though the round's end cancelled the last restart.
        int club = app.Mark();
        gspro.Send("{\"Code\":201,\"Message\":\"Player Info\",\"Player\":{\"Handed\":\"LH\",\"Club\":\"DR\",\"DistanceToTarget\":250}}");
        app.Until(() => app.Writes(club).Any(w => Regex.IsMatch(w, "^11-81-..-01")), 3, "detection restarted");
    }

    [Fact]
    public void SwingStickTogglesLogAndSendTheMirroredSelector()
    {
        using var gspro = new Simulator(921);
        using var app = new App("GSPro");
        app.Until(IsGSProConnected, what: "GSPro connected");
        int mark = app.Mark();
        // "11-82-xx-" is 9 characters, so Substring(9, 8) takes the next three bytes, such as
        // "07-00-00".
        string[] Clubs() => app.Writes(mark).Where(w => w.StartsWith("11-82")).Select(w => w.Substring(9, 8)).ToArray();
        // Club number, selector, hand: the putter's flag leaves a mirrored iron as it is, and DR/IR leaves the putter.
        foreach (var step in new[] { "I7", "_drirToggle on", "_ptToggle on", "_drirToggle off", "PT", "_drirToggle on", "_drirToggle off", "_ptToggle off" })
        {
            int count = Clubs().Length;
            if (step.StartsWith("_"))
            {
                app.Do("toggle " + step);
            }
            else
            {
                gspro.Send($"{{\"Code\":201,\"Message\":\"Player Info\",\"Player\":{{\"Handed\":\"RH\",\"Club\":\"{step}\",\"DistanceToTarget\":10}}}}");
            }
            app.Until(() => Clubs().Length == count + 1, what: step);
        }
        Assert.Equal(new[] { "07-00-00", "07-06-00", "07-06-00", "07-00-00", "01-07-00", "01-07-00", "01-07-00", "01-03-00" }, Clubs());
        Assert.Contains("Use swing stick for Driver/Wood/Hybrid/Iron/Wedge.", app.Console());
        Assert.Contains("Use club for Driver/Wood/Hybrid/Iron/Wedge.", app.Console());
    }

    [Fact]
    public void SpinModeIsSentShownAndRestoredAfterARestart()
    {
        // Config requests get both image urls, any other path on that host gets "PNG", and other
        // hosts get null.
        new WebServer(request => request.RequestUri.Host != "api.dorvorix.com" ? null
            : request.RequestUri.AbsolutePath == "/v1/config"
                ? "{\"image_resources\":{\"spin_measure_standard_GSPRO\":\"https://api.dorvorix.com/standard.png\",\"spin_measure_advanced_GSPRO\":\"https://api.dorvorix.com/advanced.png\"}}"
                : "PNG");
        string dataPath;
        using (var app = new App("GSPro"))
        {
            dataPath = app.DataPath;
            app.Until(() => GameObject.Find("_image")?.GetComponent<RawImage>().texture != null, what: "standard image");
            Assert.Equal("https://api.dorvorix.com/standard.png", App.Find<RawImage>("_image").texture.name);
            app.Do("toggle _advancedToggle on");
            // Advanced is refused until a launch monitor is connected.
            Assert.Contains("You need to update device's OS for using Advanced mode.", app.Console());

            app.ConnectLaunchMonitor();
            int mark = app.Mark();
            app.Do("toggle _standardToggle on");
            app.Do("toggle _advancedToggle on");
            // Standard and advanced share a group, so turning advanced on turns standard off.
            Assert.False(App.Find<Toggle>("_standardToggle").isOn);
            Assert.EndsWith("Use Advanced spin measurement mode.", app.Console().TrimEnd());
            Assert.Equal("https://api.dorvorix.com/advanced.png", App.Find<RawImage>("_image").texture.name);
            // Four mode changes give four detection writes. Substring(9, 5) takes the two bytes
            // after "11-81-xx-".
            app.Until(() => app.Writes(mark).Count(w => w.StartsWith("11-81")) == 4, what: "detect restarts");
            Assert.Equal(new[] { "00-11", "01-10", "00-10", "01-11" },
                app.Writes(mark).Where(w => w.StartsWith("11-81")).Select(w => w.Substring(9, 5)));
        }
        // The same data path, so the saved mode is read back.
        using (var app = new App("GSPro", dataPath: dataPath))
        {
            app.Until(() => GameObject.Find("_advancedToggle")?.GetComponent<Toggle>().isOn == true, what: "restored mode");
            Assert.False(App.Find<Toggle>("_standardToggle").isOn);
        }
    }

    [Fact]
    public void UpdateButtonOpensTheStoreWhenTheServerVersionIsNewer()
    {
        // The server's 1.2.0 is newer than the app's version, so the update offer shows.
        new WebServer(request => request.RequestUri.Host == "api.vendor.example" ? "{\"GSProConnectorVersion\":\"1.2.0\"}" : null);
        using var app = new App("GSPro");
        app.Until(() => GameObject.Find("versionText")?.GetComponent<TMP_Text>().text.Length > 0, what: "version text");
        Assert.Equal("The new version available!!   v1.2.0", App.Find<TMP_Text>("versionText").text);
        Assert.Equal(Color.blue, App.Find<TMP_Text>("versionText").color);
        app.Do("click versionButton");
        app.UntilLogged("Application.OpenURL: https://www.vendor.example");
    }

    [Fact]
    public void UsageIsReportedOnceBothLinksAreUp()
    {
        var server = new WebServer(request => "{}");
        using var app = new App("GSPro");
        app.ConnectLaunchMonitor();
        // With only the launch monitor up, no report may be posted.
        app.Frames(0.3);
        Assert.DoesNotContain(server.Requests, r => r.StartsWith("POST"));
        using var gspro = ConnectGSPro(app);
        app.Until(() => server.Requests.Any(r => r.StartsWith("POST https://stat.launchmonitor.example/v1/device")), what: "usage report");
        // More frames pass first, so Single also proves the report is posted only once.
        app.Frames(0.3);
        Assert.Contains("cn=gspro&sn=DRX2400017", server.Requests.Single(r => r.StartsWith("POST")));
    }

    [Fact]
    public void InformationIconTabAndConsoleScrollSize()
    {
        using var app = new App("GSPro");
        app.Do("hover InformationIcon");
        Assert.True(App.Object("_information").activeSelf);
        Assert.False(App.Object("_RawImage").activeSelf);
        app.Do("leave InformationIcon");
        Assert.False(App.Object("_information").activeSelf);
        Assert.True(App.Object("_RawImage").activeSelf);

        app.Do("select _inputFields[3]");
        app.Do("key Tab");
        // A frame lets the Tab move the selection from the fourth address field to the port field.
        app.Frames(0.05);
        Assert.Equal("_inputField", EventSystem.current.currentSelectedGameObject.name);

        app.Do("toggle _ptToggle on");
        app.Frames(0.05);
        // The scroll content is 20 taller than the console text's preferred height.
        Assert.Equal(App.Find<TMP_Text>("consolText").preferredHeight + 20f, App.Find<RectTransform>("_contentRectTransform").sizeDelta.y);
    }

    [Fact]
    public void ShotGeneratorSendsARandomShotOnEachReadySignal()
    {
        using var gspro = new Simulator(921);
        using var app = new App("GSPro", shotGenerator: true);
        app.Until(IsGSProConnected, what: "GSPro connected");
        gspro.Send("{\"Code\":202,\"Message\":\"Ready\"}");
        app.Until(() => BallData(gspro).Length == 1, what: "random shot");
        gspro.Send("{\"Code\":202,\"Message\":\"Ready\"}");
        app.Until(() => BallData(gspro).Length == 2, what: "second random shot");
        // 40 to 59 m/s, converted to mph: 89.48 to 131.98.
        Assert.All(BallData(gspro), m => Assert.InRange((float)m["BallData"]["Speed"], 40 * 2.23694f, 59 * 2.23694f));
        // The first message, sent on the connect, already reports a detected ball when the
        // generator runs.
        Assert.True((bool)gspro.Received.First()["ShotDataOptions"]["LaunchMonitorBallDetected"]);
    }

    [Fact]
    public void ShotMessageResendsEvery450msUntilA200Reply()
    {
        using var gspro = new Simulator(921);
        using var app = new App("GSPro");
        app.Until(IsGSProConnected, what: "GSPro connected");
        // Shot number 7 tells this message apart from others GSPro gets.
        var message = new GSProShotMessage(Object.FindObjectOfType<GSProConnector>(), new GSPro.BalllData { Speed = 100 }, 7);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        message.Send();
        app.Until(() => gspro.Received.Count(m => (int)m["ShotNumber"] == 7) == 3, 3, "two resends");
        // Two resends 450 ms apart take about 0.9 s, so at least 0.85 s allows for timing slack.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.85, 3);
        // The reply comes during the last of the three 150 ms waits after that send.
        app.Frames(0.35);
        int replied = app.Mark();
        gspro.Send("{\"Code\":200,\"Message\":\"Ball Data received\"}");
        app.UntilLogged("OnResponseMessage::200", replied);
        // The retry count is taken once the 200 is logged. Neither sends nor retry logs may grow
        // afterwards.
        int retries = app.Log().Count(l => l.Contains("Couldn't get a ack"));
        app.Frames(0.3);
        int sent = gspro.Received.Length;
        app.Frames(1);
        Assert.Equal(sent, gspro.Received.Length);
        Assert.Equal(retries, app.Log().Count(l => l.Contains("Couldn't get a ack")));
    }
}
