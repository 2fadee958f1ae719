using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Common.Net.Http
{
    /// <summary>
    /// Wraps System.Net.Http.HttpClient, creating it on first use from the settings below.
    /// </summary>
    public class HttpClient : IDisposable
    {
        /// <summary>
        /// Shared by all instances, so reflection over a type's properties happens once per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();
        private readonly Lock _initializeGate = new();
        private int _disposed;

        public Guid Id { get; } = Guid.NewGuid();
        public SocketsHttpHandler? SocketsHttpHandler { get; set; }
        /// <summary>
        /// A finite connection lifetime makes pooled connections reopen and pick up DNS changes.
        /// </summary>
        public TimeSpan PooledConnectionLifetime { get; set; } = TimeSpan.FromMinutes(15);
        public TimeSpan PooledConnectionIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
        public int MaxAutomaticRedirections { get; set; } = 10;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
        public Uri? BaseAddress { get; set; }
        public AuthenticationHeaderValue? AuthenticationHeaderValue { get; set; }
        public System.Net.Http.HttpClient? Client { get; set; }

        /// <summary>
        /// Creates the client on first use; a Client set by the caller is kept as it is.
        /// </summary>
        private System.Net.Http.HttpClient GetClient()
        {
            ThrowIfDisposed();
            if (Client == null)
                Initialize(onlyIfMissing: true);
            return Client ?? throw new InvalidOperationException("HttpClient is not initialized. Call Initialize or set Client.");
        }

        public HttpClient Initialize() => Initialize(false);

        private HttpClient Initialize(bool onlyIfMissing)
        {
            System.Net.Http.HttpClient? previous;
            System.Net.Http.HttpClient created;
            lock (_initializeGate)
            {
                ThrowIfDisposed();
                // The lazy path checks again under the lock, so two racing first calls create only
                // one client.
                if (onlyIfMissing && Client != null)
                    return this;

                // InfiniteTimeSpan is the one non-positive value allowed; zero or any other
                // negative throws.
                if (Timeout <= TimeSpan.Zero && Timeout != System.Threading.Timeout.InfiniteTimeSpan)
                    throw new ArgumentOutOfRangeException(nameof(Timeout), "Timeout must be positive or infinite.");
                if (MaxAutomaticRedirections < 1)
                    throw new ArgumentOutOfRangeException(nameof(MaxAutomaticRedirections));

                var handler = SocketsHttpHandler ?? new SocketsHttpHandler
                {
                    PooledConnectionLifetime = PooledConnectionLifetime,
                    PooledConnectionIdleTimeout = PooledConnectionIdleTimeout,
                    MaxAutomaticRedirections = MaxAutomaticRedirections
                };
                // A handler supplied by the caller is not disposed with the client, because the
                // caller owns it.
                created = new System.Net.Http.HttpClient(handler, disposeHandler: SocketsHttpHandler == null);
                try
                {
                    created.Timeout = Timeout;
                    created.BaseAddress = BaseAddress;
                    created.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue;
                }
                catch
                {
                    created.Dispose();
                    throw;
                }

                // The old client is swapped out under the lock and disposed outside it; requests
                // still running on it may fail.
                previous = Client;
                Client = created;
            }

            previous?.Dispose();
            // A Dispose racing with this call may have disposed only the old client, so the new
            // one is disposed here.
            if (Volatile.Read(in _disposed) != 0)
            {
                created.Dispose();
                ThrowIfDisposed();
            }

            return this;
        }

        public Task<HttpResponseMessage> HeadAsync(string requestUri, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(requestUri);
            return SendAndDisposeRequestAsync(new HttpRequestMessage(HttpMethod.Head, requestUri), cancellationToken);
        }

        public Task<string> GetStringAsync(string requestUri, CancellationToken cancellationToken = default) => GetClient().GetStringAsync(requestUri, cancellationToken);

        /// <summary>
        /// Returns once the headers are read; the caller must read or dispose the response so the
        /// connection goes back to the pool.
        /// </summary>
        public Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken = default) => GetClient().GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        /// <summary>Send GET request with plain text content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Text content; it will be converted to a string with ToString().</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> GetAsTextAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(requestUri);
            return SendWithContentAsync(HttpMethod.Get, requestUri, ToStringTextContent(param), cancellationToken);
        }

        /// <summary>Send a GET request containing form content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Content from which to produce form content, including <see cref="IEnumerable{KeyValuePair}"/> of string/string, an object (converted to properties of name/string-value pairs, with nulls converted to empty strings), or null for no properties.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> GetAsFormAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(requestUri);
            return SendWithContentAsync(HttpMethod.Get, requestUri, ToFormUrlEncodedContent(param), cancellationToken);
        }

        private Task<HttpResponseMessage> SendWithContentAsync(HttpMethod method,
            string requestUri,
            HttpContent content,
            CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, requestUri)
            {
                Content = content
            };

            return SendAndDisposeRequestAsync(request, cancellationToken);
        }

        private async Task<HttpResponseMessage> SendAndDisposeRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request and its content are disposed once the response headers arrive; the
            // response itself belongs to the caller.
            using (request)
                return await GetClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }

        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(requestUri);
            ArgumentNullException.ThrowIfNull(content);
            return GetClient().PostAsync(requestUri, content, cancellationToken);
        }

        /// <summary>Send POST request with plain text content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Text content; it will be converted to a string with ToString().</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> PostAsTextAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
            => SendWithContentAsync(HttpMethod.Post, requestUri, ToStringTextContent(param), cancellationToken);

        /// <summary>Sends a POST request with JSON content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Content for the request; an object is serialized to JSON,
        /// or a <see cref="string"/> is sent directly, or null for an empty JSON body.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the HTTP response.</returns>
        public Task<HttpResponseMessage> PostAsJsonAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
        {
            return SendWithContentAsync(HttpMethod.Post, requestUri, ToStringJsonContent(param), cancellationToken);
        }

        /// <summary>Send a POST request containing form content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Content from which to produce form content, including <see cref="IEnumerable{KeyValuePair}"/> of string/string, an object (converted to properties of name/string-value pairs, with nulls converted to empty strings), or null for no properties.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> PostAsFormAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
            => SendWithContentAsync(HttpMethod.Post, requestUri, ToFormUrlEncodedContent(param), cancellationToken);

        public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(requestUri);
            ArgumentNullException.ThrowIfNull(content);
            return GetClient().PutAsync(requestUri, content, cancellationToken);
        }

        /// <summary>Send PUT with plain text content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Text content; it will be converted to a string with ToString().</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> PutAsTextAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
            => SendWithContentAsync(HttpMethod.Put, requestUri, ToStringTextContent(param), cancellationToken);

        /// <summary>Sends a PUT request with JSON content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Content for the request; an object is serialized to JSON,
        /// or a <see cref="string"/> is sent directly, or null for an empty JSON body.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the HTTP response.</returns>
        public Task<HttpResponseMessage> PutAsJsonAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
        {
            return SendWithContentAsync(HttpMethod.Put, requestUri, ToStringJsonContent(param), cancellationToken);
        }

        /// <summary>Send a PUT request containing form content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Content from which to produce form content, including <see cref="IEnumerable{KeyValuePair}"/> of string/string, an object (converted to properties of name/string-value pairs, with nulls converted to empty strings), or null for no properties.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> PutAsFormAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
            => SendWithContentAsync(HttpMethod.Put, requestUri, ToFormUrlEncodedContent(param), cancellationToken);

        public Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(requestUri);
            return GetClient().DeleteAsync(requestUri, cancellationToken);
        }

        /// <summary>Sends a DELETE request with plain text content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">True/false to create content "True" or "False" respectively, otherwise use <see cref="object.ToString"/>.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> DeleteAsTextAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
        {
            return SendWithContentAsync(HttpMethod.Delete, requestUri, ToStringTextContent(param), cancellationToken);
        }

        /// <summary>Send DELETE request with form as its content.</summary>
        /// <param name="requestUri">The URI to request; can be a complete URI or use <see cref="BaseAddress"/>.</param>
        /// <param name="param">Content from which to produce form content, including <see cref="IEnumerable{KeyValuePair}"/> of string/string, an object (converted to properties of name/string-value pairs, with nulls converted to empty strings), or null for no properties.</param>
        /// <param name="cancellationToken">A token for cancelling the operation.</param>
        /// <returns>A task that represents the operation, containing the HTTP response.</returns>
        public Task<HttpResponseMessage> DeleteAsFormAsync(string requestUri, object? param = null, CancellationToken cancellationToken = default)
            => SendWithContentAsync(HttpMethod.Delete, requestUri, ToFormUrlEncodedContent(param), cancellationToken);

        public static StringContent ToStringTextContent(object? param)
        {
            // Null sends an empty body rather than the text "null".
            var content = param?.ToString() ?? string.Empty;
            return new StringContent(content, Encoding.UTF8, "text/plain");
        }

        public static StringContent ToStringJsonContent(object? param)
        {
            // Null gives an empty body, which is not valid JSON, even though the content type is
            // application/json.
            if (param == null)
                return new StringContent(string.Empty, Encoding.UTF8, "application/json");

            // A string is taken as JSON already and sent as is; serializing it would wrap it in
            // quotes.
            if (param is string jsonContent)
                return new StringContent(jsonContent, Encoding.UTF8, "application/json");

            var content = JsonSerializer.Serialize(param);
            return new StringContent(content, Encoding.UTF8, "application/json");
        }

        public static IEnumerable<KeyValuePair<string, string?>>? ToKeyValuePairs(object? param)
        {
            if (param == null)
                return null;

            // Only IDictionary passes through unchanged; any other sequence of pairs is read
            // through its public properties.
            if (param is IDictionary<string, string?> keyValuePairs)
                return keyValuePairs;

            var type = param.GetType();
            // Indexers are skipped because GetValue on them needs arguments and would throw.
            var properties = PropertyCache.GetOrAdd(type, static t =>
                t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .ToArray());

            // Lazy: property getters run only when the result is enumerated, which happens when
            // the form content is built. Example: new { a = 1, b = (string?)null } gives ("a",
            // "1") and ("b", null).
            return properties.Select(p => new KeyValuePair<string, string?>(p.Name, p.GetValue(param)?.ToString()));
        }

        /// <summary>Creates an instance of <see cref="FormUrlEncodedContent"/> from the object provided.</summary>
        /// <param name="param"> The object to convert to form content. Supported values:
        /// an <see cref="IEnumerable{KeyValuePair}"/> of string/string, such as a Dictionary, from which to produce content,
        /// or an instance of an object from which to produce form content from public properties.</param>
        /// <returns>A <see cref="FormUrlEncodedContent"/> containing the encoded keys and values.</returns>
        public static FormUrlEncodedContent ToFormUrlEncodedContent(object? param)
        {
            return new FormUrlEncodedContent(
                (param as IEnumerable<KeyValuePair<string, string>> ?? ToKeyValuePairs(param) ?? [])
                .Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value ?? string.Empty)));
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the inner client is disposed; a SocketsHttpHandler supplied by the caller is
            // kept.
            if (disposing)
                Client?.Dispose();
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
        }
    }
}
