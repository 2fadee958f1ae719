using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Common.AspNetCore.Extensions;

/// <summary>
/// Service registration extensions.
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// Registers each concrete class of the assemblies that matches the predicate as itself,
    /// transient; a class already registered is left alone.
    /// </summary>
    public static IServiceCollection RegisterAssemblyTypes(this IServiceCollection services, Func<Type, bool> predicate, params Assembly[] assemblies)
    {
        foreach (var type in assemblies.SelectMany(LoadableTypes).Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } && predicate(t)))
            services.TryAddTransient(type);
        return services;
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.OfType<Type>();
        }
    }
}
