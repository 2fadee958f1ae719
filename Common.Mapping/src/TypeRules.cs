/*
 * Classifies types for the mapper as simple scalars, enumerables, collections, sets, dictionaries,
 * nested objects or expression collections. Each answer is computed once per type and memoised in
 * its own concurrent cache, so repeated calls from any thread reuse it. The checks build on one
 * another: Collection excludes dictionaries, SimpleCollection needs Collection, and Nested
 * excludes anything simple, dictionary-like or enumerable.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Common.Mapping;

internal static class TypeRules {
    static readonly HashSet<Type> SimpleTypes = [typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(DateOnly), typeof(TimeOnly), typeof(Uri), typeof(Version)];
    static readonly HashSet<Type> CollectionDefs = [typeof(IEnumerable<>), typeof(ICollection<>), typeof(IList<>), typeof(IReadOnlyCollection<>), typeof(IReadOnlyList<>), typeof(ISet<>), typeof(IReadOnlySet<>)];
    static readonly HashSet<Type> DictTypes = [typeof(IDictionary<,>), typeof(IReadOnlyDictionary<,>)];
    static readonly ConcurrentDictionary<Type, bool> SimpleCache = [], EnumerableCache = [], CollectionCache = [], SetCache = [], DictionaryCache = [], SimpleCollectionCache = [], NestedCache = [];

    public static bool CollectionInterface(Type type) => CollectionDefs.Contains(type);
    public static bool DictInterface(Type type) => DictTypes.Contains(type);
    /// <summary>
    /// Nullable wrappers are unwrapped first, so int? counts as simple; primitives, enums and the
    /// listed types qualify.
    /// </summary>
    public static bool Simple(Type type) => SimpleCache.GetOrAdd(Nullable.GetUnderlyingType(type) ?? type, static t => t.IsPrimitive || t.IsEnum || SimpleTypes.Contains(t));
    /// <summary>
    /// Strings implement IEnumerable but are excluded so they are treated as scalars.
    /// </summary>
    public static bool Enumerable(Type type) => EnumerableCache.GetOrAdd(type, static t => t != typeof(string) && typeof(IEnumerable).IsAssignableFrom(t));

    public static bool Collection(Type type) =>
        CollectionCache.GetOrAdd(type, static t => t != typeof(string) && !Dictionary(t) && (t.IsArray || typeof(IList).IsAssignableFrom(t) || (t.IsGenericType && CollectionInterface(t.GetGenericTypeDefinition())) || t.GetInterfaces().Any(i => i.IsGenericType && CollectionInterface(i.GetGenericTypeDefinition()))));

    public static bool Set(Type type) =>
        SetCache.GetOrAdd(type, static t => t.IsGenericType && (t.GetGenericTypeDefinition() is Type td && (td == typeof(ISet<>) || td == typeof(IReadOnlySet<>)) || t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISet<>))));

    public static bool Dictionary(Type type) =>
        DictionaryCache.GetOrAdd(type, static t => typeof(IDictionary).IsAssignableFrom(t) || (t.IsGenericType && DictInterface(t.GetGenericTypeDefinition())) || t.GetInterfaces().Any(i => i.IsGenericType && DictInterface(i.GetGenericTypeDefinition())));

    /// <summary>
    /// True when the collection's element type, as reported by CollectionTypes.Element, is simple.
    /// </summary>
    public static bool SimpleCollection(Type type) => SimpleCollectionCache.GetOrAdd(type, static t => Collection(t) && Simple(CollectionTypes.Element(t)));

    /// <summary>
    /// Anything not simple, dictionary-like or enumerable counts as nested.
    /// </summary>
    public static bool Nested(Type type) => NestedCache.GetOrAdd(type, static t => !Simple(t) && !Dictionary(t) && !Enumerable(t));

    public static bool Expression(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Expression<>);

    public static bool ExpressionCollection(Type type, out Type? elemType) {
        elemType = null;
        if (!Enumerable(type)) return false;
        // Arrays use their element type and other enumerables their first generic argument, so a
        // non-generic enumerable has none and yields false.
        elemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault();
        return elemType is not null && Expression(elemType);
    }
}
