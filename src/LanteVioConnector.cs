/*
 * Links the simulator's TCP socket to a list of message handlers. It registers itself with
 * SocketManager when constructed, connects to a fixed local host and port, and sends outgoing JSON
 * as ASCII bytes. Each incoming JSON message becomes a call on every registered handler, and the
 * Command field picks which call. A change in connection state is stored in IsConnected before the
 * handlers hear of it.
 */
using Velsalio.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class LanteVioConnector : ISocketMessageHandler
{
    /// <summary>
    /// Created on the first AddHandler; every dispatch checks it for null, so with no handlers,
    /// messages are parsed and then dropped.
    /// </summary>
    private List<IDorvoRixMessageHandler> m_Handlers;

    private bool m_IsConnected;
    public bool IsConnected => m_IsConnected;

    public readonly string k_host = "127.0.0.1";
    public readonly int k_port = 922;

    public LanteVioConnector()
    {
        SocketManager.AddHandler(this);
    }

    /// <summary>
    /// Duplicates are not filtered, so a handler added twice is called twice for each message.
    /// </summary>
    public void AddHandler(IDorvoRixMessageHandler handler)
    {
        if (m_Handlers == null)
        {
            m_Handlers = new List<IDorvoRixMessageHandler>();
        }
        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IDorvoRixMessageHandler handler)
    {
        // List.Remove takes out only the first matching entry.
        if (m_Handlers != null && m_Handlers.Contains(handler))
        {
            m_Handlers.Remove(handler);
        }
    }

    public void ConnectToLanteVio()
    {
        SocketManager.StartClient(k_host, k_port);
    }

    public void Disconnect()
    {
        SocketManager.Disconnect();
    }

    public void SendMessage(string jsonMessage)
    {
        try
        {
            // Encoding.ASCII turns any character outside the 7-bit range into a question mark.
            SocketManager.SendMessage(Encoding.ASCII.GetBytes(jsonMessage));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnTCPConnectStateChanged(bool isConnect)
    {
        // Stored before the handlers run, so a handler that reads IsConnected during this callback
        // sees the new state.
        m_IsConnected = isConnect;

        if (m_Handlers != null)
        {
            for (int i = 0; i < m_Handlers.Count; i++)
            {
                m_Handlers[i].OnTCPCOnnectionStateChanged(isConnect);
            }
        }
    }

    public void OnRecievedMessage(string message, int length)
    {
        try
        {
            Debug.Log(message);

            // A message that is not valid JSON, or that has no Command field, throws here and is
            // only logged by the catch below.
            JObject json = JObject.Parse(message);

            string data = json["Command"].ToString();
            // Matching ignores case, so "Arm" and "ARM" both arm; a command not listed here
            // matches no case and is ignored.
            switch (data.ToLower())
            {
                // 1. Arm Message
                case "arm":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnArmMessage(true);
                            }
                        }
                    }
                    break;

                // 2. Disarm Message
                case "disarm":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnArmMessage(false);
                            }
                        }
                    }
                    break;

                // 3. Player Message
                case "playerdata":
                    {
                        if (m_Handlers != null)
                        {
                            // Both fields must be present; a missing one throws before any handler
                            // is called.
                            string handed = json["Handedness"].ToString();
                            string club = json["ClubType"].ToString();

                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnPlayerDataMessage(handed, club);
                            }
                        }
                    }
                    break;

                // 4. ShotComplete Message
                case "shotcomplete":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnShotCompleteMessage();
                            }
                        }
                    }
                    break;

                // 5. Disconnect Message
                case "disconnect":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnDisconnectMessage();
                            }
                        }
                    }
                    break;

                // 6. Ack Message
                case "ack":
                    {
                        if (m_Handlers != null)
                        {
                            // As with player data, Received and Status are required and a missing
                            // one throws before dispatch.
                            string received = json["Received"].ToString();
                            string status = json["Status"].ToString();

                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnAckMessage(received, status);
                            }
                        }
                    }
                    break;
                // 7. GetDeviceInfo Message
                case "getdeviceinfo":
                    {
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnGetDeviceInfoMessage();
                            }
                        }
                    }
                    break;
            }
        }
        catch (Exception e)
        {
            // An exception thrown by a handler also lands here, so the handlers after it in the
            // list miss that message.
            Debug.LogException(e);
        }
    }

    public void OnSendMessage(byte[] message, int length)
    {

    }

    public void SetIP(string ip)
    {
    }

    public void SetPort(int port)
    {
    }
}
