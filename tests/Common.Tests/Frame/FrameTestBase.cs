using Microsoft.Extensions.DependencyInjection;

namespace Common.Tests.Frame;

/// <summary>
/// Each test starts on a freshly seeded database and gets its own scope.
/// </summary>
public abstract class FrameTestBase : IDisposable
{
    private readonly IServiceScope _scope;

    protected FrameTestBase(FrameFixture fixture)
    {
        fixture.Reseed();
        _scope = fixture.Scope();
    }

    protected T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>A new scope, as a new request would have.</summary>
    protected T Fresh<T>(FrameFixture fixture) where T : notnull => fixture.Scope().ServiceProvider.GetRequiredService<T>();

    public void Dispose() => _scope.Dispose();
}
