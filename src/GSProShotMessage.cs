/*
 * Sends one ball-data shot to the simulator and keeps resending it until a reply with code 200
 * arrives. The constructor registers the object as a handler and builds a ShotData with only ball
 * data flagged present. Send transmits it when connected and starts WaitForResponse. A 200 reply
 * removes the handler and cancels the token, so the pending wait throws at its next check instead
 * of calling Send; otherwise, after three 150 ms delays, it calls Send, which starts another wait.
 */
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Velsalio.Services;

public class GSProShotMessage : IGSProMessageHandler
{
    private GSPro.ShotData m_ShotData;
    private GSProConnector m_GSProConnector;
    /// <summary>
    /// One token for the object's lifetime; once cancelled it stays cancelled, so every later wait
    /// stops at its first check.
    /// </summary>
    private CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();

    public GSProShotMessage(GSProConnector connector, GSPro.BalllData ballData, int shotNumber)
    {
        m_GSProConnector = connector;
        m_GSProConnector.AddHandler(this);

        m_ShotData = new GSPro.ShotData()
        {
            DeviceID = connector.k_DeviceID,
            Units = connector.k_Units,
            APIversion = connector.k_APIversion
        };
        m_ShotData.ShotNumber = shotNumber;
        m_ShotData.BallData = ballData;
        m_ShotData.ShotDataOptions = new GSPro.ShotDataOptions();
        m_ShotData.ShotDataOptions.ContainsBallData = true;
        m_ShotData.ShotDataOptions.ContainsClubData = false;
        m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
        m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
        m_ShotData.ShotDataOptions.IsHeartBeat = false;
    }
    public void OnPlayerInfoMessage(GSPro.Player player)
    {

    }

    public void OnReadySignal()
    {

    }

    public void OnResponseMessage(int code, string message)
    {
        if (code == 200)
        {
            m_GSProConnector.RemoveHandler(this);
            m_CancellationTokenSource.Cancel();
        }
    }

    public void OnRoundEndedSignal()
    {

    }

    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {
    }

    public void Send()
    {
        if (m_GSProConnector != null && m_GSProConnector.IsConnected)
        {
            m_GSProConnector.SendMessage(m_ShotData);
        }
        // Waits even when nothing was sent, so while disconnected the cycle keeps retrying every
        // 450 ms.
        WaitForResponse(m_CancellationTokenSource.Token);
    }

    async Task WaitForResponse(CancellationToken cancellationToken)
    {
        for (int i = 0; i < 3; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(150);
        }
        cancellationToken.ThrowIfCancellationRequested();
        Debug.Log("[##] Couldn't get a ack message from GSPro. Retry send shot message!");
        Send();
    }
}
