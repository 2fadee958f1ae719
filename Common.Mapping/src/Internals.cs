/*
 * Reflection helpers that create, fill, clear and inspect collection types at runtime. Element and
 * key/value types are read from the IEnumerable<> or dictionary interface a type implements. Add
 * and Clear calls and object construction are compiled into expression delegates and cached per
 * type in concurrent dictionaries, so only the first use of a type pays for reflection and
 * compilation. CollectionHelper uses the non-generic IList members directly when it can and falls
 * back to the compiled delegates otherwise.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Common.Mapping;

internal static class CollectionHelper
{
    public static object Construct(Type type, Type elemType, IList items)
    {
        // Arrays are built here because ObjectFactory would throw for them: an array type has no
        // parameterless constructor and is not a value type.
        if (type.IsArray) return ToArray(items, elemType);
        var collection = ObjectFactory.Create(type);
        AddRange(collection, items, elemType);
        return collection;
    }

    public static void AddRange(object collection, IEnumerable items, Type elemType)
    {
        // A collection that implements non-generic IList is filled through IList.Add with no
        // delegate lookup; any other collection needs a public Add that takes exactly elemType.
        if (collection is IList list) { foreach (var item in items) list.Add(item); return; }
        var add = CollectionAdder.Get(collection.GetType(), elemType);
        foreach (var item in items) add(collection, item!);
    }

    public static void Clear(object collection)
    {
        if (collection is IList list) list.Clear();
        else CollectionClearer.Get(collection.GetType())(collection);
    }

    public static Array ToArray(IList items, Type elemType)
    {
        var array = Array.CreateInstance(elemType, items.Count);
        items.CopyTo(array, 0);
        return array;
    }
}

internal static class CollectionTypes
{
    private static readonly ConcurrentDictionary<Type, Type> ElemCache = new();
    private static readonly ConcurrentDictionary<Type, (Type Key, Type Value)> DictCache = new();

    public static Type Element(Type type) => ElemCache.GetOrAdd(type, t =>
    {
        if (t.IsArray) return t.GetElementType() ?? typeof(object);
        // GetInterfaces on an interface type does not return the type itself, so IEnumerable<T> is
        // checked directly before its interfaces are searched.
        var e = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? t
            : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        // A type with no IEnumerable<> interface gets object as its element type.
        return e?.GetGenericArguments()[0] ?? typeof(object);
    });

    public static Type DictionaryKey(Type type) => DictCache.GetOrAdd(type, Resolve).Key;

    public static Type DictionaryValue(Type type) => DictCache.GetOrAdd(type, Resolve).Value;

    private static (Type Key, Type Value) Resolve(Type type)
    {
        var definition = type.IsGenericType && TypeRules.DictInterface(type.GetGenericTypeDefinition())
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && TypeRules.DictInterface(i.GetGenericTypeDefinition()));
        // With no matching dictionary interface, both key and value fall back to object.
        var arguments = definition?.GetGenericArguments() ?? [typeof(object), typeof(object)];
        return (arguments[0], arguments[1]);
    }
}

internal static class CollectionAdder
{
    private static readonly ConcurrentDictionary<(Type Collection, Type Element), Action<object, object?>> Cache = new();

    public static Action<object, object?> Get(Type collectionType, Type elemType) => Cache.GetOrAdd((collectionType, elemType), key =>
    {
        // The lookup needs an Add whose single parameter is exactly the element type, and it
        // throws when there is none. The throw happens inside the GetOrAdd factory, so nothing is
        // cached for that pair and the next call tries again.
        var add = key.Collection.GetMethod(nameof(ICollection<int>.Add), [key.Element])
            ?? throw new InvalidOperationException($"Collection '{key.Collection.Name}' does not expose Add.");
        var collection = Expression.Parameter(typeof(object), "collection");
        var item = Expression.Parameter(typeof(object), "item");
        return Expression.Lambda<Action<object, object?>>(
            Expression.Call(Expression.Convert(collection, key.Collection), add, Expression.Convert(item, key.Element)), collection, item).Compile();
    });
}

internal static class CollectionClearer
{
    private static readonly ConcurrentDictionary<Type, Action<object>> Cache = new();

    public static Action<object> Get(Type collectionType) => Cache.GetOrAdd(collectionType, type =>
    {
        var clear = type.GetMethod(nameof(ICollection<int>.Clear), Type.EmptyTypes)
            ?? throw new InvalidOperationException($"Collection '{type.Name}' does not expose Clear.");
        var collection = Expression.Parameter(typeof(object), "collection");
        return Expression.Lambda<Action<object>>(Expression.Call(Expression.Convert(collection, type), clear), collection).Compile();
    });
}

internal static class ObjectFactory
{
    private static readonly ConcurrentDictionary<Type, Func<object>> Cache = new();

    public static object Create(Type type) => Cache.GetOrAdd(type, Build)();

    private static Func<object> Build(Type type)
    {
        // String has no parameterless constructor, so it is handled before the constructor check
        // and yields an empty string.
        if (type == typeof(string)) return static () => string.Empty;
        if (type == typeof(IList)) return static () => new ArrayList();
        if (type == typeof(IDictionary)) return static () => new Hashtable();
        if (type.IsInterface && type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            var arguments = type.GetGenericArguments();
            // Set interfaces are checked before the general collection rule so that they get a
            // HashSet<T> instead of falling through to that rule.
            if (definition == typeof(ISet<>) || definition == typeof(IReadOnlySet<>)) return Expression.Lambda<Func<object>>(Expression.New(typeof(HashSet<>).MakeGenericType(arguments))).Compile();
            if (TypeRules.CollectionInterface(definition)) return Expression.Lambda<Func<object>>(Expression.New(typeof(List<>).MakeGenericType(arguments))).Compile();
            if (TypeRules.DictInterface(definition)) return Expression.Lambda<Func<object>>(Expression.New(typeof(Dictionary<,>).MakeGenericType(arguments))).Compile();
        }
        // A struct with no declared parameterless constructor is not found by GetConstructor, so
        // Activator supplies its default value. A class in the same situation throws.
        if (type.GetConstructor(Type.EmptyTypes) is null)
        {
            if (type.IsValueType) return () => Activator.CreateInstance(type)!;
            throw new InvalidOperationException($"Type '{type.Name}' requires a parameterless constructor.");
        }
        return Expression.Lambda<Func<object>>(Expression.New(type)).Compile();
    }
}
