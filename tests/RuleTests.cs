/*
 * Checks the rules the connector jobs depend on, mostly by calling static helpers or connectors
 * directly with no network. Version helpers get dotted strings, and SocketManager.GetJsonResponse
 * gets one StringBuilder shared across calls. Connectors get raw message strings, and small
 * recorder classes implement the handler interfaces so the tests can list which callbacks fired.
 * Two tests run the app. One sets the firmware version before connecting a launch monitor and
 * feeds it a BLE packet. The other drives GSPro player messages through a Simulator on port 921
 * and reads the device writes after an app.Mark.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Velsalio.Services;
using Xunit;

/// <summary>
/// The rules that the jobs rest on: firmware gates, version comparison, JSON framing, shot
/// parsing, the club table and command parsing.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Parts are compared as numbers, so 1.10 is newer than 1.8, and a missing part counts as zero,
    /// so 1.8 equals 1.8.0. The result is 1 when required is higher, 0 when they are equal and -1
    /// when current is higher.
    /// </summary>
    [Theory]
    [InlineData("1.6.0", "1.6.18", 1)]
    [InlineData("1.6.18", "1.6.18", 0)]
    [InlineData("1.10.0", "1.8.23", -1)]
    [InlineData("1.8", "1.8.0", 0)]
    public void CompareVersionsComparesEveryPart(string current, string required, int expected)
    {
        Assert.Equal(expected, FirmwareVersion.CompareVersions(current, required));
    }

    [Fact]
    public void FirmwareGates()
    {
        // Firmware 1.6.0 turns on neither the valid flag nor the club state, while 1.8.23 turns on
        // both.
        var old = new FirmwareVersion("1.0.0", "1.6.0");
        Assert.False(old.UseValidFlag);
        Assert.False(old.UseClubState);
        var current = new FirmwareVersion("1.0.0", "1.8.23");
        current.SetOSVersion("1.0");
        Assert.True(current.UseValidFlag && current.UseClubState);
        // Spin mode also depends on the OS version: it is off with 1.0 and on with 1.1.
        Assert.False(current.UseSpinMode);
        current.SetOSVersion("1.1");
        Assert.True(current.UseSpinMode);
    }

    /// <summary>
    /// An update is needed only when the server version is higher, compared part by part as
    /// numbers. An empty server version gives false.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.1", true)]
    [InlineData("1.10", "1.9", false)]
    [InlineData("1.0.0", "", false)]
    public void NeedUpdateComparesNumbersPartByPart(string client, string server, bool expected)
    {
        Assert.Equal(expected, VersionChecker.NeedUpdate(client, server));
    }

    [Fact]
    public void JsonFramingCutsOneWholeObjectAtATime()
    {
        // Worked example: the leading x belongs to no object, so the first call matches braces and
        // returns the nested {"a":{"b":1}}. The second call returns empty because {"c" is
        // unclosed. Only the returned object is cut out, so x stays in the buffer and the partial
        // object waits until its rest is appended.
        var buffer = new StringBuilder("x{\"a\":{\"b\":1}}{\"c\"");
        Assert.Equal("{\"a\":{\"b\":1}}", SocketManager.GetJsonResponse(buffer));
        Assert.Equal(string.Empty, SocketManager.GetJsonResponse(buffer));
        Assert.Equal("x{\"c\"", buffer.ToString());
        buffer.Append(":2}");
        Assert.Equal("{\"c\":2}", SocketManager.GetJsonResponse(buffer));
        Assert.Equal("x", buffer.ToString());
    }

    sealed class ShotRecorder : IDorvoRixBLEMessageHandler
    {
        /// <summary>
        /// Keeps only speed, spin rate and their two validity flags from each shot, the parts the
        /// validity test compares.
        /// </summary>
        public readonly List<(float speed, float spinRate, bool validSpeed, bool validSpinRate)> Shots = new List<(float, float, bool, bool)>();

        public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside, bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin) =>
            Shots.Add((speed, srate, isValidSpeed, isValidSpinRate));

        public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi) { }
        public void OnBluetoothConnected() { }
        public void OnBluetoothDisconnected() { }
        public void OnReadyData(int bfind, int state) { }
        public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft) { }
    }

    [Theory]
    [InlineData("1.8.30", false)]
    [InlineData("1.6.0", true)]
    public void ShotValidityFollowsTheFirmwareLayout(string firmware, bool validSpinRate)
    {
        using var app = new App("GSPro");
        // LMVersion is set before connecting so the device reads the packet with that firmware's
        // layout. The same bytes then give spin rate 3000, which is invalid on 1.8.30 and valid on
        // 1.6.0. On both versions speed is 0 and marked invalid.
        DorvoRixBluetooth.LMVersion = firmware;
        var device = app.ConnectLaunchMonitor();
        var recorder = new ShotRecorder();
        device.AddHandler(recorder);
        // Flags byte 0 (all invalid on new firmware), speed "no value", spin rate 3000.
        app.Do("ble 1102000080E2046AFFB80BF401860B0401");
        app.Until(() => recorder.Shots.Count == 1, what: "shot");
        Assert.Equal((0f, 3000f, false, validSpinRate), recorder.Shots[0]);
    }

    [Fact]
    public void PlayerInfoPicksTheSelectorPerClubAndSkipsRepeatsNoDistanceAndEndedRounds()
    {
        using var gspro = new Simulator(921);
        using var app = new App("GSPro");
        app.Until(() => UnityEngine.Object.FindObjectOfType<GSProConnector>().IsConnected, what: "GSPro connected");
        // The PT toggle is switched on before any player message, and 0.1 s of frames lets it
        // apply before the mark.
        app.Do("toggle _ptToggle on");
        app.Frames(0.1);
        int mark = app.Mark();
        // Code 201 carries the player's handedness, club and distance, while 203 and 202 carry
        // none. Each message is followed by 0.15 s of frames so the messages are handled one at a
        // time.
        foreach (var (club, distance) in new[] { ("PT", 10), ("PT", 10), ("DR", 0), ("DR", 300), ("end", 0), ("I7", 150), ("ready", 0), ("I7", 150) })
        {
            gspro.Send(club == "end" ? "{\"Code\":203,\"Message\":\"\"}" : club == "ready" ? "{\"Code\":202,\"Message\":\"\"}"
                : $"{{\"Code\":201,\"Message\":\"\",\"Player\":{{\"Handed\":\"RH\",\"Club\":\"{club}\",\"DistanceToTarget\":{distance}}}}}");
            app.Frames(0.15);
        }
        // Only three of the six player messages may produce a club write. The test name ties the
        // skipped ones to a repeated club, a distance of 0 and a round ended by code 203.
        app.Until(() => app.Writes(mark).Count(w => w.StartsWith("11-82")) == 3, what: "three club commands");
        var clubs = app.Writes(mark).Where(w => w.StartsWith("11-82")).Select(w => Regex.Replace(w, "^11-82-..-", "")).ToArray();
        Assert.Equal(new[] { "01-07-00-00-00-00", "02-02-00-00-00-00", "07-00-00-00-00-00" }, clubs);
    }

    sealed class CommandRecorder : IDorvoRixMessageHandler
    {
        /// <summary>
        /// Each handler call is stored as one line, so the test can compare the exact order and
        /// count of calls.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public void OnPlayerDataMessage(string handed, string clubType) => Calls.Add($"PlayerData {handed} {clubType}");
        public void OnArmMessage(bool isArm) => Calls.Add($"Arm {isArm}");
        public void OnShotCompleteMessage() => Calls.Add("ShotComplete");
        public void OnDisconnectMessage() => Calls.Add("Disconnect");
        public void OnGetDeviceInfoMessage() => Calls.Add("GetDeviceInfo");
        public void OnAckMessage(string received, string status) => Calls.Add($"Ack {received} {status}");
        public void OnTCPCOnnectionStateChanged(bool isConnected) => Calls.Add($"TCP {isConnected}");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConnectorsParseCommandsCaseInsensitivelyAndDropIncompleteOnes(bool lanteVio)
    {
        var recorder = new CommandRecorder();
        ISocketMessageHandler connector;
        // Both connectors get the same messages and must make the same calls, so both flag values
        // are checked against one expected list.
        if (lanteVio)
        {
            var lanteVioConnector = new LanteVioConnector();
            lanteVioConnector.AddHandler(recorder);
            connector = lanteVioConnector;
        }
        else
        {
            var virtualConnector = new VirtualSimualtorConnector();
            virtualConnector.AddHandler(recorder);
            connector = virtualConnector;
        }
        foreach (var message in new[]
        {
            "{\"Command\":\"ARM\"}", "{\"Command\":\"disarm\"}", "{\"Command\":\"PlayerData\",\"ClubType\":\"Driver\"}",
            "{\"Command\":\"PlayerData\",\"Handedness\":\"Left\",\"ClubType\":\"Driver\"}", "{\"Command\":\"Ack\",\"Received\":\"Ready\"}",
            "{\"Command\":\"Ack\",\"Received\":\"Ready\",\"Status\":\"Fail\"}", "{\"Command\":\"Fly\"}", "{\"Club\":1}", "not json"
        })
        {
            // Every message enters through the socket handler with its length. Invalid JSON,
            // unknown commands and messages without Command must not throw out of it, or the loop
            // would stop.
            connector.OnRecievedMessage(message, message.Length);
        }
        // ARM and disarm match regardless of case. PlayerData without Handedness and Ack without
        // Status are dropped, and Fly, a message with no Command and the text not json give no
        // call.
        Assert.Equal(new[] { "Arm True", "Arm False", "PlayerData Left Driver", "Ack Ready Fail" }, recorder.Calls);
    }
}
