/*
 * Wraps a UDP socket that connects to RemoteEndPoint, sends datagrams and raises the Connected,
 * Disconnected, Sent and Received events. ConnectAsync builds a fresh socket under _connectGate
 * and stores it in Client. Connect, the AutoConnect path of the send methods and ConnectAndReceive
 * all end up in it. Sends are serialized by _sendGate, and a send that throws closes the socket.
 * ReceiveAsync starts a background loop only when none is recorded in _receivingSocket for the
 * current socket. That loop and the request-reply methods stop using a socket once Client no
 * longer refers to it.
 */
using Common.Net.Extensions;

namespace Common.Net.Udp
{
	/// <summary>UDP 客户端。</summary>
	public class UdpClient : IDisposable
	{
		/// <summary>已连接事件委托。</summary>
		public delegate void ConnectedHandler(UdpClient client);
		/// <summary>已断开事件委托。</summary>
		public delegate void DisconnectedHandler(UdpClient client);
		/// <summary>已发送事件委托。</summary>
		public delegate void SentHandler(UdpClient client, byte[] data);
		/// <summary>已接收事件委托。</summary>
		public delegate void ReceivedHandler(UdpClient client, byte[] data);

		/// <summary>
		/// Guards _receivingSocket so two concurrent ReceiveAsync calls cannot both start a loop
		/// for the same socket.
		/// </summary>
		private readonly Lock _receiveGate = new();

		/// <summary>
		/// Serializes connects so two callers cannot each replace Client at the same time.
		/// </summary>
		private readonly SemaphoreSlim _connectGate = new(1, 1);
		private readonly SemaphoreSlim _sendGate = new(1, 1);
		/// <summary>
		/// 1 after Connected was raised, 0 otherwise; swapped with Interlocked so each event fires
		/// once per transition.
		/// </summary>
		private int _connectionState;
		/// <summary>
		/// Nonzero once Dispose has run; read with Volatile so every thread sees the change.
		/// </summary>
		private int _disposed;
		/// <summary>
		/// The socket whose receive loop is running, or null when no loop is active.
		/// </summary>
		private Socket? _receivingSocket;

		/// <summary>
		/// 8 &lt;&lt; 10 is 8192 bytes, the size of the buffer each receive allocates.
		/// </summary>
		int _receiveBufferSize = 8 << 10;

		/// <summary>客户端唯一标识。</summary>
		public Guid Id { get; } = Guid.NewGuid();

		/// <summary>地址族。</summary>
		public AddressFamily AddressFamily { get; set; } = AddressFamily.InterNetwork;

		/// <summary>远程终结点。</summary>
		public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8001);

		/// <summary>连接超时毫秒数。</summary>
		public int ConnectTimeout { get; set; } = 10_000;

		/// <summary>发送数据时是否自动连接。</summary>
		public bool AutoConnect { get; set; } = true;

		/// <summary>发送超时毫秒数。</summary>
		public int SendTimeout { get; set; } = -1;

		/// <summary>接收超时毫秒数。</summary>
		public int ReceiveTimeout { get; set; } = -1;

		/// <summary>客户端连接事件。</summary>
		public event ConnectedHandler? Connected;
		/// <summary>客户端断开事件。</summary>
		public event DisconnectedHandler? Disconnected;
		/// <summary>客户端发送数据事件。</summary>
		public event SentHandler? Sent;
		/// <summary>客户端接收数据事件。</summary>
		public event ReceivedHandler? Received;

		internal void OnConnected(UdpClient client)
		{
			// Connected is skipped after disposal or when the socket is not connected, and the
			// exchange raises it only on a 0 to 1 change.
			if (Volatile.Read(ref this._disposed) != 0 || !this.IsConnected)
				return;

			if (Interlocked.Exchange(ref this._connectionState, 1) == 0)
				Connected.Notify(client, (handler, value) => handler(value));
		}

		internal void OnDisconnected(UdpClient client)
		{
			// Raises Disconnected only when the state was 1, so a connect that fails before any
			// success raises nothing.
			if (Interlocked.Exchange(ref this._connectionState, 0) != 0)
				Disconnected.Notify(client, (handler, value) => handler(value));
		}

