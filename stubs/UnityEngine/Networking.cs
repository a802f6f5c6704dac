// Stand-in for the Unity engine: UnityWebRequest does real HTTP through HttpClient on a task; a coroutine that
// yields the returned operation resumes once the request is done.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;

        public bool isDone => _isDone;

        internal void Complete() => _isDone = true;
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        internal byte[] _data;

        public byte[] data => _data;
        /// <summary>
        /// text always decodes the bytes as UTF-8 here and ignores any charset named in the
        /// response's Content-Type header, which Unity's DownloadHandler takes into account when
        /// choosing the text encoding.
        /// </summary>
        public string text => _data == null ? null : System.Text.Encoding.UTF8.GetString(_data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        internal byte[] _data;

        public byte[] data => _data;
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { _data = data; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;
        private Result _result = Result.InProgress;
        private long _responseCode;
        private string _error;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;

        public Result result => _operation != null && _operation.isDone ? _result : Result.InProgress;
        public long responseCode => _operation != null && _operation.isDone ? _responseCode : 0;
        public string error => _operation != null && _operation.isDone ? _error : null;

        public void SetRequestHeader(string name, string value)
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be altered.");
            _headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _operation = new UnityWebRequestAsyncOperation();
            var operation = _operation;
            Task.Run(() => SendAsync(operation));
            return operation;
        }

        private async Task SendAsync(UnityWebRequestAsyncOperation operation)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
                if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
                using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(url, UriKind.Absolute));
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (var header in _headers)
                {
                    if (request.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                    request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var response = await client.SendAsync(request, limit.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
                _responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler._data = body;
                if (_responseCode >= 300 && _responseCode < 400 && response.Headers.Location != null)
                {
                    _result = Result.ConnectionError;
                    _error = "Redirect limit exceeded";
                }
                else if (_responseCode >= 400)
                {
                    _result = Result.ProtocolError;
                    _error = "HTTP/" + response.Version.ToString(2) + " " + _responseCode + " " + response.ReasonPhrase;
                }
                else
                {
                    _result = Result.Success;
                    _error = null;
                }
            }
            catch (OperationCanceledException)
            {
                _result = Result.ConnectionError;
                _error = _abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (UriFormatException)
            {
                _result = Result.ConnectionError;
                _error = "Malformed URL";
            }
            catch (Exception e)
            {
                _result = Result.ConnectionError;
                _error = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
            finally
            {
                operation.Complete();
            }
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            // In this stub, disposing only cancels a request that is still in flight. Unity's
            // Dispose also releases the request's native resources and, by default, disposes its
            // download and upload handlers.
            if (!_abort.IsCancellationRequested) _abort.Cancel();
        }
    }
}
