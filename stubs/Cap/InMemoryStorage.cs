// Stand-in for DotNetCore.CAP.InMemoryStorage (not served here): CAP's message storage kept in
// process memory, written from CAP's public IStorageInitializer, IDataStorage and IMonitoringApi.
using System.Collections.Concurrent;
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP.InMemoryStorage;

/// <summary>
/// One stored message with its state.
/// </summary>
internal sealed class StoredMessage(MediumMessage message, string name, string? group, StatusName state)
{
    public MediumMessage Message { get; } = message;
    public string Name { get; } = name;
    public string? Group { get; } = group;
    public StatusName State { get; set; } = state;
}

internal sealed class InMemoryStorageInitializer : IStorageInitializer
{
    public const string Published = "published";
    public const string Received = "received";

    public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public string GetPublishedTableName() => Published;
    public string GetReceivedTableName() => Received;
    public string GetLockTableName() => "lock";
}

internal sealed class InMemoryDataStorage(IOptions<CapOptions> options, ISerializer serializer, ISnowflakeId snowflakeId) : IDataStorage
{
    internal ConcurrentDictionary<string, StoredMessage> PublishedMessages { get; } = new();
    internal ConcurrentDictionary<string, StoredMessage> ReceivedMessages { get; } = new();
    private readonly ConcurrentDictionary<string, (string Instance, DateTime Until)> _locks = new();

    public Task<bool> AcquireLockAsync(string key, TimeSpan ttl, string instance, CancellationToken token)
    {
        var now = DateTime.Now;
        var held = _locks.AddOrUpdate(key, _ => (instance, now + ttl), (_, current) => current.Until < now || current.Instance == instance ? (instance, now + ttl) : current);
        return Task.FromResult(held.Instance == instance);
    }

