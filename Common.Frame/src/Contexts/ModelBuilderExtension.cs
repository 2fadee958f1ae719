using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Common.Frame.Contexts;

/// <summary>
///     <para>
///         Extension methods for <see cref="ModelBuilder" /> that allow an
///         <see cref="IEntityTypeConfiguration{TEntity}" /> to be applied to a model.
///     </para>
///     <para>
///         Note that more control over configurations applied to the model is possible by deriving
///         <see cref="DbContext" /> and overriding <see cref="DbContext.OnModelCreating" />.
///     </para>
/// </summary>
public static class ModelBuilderExtension
{

    /// <summary>
    ///     Applies configurations from <see cref="IEntityTypeConfiguration{TEntity}" /> instances
    ///     defined in the given assembly.
    /// </summary>
    /// <param name="modelBuilder">The builder being used to construct the model for this context.</param>
    /// <param name="assembly">The assembly to be scanned.</param>
    /// <param name="predicate">
    ///     An optional predicate expression that can be used to filter the configurations that are loaded
    ///     from the assembly.
    /// </param>
    /// <returns>The same builder instance so that multiple calls can be chained.</returns>
    /// <remarks>
    ///     See <see href="https://aka.ms/efcore-docs-modeling">Modeling entity types and relationships</see> for more information and
    ///     examples.
    /// </remarks>

    [RequiresUnreferencedCode("This API isn't safe for trimming, since it searches for types in an arbitrary assembly.")]
    public static ModelBuilder ApplyConfigurationsFromAssemblyExt(
            this ModelBuilder modelBuilder,
            Assembly assembly,
            Func<Type, bool>? predicate = null)
    {
        // Picks the generic ApplyConfiguration overload taking IEntityTypeConfiguration<T>; Single
        // throws if EF Core ever exposes none or more than one match.
        var applyEntityConfigurationMethod = typeof(ModelBuilder).GetMethods()
            .Single(
                e => e is { Name: nameof(ModelBuilder.ApplyConfiguration), ContainsGenericParameters: true }
                     && e.GetParameters().SingleOrDefault()?.ParameterType.GetGenericTypeDefinition() ==
                     typeof(IEntityTypeConfiguration<>));

        // The logger is always null, so none of the warning branches below ever run.
        IDiagnosticsLogger<DbLoggerCategory.Model>? logger = null;

        var applied = false;

        // Sorting by full name makes configurations apply in a fixed order, so later ones
        // overriding earlier ones is repeatable between runs.
        foreach (var type in assembly.GetConstructibleTypes(logger)
                     .OrderBy(t => t.FullName))
        {
            // Non-public parameterless constructors count too, matching the nonPublic
            // instantiation below.
            var hasParameterlessConstructor = type.GetConstructor(
                                                  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                                                  Type.EmptyTypes)
                                              != null;

            // 跳过不需要进行注入的类型
            if (hasParameterlessConstructor && predicate != null && !predicate(type))
            {
                // The predicate is consulted only for types that can be instantiated; with no
                // predicate, every such type is scanned.
                continue;
            }

            // 获得当前类型的所有配置属性
            var interfaces = type.GetInterfaces();

            // One class can implement several IEntityTypeConfiguration<T> interfaces; each one is
            // applied separately.
            foreach (var interfaceType in interfaces)
            {
                if (!interfaceType.IsGenericType ||
                    interfaceType.GetGenericTypeDefinition() != typeof(IEntityTypeConfiguration<>))
                {
                    continue;
                }

                if (hasParameterlessConstructor)
                {
                    // A new instance is created for each interface, so a class configuring two
                    // entities is constructed twice.
                    applyEntityConfigurationMethod
                        .MakeGenericMethod(interfaceType.GenericTypeArguments[0])
                        .Invoke(modelBuilder, [Activator.CreateInstance(type, nonPublic: true)!]);

                    // Records that at least one configuration from this assembly was applied.
                    applied = true;
                }
                else if (logger != null)
                {
                    logger.SkippedEntityTypeConfigurationWarning(type);
                }
            }
        }

        // Only warns when nothing was applied and a logger is present.
        if (!applied && logger != null)
        {
            logger.NoEntityTypeConfigurationsWarning(assembly);
        }

        return modelBuilder;
    }

    /// <summary>
    ///     获取可构造类型（具备构造函数）
    /// </summary>
    /// <param name="assembly"></param>
    /// <param name="logger"></param>
    /// <returns></returns>

    [RequiresUnreferencedCode("Gets all types from the given assembly - unsafe for trimming")]
    public static IEnumerable<TypeInfo> GetConstructibleTypes(this Assembly assembly,
            IDiagnosticsLogger<DbLoggerCategory.Model>? logger = null)
        => assembly.GetLoadableDefinedTypes(logger).Where(
            t => t is { IsAbstract: false, IsGenericTypeDefinition: false });

    /// <summary>
    ///     Gets all types in an assembly that can be loaded. If a failure occurs while trying to load at type the
    ///     exception are logged and null is used for element the type that could not be loaded.
    /// </summary>
    /// <param name="assembly"></param>
    /// <param name="logger"></param>
    /// <returns></returns>

    [RequiresUnreferencedCode("Gets all types from the given assembly - unsafe for trimming")]
    public static IEnumerable<TypeInfo> GetLoadableDefinedTypes(this Assembly assembly,
            IDiagnosticsLogger<DbLoggerCategory.Model>? logger = null)
    {
        try
        {
            // DefinedTypes throws when any type fails to load, which the catch handles.
            return assembly.DefinedTypes;
        }
        catch (ReflectionTypeLoadException ex)
        {
            if (logger != null)
            {
                logger.TypeLoadingErrorWarning(assembly, ex);
            }

            // Types that failed to load come back as null entries in ex.Types and are dropped, so
            // the scan continues over the rest.
            return ex.Types.Where(t => t != null).Select(t => t!.GetTypeInfo());
        }
    }
}
