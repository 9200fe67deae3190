/*
 * Drives the LanteVio scene end to end against a local Simulator listening on port 922. The tests
 * check both sides of the link: the JSON commands the simulator receives and sends, and the device
 * writes the app records. Every test goes through Start, which blocks until the listener has
 * accepted the app and the console reports the connection, so later asserts do not race the
 * handshake. Each test then pushes input with simulator.Send or app.Do, waits with app.Until on
 * counts of received commands, and compares the results. Device writes are read from an app.Mark
 * taken before the step being checked.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Velsalio.Services;
using Xunit;

/// <summary>
/// The LanteVio connector's jobs, with a TCP listener on 127.0.0.1:922 as the simulator.
/// </summary>
public class LanteVioTests
{
    static Simulator Start(out App app)
    {
        var simulator = new Simulator(922);
        app = new App("LanteVio");
        // C# does not let a lambda capture an out parameter, so the app is copied to a local
        // before the wait condition reads its console.
        var started = app;
        app.Until(() => simulator.Accepted && started.Console().Contains("Connected LanteVio"), what: "simulator connected");
        return simulator;
    }

    /// <summary>
    /// Looks the connector up on the LanteVioManager object at each call, so asserts read its
    /// current IsDetecting state.
    /// </summary>
    static DRANOFENConnector Device() => App.Find<DRANOFENConnector>("LanteVioManager");

    [Fact]
    public void ConnectsAtStartAndByItsButtonAndSendsTheHeartBeat()
    {
        var simulator = Start(out var app);
        using (app)
        {
            Assert.Equal(Color.green, App.Find<Image>("evrotorCircle").color);
            // The first heartbeat arrives with no command from the simulator; 11 is passed to
            // Until for this longer wait.
            app.Until(() => simulator.Commands("HeartBeat").Length == 1, 11, "heartbeat");

            simulator.Close();
            app.Until(() => app.Console().Contains("Disconnected from LanteVio"), what: "disconnect");
            Assert.Equal(Color.red, App.Find<Image>("evrotorCircle").color);
            // The old listener is disposed before a new one binds the same port 922. The reconnect
            // after that comes only from clicking the connect button.
            simulator.Dispose();
            using var again = new Simulator(922);
            app.Do("click evrotorConnectButton");
            app.Until(() => again.Accepted && App.Find<Image>("evrotorCircle").color == Color.green, what: "reconnect");
        }
    }

    [Fact]
    public void TheSimulatorGetsTheDeviceStatusOnConnectAndDisconnect()
    {
        using var simulator = Start(out var app);
        using (app)
        {
            app.ConnectLaunchMonitor();
            // Connecting the launch monitor sends exactly one DeviceStatus, with Connected "True";
            // Single fails on zero or two.
            Assert.Equal("True", (string)simulator.Commands("DeviceStatus").Single()["Connected"]);
            // Clicking the same button again disconnects the monitor, which must send a second
            // DeviceStatus with Connected False and Status Ok.
            app.Do("click bleConnectButton");
            app.Until(() => simulator.Commands("DeviceStatus").Length == 2, what: "disconnected status");
            Assert.Equal("False", (string)simulator.Commands("DeviceStatus")[1]["Connected"]);
            Assert.Equal("Ok", (string)simulator.Commands("DeviceStatus")[1]["Status"]);
        }
    }

    [Fact]
    public void ArmDisarmAndPlayerDataDriveTheDeviceAndAreAcked()
    {
        using var simulator = Start(out var app);
        using (app)
        {
            // Writes after this mark are the device bytes caused by the four commands below.
            int mark = app.Mark();
            simulator.Send("{\"Command\":\"Arm\"}");
            app.Until(() => simulator.Commands("Ack").Length == 1, what: "arm ack");
            Assert.True(Device().IsDetecting);
            simulator.Send("{\"Command\":\"Disarm\"}");
            app.Until(() => simulator.Commands("Ack").Length == 2, what: "disarm ack");
            Assert.False(Device().IsDetecting);
            simulator.Send("{\"Command\":\"PlayerData\",\"Handedness\":\"Left\",\"ClubType\":\"7 Iron\"}");
            app.Until(() => simulator.Commands("Ack").Length == 3, what: "player data ack");
            simulator.Send("{\"Command\":\"PlayerData\",\"Handedness\":\"Left\",\"ClubType\":\"Spoon\"}");
            // An unknown club type is still acked, so every PlayerData gets an answer even when
            // the device gets no club write.
            app.Until(() => simulator.Commands("Ack").Length == 4, what: "unknown club ack");
            Assert.Equal(new[] { "Arm", "Disarm", "PlayerData", "PlayerData" }, simulator.Commands("Ack").Select(m => (string)m["Received"]));
            // Runs 0.1 s of frames so that writes issued after the last ack are recorded before
            // they are read.
            app.Frames(0.1);

            // Writes starting 11-83 are dropped, so the indexes below count only the rest. Arm
            // gives a write ending 01 after the 11-81 prefix and one wildcard byte, and disarm
            // gives one ending 00. The 7 Iron gives the only 11-82 write, and a fourth write
            // matches the arm pattern again.
            var writes = app.Writes(mark).Where(w => !w.StartsWith("11-83")).ToArray();
            Assert.Matches("^11-81-..-01", writes[0]);
            Assert.Matches("^11-81-..-00", writes[1]);
            Assert.Single(writes, w => w.StartsWith("11-82"));
            Assert.Matches("^11-82-..-07-00-01", writes[2]);
            Assert.Matches("^11-81-..-01", writes[3]);
        }
    }

    [Fact]
    public void DeviceInfoDisconnectAndAMessageWithoutCommand()
    {
        using var simulator = Start(out var app);
        using (app)
        {
            simulator.Send("{\"Command\":\"GetDeviceInfo\"}");
            app.Until(() => simulator.Commands("DeviceInfo").Length == 1, what: "empty device info");
            // Before a launch monitor connects, GetDeviceInfo is still answered, with empty
            // DeviceType and DeviceUuid rather than no reply.
            Assert.Equal("", (string)simulator.Commands("DeviceInfo")[0]["DeviceType"]);
            Assert.Equal("", (string)simulator.Commands("DeviceInfo")[0]["DeviceUuid"]);

            var device = app.ConnectLaunchMonitor();
            simulator.Send("{\"Command\":\"GetDeviceInfo\"}");
            app.Until(() => simulator.Commands("DeviceInfo").Length == 2, what: "device info");
            Assert.Equal("DorvoRix", (string)simulator.Commands("DeviceInfo")[1]["DeviceType"]);
            Assert.Equal("DRX2400017", (string)simulator.Commands("DeviceInfo")[1]["DeviceUuid"]);

            int mark = app.Mark();
            // A message with no Command field must log a NullReferenceException after the mark.
            // The Disconnect sent after it must still be handled, so the link keeps working past
            // that message.
            simulator.Send("{\"Handedness\":\"Left\"}");
            app.UntilLogged("NullReferenceException", mark);

            simulator.Send("{\"Command\":\"Disconnect\"}");
            app.Until(() => !device.IsConnected, what: "device disconnected");
            Assert.Contains("Disconnected bluetooth", app.Console());
        }
    }

    [Fact]
    public void ReadyChangesAndAClampedShotGoToTheSimulatorAndAreResentOnAFailedAck()
    {
        using var simulator = Start(out var app);
        using (app)
        {
            app.ConnectLaunchMonitor();
            // Together these three ready packets send one Ready and one NotReady to the simulator;
            // there is no wait between them.
            foreach (var ready in new[] { "1101000100", "1101010101", "1101000200" })
            {
                app.Do("ble " + ready);
            }
            app.Until(() => simulator.Commands("NotReady").Length == 1, what: "not ready");
            Assert.Single(simulator.Commands("Ready"));
            // An Ack for NotReady with Status Error makes the app send NotReady again, which
            // raises the count to two.
            simulator.Send("{\"Command\":\"Ack\",\"Received\":\"NotReady\",\"Status\":\"Error\"}");
            app.Until(() => simulator.Commands("NotReady").Length == 2, what: "resent not ready");

            // 120 m/s, 75°, 50° right, 13000 rpm, axis 95°, back -2500, side 7000; club path -45, face -5, attack 45, loft 95.
            app.Do("ble 110237E02E4C1D8813C8321C253CF6581B");
            // This packet alone sends no SendShot, even after 0.3 s of frames; the shot goes out
            // only once the next packet arrives.
            app.Frames(0.3);
            Assert.Empty(simulator.Commands("SendShot"));
            app.Do("ble 1107006CEE0CFE94111C25");
            app.Until(() => simulator.Commands("SendShot").Length == 1, what: "shot");
            var shot = simulator.Commands("SendShot")[0];
            // The asserts expect clamped values. Speed is 223.694, which is 100 × 2.23694 rather
            // than 120 × 2.23694 = 268.43, so speed is capped at 100 m/s and sent in mph. Launch
            // angle becomes 70, direction 40, total spin 12000, axis 90, back spin -2000 and side
            // spin 6000. Club path becomes -40, attack 40 and loft 90, while face -5 passes
            // unchanged.
            Assert.Equal(new[] { 223.694f, 70f, 40f, 12000f, 90f, -2000f, 6000f },
                new[] { "Speed", "LaunchAngle", "LaunchDirection", "TotalSpin", "SpinAxis", "BackSpin", "SideSpin" }.Select(k => (float)shot["BallData"][k]));
            Assert.Equal(new[] { -5f, 40f, -40f, 90f },
                new[] { "FaceAngle", "AttackAngle", "Path", "DynamicLoft" }.Select(k => (float)shot["ClubData"][k]));

            // A failed SendShot ack resends the same shot, so the second message must serialise
            // identically to the first.
            simulator.Send("{\"Command\":\"Ack\",\"Received\":\"SendShot\",\"Status\":\"Error\"}");
            app.Until(() => simulator.Commands("SendShot").Length == 2, what: "resent shot");
            Assert.Equal(shot.ToString(), simulator.Commands("SendShot")[1].ToString());
        }
    }
}
