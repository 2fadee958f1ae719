/*
 * Listens on a TCP endpoint and wraps accepted sockets in TcpClient objects. Start binds and
 * listens under _gate, and AcceptAsync launches one background loop per listener socket; the loop
 * configures each accepted socket, registers it in Clients and starts its receive. StopCore closes
 * the listener, disconnects and clears the clients, and raises Stopped. The loop also calls
 * StopCore when it exits, and _inLoop keeps Stop from waiting on the loop task from inside that
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using Common.Net.Extensions;

namespace Common.Net.Tcp
{
    public class TcpServer : IDisposable
    {
        private readonly Lock _gate = new();
        /// <summary>
        /// Set only on the accept loop's execution context, which flows into the handlers it
        /// invokes; blocking on _loop from there would never finish.
        /// </summary>
        private readonly AsyncLocal<bool> _inLoop = new();
        private Task _loop = Task.CompletedTask;
        /// <summary>
        /// The socket the current loop accepts on; when it equals Server, a loop is already active.
        /// </summary>
        private Socket? _listener;
        private int _disposed;
        private volatile bool _isRunning;

        public Guid Id { get; } = Guid.NewGuid();
        public List<TcpClient> Clients { get; } = [];
        /// <summary>
        /// Default: all IPv4 interfaces on port 8002.
        /// </summary>
        public EndPoint LocalEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8002);
        public int SendTimeout { get; set; } = -1;
        public int ReceiveTimeout { get; set; } = -1;
        public int Backlog { get; set; } = 1024;
        public bool NoDelay { get; set; } = true;
        public bool KeepAlive { get; set; } = true;

        public delegate void StartedHandler(TcpServer server);
        public delegate void StoppedHandler(TcpServer server);
        public delegate void AcceptedHandler(TcpServer server, TcpClient client);

        public event StartedHandler? Started;
        public event StoppedHandler? Stopped;
        public event AcceptedHandler? Accepted;

        internal void OnStarted(TcpServer server) => Started.Notify(server, static (handler, value) => handler(value));
        internal void OnStopped(TcpServer server) => Stopped.Notify(server, static (handler, value) => handler(value));
        internal void OnAccepted(TcpServer server, TcpClient client) => Accepted.Notify((server, client), static (handler, value) => handler(value.Item1, value.Item2));

        public bool IsRunning { get => _isRunning; private set => _isRunning = value; }
        public Socket? Server { get; private set; }

        public void Start()
        {
            using (_gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                ArgumentNullException.ThrowIfNull(LocalEndPoint, nameof(LocalEndPoint));
                if (Backlog <= 0)
                    throw new ArgumentOutOfRangeException(nameof(Backlog));
                if (IsRunning)
                    return;

                // A socket left over from an earlier run is closed before it is replaced.
                Server?.SafeClose();
                Server = new Socket(LocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                Server.SendTimeout = SendTimeout;
                Server.ReceiveTimeout = ReceiveTimeout;

                try
                {
                    Server.Bind(LocalEndPoint);
                    Server.Listen(Backlog);
                    // IsRunning is set only after Bind and Listen succeed; if either fails, the
                    // socket is closed, the exception is rethrown, and IsRunning stays false.
                    IsRunning = true;
                }
                catch
                {
                    Server.SafeClose();
                    throw;
                }
            }

            // Started is raised after the lock is released, so handlers run without holding _gate.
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
            // The loop task is not awaited; this returns as soon as the loop is launched.
            AcceptAsync();
        }

        public Task StartAndAcceptAsync()
        {
            StartAndAccept();
            return Task.CompletedTask;
        }

        public void Stop()
        {
            var task = StopCore();
            // Inside the loop's own flow this returns without waiting; anywhere else it blocks
            // until the loop ends.
            if (!_inLoop.Value)
                task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task StopAsync()
        {
            var task = StopCore();
            return _inLoop.Value ? Task.CompletedTask : task;
        }

        /// <summary>
        /// The loop passes its listener as expected on exit, so an old loop cannot stop a server
        /// that has since restarted with a new socket.
        /// </summary>
        private Task StopCore(Socket? expected = null)
        {
            Task task;
            TcpClient[] clients;

            using (_gate.EnterScope())
            {
                if (expected != null && !ReferenceEquals(expected, Server))
                    return Task.CompletedTask;
                // The loop task is captured before the running check, so a repeated stop still
                // returns the task to wait on.
                task = _loop;
                if (!IsRunning)
                    return task;

                IsRunning = false;
                Server?.SafeClose();
                // Clients has its own lock because Disconnected handlers remove entries without
                // taking _gate.
                lock (Clients)
                {
                    clients = Clients.ToArray();
                    Clients.Clear();
                }
            }

            // Disconnecting happens outside _gate on a snapshot, since Disconnected handlers take
            // the Clients lock and Clients has already been cleared.
            foreach (var client in clients)
                client.Disconnect();

            OnStopped(this);
            return task;
        }

        public void Accept()
        {
            AcceptAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public Task AcceptAsync()
        {
            using (_gate.EnterScope())
            {
                if (!IsRunning)
                    return Task.CompletedTask;
                // A second call for the same listener returns the existing loop instead of
                // starting another one.
                if (ReferenceEquals(_listener, Server))
                    return _loop;

                var listener = _listener = Server;
                // Task.Run keeps the loop's synchronous start from running while _gate is held.
                return _loop = Task.Run(() => AcceptLoopAsync(listener));
            }
        }

        private bool IsCurrent(Socket listener) => IsRunning && ReferenceEquals(listener, Server);

        private async Task AcceptLoopAsync(Socket listener)
        {
            _inLoop.Value = true;
            try
            {
                while (IsCurrent(listener))
                {
                    Socket socket;
                    try
                    {
                        socket = await listener.AcceptAsync().ConfigureAwait(false);
                    }
                    catch (SocketException exception) when (IsCurrent(listener) && listener.CanRetry(exception))
                    {
                        // Errors that CanRetry accepts are retried after 50 ms while the listener
                        // is still current; any other error, including the one from a closed
                        // listener, ends the loop.
                        await Task.Delay(50).ConfigureAwait(false);
                        continue;
                    }
                    catch
                    {
                        return;
                    }

                    // A socket accepted just as the server stopped or restarted is closed rather
                    // than registered.
                    if (!IsCurrent(listener))
                    {
                        socket.SafeClose();
                        return;
                    }

                    try
                    {
                        var client = RegisterClient(listener, socket);
                        // RegisterClient returns null when the server stopped between the accept
                        // and the registration.
                        if (client?.IsConnected == true)
                            client.ReceiveAsync();
                    }
                    catch
                    {
                        socket.SafeClose();
                    }
                }
            }
            finally
            {
                // However the loop ends, the server is stopped, but only if this listener is still
                // Server.
                StopCore(listener);
                using (_gate.EnterScope())
                {
                    if (ReferenceEquals(_listener, listener))
                        _listener = null;
                }

                _inLoop.Value = false;
            }
        }

        private TcpClient? RegisterClient(Socket listener, Socket socket)
        {
            socket.SendTimeout = SendTimeout;
            socket.ReceiveTimeout = ReceiveTimeout;
            socket.NoDelay = NoDelay;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, KeepAlive);

            TcpClient client = new()
            {
                Client = socket,
                RemoteEndPoint = socket.RemoteEndPoint,
                AutoConnect = false,
                SendTimeout = SendTimeout,
                ReceiveTimeout = ReceiveTimeout,
                NoDelay = NoDelay,
                KeepAlive = KeepAlive
            };
            client.Disconnected += c =>
            {
                lock (Clients)
                    Clients.Remove(c);
            };

            // The check and the add happen together under _gate, so no client is added after
            // StopCore has taken its snapshot and cleared Clients.
            using (_gate.EnterScope())
            {
                if (!IsCurrent(listener))
                {
                    client.Dispose();
                    return null;
                }
                lock (Clients)
                    Clients.Add(client);
            }

            OnAccepted(this, client);
            // An Accepted handler may already have disconnected the client; it is then removed,
            // and the connected notification is skipped.
            if (client.IsConnected)
                client.OnConnected(client);
            else
            {
                lock (Clients)
                    Clients.Remove(client);
            }

            return client;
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
            // Stop blocks until the accept loop ends, unless Dispose is called from within the
            // loop.
            if (disposing)
                Stop();
        }
    }
}
