/// <summary>
/// Callbacks for player data, arm state, shot completion, disconnect, device-info requests,
/// acknowledgements and TCP connection changes.
/// </summary>
public interface IDorvoRixMessageHandler
{
    void OnPlayerDataMessage(string handed, string clubType);
    void OnArmMessage(bool isArm);
    void OnShotCompleteMessage();
    void OnDisconnectMessage();
    void OnGetDeviceInfoMessage();
    void OnAckMessage(string received, string status);
    void OnTCPCOnnectionStateChanged(bool isConnected);
}
