using Newtonsoft.Json;

namespace Velsalio
{
    /// <summary>
    /// A message to the simulator: one JSON object named by its Command, e.g. {"Command":"Ready"}.
    /// </summary>
    public class DRANOFENMessage
    {
        [JsonProperty(Order = -2)]
        public string Command { get; set; }
    }

    /// <summary>
    /// Answers a simulator command: Received names the command, Status is "Ok" on success.
    /// </summary>
    public class DRANOFENAck : DRANOFENMessage
    {
        public string Received { get; set; }
        public string Status { get; set; }

        public DRANOFENAck(string received, string status)
        {
            Command = "Ack";
            Received = received;
            Status = status;
        }
    }

    /// <summary>
    /// Tells the simulator whether the launch monitor is connected ("True" or "False").
    /// </summary>
    public class DRANOFENDeviceStatus : DRANOFENMessage
    {
        public string Connected { get; set; }
        public string Status { get; set; }

        public DRANOFENDeviceStatus(string connected, string status)
        {
            Command = "DeviceStatus";
            Connected = connected;
            Status = status;
        }
    }

    /// <summary>
    /// Answers GetDeviceInfo with the device type and its serial number.
    /// </summary>
    public class DRANOFENDeviceInfo : DRANOFENMessage
    {
        public string DeviceType { get; set; }
        public string DeviceUuid { get; set; }

        public DRANOFENDeviceInfo(string deviceType, string deviceUuid)
        {
            Command = "DeviceInfo";
            DeviceType = deviceType;
            DeviceUuid = deviceUuid;
        }
    }

    /// <summary>
    /// One shot: ball data and club data in a single "SendShot" message.
    /// </summary>
    public class DRANOFENShotData : DRANOFENMessage
    {
        public BallData BallData { get; set; }
        public ClubData ClubData { get; set; }

        public DRANOFENShotData(BallData ballData, ClubData clubData)
        {
            Command = "SendShot";
            BallData = ballData;
            ClubData = clubData;
        }
    }

    /// <summary>
    /// Ball speed in mph, angles in degrees, spins in rpm.
    /// </summary>
    public class BallData
    {
        public float Speed { get; set; }
        public float LaunchAngle { get; set; }
        public float LaunchDirection { get; set; }
        public float TotalSpin { get; set; }
        public float SpinAxis { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }

        public BallData(float speed, float launchAngle, float launchDirection, float totalSpin, float spinAxis, float backSpin, float sideSpin)
        {
            Speed = speed;
            LaunchAngle = launchAngle;
            LaunchDirection = launchDirection;
            TotalSpin = totalSpin;
            SpinAxis = spinAxis;
            BackSpin = backSpin;
            SideSpin = sideSpin;
        }
    }

    /// <summary>
    /// Club angles in degrees.
    /// </summary>
    public class ClubData
    {
        public float FaceAngle { get; set; }
        public float AttackAngle { get; set; }
        public float Path { get; set; }
        public float DynamicLoft { get; set; }

        public ClubData(float faceAngle, float attackAngle, float path, float dynamicLoft)
        {
            FaceAngle = faceAngle;
            AttackAngle = attackAngle;
            Path = path;
            DynamicLoft = dynamicLoft;
        }
    }
}
