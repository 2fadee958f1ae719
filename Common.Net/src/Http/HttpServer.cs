/*
 * Embeds an HttpListener-based server that turns each incoming request into events. Start builds a
 * fresh listener under _gate, and AcceptAsync runs at most one background loop per listener; that
 * loop pulls contexts and hands each one, without awaiting, to ProcessContextAsync. Each request
 * raises Accepted, has its body read within MaxRequestBodySize, gets default text/plain and CORS
 * headers with status 200, and then raises Method and the event for its verb; an exception tries
 * to set 500, and a final step closes the response. Stop and StopAsync go through StopCore, which
 * closes the listener and raises Stopped, and the loop also calls StopCore when it exits.
 */
using System.Net;
using System.Text;

namespace Common.Net.Http;

using Common.Net.Extensions;

/// <summary>
/// Lightweight wrapper around HttpListener that easifies using the HttpServer as
/// an embedded, self hosted HTTP 1.1 server within existing applications and processes.
/// </summary>
public class HttpServer : IDisposable
{
    public delegate void StartedHandler(HttpServer server);

    public delegate void StoppedHandler(HttpServer server);

    public delegate void AcceptedHandler(HttpServer server, HttpListenerContext context);

    public delegate void MethodHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void OptionsHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void GetHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void HeadHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void PostHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void PutHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void PatchHandler(HttpServer server, HttpListenerContext context, string data);

    public delegate void DeleteHandler(HttpServer server, HttpListenerContext context, string data);

