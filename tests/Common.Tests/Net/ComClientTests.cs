/*
 * Tests ComClient over two linked pseudo-terminals created by socat, so bytes written on one path
 * come out on the other. SerialPair starts socat and waits until both link files appear. It kills
 * the process when the class fixture is disposed. The test opens both ends and checks a blocking
 * read, event-driven reading, a write answered by a reply, and the open and close events.
 */
using System.Diagnostics;
using Common.Net.Com;
using Xunit;

namespace Common.Tests.Net;

/// <summary>
/// A pseudo-terminal pair made by socat stands in for the serial device.
/// </summary>
public sealed class SerialPair : IDisposable
{
    private readonly Process _socat;
    public string A { get; }
    public string B { get; }

    public SerialPair()
    {
        var folder = Directory.CreateTempSubdirectory("com").FullName;
        A = Path.Combine(folder, "A");
        B = Path.Combine(folder, "B");
        // raw,echo=0 makes each terminal pass bytes through unchanged and without echoing them.
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}") { RedirectStandardError = true })
            ?? throw new InvalidOperationException("socat did not start");
        var deadline = Stopwatch.StartNew();
        // The links appear only after socat has set them up, so the constructor polls every 50 ms
        // and gives up after ten seconds or as soon as socat exits.
        while (!(File.Exists(A) && File.Exists(B)))
        {
            if (deadline.Elapsed > TimeSpan.FromSeconds(10) || _socat.HasExited)
                throw new InvalidOperationException("socat made no pseudo-terminal pair");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
    }
}

public class ComClientTests(SerialPair pair) : IClassFixture<SerialPair>
{
    [Fact]
    public async Task ComClient_opens_writes_reads_and_closes_over_a_pty_pair()
    {
        using var a = new ComClient { PortName = pair.A, ReadTimeout = 5000 };
        using var b = new ComClient { PortName = pair.B, ReadTimeout = 5000 };
        var opened = 0;
        var closed = 0;
        a.Opened += _ => opened++;
        a.Closed += _ => closed++;
        a.Open();
        b.Open();
        Assert.Equal(1, opened);

        Assert.True(a.Write("abc"u8.ToArray()));
        Assert.Equal("abc"u8.ToArray(), b.Read(3));

        var readed = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Frames starting with 0x41 are answered by echoing them with 0x42 appended, which serves
        // WriteAndRead below; any other data completes the task.
        b.Readed += (client, data) =>
        {
            if (data[0] == 0x41)
                client.Write([.. data, 0x42]);
            else
                readed.TrySetResult(data);
        };
        // b was already opened above, and from here its incoming data is delivered through Readed.
        b.OpenAndRead();
        a.Write("xyz"u8.ToArray());
        Assert.Equal("xyz"u8.ToArray(), await readed.Task.WaitAsync(SocketTests.Wait));
        // WriteAndRead sends 0x41 and returns b's reply, 0x41 0x42.
        Assert.Equal([0x41, 0x42], a.WriteAndRead([0x41]));

        a.Close();
        Assert.Equal(1, closed);
        Assert.False(a.IsOpen);
    }
}
