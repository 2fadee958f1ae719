/*
 * Socket and serial-port helpers, plus an event dispatcher the HTTP server uses so that a failing
 * subscriber does not stop the others. Notify calls each delegate of a multicast list on its own,
 * and exceptions go to Ignore, whose calls are compiled away unless DEBUG is defined. ReceiveAsync
 * turns its own deadline into a TimedOut SocketException, and CanRetry treats that code and other
 * transient codes as retryable only while the socket handle is still open. Both SafeClose
 * overloads close first and then dispose, and they swallow every error.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.IO.Ports;

namespace Common.Net.Extensions;

public static class NetExtension
{
    internal static void Notify<THandler, TState>(
        this THandler? handlers,
        TState state,
        Action<THandler, TState> invoke)
        where THandler : Delegate
    {
        // Walking the invocation list one delegate at a time keeps a throwing subscriber from
        // skipping the subscribers after it; a null list gives no iterations, so an event with no
        // subscribers does nothing.
        foreach (var handler in Delegate.EnumerateInvocationList(handlers))
        {
            try
            {
                invoke(handler, state);
            }
            catch (Exception ex)
            {
                // Only the failing subscriber is skipped and the loop goes on with the next one.
                Ignore(ex, handler.Method.Name);
            }
        }
    }

    internal static async ValueTask<int> ReceiveAsync(this Socket socket, Memory<byte> buffer, int timeout)
    {
        // -1 is allowed; both -1 and 0 mean no deadline, because the deadline source is only
        // created for positive values.
        ArgumentOutOfRangeException.ThrowIfLessThan(timeout, -1);

        // With timeout 500, the token cancels after 500 ms; with 0 or -1 the variable is null and
        // the receive can wait forever.
        using var deadline = timeout > 0 ? new CancellationTokenSource(timeout) : null;
        try
        {
            return await socket.ReceiveAsync(buffer, SocketFlags.None,
                deadline?.Token ?? CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline?.IsCancellationRequested == true)
        {
            // Reached only when the filter sees that this deadline fired, so a caller-driven
            // cancellation is not reported as a timeout; the TimedOut code is one that CanRetry
            // accepts.
            throw new SocketException((int)SocketError.TimedOut);
        }
    }

    internal static bool CanRetry(this Socket socket, SocketException error)
    {
        // Both conditions must hold: a closed handle rules out a retry even for a transient code,
        // and codes such as HostUnreachable are never retryable.
        return
            socket.IsUsable() &&
            error.SocketErrorCode is
                SocketError.Interrupted or
                SocketError.WouldBlock or
                SocketError.ConnectionAborted or
                SocketError.ConnectionReset or
                SocketError.NoBufferSpaceAvailable or
                SocketError.TimedOut or
                SocketError.TryAgain;
    }

    public static void TryEnableDontFragment(this Socket socket)
    {
        if (socket is null)
        {
            return;
        }

        // DontFragment is set only on IPv4 sockets; other address families return untouched.
        if (socket.AddressFamily != AddressFamily.InterNetwork)
        {
            return;
        }
        
        // Best effort: if the platform rejects the option, the socket stays as it was.
        try
        {
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
        }
        catch (Exception)
        {
            // ignored
        }
    }
    
    public static void SafeClose(this Socket socket)
    {
        // Safe given state of tcp socket
        if (socket is null)
        {
            return;
        }
        
        try
        {
            // Shutdown is only tried on a connected socket, and its failure is swallowed, so the
            // finally block disposes the socket in every case.
            if (socket.Connected)
            {
                // Order of operations is important. Explicitly shutdown
                // pending sends and recieves prior to closing the socket
                socket.Shutdown(SocketShutdown.Both);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            try
            {
                socket.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    public static bool IsUsable(this Socket socket)
    {
        if (socket is null)
        {
            return false;
        }

        try
        {
            // Reading the handle of a disposed socket throws ObjectDisposedException, which the
            // catch below reports as unusable.
            var handle = socket.SafeHandle;
            return handle is { IsClosed: false, IsInvalid: false };
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    public static void SafeClose(this SerialPort port)
    {
        // Safe given state of serial port
        if(port is null)
        {
            return;
        }
        
        try
        {
            // Close only runs on an open port, and Dispose in the finally block runs whether or
            // not Close threw.
            if (port.IsOpen)
            {
                port.Close();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            try
            {
                port.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
    

    /// <summary>
    /// Calls to this method are removed from non-DEBUG builds, and its body is empty.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Ignore(Exception ex, string operation)
    {
    }
}
