/*
 * Runs the VirtualSimulator scene against a local Simulator on a free port, which acts as the
 * server the scene connects to. Connect types the port into the UI, clicks connect and waits until
 * the listener has accepted and the status dot is green, so each test starts connected. The tests
 * then click buttons or send JSON. They compare the commands the simulator received, in order,
 * with what the scene's console prints.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The Virtual Simulator's jobs, with a TCP listener on a free port as the simulator.
/// </summary>
public class VirtualSimulatorTests
{
    static Simulator Connect(App app)
    {
        int port = Simulator.FreePort();
        var simulator = new Simulator(port);
        app.Do($"type _portInputField {port}");
        app.Do("click _connectButton");
        app.Until(() => simulator.Accepted && App.Find<Image>("_connectStateDotImage").color == Color.green, what: "connected");
        return simulator;
    }

    [Fact]
    public void ConnectsToTheTypedAddressAndDisconnects()
    {
        using var app = new App("VirtualSimulator");
        // 9x is not a valid port, so clicking connect only prints the invalid-value message to the
        // console.
        app.Do("type _portInputField 9x");
        app.Do("click _connectButton");
        Assert.Contains("- Invalid value on ip or port input field", app.Console("_console"));

        using var simulator = Connect(app);
        Assert.Contains("- Trying to connect 127.0.0.1:", app.Console("_console"));
        app.Do("click _disconnectButton");
        app.Until(() => App.Find<Image>("_connectStateDotImage").color == Color.red, what: "disconnected");
    }

    [Fact]
    public void SimulationButtonsSendClampedShotsChangesAndDeviceStatus()
    {
        using var app = new App("VirtualSimulator");
        using var simulator = Connect(app);
        string[] fields =
        {
            "_speedInput 300", "_launchAngleInput 12.5", "_launchDirectionInput -50", "_totalSpinInput 3000",
            "_spinAxisInput 5", "_backSpinInput 2950", "_sideSpinInput 7000", "_clubPathInput 2",
            "_faceAngleInput -1", "_attackAngleInput 55", "_dynamicLoftInput 14"
        };
        foreach (var field in fields)
        {
            app.Do("type " + field);
        }
        app.Do("click _sendShotButton");
        // The second send has a non-numeric attack angle and is rejected, so only one SendShot
        // reaches the simulator.
        app.Do("type _attackAngleInput x");
        app.Do("click _sendShotButton");
        Assert.Contains("- Invalid value on shot or club data input field", app.Console("_console"));
        // Ready clicked twice still gives one Ready message, as the received order below shows.
        foreach (var button in new[] { "_readyButton", "_readyButton", "_notReadyButton", "_deviceConnectedButton", "_deviceDisconnectedButton" })
        {
            app.Do("click " + button);
        }
        app.Until(() => simulator.Commands("DeviceStatus").Length == 2, what: "device status");

        Assert.Equal(new[] { "SendShot", "Ready", "NotReady", "DeviceStatus", "DeviceStatus" }, simulator.Received.Select(m => (string)m["Command"]));
        var shot = simulator.Received[0];
        // Values are clamped: speed 300 becomes 223.694, direction -50 becomes -40, side spin 7000
        // becomes 6000 and attack angle 55 becomes 40. The rest pass unchanged.
        Assert.Equal(new[] { 223.694f, 12.5f, -40f, 3000f, 5f, 2950f, 6000f },
            new[] { "Speed", "LaunchAngle", "LaunchDirection", "TotalSpin", "SpinAxis", "BackSpin", "SideSpin" }.Select(k => (float)shot["BallData"][k]));
        Assert.Equal(new[] { -1f, 40f, 2f, 14f }, new[] { "FaceAngle", "AttackAngle", "Path", "DynamicLoft" }.Select(k => (float)shot["ClubData"][k]));
        Assert.Equal(new[] { "True", "False" }, simulator.Commands("DeviceStatus").Select(m => (string)m["Connected"]));

        app.Do("click _consoleClearButton");
        Assert.Equal(string.Empty, app.Console("_console").Trim());
    }

    [Fact]
    public void AnswersTheSimulatorAndSendsTheHeartBeat()
    {
        using var app = new App("VirtualSimulator");
        using var simulator = Connect(app);
        // All seven commands arrive in one send, so the scene must split them into separate JSON
        // objects before handling them.
        simulator.Send("{\"Command\":\"Arm\"}{\"Command\":\"Disarm\"}{\"Command\":\"PlayerData\",\"Handedness\":\"Right\",\"ClubType\":\"Driver\"}"
            + "{\"Command\":\"GetDeviceInfo\"}{\"Command\":\"Ack\",\"Received\":\"SendShot\",\"Status\":\"Ok\"}{\"Command\":\"ShotComplete\"}{\"Command\":\"Disconnect\"}");
        app.Until(() => app.Console("_console").Contains("< disconect message from server"), 3, "all commands");
        // Only Arm, Disarm and PlayerData are acked, and Disarm comes back as DisArm.
        Assert.Equal(new[] { "Arm", "DisArm", "PlayerData" }, simulator.Commands("Ack").Select(m => (string)m["Received"]));
        Assert.Equal("DorvoRix", (string)simulator.Commands("DeviceInfo").Single()["DeviceType"]);
        foreach (var line in new[] { "< Handedness : Right, Club : Driver", "< Get Ack message SendShot, Ok", "< Shot complete message from server" })
        {
            Assert.Contains(line, app.Console("_console"));
        }
        // The heartbeat is sent without any command from the simulator.
        app.Until(() => simulator.Commands("HeartBeat").Length == 1, 11, "heartbeat");
    }

    [Fact]
    public void TesterSplitsTotalSpinByTheAxis()
    {
        // Worked example: back spin is total × cos(axis) = 3000 × cos 30° ≈ 2598.08, and side spin
        // is total × sin(axis) = 3000 × 0.5 = 1500.
        var tester = new GameObject("LanteVioTester").AddComponent<LanteVioTester>();
        tester.ConvertSpinData(3000, 30, out float backSpin, out float sideSpin);
        Assert.Equal(2598.08f, backSpin, 2);
        Assert.Equal(1500f, sideSpin, 2);
    }
}
