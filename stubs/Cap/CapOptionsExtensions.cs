// Stand-ins for CAP's in-memory storage and queue registrations, and for the SqlServer storage
// and the RabbitMQ, Kafka and Redis transports, whose packages and servers are not here: each
// registers the in-memory pieces of this folder.
using DotNetCore.CAP.InMemoryQueue;
using DotNetCore.CAP.InMemoryStorage;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DotNetCore.CAP
{
    internal sealed class InMemoryStorageOptionsExtension(string name) : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapStorageMarkerService(name));
            services.TryAddSingleton<IStorageInitializer, InMemoryStorageInitializer>();
            services.TryAddSingleton<IDataStorage, InMemoryDataStorage>();
        }
    }

    internal sealed class InMemoryQueueOptionsExtension(string name) : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService(name));
            services.TryAddSingleton<InMemoryQueue.InMemoryQueue>();
            services.TryAddSingleton<ITransport, InMemoryTransport>();
            services.TryAddSingleton<IConsumerClientFactory, InMemoryConsumerClientFactory>();
        }
    }

    public static class InMemoryCapOptionsExtensions
    {
        public static CapOptions UseInMemoryStorage(this CapOptions options) => Register(options, new InMemoryStorageOptionsExtension("InMemory"));

        public static CapOptions UseInMemoryMessageQueue(this CapOptions options) => Register(options, new InMemoryQueueOptionsExtension("InMemory"));

        /// <summary>Stand-in: the RabbitMQ transport is served by the in-memory queue.</summary>
        public static CapOptions UseRabbitMQ(this CapOptions options, string? hostName) => Register(options, new InMemoryQueueOptionsExtension("RabbitMQ"));

        /// <summary>Stand-in: the Kafka transport is served by the in-memory queue.</summary>
        public static CapOptions UseKafka(this CapOptions options, string? bootstrapServers) => Register(options, new InMemoryQueueOptionsExtension("Kafka"));

        /// <summary>Stand-in: the Redis Streams transport is served by the in-memory queue.</summary>
        public static CapOptions UseRedis(this CapOptions options, string? configuration) => Register(options, new InMemoryQueueOptionsExtension("RedisStreams"));

        internal static CapOptions Register(CapOptions options, ICapOptionsExtension extension)
        {
            options.RegisterExtension(extension);
            return options;
        }
    }
}

namespace DotNetCore.CAP.SqlServer
{
    public static class SqlServerCapOptionsExtensions
    {
        /// <summary>Stand-in: the SqlServer storage is served by the in-memory storage.</summary>
        public static CapOptions UseSqlServer(this CapOptions options, string? connectionString) => InMemoryCapOptionsExtensions.Register(options, new InMemoryStorageOptionsExtension("SqlServer"));
    }
}
