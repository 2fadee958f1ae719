/*
 * Wraps an MQTTnet client. Initialize builds connection options from Host, Port and the
 * credentials, unless Builder or Options were already set, then creates a fresh underlying client
 * and disposes the previous one. Initialize, ConnectAsync and DisconnectAsync share a single-slot
 * semaphore, so only one of them runs at a time, and ConnectAsync initializes lazily when Client
 * or Options is missing. Dispose runs once via an interlocked flag and disposes the current
 * client.
 */
using MQTTnet;
using MQTTnet.Packets;

namespace Common.Net.Mqtt
{
    public class MqttClient : IDisposable
    {
        private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
        private int _disposed;

        public Guid Id { get; } = Guid.NewGuid();
        public bool IsConnected
        {
            get
            {
                // The client may already be disposed by Dispose or by a reinitialize, and in that
                // case this reports false instead of throwing.
                try { return Client?.IsConnected ?? false; }
                catch (ObjectDisposedException) { return false; }
            }
        }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public MqttClientOptionsBuilder? Builder { get; set; }
        public MqttClientOptions? Options { get; set; }
        public IMqttClient? Client { get; set; }

        public MqttClient Initialize()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            // Wait(0) never blocks, so while a connect or disconnect holds the gate, Initialize
            // throws at once instead of swapping Client underneath it.
            if (!_lifecycleGate.Wait(0))
                throw new InvalidOperationException("Cannot initialize during another MQTT lifecycle operation.");
            try { return InitializeCore(); }
            finally { _lifecycleGate.Release(); }
        }

        private MqttClient InitializeCore()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            if (Builder == null)
            {
                if (string.IsNullOrWhiteSpace(Host))
                    throw new InvalidOperationException("Host is required when Builder is not provided.");

                // The built Builder is stored, so later changes to Host, Port or the credentials
                // have no effect until Builder is cleared.
                Builder = new MqttClientOptionsBuilder()
                    .WithClientId(Id.ToString())
                    .WithTcpServer(Host, Port)
                    .WithCleanSession();

                if (!string.IsNullOrEmpty(Username))
                    Builder.WithCredentials(Username, Password ?? string.Empty);
            }

            // Options is kept across calls, so a second Initialize reuses it even if Builder was
            // replaced.
            Options ??= Builder.Build();
            var client = new MqttClientFactory().CreateMqttClient();
            var previous = Client;
            Client = client;
            previous?.Dispose();
            // Dispose does not take the gate, so it may run between the swap and this check; the
            // new client is then disposed here as well.
            if (Volatile.Read(in _disposed) != 0)
            {
                client.Dispose();
                throw new ObjectDisposedException(nameof(MqttClient));
            }
            return this;
        }

        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                if (IsConnected)
                    return;
                // InitializeCore is called instead of Initialize because the gate is already held
                // and Initialize's Wait(0) would fail.
                if (Client == null || Options == null)
                    InitializeCore();

                // Options is non-null here because InitializeCore either sets it or throws.
                await (Client ?? throw new InvalidOperationException("MQTT client is not initialized.")).ConnectAsync(Options!, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lifecycleGate.Release();
            }
        }

        public async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                if (Client is { IsConnected: true })
                    await Client.DisconnectAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lifecycleGate.Release();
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
                Client?.Dispose();
        }
    }
}