    public Task ReleaseLockAsync(string key, string instance, CancellationToken token)
    {
        if (_locks.TryGetValue(key, out var held) && held.Instance == instance)
            _locks.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task RenewLockAsync(string key, TimeSpan ttl, string instance, CancellationToken token)
    {
        _locks.AddOrUpdate(key, _ => (instance, DateTime.Now + ttl), (_, current) => current.Instance == instance ? (instance, current.Until + ttl) : current);
        return Task.CompletedTask;
    }

    public Task ChangePublishStateToDelayedAsync(string[] ids)
    {
        foreach (var id in ids)
            if (PublishedMessages.TryGetValue(id, out var stored))
                stored.State = StatusName.Delayed;
        return Task.CompletedTask;
    }

    public Task ChangePublishStateAsync(MediumMessage message, StatusName state, object? transaction = null) => ChangeState(PublishedMessages, message, state);

    public Task ChangeReceiveStateAsync(MediumMessage message, StatusName state) => ChangeState(ReceivedMessages, message, state);

    private Task ChangeState(ConcurrentDictionary<string, StoredMessage> messages, MediumMessage message, StatusName state)
    {
        if (messages.TryGetValue(message.DbId, out var stored))
        {
            stored.Message.Content = serializer.Serialize(message.Origin);
            stored.Message.ExpiresAt = message.ExpiresAt;
            stored.Message.Retries = message.Retries;
            stored.State = state;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The transaction is ignored: the message is stored at once even if the caller's transaction
    /// rolls back. CAP's database storages insert it within that transaction.
    /// </summary>
    public Task<MediumMessage> StoreMessageAsync(string name, Message content, object? transaction = null)
    {
        var message = New(content.GetId(), content, serializer.Serialize(content));
        PublishedMessages[message.DbId] = new StoredMessage(message, name, null, StatusName.Scheduled);
        return Task.FromResult(message);
    }

    public Task StoreReceivedExceptionMessageAsync(string name, string group, string content)
    {
        var message = New(snowflakeId.NextId().ToString(), null!, content);
        message.Retries = options.Value.FailedRetryCount;
        message.ExpiresAt = DateTime.Now.AddSeconds(options.Value.FailedMessageExpiredAfter);
        ReceivedMessages[message.DbId] = new StoredMessage(message, name, group, StatusName.Failed);
        return Task.CompletedTask;
    }

    public Task<MediumMessage> StoreReceivedMessageAsync(string name, string group, Message content)
    {
        var message = New(snowflakeId.NextId().ToString(), content, serializer.Serialize(content));
        ReceivedMessages[message.DbId] = new StoredMessage(message, name, group, StatusName.Scheduled);
        return Task.FromResult(message);
    }

    private static MediumMessage New(string id, Message origin, string content) => new() { DbId = id, Origin = origin, Content = content, Added = DateTime.Now };

    public Task<int> DeleteExpiresAsync(string table, DateTime timeout, int batchCount = 1000, CancellationToken token = default)
    {
        var messages = table == InMemoryStorageInitializer.Published ? PublishedMessages : ReceivedMessages;
        var expired = messages.Values.Where(e => e.Message.ExpiresAt < timeout).Take(batchCount).ToList();
        return Task.FromResult(expired.Count(e => messages.TryRemove(e.Message.DbId, out _)));
    }

    public Task<IEnumerable<MediumMessage>> GetPublishedMessagesOfNeedRetry(TimeSpan lookbackSeconds) => NeedRetry(PublishedMessages, lookbackSeconds);

    public Task<IEnumerable<MediumMessage>> GetReceivedMessagesOfNeedRetry(TimeSpan lookbackSeconds) => NeedRetry(ReceivedMessages, lookbackSeconds);

    private Task<IEnumerable<MediumMessage>> NeedRetry(ConcurrentDictionary<string, StoredMessage> messages, TimeSpan lookback)
    {
        var before = DateTime.Now - lookback;
        IEnumerable<MediumMessage> due = messages.Values
            .Where(e => e.Message.Retries < options.Value.FailedRetryCount && e.Message.Added < before && e.State is StatusName.Failed or StatusName.Scheduled)
            .Select(e => e.Message)
            .ToList();
        return Task.FromResult(due);
    }

    public async Task ScheduleMessagesOfDelayedAsync(Func<object, IEnumerable<MediumMessage>, Task> scheduleTask, CancellationToken token = default)
    {
        var due = PublishedMessages.Values
            .Where(e => e.State is StatusName.Delayed or StatusName.Queued && e.Message.ExpiresAt <= DateTime.Now.AddMinutes(2))
            .Select(e => e.Message)
            .ToList();
        await scheduleTask(null!, due).ConfigureAwait(false);
    }

    public Task<int> DeleteReceivedMessageAsync(long id) => Task.FromResult(ReceivedMessages.TryRemove(id.ToString(), out _) ? 1 : 0);

    public Task<int> DeletePublishedMessageAsync(long id) => Task.FromResult(PublishedMessages.TryRemove(id.ToString(), out _) ? 1 : 0);

    public IMonitoringApi GetMonitoringApi() => new InMemoryMonitoringApi(this);
}

internal sealed class InMemoryMonitoringApi(InMemoryDataStorage storage) : IMonitoringApi
{
    private ConcurrentDictionary<string, StoredMessage> Messages(MessageType type) => type == MessageType.Publish ? storage.PublishedMessages : storage.ReceivedMessages;

    private static MediumMessage? Find(ConcurrentDictionary<string, StoredMessage> messages, long id) => messages.TryGetValue(id.ToString(), out var stored) ? stored.Message : null;

    public Task<MediumMessage?> GetPublishedMessageAsync(long id) => Task.FromResult(Find(storage.PublishedMessages, id));

    public Task<MediumMessage?> GetReceivedMessageAsync(long id) => Task.FromResult(Find(storage.ReceivedMessages, id));

    private static int Count(ConcurrentDictionary<string, StoredMessage> messages, StatusName state) => messages.Values.Count(e => e.State == state);

    public Task<StatisticsDto> GetStatisticsAsync() => Task.FromResult(new StatisticsDto
    {
        PublishedSucceeded = Count(storage.PublishedMessages, StatusName.Succeeded),
        PublishedFailed = Count(storage.PublishedMessages, StatusName.Failed),
        PublishedDelayed = Count(storage.PublishedMessages, StatusName.Delayed),
        ReceivedSucceeded = Count(storage.ReceivedMessages, StatusName.Succeeded),
        ReceivedFailed = Count(storage.ReceivedMessages, StatusName.Failed)
    });

    public Task<PagedQueryResult<MessageDto>> GetMessagesAsync(MessageQueryDto queryDto)
    {
        var matches = Messages(queryDto.MessageType).Values
            .Where(e => (queryDto.StatusName == null || string.Equals(e.State.ToString(), queryDto.StatusName, StringComparison.OrdinalIgnoreCase))
                && (queryDto.Name == null || e.Name == queryDto.Name)
                && (queryDto.Group == null || e.Group == queryDto.Group)
                && (queryDto.Content == null || e.Message.Content.Contains(queryDto.Content)))
            .OrderByDescending(e => e.Message.Added)
            .ToList();
        var items = matches.Skip(queryDto.CurrentPage * queryDto.PageSize).Take(queryDto.PageSize)
            .Select(e => new MessageDto
            {
                Id = e.Message.DbId,
                Group = e.Group,
                Name = e.Name,
                Content = e.Message.Content,
                Added = e.Message.Added,
                ExpiresAt = e.Message.ExpiresAt,
                Retries = e.Message.Retries,
                StatusName = e.State.ToString()
            })
            .ToList();
        return Task.FromResult(new PagedQueryResult<MessageDto> { Items = items, Totals = matches.Count, PageIndex = queryDto.CurrentPage, PageSize = queryDto.PageSize });
    }

    public ValueTask<int> PublishedFailedCount() => ValueTask.FromResult(Count(storage.PublishedMessages, StatusName.Failed));
    public ValueTask<int> PublishedSucceededCount() => ValueTask.FromResult(Count(storage.PublishedMessages, StatusName.Succeeded));
    public ValueTask<int> ReceivedFailedCount() => ValueTask.FromResult(Count(storage.ReceivedMessages, StatusName.Failed));
    public ValueTask<int> ReceivedSucceededCount() => ValueTask.FromResult(Count(storage.ReceivedMessages, StatusName.Succeeded));

    public Task<IDictionary<DateTime, int>> HourlySucceededJobs(MessageType type) => Hourly(type, StatusName.Succeeded);
    public Task<IDictionary<DateTime, int>> HourlyFailedJobs(MessageType type) => Hourly(type, StatusName.Failed);

    private Task<IDictionary<DateTime, int>> Hourly(MessageType type, StatusName state)
    {
        var now = DateTime.Now;
        var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
        IDictionary<DateTime, int> counts = Enumerable.Range(0, 24).Select(i => hour.AddHours(-i))
            .ToDictionary(h => h, h => Messages(type).Values.Count(e => e.State == state && e.Message.Added >= h && e.Message.Added < h.AddHours(1)));
        return Task.FromResult(counts);
    }
}
