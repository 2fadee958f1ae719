// Stand-in for DotNetCore.CAP's in-memory message queue (not served here): a transport kept in
// process memory, written from CAP's public ITransport, IConsumerClientFactory and IConsumerClient.
// A message sent to a topic is delivered once to every group that subscribed to that topic.
using System.Threading.Channels;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;

namespace DotNetCore.CAP.InMemoryQueue;

/// <summary>
/// The groups' queues and the topics each group subscribed to. A message that no group has
/// subscribed to yet is kept, as a broker keeps it, and goes to the first group that subscribes
/// to its topic.
/// </summary>
internal sealed class InMemoryQueue
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (Channel<TransportMessage> Channel, HashSet<string> Topics)> _groups = [];
    private readonly List<TransportMessage> _unclaimed = [];

    public ChannelReader<TransportMessage> Reader(string group)
    {
        using (_gate.EnterScope())
            return Group(group).Channel.Reader;
    }

    public void Subscribe(string group, IEnumerable<string> topics)
    {
        using (_gate.EnterScope())
        {
            var (channel, subscribed) = Group(group);
            subscribed.UnionWith(topics);
            foreach (var message in _unclaimed.Where(e => subscribed.Contains(e.GetName())).ToList())
            {
                _unclaimed.Remove(message);
                Deliver(channel, group, message);
            }
        }
    }

    public void Send(TransportMessage message)
    {
        using (_gate.EnterScope())
        {
            var delivered = false;
            foreach (var (group, (channel, topics)) in _groups)
            {
                if (!topics.Contains(message.GetName()))
                    continue;
                Deliver(channel, group, message);
                delivered = true;
            }

            if (!delivered)
                _unclaimed.Add(message);
        }
    }

    private (Channel<TransportMessage> Channel, HashSet<string> Topics) Group(string group)
    {
        if (!_groups.TryGetValue(group, out var queue))
            _groups[group] = queue = (Channel.CreateUnbounded<TransportMessage>(), []);
        return queue;
    }

    private static void Deliver(Channel<TransportMessage> channel, string group, TransportMessage message)
    {
        var headers = new Dictionary<string, string?>(message.Headers) { [Headers.Group] = group };
        channel.Writer.TryWrite(new TransportMessage(headers, message.Body));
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
        queue.Subscribe(groupName, topics);
        return Task.CompletedTask;
    }

    public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var reader = queue.Reader(groupName);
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
