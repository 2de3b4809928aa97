/*
 * Sends one HTTP request and copies the response body into the caller's stream or into a new
 * MemoryStream, raising ProgressChanged after each chunk. StartDownload turns the HTTP status, the
 * content type, a short body, cancellation and network errors into a DownloadResult status instead
 * of throwing for them. In memory mode the result owns the rewound MemoryStream; in stream mode
 * the caller's stream is written and flushed, then left open, and the result carries no data. The
 * request is disposed with this object, but the HttpClient is not.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;

namespace DalbeNia.Common.Services
{
    /// <summary>
    /// Downloads one file, into memory or into a given stream, reporting its progress.
    /// </summary>
    public class HttpClientDownloadWithProgress : IDisposable
    {
        /// <summary>
        /// percentage is rounded to two decimals, and it is null when the length is unknown or
        /// zero.
        /// </summary>
        public delegate void ProgressChangedHandler(long? totalBytes, long? downloadedBytes, double? percentage);

        private readonly HttpClient _client;
        private readonly HttpRequestMessage _request;
        private readonly CancellationToken _cancellationToken;
        private readonly Stream _destination;

        /// <summary>Raised as data arrives; sizes are null when the server did not give its length.</summary>
        public event ProgressChangedHandler ProgressChanged;

        /// <summary>Downloads into memory; the result holds the data.</summary>
        public HttpClientDownloadWithProgress(HttpClient client, HttpRequestMessage request, CancellationToken cancellationToken) : this(client, request, cancellationToken, null) { }

        /// <summary>Downloads into destination; the result only tells how it went.</summary>
        public HttpClientDownloadWithProgress(HttpClient client, HttpRequestMessage request, CancellationToken cancellationToken, Stream destination)
        {
            _client = client;
            _request = request;
            _cancellationToken = cancellationToken;
            _destination = destination;
        }

        /// <summary>Runs the download; it never throws, the outcome is in the result's status.</summary>
        public async Task<DownloadResult> StartDownload()
        {
            Stream target = _destination ?? new MemoryStream();
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the status and
                // content type are checked before any of the body is read.
                using (var response = await _client.SendAsync(_request, HttpCompletionOption.ResponseHeadersRead, _cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // 403, 404 and 410 count as missing: NotFound when downloading into
                        // memory, LocationUnreachable when writing into a stream. Any other error
                        // status is NetworkProblem.
                        var missing = response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone or HttpStatusCode.Forbidden;
                        return Fail(target, missing ? (_destination == null ? DownloadResultStatus.NotFound : DownloadResultStatus.LocationUnreachable) : DownloadResultStatus.NetworkProblem,
                            $"The server answered {(int)response.StatusCode} ({response.ReasonPhrase}).");
                    }
                    // A page instead of media means the site refused the file (for example a login page).
                    var mediaType = response.Content.Headers.ContentType?.MediaType;
                    // A response without a Content-Type header passes this check.
                    if (mediaType != null && (mediaType.StartsWith("text/") || mediaType.Contains("json")))
                        return Fail(target, DownloadResultStatus.InvalidMediaFile, $"The server sent {mediaType} instead of a media file.");
                    long? total = response.Content.Headers.ContentLength;
                    using (var source = await response.Content.ReadAsStreamAsync(_cancellationToken).ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        long downloaded = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, _cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), _cancellationToken).ConfigureAwait(false);
                            downloaded += read;
                            // With a Content-Length of 2097152, the first 81920-byte chunk reports
                            // 81920 * 100 / 2097152 = 3.90625, rounded to 3.91.
                            ProgressChanged?.Invoke(total, downloaded, total > 0 ? Math.Round(downloaded * 100d / total.Value, 2) : null);
                        }
                        await target.FlushAsync(_cancellationToken).ConfigureAwait(false);
                        // A body shorter or longer than Content-Length fails; in stream mode the
                        // bytes already written stay in the caller's stream.
                        if (total.HasValue && downloaded != total.Value)
                            return Fail(target, DownloadResultStatus.NetworkProblem, "The download ended before the whole file arrived.");
                    }
                }
                // Downloaded means the data went into the caller's stream. Success carries the
                // MemoryStream, rewound so the reader starts at its first byte.
                if (_destination != null) return new DownloadResult(DownloadResultStatus.Downloaded, null);
                target.Position = 0;
                return new DownloadResult(DownloadResultStatus.Success, target);
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                return Fail(target, DownloadResultStatus.Cancelled, "The download was cancelled.");
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException)
            {
                return Fail(target, DownloadResultStatus.NetworkProblem, e.Message);
            }
        }

        private DownloadResult Fail(Stream target, DownloadResultStatus status, string message)
        {
            // The caller's stream stays theirs; only the memory buffer is dropped.
            if (_destination == null) target.Dispose();
            return new DownloadResult(status, null) { ErrorMessage = message };
        }

        public void Dispose()
        {
            // The client belongs to the caller and is left open.
            _request?.Dispose();
            ProgressChanged = null;
        }
    }
}
