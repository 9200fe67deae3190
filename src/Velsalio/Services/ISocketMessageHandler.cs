/*
 * SocketManager reports connection changes, received JSON text and sent bytes through these; SetIP
 * and SetPort take address settings.
 */
namespace Velsalio.Services
{
    public interface ISocketMessageHandler
    {
        void SetIP(string ip);
        void SetPort(int port);
        void OnTCPConnectStateChanged(bool isConnected);
        void OnRecievedMessage(string message, int length);
        void OnSendMessage(byte[] message, int length);
    }

}
