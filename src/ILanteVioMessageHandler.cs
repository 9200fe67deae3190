/*
 * Callbacks for player-info, ready and round-ended signals, coded responses with text, and TCP
 * connection changes.
 */
using GSPro;

public interface ILanteVioMessageHandler
{
    void OnPlayerInfoMessage();
    void OnReadySignal();
    void OnRoundEndedSignal();
    void OnTCPCOnnectionStateChanged(bool isConnected);
    void OnResponseMessage(int code, string message);
}
