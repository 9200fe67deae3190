namespace GSPro
{
    /// <summary>
    /// A shot message of the GSPro Open Connect API v1. The property names are the JSON names.
    /// </summary>
    public class ShotData
    {
        public string DeviceID { get; set; }
        public string Units { get; set; }
        public int ShotNumber { get; set; }
        public string APIversion { get; set; }
        public BalllData BallData { get; set; }
        public ClubData ClubData { get; set; }
        public ShotDataOptions ShotDataOptions { get; set; }
    }

    public class BalllData
    {
        public float Speed { get; set; }
        public float SpinAxis { get; set; }
        public float TotalSpin { get; set; }
        public float BackSpin { get; set; }
        public float SideSpin { get; set; }
        public float HLA { get; set; }
        public float VLA { get; set; }
    }

    public class ClubData
    {
        public float Path { get; set; }
        public float FaceToTarget { get; set; }
        public float AngleOfAttack { get; set; }
        public float Loft { get; set; }
    }

    /// <summary>
    /// Tells GSPro which parts of the message carry data, and the launch monitor's state.
    /// </summary>
    public class ShotDataOptions
    {
        public bool ContainsBallData { get; set; }
        public bool ContainsClubData { get; set; }
        public bool LaunchMonitorIsReady { get; set; }
        public bool LaunchMonitorBallDetected { get; set; }
        public bool IsHeartBeat { get; set; }
    }
}
