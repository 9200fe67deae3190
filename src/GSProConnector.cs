/*
 * Bridges the app and a server reached through SocketManager: outgoing shot data is serialized to
 * JSON and sent as ASCII bytes, and each incoming JSON reply is parsed into a GSPro.ResponseData
 * and passed on by its Code to every registered IGSProMessageHandler. Start registers the
 * component with SocketManager, which then calls back OnTCPConnectStateChanged and
 * OnRecievedMessage. Connection state is cached for IsConnected and also forwarded to the
 * handlers. Host and port are read only when ConnectToGSPro runs, so SetIP and SetPort must be
 * called before it.
 */
using Velsalio.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class GSProConnector : MonoBehaviour, ISocketMessageHandler
{

	// Config
	public string _host = "127.0.0.1";
	public int _port = 921;
	public readonly string k_DeviceID = "DorvoRix";
	public readonly string k_Units = "Yards";
	public readonly string k_APIversion = "1";
	/// <summary>
	/// Created lazily by the first AddHandler; while it is null, every callback skips dispatch.
	/// </summary>
	private List<IGSProMessageHandler> m_Handlers;
	private bool m_IsConnected;

	public bool IsConnected { get { return m_IsConnected; } }

	void Start()
	{
		SocketManager.AddHandler(this);
	}

	public void AddHandler(IGSProMessageHandler handler)
	{
		if (m_Handlers == null)
		{
			m_Handlers = new List<IGSProMessageHandler>();
		}

		// There is no duplicate check, so adding the same handler twice makes it receive each
		// callback twice.
		m_Handlers.Add(handler);
	}

	public void RemoveHandler(IGSProMessageHandler handler)
	{
		if (m_Handlers != null && m_Handlers.Contains(handler))
		{
			m_Handlers.Remove(handler);
		}
	}

	public void ConnectToGSPro()
	{
		Debug.Log($"Trying to connect to GSPro :: IP {_host}, Port {_port}");
		SocketManager.StartClient(_host, _port);
	}

	public void SendMessage(GSPro.ShotData shotData)
	{
		try
		{
			var message = JsonConvert.SerializeObject(shotData);			
			// Encoding.ASCII turns any non-ASCII character in the JSON into '?'.
			SocketManager.SendMessage(Encoding.ASCII.GetBytes(message));
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
	}

	#region;
	public void OnTCPConnectStateChanged(bool isConnect)
	{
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
			// Any parse failure lands in the catch below and is only logged, so a malformed reply
			// reaches no handler.
			var response = JsonConvert.DeserializeObject<GSPro.ResponseData>(message);
			if (response != null)
			{
				switch (response.Code)
				{
					// Result Message
					case 200:
						if (m_Handlers != null)
						{
							for (int i = 0; i < m_Handlers.Count; i++)
							{
								m_Handlers[i].OnResponseMessage(200, response.Message);
							}
						}
						break;
					// Player Info
					case 201:
						if (response.Player != null && m_Handlers != null)
						{
							for (int i = 0; i < m_Handlers.Count; i++)
							{
								m_Handlers[i].OnPlayerInfoMessage(response.Player);
							}
						}
						
						break;
					// Ready Signal 
					case 202:
						if (m_Handlers != null)
						{
							for (int i = 0; i < m_Handlers.Count; i++)
							{
								m_Handlers[i].OnReadySignal();
							}
						}
						break;
					case 203:
						if (m_Handlers != null)
						{
							for (int i = 0; i < m_Handlers.Count; i++)
							{
								m_Handlers[i].OnRoundEndedSignal();
							}
						}
						break;
					// Codes outside 200–203 are still passed on through OnResponseMessage with
					// their own code, so a 501 arrives as OnResponseMessage(501, message).
					default:
						if (m_Handlers != null)
						{
							for (int i = 0; i < m_Handlers.Count; i++)
							{
								m_Handlers[i].OnResponseMessage(response.Code, response.Message);
							}
						}
						break;
				}
			}
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
		}
	}

	public void OnSendMessage(byte[] message, int length)
	{
	}

	#endregion

	public void SetIP(string ip) {
		_host = ip;
	}
	public void SetPort(int port) {
		_port = port;
	}
}
