/*
 * Wraps a System.IO.Ports.SerialPort built from the configuration properties and reports its
 * activity through events. Open serializes port creation behind a one-slot semaphore, closes any
 * previous port, opens a new one and raises Opened. The write and read methods open the port on
 * demand, do their I/O on BaseStream, raise Writed or Readed, and on failure close the port and
 * return false or null. Continuous reading runs on the caller, a background thread or a task, and
 * an interlocked flag lets only one such loop run at a time. Dispose sets a flag that Open checks
 * and then closes the port.
 */
using Common.Net.Extensions;
using System.IO.Ports;

namespace Common.Net.Com
{
    /// <summary>
    /// Configuration properties are read only when Open builds a new SerialPort, so changes made
    /// while a port is open take effect on the next Open after it closes.
    /// </summary>
    public class ComClient : IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// Port name, for example COM3.
        /// </summary>
        public string PortName { get; set; } = "COM1";
        /// <summary>
        /// Baud rate, for example 9600.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
        /// <summary>
        /// Data bits. Usually 8, could be 7.
        /// </summary>
        public int DataBits { get; set; } = 8;
        /// <summary>
        /// Parity. Usually None. But some communications use Even or Odd.
        /// </summary>
        public Parity Parity { get; set; }
        /// <summary>
        /// Stop bits. Usually One.
        /// </summary>
        public StopBits StopBits { get; set; } = StopBits.One;
        /// <summary>
        /// Write time-out. -1 means infinite.
        /// </summary>
        public int WriteTimeout { get; set; } = -1;
        /// <summary>
        /// Read time-out. -1 means infinite.
        /// </summary>
        public int ReadTimeout { get; set; } = -1;
        /// <summary>
        /// One-slot semaphore that lets a single caller at a time run the create-and-open section
        /// of Open.
        /// </summary>
        private readonly SemaphoreSlim _openGate = new(1, 1);
        /// <summary>
        /// 0 when no read loop runs and 1 while one does; it is changed only through
        /// TryBeginReadLoop and EndReadLoop.
        /// </summary>
        private int _readLoopState;
        /// <summary>
        /// 0 until Dispose first runs, then 1; it is set with Interlocked.Exchange and read with
        /// Volatile.Read, so threads in Open see it.
        /// </summary>
        private int _disposed;
        private int _readBufferSize = 8192;
        /// <summary>
        /// 获取发送串口是否连接状态
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // A null Client counts as closed, and so does a port whose IsOpen throws
                // ObjectDisposedException, so callers can poll this without guarding either case.
                try
                {
                    return Client?.IsOpen ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// 实力化串口设备
        /// </summary>
        public SerialPort Client { get; set; }
        /// <summary>
        /// Size in bytes of each read buffer. Defaults to 8192. Must be positive.
        /// </summary>
        public int ReadBufferSize
        {
            get => _readBufferSize;
            set
            {
                // Zero and negatives are rejected here because the read loops and WriteAndRead
                // allocate a buffer of exactly this size.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "ReadBufferSize must be positive.");
                }

                _readBufferSize = value;
            }
        }
        /// <summary>
        /// 定义连接串口委托
        /// </summary>
        public delegate void OpenedHandler(ComClient client);
        /// <summary>
        /// 定义关闭串口委托
        /// </summary>
        public delegate void ClosedHandler(ComClient client);
        /// <summary>
        /// 定义发送串口数据委托
        /// </summary>
        public delegate void WritedHandler(ComClient client, byte[] data);
        /// <summary>
        /// 定义读取串口数据委托
        /// </summary>
        public delegate void ReadedHandler(ComClient client, byte[] data);
        /// <summary>
        /// 连接串口事件
        /// </summary>
        public event OpenedHandler Opened;
        /// <summary>
        /// 关闭串口事件
        /// </summary>
        public event ClosedHandler Closed;
        /// <summary>
        /// 发送串口数据事件
        /// </summary>
        public event WritedHandler Writed;
        /// <summary>
        /// 读取串口数据事件
        /// </summary>
        public event ReadedHandler Readed;
        /// <summary>
        /// 引发连接串口事件
        /// </summary>
        /// <param name="client">发送串口</param>
        internal void OnOpened(ComClient client) => Opened.Notify(client, static (handler, value) => handler(value));