		internal void OnSent(UdpClient client, byte[] data) => Sent.Notify((client, data), (handler, value) => handler(value.client, value.data));

		internal void OnReceived(UdpClient client, byte[] data) => Received.Notify((client, data), (handler, value) => handler(value.client, value.data));

		/// <summary>当前是否已连接。</summary>
		public bool IsConnected
		{
			get
			{
				try
				{
					// A null or disposed socket both read as not connected; for a datagram socket
					// this only means a default remote endpoint was set.
					return Client?.Connected ?? false;
				}
				catch (ObjectDisposedException)
				{
					return false;
				}
			}
		}

		/// <summary>接收缓冲区大小。</summary>
		public int ReceiveBufferSize
		{
			get => this._receiveBufferSize;
			// Zero or negative sizes are rejected, so each receive buffer holds at least one byte.
			set => this._receiveBufferSize = value > 0
				? value
				: throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
		}

		/// <summary>当前 Socket 实例。</summary>
		public Socket? Client { get; set; }

		Socket CreateSocket()
		{
			// Timeouts are copied when the socket is created, so changing SendTimeout or
			// ReceiveTimeout takes effect only on the next connect.
			var client = new Socket(this.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
			{
				SendTimeout = this.SendTimeout,
				ReceiveTimeout = this.ReceiveTimeout
			};

			client.TryEnableDontFragment();
			return client;
		}

		/// <summary>
		/// -1 (Timeout.Infinite) means no deadline; anything below -1 is rejected.
		/// </summary>
		void ValidateConnectTimeout() => ArgumentOutOfRangeException.ThrowIfLessThan(this.ConnectTimeout, -1, nameof(this.ConnectTimeout));

		void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref this._disposed) != 0, this);

		/// <summary>同步建立连接。</summary>
		public void Connect() => this.ConnectAsync().GetAwaiter().GetResult();

		/// <summary>异步建立连接。</summary>
		public async Task ConnectAsync(CancellationToken cancellationToken = default)
		{
			this.ThrowIfDisposed();
			this.ValidateConnectTimeout();
			ArgumentNullException.ThrowIfNull(this.RemoteEndPoint, nameof(this.RemoteEndPoint));

			await this._connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);

			var failed = false;

			try
			{
				// Dispose may have run while this call waited for the gate.
				this.ThrowIfDisposed();

				// A caller that finds the socket already connected returns without raising
				// Connected again.
				if (this.IsConnected)
					return;

				// Closing the old socket first makes any receive loop bound to it see that it is
				// no longer current, so that loop exits.
				this.Client?.SafeClose();
				var client = this.Client = this.CreateSocket();
				this.ThrowIfDisposed();

				// The linked source cancels on either the caller's token or the timeout.
				using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

				if (this.ConnectTimeout != Timeout.Infinite)
					deadline.CancelAfter(this.ConnectTimeout);

				try
				{
					await client.ConnectAsync(this.RemoteEndPoint, deadline.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
				{
					// Reached only when the deadline fired and the caller's token did not, so the
					// caller sees a timeout instead of a cancellation.
					throw new TimeoutException($"Connect Timeout: {this.ConnectTimeout} ms");
				}

				this.ThrowIfDisposed();
			}
			catch
			{
				// Any failure, including disposal or timeout, closes the socket that was just
				// created.
				failed = true;
				this.Client?.SafeClose();
				throw;
			}
			finally
			{
				// The gate is released before the events run, so a handler can call ConnectAsync
				// without waiting on itself.
				this._connectGate.Release();

				if (failed)
					this.OnDisconnected(this);
			}

			// Not reached by the early return above, because that return leaves the method after
			// the finally block.
			this.OnConnected(this);
		}

		/// <summary>同步连接到服务器并开始接收数据。</summary>
		public void ConnectAndReceive()
		{
			this.Connect();
			// The returned task is not awaited; the loop keeps running in the background.
			this.ReceiveAsync();
		}

		/// <summary>异步连接到服务器并开始接收数据。</summary>
		public async Task ConnectAndReceiveAsync()
		{
			await this.ConnectAsync().ConfigureAwait(false);
			this.ReceiveAsync();
		}

		/// <summary>断开连接。</summary>
		public void Disconnect()
		{
			if (this.Client is { } client)
				this.Disconnect(client);
		}

		void Disconnect(Socket socket)
		{
			socket.SafeClose();

			// Closing a socket that has already been replaced must not report the newer connection
			// as lost.
			if (ReferenceEquals(this.Client, socket))
				this.OnDisconnected(this);
		}

		/// <summary>异步断开连接。</summary>
		public Task DisconnectAsync()
		{
			this.Disconnect();
			return Task.CompletedTask;
		}

		/// <summary>发送数据到服务端。</summary>
		public bool Send(byte[] data) => this.SendSocket(data) != null;

		Socket? SendSocket(byte[] data)
		{
			ArgumentNullException.ThrowIfNull(data);
			this.ThrowIfDisposed();

			if (!this.IsConnected && this.AutoConnect)
				this.Connect();

			if (!this.IsConnected)
				return null;

			this._sendGate.Wait();

			Socket? socket = this.Client;
			var success = false;

			try
			{
				// A short send counts as a failure; an exception closes the socket and also counts
				// as a failure.
				success = socket!.Send(data, SocketFlags.None) == data.Length;
			}
			catch
			{
				socket?.SafeClose();
			}
			finally
			{
				this._sendGate.Release();
			}

			if (success)
				this.OnSent(this, data);
			else if (ReferenceEquals(this.Client, socket))
				this.OnDisconnected(this);

			// The socket is returned so SendAndReceive reads the reply on the same socket it sent
			// on.
			return success ? socket : null;
		}

		/// <summary>异步发送数据到服务端。</summary>
		public async Task<bool> SendAsync(byte[] data, CancellationToken cancellationToken = default) => await this.SendSocketAsync(data, cancellationToken).ConfigureAwait(false) != null;

		async Task<Socket?> SendSocketAsync(byte[] data, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(data);
			this.ThrowIfDisposed();

			if (!this.IsConnected && this.AutoConnect)
				await this.ConnectAsync(cancellationToken).ConfigureAwait(false);

			if (!this.IsConnected)
				return null;

			await this._sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);

			Socket? socket = this.Client;
			var success = false;

			try
			{
				// Only a positive SendTimeout creates a deadline. The socket's own SendTimeout
				// affects synchronous calls only, so this is the async limit.
				using var deadline = this.SendTimeout > 0
					? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
					: null;

				deadline?.CancelAfter(this.SendTimeout);
				int sent = await socket!
					.SendAsync(data.AsMemory(), SocketFlags.None, deadline?.Token ?? cancellationToken)
					.ConfigureAwait(false);

				success = sent == data.Length;
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Only the caller's cancellation is rethrown; a deadline timeout falls to the
				// catch below and the call returns false.
				socket?.SafeClose();
				throw;
			}
			catch
			{
				socket?.SafeClose();
			}
			finally
			{
				this._sendGate.Release();

				// Inside finally, so this also runs while a cancellation is being rethrown.
				if (!success && ReferenceEquals(this.Client, socket))
					this.OnDisconnected(this);
			}

			if (success)
				this.OnSent(this, data);

			return success ? socket : null;
		}

		/// <summary>接收服务端发送的数据。</summary>
		public void Receive() => this.ReceiveAsync().ConfigureAwait(false).GetAwaiter().GetResult();

		/// <summary>开始异步循环接收服务端发送的数据。</summary>
		public Task ReceiveAsync()
		{
			Socket? socket;

			using (this._receiveGate.EnterScope())
			{
				socket = this.Client;

				// Returns a completed task when not connected or when a loop already runs for this
				// socket.
				if (!this.IsConnected || ReferenceEquals(this._receivingSocket, socket))
					return Task.CompletedTask;

				this._receivingSocket = socket;
				// The returned task completes when the loop ends, which is why Receive blocks
				// until the connection is lost.
				return Task.Run(() => this.ReceiveLoopAsync(socket));
			}
		}

		bool IsCurrent(Socket socket) => ReferenceEquals(this.Client, socket) && this.IsConnected;

		async Task ReceiveLoopAsync(Socket socket)
		{
			try
			{
				// One buffer is reused for the whole loop; CreateReceived copies each datagram so
				// handlers keep their own array.
				var receiveBuffer = new byte[this.ReceiveBufferSize];

				while (this.IsCurrent(socket))
				{
					int receivedLength = await socket
						.ReceiveAsync(receiveBuffer.AsMemory(), this.ReceiveTimeout)
						.ConfigureAwait(false);

					byte[]? received = CreateReceived(receiveBuffer, receivedLength);

					// Client may have been replaced while awaiting; a datagram that arrives for a
					// stale socket is dropped.
					if (!this.IsCurrent(socket))
						break;

					if (received != null)
						this.OnReceived(this, received);
				}
			}
			catch
			{
			}
			finally
			{
				// Every exit, including an error or a timeout that the catch swallows, closes the
				// socket.
				this.Disconnect(socket);

				// Cleared only if the record still names this socket, so the record of a newer
				// loop is kept.
				using (this._receiveGate.EnterScope())
					if (ReferenceEquals(this._receivingSocket, socket))
						this._receivingSocket = null;
			}
		}

		/// <summary>发送数据并接收服务端的返回。</summary>
		public byte[]? SendAndReceive(byte[] data)
		{
			Socket? socket = this.SendSocket(data);

			if (socket is null || !this.IsCurrent(socket))
				return null;

			try
			{
				var receiveBuffer = new byte[this.ReceiveBufferSize];
				// The blocking Receive uses the ReceiveTimeout that was set when the socket was
				// created.
				var received = CreateReceived(
					receiveBuffer,
					socket.Receive(receiveBuffer, SocketFlags.None));

				// An empty datagram returns null and raises no event.
				if (received is null || !this.IsCurrent(socket))
					return null;

				this.OnReceived(this, received);
				return received;
			}
			catch
			{
				// A receive failure, including a timeout, closes the socket before the exception
				// is rethrown.
				this.Disconnect(socket);
				throw;
			}
		}

		/// <summary>异步发送数据并接收服务端的返回。</summary>
		public async Task<byte[]?> SendAndReceiveAsync(byte[] data)
		{
			Socket? socket = await this.SendSocketAsync(data, CancellationToken.None).ConfigureAwait(false);

			if (socket is null || !this.IsCurrent(socket))
				return null;

			try
			{
				var receiveBuffer = new byte[this.ReceiveBufferSize];
				int receivedLength = await socket
					.ReceiveAsync(receiveBuffer.AsMemory(), this.ReceiveTimeout)
					.ConfigureAwait(false);

				var received = CreateReceived(receiveBuffer, receivedLength);

				if (received is null || !this.IsCurrent(socket))
					return null;

				this.OnReceived(this, received);
				return received;
			}
			catch
			{
				this.Disconnect(socket);
				throw;
			}
		}

		/// <summary>
		/// Example: a length of 5 gives a new 5-byte array holding buffer[0..5]; a length of 0
		/// gives null.
		/// </summary>
		static byte[]? CreateReceived(byte[] buffer, int receivedLength)
		{
			if (receivedLength == 0)
				return null;

			var received = new byte[receivedLength];
			Buffer.BlockCopy(buffer, 0, received, 0, receivedLength);
			return received;
		}

		/// <summary>释放UDP客户端资源。</summary>
		public void Dispose()
		{
			// The exchange lets only the first Dispose call do any work.
			if (Interlocked.Exchange(ref this._disposed, 1) != 0)
				return;

			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>释放托管资源和非托管资源。</summary>
		/// <param name="disposing">值为 <see langword="true"/> 时释放托管资源。</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Disconnect();
			}
		}
	}
}
