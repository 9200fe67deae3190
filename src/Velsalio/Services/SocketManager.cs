/*
 * Keeps a single TCP client connection in static state. StartClient connects, notifies every
 * ISocketMessageHandler, then reads until the peer closes or an IO error occurs, cutting the
 * received text into complete JSON objects with GetJsonResponse and passing each one to the
 * handlers. Disconnect closes the client and reports the loss; SendMessage writes straight to the
 * open stream. The component instance only runs the queue coroutine that StartClient starts, which
 * writes one queued message per 15 ms of real time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Velsalio.Services
{
    public class SocketManager : SingletonMonoBehaviour<SocketManager>
    {
        /// <summary>
        /// Static, so all callers share one connection and one handler list whatever the component
        /// instance.
        /// </summary>
        static TcpClient m_Client;
        static NetworkStream m_Stream;
        static List<ISocketMessageHandler> m_Handlers = null;
        static Queue<byte[]> m_Queue = new Queue<byte[]>();
        static bool m_IsConnected = false;

        /// <summary>
        /// Received text not yet returned as a complete JSON object; it may hold the start of an
        /// object whose end has not arrived.
        /// </summary>
        static StringBuilder m_buffer = new StringBuilder();
        /// <summary>
        /// Read buffer; one read takes at most 256 bytes.
        /// </summary>
        static byte[] responseData = new byte[256];
        /// <summary>
        /// Real-time wait, so the queue keeps draining while Time.timeScale is 0.
        /// </summary>
        static WaitForSecondsRealtime m_WaitForSeconds = new WaitForSecondsRealtime(0.015f);

        /// <summary>
        /// A handler added twice is notified twice; RemoveHandler takes away one occurrence and
        /// ignores unknown handlers.
        /// </summary>
        public static void AddHandler(ISocketMessageHandler handler)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new List<ISocketMessageHandler>();
            }

            m_Handlers.Add(handler);
        }

        public static void RemoveHandler(ISocketMessageHandler handler)
        {
            if (m_Handlers != null && m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }

        /// <summary>
        /// Connects, notifies handlers, then reads until the peer closes or an IO error occurs.
        /// Exceptions outside the inner IOException handler, including a failed connect or a bad
        /// host string, are logged here and end in Disconnect, which tells the handlers.
        /// </summary>
        public static async Task StartClient(string host,int port)
        {
            try
            {
                using (m_Client = new TcpClient())
                {
                    await m_Client.ConnectAsync(IPAddress.Parse(host), port);

                    // Text left from a message cut off by an earlier connection's end is dropped.
                    m_buffer.Clear();
                    m_Stream = m_Client.GetStream();
                    if (m_Handlers != null)
                    {
                        for (int i = 0; i < m_Handlers.Count; i++)
                        {
                            m_Handlers[i].OnTCPConnectStateChanged(true);
                        }
                    }
                    // Set only after the handlers have heard of the connection.
                    m_IsConnected = true;

                    SocketManager.Instance.StartCoroutine(HandleMessageQueue());

                    try
                    {
                        while (m_IsConnected)
                        {
                            int bytes = await m_Stream.ReadAsync(responseData, 0, responseData.Length);
                            // A 0-byte read means the peer closed the connection.
                            if (bytes == 0)
                            {
                                Disconnect();
                                break;
                            }
                            // Each chunk is decoded as UTF-8 and appended; every complete object
                            // now in the buffer is dispatched before the next read, and an
                            // unfinished one waits for later chunks.
                            m_buffer.Append(Encoding.UTF8.GetString(responseData, 0, bytes));
                            string response = GetJsonResponse(m_buffer);
                            while (response != string.Empty)
                            {
                                if (response != string.Empty && m_Handlers != null)
                                {
                                    for (int i = 0; i < m_Handlers.Count; i++)
                                    {
                                        // The second argument is the byte count of the read that
                                        // completed the buffer, not the length of this object.
                                        m_Handlers[i].OnRecievedMessage(response, bytes);
                                    }
                                }
                                // Blocks the running thread for 100 ms between dispatched objects.
                                System.Threading.Thread.Sleep(100);
                                response = GetJsonResponse(m_buffer);
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        Debug.LogException(e);
                        Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Disconnect();
            }
        }

        /// <summary>
        /// Handlers are told false on every call, even when the connection was already closed, and
        /// several paths can call it for one connection.
        /// </summary>
        public static void Disconnect()
        {
            if (m_Client != null)
                m_Client.Close();

            m_Stream = null;
            m_IsConnected = false;
            if (m_Handlers != null)
            {
                for (int i = 0; i < m_Handlers.Count; i++)
                {
                    m_Handlers[i].OnTCPConnectStateChanged(false);
                }
            }
        }

        /// <summary>
        /// Writes only while a stream is open, otherwise returns without sending or notifying;
        /// handlers get OnSendMessage after the write completes.
        /// </summary>
        public static async Task SendMessage(byte[] data)
        {
            if (m_Stream != null)
            {
                await m_Stream.WriteAsync(data, 0, data.Length);

                if (m_Handlers != null)
                {
                    for (int i = 0; i < m_Handlers.Count; i++)
                    {
                        m_Handlers[i].OnSendMessage(data, data.Length);
                    }
                }
            }
        }

        static async Task WriteMessage(byte[] data)
        {
            if (m_Stream != null)
            {
                await m_Stream.WriteAsync(data, 0, data.Length);

                if (m_Handlers != null)
                {
                    for (int i = 0; i < m_Handlers.Count; i++)
                    {
                        m_Handlers[i].OnSendMessage(data, data.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first balanced {...} in the buffer and removes just that span, or an empty
        /// string, leaving the buffer unchanged, when there is no '{' or the object is not closed
        /// yet. Text before the '{' stays. Example: buffer x{"a":{}}{ gives {"a":{}} and leaves x{.
        /// </summary>
        public static string GetJsonResponse(StringBuilder m_buffer)
        {
            string data = m_buffer.ToString();
            int start = data.IndexOf('{');
            if (start == -1)
            {
                return string.Empty;
            }

            int end = -1;
            int count = 0;
            for (int i = start; i < data.Length; i++)
            {
                if (data[i] == '{')
                    count++;
                if (data[i] == '}')
                    count--;
                // The scan starts on the first '{', so count first returns to 0 at the brace that
                // closes it.
                if (count == 0)
                {
                    end = i;
                    break;
                }
            }

            if (end == -1)
            {
                return string.Empty;
            }

            string response = data.Substring(start, end - start + 1);
            m_buffer.Remove(start, end - start + 1);

            return response;
        }

        static IEnumerator HandleMessageQueue()
        {
            while (true)
            {
                if (m_Queue.Count > 0)
                {
                    // WriteMessage is started without awaiting it, and only one message is taken
                    // per wait.
                    WriteMessage(m_Queue.Dequeue());
                }

                yield return m_WaitForSeconds;
            }
        }
    }

}