        /// <summary>
        /// 引发关闭串口事件
        /// </summary>
        /// <param name="client">发送串口</param>
        internal void OnClosed(ComClient client) => Closed.Notify(client, static (handler, value) => handler(value));

        /// <summary>
        /// 引发发送串口数据事件 
        /// </summary>
        /// <param name="client">发送串口</param>
        /// <param name="data">发送数据</param>
        internal void OnWrited(ComClient client, byte[] data) => Writed.Notify((client, data), static (handler, value) => handler(value.Item1, value.Item2));

        /// <summary>
        /// 引发读取串口数据事件
        /// </summary>
        /// <param name="client">发送串口</param>
        /// <param name="data">读取数据</param>
        internal void OnReaded(ComClient client, byte[] data) => Readed.Notify((client, data), static (handler, value) => handler(value.Item1, value.Item2));

        /// <summary>
        /// 链接串口服务端
        /// </summary>
        public void Open()
        {
            // Checked before waiting on the gate, so a disposed client fails at once rather than
            // queueing.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

            // Fast path without the lock; the check is repeated inside the gate because another
            // caller may have opened the port while this one waited.
            if (IsOpen)
            {
                return;
            }

            // The wait is synchronous, so OpenAsync and every method that opens on demand can
            // block here too.
            _openGate.Wait();
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

                if (IsOpen)
                {
                    return;
                }

                // Any earlier port, such as one left by a failed I/O call, is closed before a new
                // instance replaces it in Client.
                Client?.SafeClose();
                Client = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits)
                {
                    ReadTimeout = ReadTimeout,
                    WriteTimeout = WriteTimeout,
                    DtrEnable = false,
                    RtsEnable = false
                };

                try
                {
                    // Disposal is checked on both sides of Open; if Dispose ran meanwhile, the
                    // exception goes to the catch, which closes the newly opened port before
                    // rethrowing.
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                    Client.Open();
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                }
                catch
                {
                    Client.SafeClose();
                    throw;
                }