    /// <summary>
    /// Serializes changes to IsRunning, Server, _listener and _loop across Start, AcceptAsync and
    /// StopCore.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// True on the accept loop's async flow and on the handlers invoked from it; Stop checks it so
    /// code already running inside the loop does not block waiting for the loop's own task.
    /// </summary>
    private readonly AsyncLocal<bool> _inLoop = new();
    /// <summary>
    /// The listener the current loop was started for; AcceptAsync compares it with Server so a
    /// listener never gets a second loop.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Starts completed, so stopping before any accept has nothing to wait for.
    /// </summary>
    private Task _loop = Task.CompletedTask;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        Stop();
    }

    public void Stop()
    {
        // Blocks until the accept loop ends, unless it is called from the loop's own flow, where
        // waiting on that loop would deadlock.
        var task = StopCore();

        if (!_inLoop.Value)
        {
            task.ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }

    public Task StopAsync()
    {
        var task = StopCore();

        // From the loop's own flow this returns at once after closing, for the same reason as
        // Stop.
        return _inLoop.Value ? Task.CompletedTask : task;
    }

    private Task StopCore(HttpListener? expected = null)
    {
        Task task;

        using (_gate.EnterScope())
        {
            // The exiting loop passes its listener; if a restart has already installed a newer
            // Server, closing it would kill the new session, so nothing happens.
            if (expected is not null && !ReferenceEquals(expected, Server))
            {
                return Task.CompletedTask;
            }

            task = _loop;

            // Already stopped: the loop task is still returned so callers can await its end, and
            // Stopped is not raised a second time.
            if (!IsRunning)
            {
                return task;
            }

            IsRunning = false;

            try
            {
                // Closing the listener makes the pending GetContextAsync fail, and that ends the
                // loop.
                Server?.Close();
            }
            catch (ObjectDisposedException) { }
        }

        // Raised outside the lock so that handlers can call back into the server.
        OnStopped(this);

        return task;
    }

    public event StartedHandler? Started;

    public event StoppedHandler? Stopped;

    public event AcceptedHandler? Accepted;

    public event MethodHandler? Method;

    public event OptionsHandler? Options;

    public event GetHandler? Get;

    public event HeadHandler? Head;

    public event PostHandler? Post;

    public event PutHandler? Put;

    public event PatchHandler? Patch;

    public event DeleteHandler? Delete;

    internal void OnStarted(HttpServer server)
    {
        NetExtension.Notify(Started, server, static (handler, value) => handler(value));
    }

    internal void OnStopped(HttpServer server)
    {
        NetExtension.Notify(Stopped, server, static (handler, value) => handler(value));
    }

    internal void OnAccepted(HttpServer server, HttpListenerContext context)
    {
        NetExtension.Notify(Accepted,
            (server, context),
            static (handler, value) => handler(value.server, value.context));
    }

    internal void OnMethod(HttpServer server, HttpListenerContext context, string data)
    {
        // The lambda is static, so the arguments travel in the tuple state instead of a captured
        // closure.
        NetExtension.Notify(Method,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnOptions(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Options,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnGet(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Get,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnHead(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Head,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnPost(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Post,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnPut(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Put,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnPatch(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Patch,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    internal void OnDelete(HttpServer server, HttpListenerContext context, string data)
    {
        NetExtension.Notify(Delete,
            (server, context, data),
            static (handler, value) => handler(value.server, value.context, value.data));
    }

    public void Accept()
    {
        // AcceptAsync returns the loop task, so this blocks until the server stops.
        AcceptAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public Task AcceptAsync()
    {
        HttpListener listener;

        using (_gate.EnterScope())
        {
            // A stopped server starts no loop.
            if (!IsRunning)
            {
                return Task.CompletedTask;
            }

            // A loop already serves this listener, so its task is returned instead of starting a
            // second one.
            if (ReferenceEquals(_listener, Server))
            {
                return _loop;
            }

            listener = _listener = Server!;

            // _listener and _loop are assigned under the lock so that concurrent AcceptAsync calls
            // see the same loop.
            return _loop = Task.Run(() => AcceptLoopAsync(listener));
        }
    }

    private bool IsCurrent(HttpListener listener)
    {
        return IsRunning && ReferenceEquals(listener, Server);
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        // The flag is set inside the async method, so the value seen by the caller of AcceptAsync
        // stays unchanged.
        _inLoop.Value = true;

        try
        {
            // Ends when the server stops or Server is replaced by a restart.
            while (IsCurrent(listener))
            {
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync().ConfigureAwait(false);

                    // A stop can land while GetContextAsync is waiting; a context received after
                    // that is closed without being processed.
                    if (!IsCurrent(listener))
                    {
                        context.Response.Close();

                        break;
                    }

                    // Not awaited, so requests run concurrently; ProcessContextAsync catches its
                    // own exceptions.
                    _ = ProcessContextAsync(context);
                }
                catch (HttpListenerException) when (IsCurrent(listener) && listener.IsListening)
                {
                    // Transient listener errors while still listening are retried after 50 ms; any
                    // other exception, such as the one caused by Close, ends the loop.
                    await Task.Delay(50).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
        finally
        {
            // A loop that ends for any reason marks the server stopped, but only if its listener
            // is still the current one.
            StopCore(listener);

            using (_gate.EnterScope())
            {
                // Cleared only when no newer loop has replaced it, so a later AcceptAsync can
                // start a loop for a restarted listener.
                if (ReferenceEquals(_listener, listener))
                {
                    _listener = null;
                }
            }

            _inLoop.Value = false;
        }
    }

    private async Task ProcessContextAsync(HttpListenerContext context)
    {
        try
        {
            // Raised before the body is read, so it also fires for requests later rejected as too
            // large.
            OnAccepted(this, context);

            var requestContent = await ReadRequestContentAsync(context.Request,
                    MaxRequestBodySize,
                    RequestEncoding)
                .ConfigureAwait(false);

            // Defaults are set before dispatch so handlers can override the status and headers; a
            // failure here, like an oversized body, leads to a 500.
            ConfigureResponse(context.Response);
            DispatchRequest(context, requestContent);
        }
        catch
        {
            // Best effort: if the response has already started, the status can no longer be
            // changed.
            TrySetError(context.Response);
        }
        finally
        {
            try
            {
                // Closing sends the response, whatever happened before.
                context.Response.Close();
            }
            catch { }
        }
    }

    private static async Task<string> ReadRequestContentAsync(HttpListenerRequest request,
        int maxBodySize,
        Encoding defaultEncoding)
    {
        if (!request.HasEntityBody)
        {
            // No body means no size checks and an empty string for the handlers.
            return string.Empty;
        }

        // Rejects early by the declared length; bodies without one are bounded while reading in
        // DecodeBoundedAsync.
        ValidateContentLength(request, maxBodySize);

        // ContentEncoding is never null: without a declared charset it is the platform default, so
        // the configured encoding is used then.
        var encoding = request.ContentType?.Contains("charset=", StringComparison.OrdinalIgnoreCase) == true ? request.ContentEncoding : defaultEncoding;

        return await DecodeBoundedAsync(request.InputStream,
                encoding,
                maxBodySize)
            .ConfigureAwait(false);
    }

    private static void ValidateContentLength(HttpListenerRequest request, int maxBodySize)
    {
        // A limit of zero or less is rejected.
        if (maxBodySize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBodySize));
        }

        if (request.ContentLength64 > maxBodySize)
        {
            throw new InvalidDataException("Request body exceeds configured limit.");
        }
    }

    private static async Task<string> DecodeBoundedAsync(Stream stream, Encoding encoding, int maxBytes)
    {
        // Initial capacity is capped at 8192 bytes, whatever the limit.
        using var buffer = new MemoryStream(Math.Min(maxBytes, 8192));
        // Small limits read one byte past the limit so an overflow shows up: with maxBytes 100 the
        // chunk holds 101, and a 101-byte body gives 0 + 101 > 100, which throws.
        var chunk = new byte[maxBytes >= 8192 ? 8192 : maxBytes + 1];

        int count;
        while ((count = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            // The check comes before the write, so the buffer never holds more than maxBytes.
            if (buffer.Length + count > maxBytes)
            {
                throw new InvalidDataException("Request body exceeds configured limit.");
            }

            await buffer.WriteAsync(chunk.AsMemory(0, count)).ConfigureAwait(false);
        }

        // GetBuffer avoids a copy, and the length bound skips unused capacity; the checked cast
        // cannot overflow because the length is at most maxBytes.
        return encoding.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
    }

    private static void TrySetError(HttpListenerResponse response)
    {
        try
        {
            response.StatusCode = 500;
        }
        catch { }
    }

    private void ConfigureResponse(HttpListenerResponse response)
    {
        // Plain UTF-8 text is the default for every response, and handlers may change it.
        response.ContentEncoding = Encoding.UTF8;
        response.ContentType = "text/plain; charset=UTF-8";

        // An empty or whitespace origin omits the header.
        if (!string.IsNullOrWhiteSpace(AccessControlAllowOrigin))
        {
            response.Headers["Access-Control-Allow-Origin"] = AccessControlAllowOrigin;
        }

        if (AccessControlAllowCredentials)
        {
            if (AccessControlAllowOrigin == "*")
            {
                // With the default origin "*", turning on credentials makes every request fail
                // here and answer 500.
                throw new InvalidOperationException("Wildcard CORS origin cannot be combined with credentials.");
            }

            response.Headers["Access-Control-Allow-Credentials"] = "true";
        }

        response.StatusCode = 200;
    }

    private void DispatchRequest(HttpListenerContext context, string requestContent)
    {
        // Raised for every request, before any verb-specific event.
        OnMethod(this, context, requestContent);

        // Invariant upper-casing makes "get" and "GET" dispatch the same way.
        var method = context.Request.HttpMethod.ToUpperInvariant();

        if (method == "OPTIONS")
        {
            // Preflight headers are set before the Options event so handlers can change them;
            // 86400 seconds is one day.
            context.Response.Headers["Access-Control-Allow-Headers"] =
                "Authorization,Content-Type,Accept,Origin,User-Agent,DNT,Cache-Control,X-Mx-ReqToken,X-Requested-With";

            context.Response.Headers["Access-Control-Allow-Methods"] =
                "OPTIONS,GET,HEAD,POST,PUT,PATCH,DELETE";

            context.Response.Headers["Access-Control-Max-Age"] = "86400";

            OnOptions(this, context, requestContent);

            return;
        }

        if (method == "GET")
        {
            OnGet(this, context, requestContent);
            return;
        }

        if (method == "HEAD")
        {
            OnHead(this, context, requestContent);
            return;
        }

        if (method == "POST")
        {
            OnPost(this, context, requestContent);
            return;
        }

        if (method == "PUT")
        {
            OnPut(this, context, requestContent);
            return;
        }

        if (method == "PATCH")
        {
            OnPatch(this, context, requestContent);
            return;
        }

        if (method == "DELETE")
        {
            // Other verbs, such as TRACE, raise only Method and get the default empty 200.
            OnDelete(this, context, requestContent);
        }
    }

    /// <summary>
    /// Switches from 0 to 1 once, via Interlocked, in Dispose.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Unique Id specific to the HttpServer instance
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Http listener prefixes e.g. http://localhost:80/
    /// </summary>
    public List<string> Prefixes { get; set; } = new() { "http://localhost:8000/" };

    /// <summary>
    /// Value indicating whether the server is running.
    /// </summary>
    private volatile bool _isRunning;

    /// <summary>
    /// Maximum Request body size (default: 4 MB)
    /// </summary>
    public int MaxRequestBodySize { get; set; } = 4 * 1024 * 1024;

    /// <summary>
    /// Default encoding for request body
    /// </summary>
    public Encoding RequestEncoding { get; set; } = Encoding.UTF8;

    /// <summary>
    /// Defines the ```Access-Control-Allow-Origin``` header in the respone.
    /// </summary>
    public string AccessControlAllowOrigin { get; set; } = "*";

    /// <summary>
    /// Defines the ```Access-Control-Allow-Credentials``` header in the respone.
    /// </summary>
    public bool AccessControlAllowCredentials { get; set; }

    public bool IsRunning
    {
        // Backed by a volatile field so lock-free readers such as IsCurrent see the latest value.
        get => _isRunning;
        private set => _isRunning = value;
    }

    /// <summary>
    /// Http listener object
    /// </summary>
    public HttpListener? Server { get; private set; }

    /// <summary>
    /// Creates an instance of the HttpListener.
    /// Configures and starts the http listener
    /// </summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            ThrowIfDisposed();

            // Settings are validated under the lock before any listener is created.
            ArgumentNullException.ThrowIfNull(RequestEncoding);

            if (MaxRequestBodySize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxRequestBodySize));
            }

            if (IsRunning)
            {
                // Already running: no new listener, and Started is not raised again.
                return;
            }

            // Closing the previous listener makes any old loop see IsCurrent as false and exit.
            Server?.Close();
            Server = new HttpListener
            {
                AuthenticationSchemes = AuthenticationSchemes.Anonymous
            };

            if (Prefixes is null || Prefixes.Count == 0)
            {
                throw new InvalidOperationException("At least one HTTP prefix is required.");
            }

            foreach (var p in Prefixes)
            {
                if (string.IsNullOrWhiteSpace(p))
                {
                    throw new ArgumentException("HTTP prefixes cannot be empty.", nameof(Prefixes));
                }

                Server.Prefixes.Add(p);
            }

            try
            {
                // If Start fails, the new listener is closed and the exception is rethrown with
                // IsRunning still false.
                Server.Start();
                IsRunning = true;
            }
            catch
            {
                Server.Close();
                throw;
            }
        }

        // Raised outside the lock so that handlers may call Stop or other members.
        OnStarted(this);
    }

    public Task StartAsync()
    {
        Start();

        return Task.CompletedTask;
    }

    public void StartAndAccept()
    {
        Start();
        // The returned loop task is discarded, so the loop runs in the background.
        AcceptAsync();
    }

    public Task StartAndAcceptAsync()
    {
        StartAndAccept();

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The exchange lets only the first of any concurrent calls run the cleanup.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void ThrowIfDisposed()
    {
        // Only Start checks this, so Stop still works after disposal.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
