// Stand-in for the Unity engine's UnityWebRequest: posts for real with HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
        public string error { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private string url;
        private string body;
        private string contentType;

        /// <summary>Seconds before the request is abandoned; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest { url = uri, body = postData, contentType = contentType };

        /// <summary>Blocks until the answer or the timeout; the operation it returns is then done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, contentType) };
                using var response = Client.Send(request, cancel.Token);
                responseCode = (long)response.StatusCode;
                downloadHandler.text = new StreamReader(response.Content.ReadAsStream(cancel.Token)).ReadToEnd();
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
            {
                error = cancel.IsCancellationRequested ? "Request timeout" : "Cannot connect to destination host";
            }
            // Unity returns from SendWebRequest at once while the request runs in the background.
            // Here the frame stalls for the whole exchange, and a coroutine yielding this done
            // operation resumes on the next frame.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>The stand-in holds nothing native to release.</summary>
        public void Dispose()
        {
        }
    }
}
