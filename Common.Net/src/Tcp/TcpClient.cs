/*
 * Wraps a TCP stream socket with connect, send and receive-loop operations that report through the
 * Connected, Disconnected, Sent and Received events. ConnectAsync, one at a time under
 * _connectGate, closes any earlier socket, builds a new one from the option properties, stores it
 * in Client and connects within ConnectTimeout. SendAsync, under _sendGate, may connect first,
 * writes the whole buffer to the socket it captured and closes that socket on failure.
 * ReceiveAsync starts one loop per socket; the loop raises Received for each read and disconnects
 * when the peer closes, a read fails or Client is replaced. _connectionState pairs each Connected
 * with at most one Disconnected, and _disposed makes connects and sends throw after Dispose.
 */
using System.Net;
using System.Net.Sockets;
using Common.Net.Extensions;

namespace Common.Net.Tcp
{
    /// <summary>
    /// TCP client over a stream socket: either made by the caller, connecting to RemoteEndPoint, or
    /// made by TcpServer around an accepted socket.
    /// </summary>
    public class TcpClient : IDisposable
    {
        public delegate void ConnectedHandler(TcpClient client);
        public delegate void DisconnectedHandler(TcpClient client);
        public delegate void SentHandler(TcpClient client, byte[] data);
        public delegate void ReceivedHandler(TcpClient client, byte[] data);

        /// <summary>
        /// Guards _receivingSocket, so the check-and-set in ReceiveAsync and the clear at the end
        /// of a loop cannot interleave.
        /// </summary>
        private readonly Lock _receiveGate = new();
        /// <summary>
        /// Allows one connect at a time; a caller queued behind a successful connect finds
        /// IsConnected true and returns.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new(1, 1);
        /// <summary>
        /// Keeps the partial-write loops of concurrent senders from interleaving their bytes on the
        /// stream.
        /// </summary>
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        /// <summary>
        /// Holds 1 while a Connected is outstanding and 0 otherwise, so each Connected is matched
        /// by at most one Disconnected.
        /// </summary>
        private int _connectionState;
        private int _disposed;
        private Socket? _receivingSocket;

        public Guid Id { get; } = Guid.NewGuid();
        public AddressFamily AddressFamily { get; set; } = AddressFamily.InterNetwork;
        public EndPoint? RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8002);
        /// <summary>
        /// Milliseconds; -1 (Timeout.Infinite) means no limit, and ConnectAsync rejects values
        /// below -1.
        /// </summary>
        public int ConnectTimeout { get; set; } = 10_000;
        /// <summary>
        /// Whether Send connects first when not connected.
        /// </summary>
        public bool AutoConnect { get; set; } = true;
        /// <summary>
        /// Set on the socket at connect, but that option covers synchronous sends only, so
        /// SendAsync also uses a positive value as its own deadline.
        /// </summary>
        public int SendTimeout { get; set; } = -1;
        public int ReceiveTimeout { get; set; } = -1;
        /// <summary>
        /// 8 &lt;&lt; 10 is 8192 bytes, the single buffer each receive loop reuses, so one Received
        /// carries at most that many bytes.
        /// </summary>
        public int ReceiveBufferSize { get; set; } = 8 << 10;
        public bool NoDelay { get; set; } = true;
        public bool KeepAlive { get; set; } = true;
        /// <summary>
        /// Replaced by each connect; work tied to an older socket compares it with this property by
        /// reference and leaves the newer one alone.
        /// </summary>
        public Socket? Client { get; set; }

        public event ConnectedHandler? Connected;
        public event DisconnectedHandler? Disconnected;
        public event SentHandler? Sent;
        public event ReceivedHandler? Received;

        internal void OnConnected(TcpClient client)
        {
            // Fires once per connection, and only while the socket reports connected.
            if (Volatile.Read(ref _disposed) != 0 || !IsConnected)
                return;
            // If two callers race, both store 1, but only the one that read 0 raises Connected.
            if (Interlocked.Exchange(ref _connectionState, 1) == 0)
                Connected.Notify(client, static (handler, value) => handler(value));
        }

        internal void OnDisconnected(TcpClient client)
        {
            // Fires only after a Connected, and only once.
            if (Interlocked.Exchange(ref _connectionState, 0) != 0)
                Disconnected.Notify(client, static (handler, value) => handler(value));
        }

        internal void OnSent(TcpClient client, byte[] data) => Sent.Notify((client, data), static (handler, value) => handler(value.client, value.data));
        internal void OnReceived(TcpClient client, byte[] data) => Received.Notify((client, data), static (handler, value) => handler(value.client, value.data));