                // Opened is raised while the gate is still held, so other threads calling Open
                // wait until the handlers return.
                if (IsOpen)
                {
                    OnOpened(this);
                }
            }
            finally
            {
                _openGate.Release();
            }
        }
        /// <summary>
        /// 异步链接串口服务端
        /// </summary>
        public Task OpenAsync()
        {
            // Runs Open synchronously and hands back a completed task, so a failure from Open is
            // thrown to the caller directly instead of through the task.
            Open();
            return Task.CompletedTask;
        }
        /// <summary>
        /// 链接串口服务端并持续读取数据
        /// </summary>
        public void OpenAndRead()
        {
            Open();
            // The loop starts only if the port opened and no other loop is running; otherwise the
            // call just opens the port.
            if (IsOpen && TryBeginReadLoop())
            {
                try
                {
                    // A background thread does not keep the process alive once the foreground
                    // threads finish.
                    Thread thr = new(ReadLoop) { IsBackground = true };
                    thr.Start();
                }
                catch
                {
                    // If the thread cannot be created or started, the loop flag is cleared here
                    // because ReadLoop's own cleanup will never run.
                    EndReadLoop();
                    throw;
                }
            }
        }
        /// <summary>
        /// 异步链接串口服务端并持续读取数据
        /// </summary>
        public async Task OpenAndReadAsync()
        {
            await OpenAsync().ConfigureAwait(false);
            if (IsOpen && TryBeginReadLoop())
            {
                // The task is not awaited; it runs until its first asynchronous read, and then
                // this method returns while the loop continues and later clears the flag itself.
                _ = ReadLoopAsync();
            }
        }
        /// <summary>
        /// 关闭串口服务端
        /// </summary>
        public void Close()
        {
            // Recorded before closing so Closed is raised only when a port was actually open.
            var wasOpen = IsOpen;
            Client?.SafeClose();

            if (wasOpen)
            {
                OnClosed(this);
            }
        }
        /// <summary>
        /// 异步关闭串口服务端
        /// </summary>
        public Task CloseAsync()
        {
            Close();
            return Task.CompletedTask;
        }
        /// <summary>
        /// 向指定串口发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns>是否成功</returns>
        public bool Write(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            // An exception from Open is not caught and reaches the caller; false is returned only
            // when Open returns without an open port.
            if (!IsOpen)
            {
                Open();
            }
            if (!IsOpen)
            {
                return false;
            }
            try
            {
                this.Client.BaseStream.Write(data, 0, data.Length);
                // Writed is inside the try, so an exception from a handler also closes the port
                // and makes the call return false even though the bytes were written.
                this.OnWrited(this, data);
                return true;
            }
            catch
            {
                this.Close();
                return false;
            }
        }

        /// <summary>
        /// 异步向指定串口发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns>是否成功</returns>
        public async Task<bool> WriteAsync(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            if (!IsOpen)
            {
                await OpenAsync().ConfigureAwait(false);
            }
            if (!IsOpen)
            {
                return false;
            }
            try
            {
                // Same flow as Write, with the write awaited on the port's stream.
                await this.Client.BaseStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                this.OnWrited(this, data);
                return true;
            }
            catch
            {
                await this.CloseAsync().ConfigureAwait(false);
                return false;
            }
        }
        /// <summary>
        /// 持续读取串口数据
        /// </summary>
        public void Read()
        {
            // Runs the loop on the calling thread and blocks until the port closes or a read
            // fails; if another loop is already running it returns at once.
            if (!TryBeginReadLoop())
            {
                return;
            }

            ReadLoop();
        }

        /// <summary>
        /// 异步持续读取串口数据
        /// </summary>
        public Task ReadAsync()
        {
            // Returns the loop's own task, or a completed task when another loop already holds the
            // flag.
            if (!TryBeginReadLoop())
            {
                return Task.CompletedTask;
            }

            return ReadLoopAsync();
        }

        /// <summary>
        /// Shared body of the background read loops. Each batch of available bytes raises Readed;
        /// a read timeout starts the next read, and any other read error closes the port and ends
        /// the loop.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                if (!IsOpen)
                {
                    return;
                }

                // One buffer is reused for every pass; ReadAvailable copies the bytes out, so each
                // Readed handler gets its own array.
                byte[] buffer = new byte[ReadBufferSize];
                while (IsOpen)
                {
                    try
                    {
                        byte[] data = ReadAvailable(buffer);
                        if (data == null)
                        {
                            continue;
                        }

                        OnReaded(this, data);
                    }
                    catch (TimeoutException)
                    {
                        // With ReadTimeout set, a quiet line is not a failure; the loop reads on.
                        continue;
                    }
                    catch
                    {
                        // This catch also covers exceptions thrown by Readed handlers, so a
                        // failing handler closes the port and stops the loop.
                        Close();
                        return;
                    }
                }
            }
            finally
            {
                // Clears the flag on every exit path so a later Read or OpenAndRead can start a
                // new loop.
                EndReadLoop();
            }
        }

        /// <summary>
        /// Async twin of ReadLoop with the same timeout, close-on-error and flag-clearing rules.
        /// </summary>
        private async Task ReadLoopAsync()
        {
            try
            {
                if (!IsOpen)
                {
                    return;
                }

                byte[] readBuffer = new byte[ReadBufferSize];
                while (IsOpen)
                {
                    try
                    {
                        byte[]? received = await ReadAvailableAsync(readBuffer).ConfigureAwait(false);
                        if (received == null)
                        {
                            continue;
                        }

                        OnReaded(this, received);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch
                    {
                        await CloseAsync().ConfigureAwait(false);
                        return;
                    }
                }
            }
            finally
            {
                EndReadLoop();
            }
        }
        /// <summary>
        /// 向指定串口读取数据
        /// </summary>
        /// <param name="length">数据长度</param>
        /// <returns>数据</returns>
        public byte[] Read(int length)
        {
            // A negative length throws and a zero length returns an empty array without opening
            // the port.
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "length must be non-negative.");
            }

            if (length == 0)
            {
                return [];
            }

            if (!IsOpen)
            {
                Open();
            }
            if (!IsOpen)
            {
                return null;
            }
            var readBuffer = new byte[length];
            try
            {
                int totalReceived = 0;
                // Reads repeat until length bytes arrive, the stream returns 0 or the port closes;
                // for example, with length 10, reads of 4 and then 6 fill the buffer, which is
                // returned as is, while a read of 4 followed by 0 returns a new 4-byte copy.
                while (totalReceived < length && IsOpen)
                {
                    var line = Client.BaseStream.Read(readBuffer, totalReceived, Math.Min(readBuffer.Length - totalReceived, length - totalReceived));
                    if (line <= 0)
                    {
                        break;
                    }

                    totalReceived += line;
                }

                // When nothing was read, an empty array is returned and Readed is not raised.
                if (totalReceived == 0)
                {
                    return [];
                }

                var received = totalReceived == readBuffer.Length
                    ? readBuffer
                    : [.. readBuffer.AsSpan(0, totalReceived)];
                this.OnReaded(this, received);
                return received;
            }
            catch
            {
                // Any failure, including a read timeout, closes the port and returns null, so
                // bytes read before the error are not returned.
                this.Close();
                return null;
            }
        }

        /// <summary>
        /// 异步向指定串口读取数据
        /// </summary>
        /// <param name="length">数据长度</param>
        /// <returns>数据</returns>
        public async Task<byte[]> ReadAsync(int length)
        {
            // Same contract as Read(int): throws on a negative length, returns an empty array on
            // zero and null when the port cannot be opened or a read fails.
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "length must be non-negative.");
            }

            if (length == 0)
            {
                return [];
            }

            if (!IsOpen)
            {
                await OpenAsync().ConfigureAwait(false);
            }
            if (!IsOpen)
            {
                return null;
            }
            var readBuffer = new byte[length];
            try
            {
                int totalRead = 0;
                while (totalRead < length && IsOpen)
                {
                    var line = await Client.BaseStream.ReadAsync(readBuffer, totalRead, Math.Min(readBuffer.Length - totalRead, length - totalRead)).ConfigureAwait(false);
                    if (line <= 0)
                    {
                        break;
                    }

                    totalRead += line;
                }

                if (totalRead == 0)
                {
                    return [];
                }

                var data = totalRead == readBuffer.Length
                    ? readBuffer
                    : [.. readBuffer.AsSpan(0, totalRead)];
                this.OnReaded(this, data);
                return data;
            }
            catch
            {
                await this.CloseAsync().ConfigureAwait(false);
                return null;
            }
        }
        /// <summary>
        /// 打开串口并写入数据读取数据
        /// </summary> 
        /// <param name="data">数据</param>
        /// <returns>数据</returns>
        public byte[] WriteAndRead(byte[] data)
        {
            // Returns null when the write fails; otherwise it reads one batch of available bytes,
            // waiting as long as ReadTimeout allows, and -1 means it waits until data arrives.
            if (!this.Write(data))
            {
                return null;// 失败
            }
            try
            {
                var readBuffer = new byte[ReadBufferSize];
                var buffer = ReadAvailable(readBuffer);

                if (buffer == null)
                {
                    return [];
                }

                OnReaded(this, buffer);
                return buffer;
            }
            catch
            {
                // Unlike Read(int), a read error here closes the port and then rethrows, and that
                // includes a TimeoutException.
                Close();
                throw;
            }
        }
        /// <summary>
        /// 异步打开串口并写入数据读取数据
        /// </summary> 
        /// <param name="data">数据</param>
        /// <returns>数据</returns>
        public async Task<byte[]> WriteAndReadAsync(byte[] data)
        {
            // Async twin of WriteAndRead, with the same null on write failure and
            // close-then-rethrow on a read error.
            if (!await this.WriteAsync(data).ConfigureAwait(false))
            {
                return null;// 失败
            }
            try
            {
                var readBuffer = new byte[ReadBufferSize];
                var buffer = await ReadAvailableAsync(readBuffer).ConfigureAwait(false);

                if (buffer == null)
                {
                    return [];
                }

                OnReaded(this, buffer);
                return buffer;
            }
            catch
            {
                await this.CloseAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Blocks for the first read, then drains whatever the port reports in BytesToRead; for
        /// example, a first read of 5 bytes with 3 more buffered gives an 8-byte capacity stream,
        /// one more read of 3 and an 8-byte result. The result is always a new array and never the
        /// buffer passed in.
        /// </summary>
        private byte[] ReadAvailable(byte[] buffer)
        {
            var line = Client.BaseStream.Read(buffer, 0, buffer.Length);
            if (line <= 0)
            {
                return null;
            }
            if (this.Client.BytesToRead == 0)
            {
                return CopyRead(buffer, line);
            }

            using MemoryStream stream = new(line + this.Client.BytesToRead);
            stream.Write(buffer, 0, line);
            while (this.Client.BytesToRead > 0)
            {
                line = Client.BaseStream.Read(buffer, 0, buffer.Length);
                if (line <= 0)
                {
                    break;
                }
                stream.Write(buffer, 0, line);
            }
            return stream.Length == 0 ? null : stream.ToArray();
        }
        /// <summary>
        /// Async twin of ReadAvailable; it returns null when the first read yields no bytes.
        /// </summary>
        private async Task<byte[]?> ReadAvailableAsync(byte[] buffer)
        {
            var line = await this.Client.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            if (line <= 0)
            {
                return null;
            }

            if (this.Client.BytesToRead == 0)
            {
                return CopyRead(buffer, line);
            }

            using MemoryStream memoryStream = new(line + this.Client.BytesToRead);
            await memoryStream.WriteAsync(buffer.AsMemory(0, line)).ConfigureAwait(false);
            while (this.Client.BytesToRead > 0)
            {
                line = await Client.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (line <= 0)
                {
                    break;
                }

                await memoryStream.WriteAsync(buffer.AsMemory(0, line)).ConfigureAwait(false);
            }

            return memoryStream.Length == 0 ? null : memoryStream.ToArray();
        }

        /// <summary>
        /// Copies the first bytesRead bytes into a new array so the reused buffer can be
        /// overwritten by the next read.
        /// </summary>
        private static byte[] CopyRead(byte[] buffer, int bytesRead)
        {
            var received = new byte[bytesRead];
            Buffer.BlockCopy(buffer, 0, received, 0, bytesRead);
            return received;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange lets only the first call go on, and the flag is set before
            // closing so an Open running on another thread sees it and stops.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path closes the port; with false nothing is released.
            if (disposing)
            {
                Close();
            }
        }

        private bool TryBeginReadLoop()
        {
            // Moves the flag from 0 to 1 atomically, so among concurrent callers only the one that
            // made the change gets true.
            return Interlocked.CompareExchange(ref _readLoopState, 1, 0) == 0;
        }

        private void EndReadLoop()
        {
            // A volatile write so the cleared flag is seen by threads that next call
            // TryBeginReadLoop.
            Volatile.Write(ref _readLoopState, 0);
        }
    }
}
