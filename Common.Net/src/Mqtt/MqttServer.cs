/*
 * Creates an MQTTnet server from Options, falling back to a builder with the default endpoint, and
 * disposes it once on Dispose; Initialize only creates the server and does not start it.
 */
using MQTTnet.Server;

namespace Common.Net.Mqtt
{
    public class MqttServer : IDisposable
    {
        private int _disposed;

        public Guid Id { get; } = Guid.NewGuid();
        public MqttServerOptionsBuilder? Builder { get; set; }
        public MqttServerOptions? Options { get; set; }
        public MQTTnet.Server.MqttServer? Server { get; set; }

        public MqttServer Initialize()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            Builder ??= new MqttServerOptionsBuilder().WithDefaultEndpoint();
            Options ??= Builder.Build();
            // Each call replaces Server and disposes the old one, while Builder and Options keep
            // their first values.
            Server?.Dispose();
            Server = new MqttServerFactory().CreateMqttServer(Options);
            return this;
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
                Server?.Dispose();
        }
    }
}
