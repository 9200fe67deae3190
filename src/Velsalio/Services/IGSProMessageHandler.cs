/*
 * Callbacks for player info as a GSPro Player, ready and round-ended signals, coded responses, and
 * TCP connection changes.
 */
using GSPro;

namespace Velsalio.Services
{
    public interface IGSProMessageHandler
    {
        void OnPlayerInfoMessage(Player player);
        void OnReadySignal();
        void OnRoundEndedSignal();
        void OnTCPCOnnectionStateChanged(bool isConnected);
        void OnResponseMessage(int code, string message);
    }
}