        public bool IsConnected
        {
            get
            {
                try
                {
                    return Client?.Connected ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        public void Connect() => ConnectAsync().GetAwaiter().GetResult();

        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            ArgumentOutOfRangeException.ThrowIfLessThan(ConnectTimeout, -1, nameof(ConnectTimeout));
            ArgumentNullException.ThrowIfNull(RemoteEndPoint, nameof(RemoteEndPoint));

            // Awaited outside the try, so a cancelled wait never reaches the finally's Release.
            await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            var failed = false;
            try
            {
                ThrowIfDisposed();
                // Returns through the finally with failed still false, raising neither
                // Disconnected nor a second Connected.
                if (IsConnected)
                    return;

                Client?.SafeClose();
                // Stored before connecting, so a Disconnect or Dispose during the connect closes
                // this socket.
                var client = Client = new Socket(AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    SendTimeout = SendTimeout,
                    ReceiveTimeout = ReceiveTimeout,
                    NoDelay = NoDelay
                };
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, KeepAlive);

                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (ConnectTimeout != Timeout.Infinite)
                    deadline.CancelAfter(ConnectTimeout);
                try
                {
                    await client.ConnectAsync(RemoteEndPoint, deadline.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only when the caller's token was not cancelled, so the deadline
                    // fired, for example "Connect Timeout: 10000 ms"; a cancel by the caller
                    // passes through unchanged.
                    throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
                }
                ThrowIfDisposed();
            }
            catch
            {
                failed = true;
                Client?.SafeClose();
                throw;
            }
            finally
            {
                // Released before any event is raised, so a handler that reconnects does not wait
                // on this gate.
                _connectGate.Release();
                if (failed)
                    OnDisconnected(this);
            }

            OnConnected(this);
        }

        public void Disconnect()
        {
            if (Client is { } client)
                Disconnect(client);
        }

        private void Disconnect(Socket socket)
        {
            socket.SafeClose();
            // A replaced socket closing late leaves the newer connection's state alone.
            if (ReferenceEquals(Client, socket))
                OnDisconnected(this);
        }

        public Task DisconnectAsync()
        {
            Disconnect();
            return Task.CompletedTask;
        }

        public bool Send(byte[] data) => SendAsync(data).GetAwaiter().GetResult();

        public async Task<bool> SendAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(data);
            ThrowIfDisposed();
            // A failing auto-connect throws out of SendAsync instead of returning false.
            if (!IsConnected && AutoConnect)
                await ConnectAsync(cancellationToken).ConfigureAwait(false);
            if (!IsConnected)
                return false;

            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Captured once, so a reconnect in the middle of a send cannot carry the rest of this
            // buffer on a new socket.
            var socket = Client;
            var success = false;
            try
            {
                using var deadline = SendTimeout > 0 ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
                deadline?.CancelAfter(SendTimeout);
                // A stream send may write in parts, so the whole buffer is sent before it counts.
                var sent = 0;
                // For example, 10,000 bytes written as 6,000 then 4,000: the second call starts at
                // offset 6,000 and the loop stops at 10,000.
                while (sent < data.Length)
                    sent += await socket!.SendAsync(data.AsMemory(sent), SocketFlags.None, deadline?.Token ?? cancellationToken).ConfigureAwait(false);
                success = true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                socket?.SafeClose();
                throw;
            }
            catch
            {
                // Other failures, including the SendTimeout deadline, close the socket and yield
                // false.
                socket?.SafeClose();
            }
            finally
            {
                _sendGate.Release();
                // A socket that a reconnect has already replaced fails silently and leaves the new
                // connection's state as it is.
                if (!success && ReferenceEquals(Client, socket))
                    OnDisconnected(this);
            }

            if (success)
                OnSent(this, data);
            return success;
        }

        /// <summary>
        /// Starts the receive loop for the current socket; one loop runs per socket.
        /// </summary>
        public Task ReceiveAsync()
        {
            using (_receiveGate.EnterScope())
            {
                var socket = Client;
                if (socket is null || !IsConnected || ReferenceEquals(_receivingSocket, socket))
                    return Task.CompletedTask;
                _receivingSocket = socket;
                return Task.Run(() => ReceiveLoopAsync(socket));
            }
        }

        private bool IsCurrent(Socket socket) => ReferenceEquals(Client, socket) && IsConnected;

        private async Task ReceiveLoopAsync(Socket socket)
        {
            try
            {
                var buffer = new byte[ReceiveBufferSize];
                while (IsCurrent(socket))
                {
                    var length = await socket.ReceiveAsync(buffer.AsMemory(), ReceiveTimeout).ConfigureAwait(false);
                    // A zero-byte read means the peer closed the connection.
                    if (length == 0 || !IsCurrent(socket))
                        break;
                    // Slicing an array copies it: 300 bytes read into the 8192-byte buffer give a
                    // new 300-byte array that handlers may keep.
                    OnReceived(this, buffer[..length]);
                }
            }
            catch
            {
            }
            finally
            {
                // Every exit closes this socket, errors included, since the empty catch swallows
                // them.
                Disconnect(socket);
                // Cleared only if it still names this socket, so a registration made meanwhile for
                // a newer socket stays.
                using (_receiveGate.EnterScope())
                    if (ReferenceEquals(_receivingSocket, socket))
                        _receivingSocket = null;
            }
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
            if (disposing)
                Disconnect();
        }
    }
}
