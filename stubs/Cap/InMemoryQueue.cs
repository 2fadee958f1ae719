// Stand-in for DotNetCore.CAP's in-memory message queue (not served here): a transport kept in
// process memory, written from CAP's public ITransport, IConsumerClientFactory and IConsumerClient.
// A message sent to a topic is delivered once to every group that subscribed to that topic.
using System.Collections.Concurrent;
using System.Threading.Channels;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;

namespace DotNetCore.CAP.InMemoryQueue;

/// <summary>
/// The groups' queues and the topics each group subscribed to.
/// </summary>
internal sealed class InMemoryQueue
{
    private readonly ConcurrentDictionary<string, (Channel<TransportMessage> Channel, ConcurrentDictionary<string, byte> Topics)> _groups = new();

    public (Channel<TransportMessage> Channel, ConcurrentDictionary<string, byte> Topics) Group(string group)
        => _groups.GetOrAdd(group, _ => (Channel.CreateUnbounded<TransportMessage>(), new ConcurrentDictionary<string, byte>()));

    public void Send(TransportMessage message)
    {
        foreach (var (group, (channel, topics)) in _groups)
        {
            if (!topics.ContainsKey(message.GetName()))
                continue;
            var headers = new Dictionary<string, string?>(message.Headers) { [Headers.Group] = group };
            channel.Writer.TryWrite(new TransportMessage(headers, message.Body));
        }
    }
}

internal sealed class InMemoryTransport(InMemoryQueue queue) : ITransport
{
    public BrokerAddress BrokerAddress => new("InMemory", "localhost");

    public Task<OperateResult> SendAsync(TransportMessage message)
    {
        queue.Send(message);
        return Task.FromResult(OperateResult.Success);
    }
}

internal sealed class InMemoryConsumerClientFactory(InMemoryQueue queue) : IConsumerClientFactory
{
    public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent) => Task.FromResult<IConsumerClient>(new InMemoryConsumerClient(queue, groupName));
}

internal sealed class InMemoryConsumerClient(InMemoryQueue queue, string groupName) : IConsumerClient
{
    public BrokerAddress BrokerAddress => new("InMemory", "localhost");
    public Func<TransportMessage, object?, Task>? OnMessageCallback { get; set; }
    public Action<LogMessageEventArgs>? OnLogCallback { get; set; }

    public Task SubscribeAsync(IEnumerable<string> topics)
    {
        foreach (var topic in topics)
            queue.Group(groupName).Topics.TryAdd(topic, 0);
        return Task.CompletedTask;
    }

    public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var reader = queue.Group(groupName).Channel.Reader;
        while (!cancellationToken.IsCancellationRequested)
        {
            var message = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            await OnMessageCallback!(message, null).ConfigureAwait(false);
        }
    }

    public Task CommitAsync(object? sender) => Task.CompletedTask;

    public Task RejectAsync(object? sender) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
