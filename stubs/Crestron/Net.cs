// Stand-in for Crestron's SIMPL# SDK, which exists only on Crestron control processors: URL
// encoding and an HTTP client handed on to .NET's own Uri and System.Net.Http classes.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net
{
    public static class HttpUtility
    {
        /// <summary>
        /// Percent-encodes every reserved character, a space as %20; null stays null.
        /// </summary>
        public static string UrlEncode(string text)
        {
            return text == null ? null : Uri.EscapeDataString(text);
        }
    }
}

namespace Crestron.SimplSharp.Net.Http
{
    public enum HTTP_CALLBACK_ERROR
    {
        COMPLETED,
        UNKNOWN_ERROR
    }

    /// <summary>
    /// One request at a time. Requests carry no time limit of their own; the caller times them
    /// and calls Abort.
    /// </summary>
    public class HttpClient
    {
        private static readonly System.Net.Http.HttpClient Client = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private CancellationTokenSource _request;
        private volatile bool _busy;

        public bool TimeoutEnabled { get; set; }
        public bool KeepAlive { get; set; }

        public bool ProcessBusy
        {
            get { return _busy; }
        }

        /// <summary>
        /// Calls back on another thread with the body of a reply of any status, or with an empty
        /// string and UNKNOWN_ERROR when no reply comes. An aborted request does not call back.
        /// </summary>
        public void GetAsyncEx(string url, Encoding encoding, Action<string, HTTP_CALLBACK_ERROR, object> callback, object userObject)
        {
            var request = new CancellationTokenSource();
            _request = request;
            _busy = true;
            Task.Run(async () =>
            {
                var data = string.Empty;
                var error = HTTP_CALLBACK_ERROR.COMPLETED;
                try
                {
                    var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                    message.Headers.ConnectionClose = !KeepAlive;
                    using (var reply = await Client.SendAsync(message, request.Token))
                    {
                        data = encoding.GetString(await reply.Content.ReadAsByteArrayAsync(request.Token));
                    }
                }
                catch (Exception)
                {
                    error = HTTP_CALLBACK_ERROR.UNKNOWN_ERROR;
                }
                _busy = false;
                if (!request.IsCancellationRequested)
                {
                    callback(data, error, userObject);
                }
            });
        }

        public void Abort()
        {
            if (_request != null)
            {
                _request.Cancel();
            }
        }
    }
}
