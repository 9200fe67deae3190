namespace Velsalio.Services
{
    /// <summary>
    /// Spin measurement modes, as DRANOFENConnector.SetSpinMode takes them and PlayerPrefs stores
    /// them under "SpinMode".
    /// </summary>
    public static class SpinMode
    {
        public const int standard = 0;
        public const int advanced = 1;
    }
}
