/*
 * Tests the library's TCP server and client and its UDP client on loopback; Wait is the shared
 * timeout, also used by other test classes, and FreePort finds an unused port. The TCP test echoes
 * data with '!' appended and then stops the server, waiting for both sides to see the disconnect.
 * It checks that a second Stop raises no second Stopped event, then restarts on the same port. The
 * UDP test uses a raw Socket as the peer for event-driven receiving and for a blocking
 * SendAndReceive.
 */
using System.Net;
using System.Net.Sockets;
using Common.Net.Tcp;
using Xunit;
using UdpClient = Common.Net.Udp.UdpClient;
using TcpClient = Common.Net.Tcp.TcpClient;

namespace Common.Tests.Net;

public class SocketTests
{
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    internal static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and released for the
        // caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task TcpServer_accepts_echoes_and_stops_then_serves_again()
    {
        var port = FreePort();
        using var server = new TcpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, port) };
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the socket
        // callback thread that calls TrySetResult.
        var accepted = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
        var serverSideDisconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = 0;
        server.Stopped += _ => Interlocked.Increment(ref stopped);
        server.Accepted += (_, client) =>
        {
            // Each accepted client gets handlers that echo its data with '!' added and signal its
            // disconnect.
            client.Received += (c, data) => c.Send([.. data, (byte)'!']);
            client.Disconnected += _ => serverSideDisconnected.TrySetResult();
            accepted.TrySetResult(client);
        };
        server.StartAndAccept();

        using var client = new TcpClient { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, port) };
        var echoed = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clientDisconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Received += (_, data) => echoed.TrySetResult(data);
        client.Disconnected += _ => clientDisconnected.TrySetResult();
        await client.ConnectAsync();
        // Receiving starts without being awaited, and incoming data arrives through Received.
        _ = client.ReceiveAsync();
        // Waiting for Accepted ensures the server-side handlers are attached before data is sent,
        // so the echo is not missed.
        await accepted.Task.WaitAsync(Wait);
        Assert.True(await client.SendAsync("hi"u8.ToArray()));
        Assert.Equal("hi!"u8.ToArray(), await echoed.Task.WaitAsync(Wait));
        Assert.Single(server.Clients);

        server.Stop();
        await serverSideDisconnected.Task.WaitAsync(Wait);
        // The peer's close is a zero-byte read, which disconnects the caller's client too.
        await clientDisconnected.Task.WaitAsync(Wait);
        Assert.Empty(server.Clients);
        // A second Stop on a stopped server is expected not to raise Stopped again, so the count
        // stays 1.
        server.Stop();
        Assert.Equal(1, stopped);

        // A new completion source is needed because the first one has already completed.
        accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        server.StartAndAccept();
        using var again = new TcpClient { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, port) };
        again.Connect();
        await accepted.Task.WaitAsync(Wait);
        Assert.True(server.IsRunning);
    }

    [Fact]
    public async Task UdpClient_sends_receives_and_sends_and_receives()
    {
        using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        peer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // RemoteEndPoint is read from the peer only after Bind has assigned its port.
        using var client = new UdpClient { RemoteEndPoint = peer.LocalEndPoint!, ReceiveTimeout = 10_000 };
        var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sent = 0;
        client.Sent += (_, _) => sent++;
        client.Received += (_, data) => received.TrySetResult(data);
        client.ConnectAndReceive();
        Assert.True(client.IsConnected);

        Assert.True(client.Send("ping"u8.ToArray()));
        var buffer = new byte[64];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        peer.ReceiveTimeout = 10_000;
        // ReceiveFrom stores the client's address in from, so the reply goes back to that client.
        var length = peer.ReceiveFrom(buffer, ref from);
        Assert.Equal("ping", System.Text.Encoding.ASCII.GetString(buffer, 0, length));
        peer.SendTo("pong"u8.ToArray(), from);
        Assert.Equal("pong"u8.ToArray(), await received.Task.WaitAsync(Wait));
        Assert.Equal(1, sent);

        using var second = new UdpClient { RemoteEndPoint = peer.LocalEndPoint!, ReceiveTimeout = 10_000 };
        // SendAndReceive blocks until a reply arrives, so it runs on another task while the peer
        // answers.
        var reply = Task.Run(() => second.SendAndReceive("q"u8.ToArray()));
        length = peer.ReceiveFrom(buffer, ref from);
        peer.SendTo("a"u8.ToArray(), from);
        Assert.Equal("a"u8.ToArray(), await reply.WaitAsync(Wait));
    }
}
