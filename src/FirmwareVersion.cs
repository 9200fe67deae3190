/// <summary>
/// Holds the MMI, LM and OS version strings and derives three feature flags from them by numeric
/// comparison. The constructor sets UseValidFlag and UseClubState from LM alone and clears
/// UseSpinMode. SetOSVersion must be called afterwards to record OS and recompute UseSpinMode,
/// which needs both LM and OS.
/// </summary>
public class FirmwareVersion
{
    public string MMI { get; private set; }
    public string LM { get; private set; }
    public string OS { get; private set; }

    public bool UseValidFlag { get; private set; }
    public bool UseSpinMode { get; private set; }
    public bool UseClubState { get; private set; }

    public FirmwareVersion(string mmi, string lm)
    {
        MMI = mmi;
        LM = lm;
        // CompareVersions returns 0 or -1 when the first version is at or above the second, so
        // this is true for LM 1.6.18 or later and false for 1.6.5.
        UseValidFlag = CompareVersions(lm, "1.6.18") <= 0;
        UseSpinMode = false;
        UseClubState = CompareVersions(lm, "1.8.23") <= 0;
    }

    public void SetOSVersion(string os)
    {
        OS = os;
        // True only when LM is at least 1.8.23 and OS at least 1.1; OS "1.0" compares as 1 and
        // turns it off.
        UseSpinMode = CompareVersions(LM, "1.8.23") <= 0 && CompareVersions(os, "1.1") <= 0;
    }

    /// <summary>
    /// Compares every numeric part; missing parts count as 0. e.g. ("1.8.5","1.9") gives 1, and
    /// ("1.6.0","1.6.18") gives 1. Non-numeric parts throw a FormatException.
    /// </summary>
    public static int CompareVersions(string current, string requird)
    {
        string[] currentSplit = current.Split('.');
        string[] requiredSplit = requird.Split('.');

        for (int i = 0; i < System.Math.Max(currentSplit.Length, requiredSplit.Length); i++)
        {
            // Parts compare as integers, so "1.10" ranks above "1.9", and zero padding makes "1.6"
            // equal to "1.6.0".
            int cur = i < currentSplit.Length ? int.Parse(currentSplit[i]) : 0;
            int req = i < requiredSplit.Length ? int.Parse(requiredSplit[i]) : 0;

            if (cur < req)
            {
                return 1;
            }

            if (cur > req)
            {
                return -1;
            }
        }
        return 0;
    }

    public override string ToString()
    {
        return $"FirmwareVersion::MMI {MMI}, LM {LM}, OS {OS}, UseValidFlag {UseValidFlag}, UseSpinMode {UseSpinMode}, UseClubState {UseClubState}";
    }
}
