/*
 * Logs each CAP subscriber call when it starts, when it ends and when it fails, tagged with the
 * message name and group. UseFilter registers the filter type through a CAP options extension, and
 * that extension's AddServices adds the type to the container as a scoped ISubscribeFilter.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Filter;
using DotNetCore.CAP.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Common.Service.Filters;

/// <summary>
/// CAP subscribe filter that logs each subscriber's executing, executed and exception.
/// </summary>
public class CapLoggingFilter(ILogger<CapLoggingFilter> logger) : SubscribeFilter
{
    public override Task OnSubscribeExecutingAsync(ExecutingContext context)
    {
        logger.LogInformation("CAP subscriber executing: {Name} {Group}", context.DeliverMessage.GetName(), context.DeliverMessage.GetGroup());
        return Task.CompletedTask;
    }

    public override Task OnSubscribeExecutedAsync(ExecutedContext context)
    {
        logger.LogInformation("CAP subscriber executed: {Name} {Group}", context.DeliverMessage.GetName(), context.DeliverMessage.GetGroup());
        return Task.CompletedTask;
    }

    public override Task OnSubscribeExceptionAsync(ExceptionContext context)
    {
        // The exception goes to the logger as its exception argument; ExceptionHandled is left
        // unset, so CAP handles the failure as it would without this filter.
        logger.LogError(context.Exception, "CAP subscriber failed: {Name} {Group}", context.DeliverMessage.GetName(), context.DeliverMessage.GetGroup());
        return Task.CompletedTask;
    }
}

/// <summary>
/// CAP options extensions.
/// </summary>
public static class CapFilterExtension
{
    /// <summary>
    /// Registers T as CAP's subscribe filter.
    /// </summary>
    public static CapOptions UseFilter<T>(this CapOptions options) where T : class, ISubscribeFilter
    {
        options.RegisterExtension(new SubscribeFilterExtension<T>());
        return options;
    }

    private sealed class SubscribeFilterExtension<T> : ICapOptionsExtension where T : class, ISubscribeFilter
    {
        /// <summary>
        /// TryAddEnumerable skips a second registration of the same filter type, so calling
        /// UseFilter&lt;T&gt; twice adds it once.
        /// </summary>
        public void AddServices(IServiceCollection services) => services.TryAddEnumerable(ServiceDescriptor.Scoped<ISubscribeFilter, T>());
    }
}
