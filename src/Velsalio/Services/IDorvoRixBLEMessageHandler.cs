namespace Velsalio.Services
{
    /// <summary>
    /// Bluetooth events from DRANOFENConnector, always raised on the Unity main thread. In
    /// OnShotData, saxis carries the launch azimuth and isValidSpinAxis carries its validity.
    /// </summary>
    public interface IDorvoRixBLEMessageHandler
    {
        void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi);
        void OnBluetoothConnected();
        void OnBluetoothDisconnected();
        void OnReadyData(int bfind, int state);
        void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside, bool isValidSpeed, bool isValidSpinRate, bool isValidSpinAxis, bool isValidBackSpin, bool isValidSideSpin);
        void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft);
    }
}
