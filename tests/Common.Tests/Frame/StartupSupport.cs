using System.Collections.Concurrent;
using DotNetCore.CAP;
using Microsoft.Extensions.Logging;
using Npgsql;
using Quartz;

namespace Common.Tests.Frame;

/// <summary>
/// Test settings: the hosts on this machine, from environment variables with local defaults.
/// </summary>
public static class TestHosts
{
    public static string Postgres(string database) => new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("COMMON_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres") { Database = database }.ToString();

    public static string Redis => Environment.GetEnvironmentVariable("COMMON_TEST_REDIS") ?? "127.0.0.1:6379";
}

/// <summary>Keeps every log line, so a test can look for what was logged.</summary>
public sealed class ListLoggerProvider : ILoggerProvider
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public ILogger CreateLogger(string categoryName) => new ListLogger(this, categoryName);
    public void Dispose() { }

    private sealed class ListLogger(ListLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => provider.Lines.Enqueue($"{category}: {formatter(state, exception)}");
    }
}

/// <summary>A CAP consumer found by AddEventBus's assembly scan.</summary>
public class CapProbe : ICapSubscribe
{
    public static TaskCompletionSource<string> Received { get; set; } = new();

    /// <summary>Messages left in a persistent storage by an earlier run may arrive too; only this one counts.</summary>
    public static string? Expected { get; set; }

    [CapSubscribe("common.test.probe")]
    public void Handle(string text)
    {
        if (text == Expected)
            Received.TrySetResult(text);
    }
}

/// <summary>A job scheduled through Quartz.</summary>
public class ProbeJob : IJob
{
    public static TaskCompletionSource Ran { get; set; } = new();

    /// <summary>Jobs left in a persistent store by an earlier run may run too; only this one counts.</summary>
    public static string? Expected { get; set; }

    public ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        if (context.JobDetail.Key.Name == Expected)
            Ran.TrySetResult();
        return ValueTask.CompletedTask;
    }
}
