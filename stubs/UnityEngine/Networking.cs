// Stand-in for the Unity engine's web requests (not Unity's code), over HttpClient. A test may set
// UnityWebRequest.messageHandler to answer for a server that can't be reached from here.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string data) { sectionData = Encoding.UTF8.GetBytes(data); }

        public string sectionName => null;
        public byte[] sectionData { get; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        internal Texture2D texture;

        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, HttpMethod.Get, null) { downloadHandler = new DownloadHandlerTexture() };
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static HttpClient s_Client = new HttpClient();
        static HttpMessageHandler s_Handler;

        /// <summary>
        /// Not a Unity member: what answers the requests, HttpClient's own handler when null.
        /// </summary>
        public static HttpMessageHandler messageHandler
        {
            get { return s_Handler; }
            set
            {
                s_Handler = value;
                s_Client = value == null ? new HttpClient() : new HttpClient(value, false);
            }
        }

        readonly HttpMethod m_Method;
        readonly HttpContent m_Content;

        internal UnityWebRequest(string url, HttpMethod method, HttpContent content)
        {
            this.url = url;
            m_Method = method;
            m_Content = content;
            downloadHandler = new DownloadHandler();
        }

        public string url { get; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get, null);

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (var section in multipartFormSections)
            {
                var part = new ByteArrayContent(section.sectionData);
                if (section.sectionName == null)
                {
                    form.Add(part);
                }
                else
                {
                    form.Add(part, section.sectionName);
                }
            }
            return new UnityWebRequest(uri, HttpMethod.Post, form);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.InProgress;
            // The request runs on the thread pool, so result, error and the handler's data are set
            // off the main thread. Unity completes requests on the main thread.
            return new UnityWebRequestAsyncOperation { task = Task.Run(Send) };
        }

        async Task Send()
        {
            try
            {
                using (var request = new HttpRequestMessage(m_Method, url) { Content = m_Content })
                using (var response = await s_Client.SendAsync(request))
                {
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                        result = Result.ProtocolError;
                        return;
                    }
                    if (downloadHandler is DownloadHandlerTexture textureHandler)
                    {
                        // The downloaded bytes are not decoded, and the texture is 0 by 0. Unity
                        // loads the image into it.
                        textureHandler.texture = new Texture2D(0, 0) { name = url };
                    }
                    result = Result.Success;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                error = e.InnerException?.Message ?? e.Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose() => m_Content?.Dispose();
    }
}
