/*
 * Maps object graphs at runtime: MapToType builds a new target from a source, and Merge copies a
 * source onto an existing target. Both send ordinary objects through MergeCore. MergeCore applies
 * configured member rules first, then same-name convention matching, then flattening and
 * collection bridging for target members that are still unset. Dictionaries, lists, arrays and
 * other collections go through their own create, replace or merge helpers. The MapContext passed
 * to every call carries the options, a nesting guard paired by Enter and Exit, the collection item
 * limit, and the Mapped table of source-to-target results that lets shared and cyclic references
 * reuse one target. Flatten and bridge lookups are cached in static dictionaries that every
 * instance shares until ClearCache empties them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Common.Mapping;

/// <summary>
/// Keeps only the Engine used to look up configurations. Per-call state lives in the MapContext
/// argument, and match lookups live in the static caches.
/// </summary>
internal sealed class MapRuntime
{
    /// <summary>
    /// Flatten matches for the exact target name, keyed by source type. This cache is used only
    /// when the context has no name normalizer.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type SourceType, string TargetName), FlattenMatch> FlattenCache=new();
    /// <summary>
    /// Flatten matches found with Names.Flexible, keyed by the already-normalized target name, so
    /// target names that normalize alike share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type SourceType, string TargetName), FlattenMatch>
        FlexibleFlattenCache=new();
    /// <summary>
    /// Bridge matches for exact target names. Normalizers other than Names.Flexible bypass both
    /// bridge caches and are recomputed on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type SourceType, string TargetName), BridgeMatch>
        BridgeCache=new();
    /// <summary>
    /// Bridge matches found with Names.Flexible, keyed by the normalized target name in the same
    /// way as FlexibleFlattenCache.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type SourceType, string TargetName), BridgeMatch>
        FlexibleBridgeCache=new();
    private readonly Engine _engine;

    public MapRuntime(Engine engine)
    {
        _engine=engine;
    }

    /// <summary>
    /// The caches are static, so clearing them affects every MapRuntime instance at once.
    /// </summary>
    public static void ClearCache()
    {
        FlattenCache.Clear();
        FlexibleFlattenCache.Clear();
        BridgeCache.Clear();
        FlexibleBridgeCache.Clear();
    }

    public object? MapToType(object? source,Type targetType,MapContext ctx)
    {
        return MapToType(source,targetType,ctx,null);
    }

    /// <summary>
    /// A non-null members set restricts which target members are written. Such partial maps skip
    /// custom converters and neither read nor write the Mapped table, so a partially filled target
    /// is never reused as a full result.
    /// </summary>
    private object? MapToType(object? source,Type targetType,
        MapContext ctx,IReadOnlySet<string>? members)
    {
        // A null source still produces an empty dictionary or collection when the target is one of
        // those; for any other target it gives the type's default.
        if(source==null) return EmptyTarget(targetType);
        if(targetType==typeof(object)) return source;

        if(TypeRules.Expression(targetType))
        {
            if(source is not LambdaExpression expression)
                throw new ArgumentException("Source must be LambdaExpression.");
            return ExpressionHelper.Map(expression,targetType);
        }

        // Each LambdaExpression item is rewritten for the element type. Other items are dropped,
        // but they still count toward ctx.CollectionLimit, so with a limit of 3 the first three
        // items are read even if only one of them is a lambda.
        if(TypeRules.ExpressionCollection(targetType,out var expressionElem))
        {
            if(source is not IEnumerable expressionCollection)
                throw new ArgumentException("Source must be IEnumerable.");

            var expressions=new List<object?>();
            var count=0;
            foreach(var item in expressionCollection)
            {
                if(item is LambdaExpression expression)
                    expressions.Add(ExpressionHelper.Map(expression,expressionElem!));
                if(++count>=ctx.CollectionLimit)
                    break;
            }
            return CollectionHelper.Construct(targetType,expressionElem!,expressions);
        }

        if(TypeRules.Simple(targetType)) return Values.Convert(source,targetType);

        var sourceType=source.GetType();

        // The configuration for this source and target pair supplies converters, member rules and
        // the object factory used below.
        var config=_engine.GetConfig(sourceType,targetType,ctx.Options);

        // If a converter returns a value that is not a targetType instance, that value is mapped
        // again toward targetType by a recursive MapToType call.
        if(members==null&&config.TryConvert(source,out var converted))
        {
            if(converted==null) return Values.Default(targetType);
            if(!targetType.IsInstanceOfType(converted)) return MapToType(converted,targetType,ctx);
            return converted;
        }

        // A Nullable<T> target is mapped as T; the boxed T result is a valid value for the
        // nullable target.
        var underlying=Nullable.GetUnderlyingType(targetType);
        if(underlying!=null) return MapToType(source,underlying,ctx,members);

        // The identity key pairs the source object with the target type, so one source mapped to
        // two different types gives two separate results.
        var key=new MapKey(source,targetType);
        // Reusing an earlier result keeps shared references shared, and it stops cycles because
        // the instance is registered before its members are filled.
        if(members==null&&ctx.Mapped.TryGetValue(key,out var existing)) return existing;
        // When the context refuses another nested level, the type default is returned instead of
        // an instance. The finally block below pairs every successful Enter with Exit.
        if(!ctx.Enter()) return Values.Default(targetType);

        try
        {
            // This is tested before the general collection branch, so a dictionary-to-dictionary
            // map goes through MapDictionary and keeps its key/value pairing.
            if(source is IEnumerable sourceDictionary&&TypeRules.Dictionary(sourceType)
                &&TypeRules.Dictionary(targetType))
                return MapDictionary(sourceDictionary,targetType,ctx);

            // isNew is true exactly when the Mapped lookup above has already run for this key, so
            // the collection helpers do not repeat it.
            if(source is IEnumerable sourceCollection&&TypeRules.Collection(targetType))
                return MapCollection(sourceCollection,targetType,ctx,members==null);

            var instance=config.Create(source,targetType);

            // Registering the instance before MergeCore means any path that leads back to this
            // source during member copying receives this same, still-filling object.
            if(members==null) ctx.Mapped[key]=instance;

            MergeCore(instance,source,ctx,members);
            return instance;
        }
        finally
        {
            ctx.Exit();
        }
    }

    /// <summary>
    /// Produces the placeholder for a null source, so collection-typed targets come out empty
    /// instead of null.
    /// </summary>
    private static object? EmptyTarget(Type targetType)
    {
        if(TypeRules.Dictionary(targetType)) return ObjectFactory.Create(targetType);

        if(TypeRules.Collection(targetType))
            return CollectionHelper.Construct(targetType,CollectionTypes.Element(targetType),Array.Empty<object?>());

        return Values.Default(targetType);
    }

    /// <summary>
    /// Copies source onto an existing target. It returns at once when both are the same object, or
    /// when the context refuses another nesting level or reports the pair through Visit.
    /// </summary>
    public void Merge(object target,object source,MapContext ctx)
    {
        if(ReferenceEquals(target,source)) return;
        if(!ctx.Enter()) return;

        try
        {
            if(!ctx.Visit(target,source)) return;
            // TryAdd leaves any earlier entry in place. Otherwise the target becomes the known
            // result for this source and target type, so cycles inside the merge resolve to it.
            ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
            MergeCore(target,source,ctx,null);
        }
        finally
        {
            ctx.Exit();
        }
    }

    private void MergeCore(object target,object source,
        MapContext ctx,IReadOnlySet<string>? members)
    {
        var targetType=target.GetType();
        var sourceType=source.GetType();
        var config=_engine.GetConfig(sourceType,targetType,ctx.Options);
        // Fast path: with no member restriction, no configuration and the scalar convention not
        // switched off, PropertyCache.TryCopyScalars may handle the whole copy. When it does,
        // MergeCore returns before ApplyBefore, so neither hook runs on this path.
        if(members==null&&ctx.Options?.ScalarConvention!=false
            &&ReferenceEquals(config,MapConfig.Empty)
            &&PropertyCache.TryCopyScalars(source,target,ctx.WriteNull(false))) return;

        var targetDescriptors=PropertyCache.Get(targetType);
        var sourceDescriptors=PropertyCache.Get(sourceType);
        // Tracks the target member names already written, compared case-insensitively, so that
        // later passes do not overwrite them.
        HashSet<string>? copied=null;

        // ApplyBefore runs outside the try, but ApplyAfter sits in the finally. ApplyAfter
        // therefore also runs when the collection branch or the convention check returns early, or
        // when a pass throws.
        config.ApplyBefore(source,target);
        try
        {

        // Collection targets are filled as a whole; the member passes below do not run for them.
        if(TryMergeCollections(target,source,ctx)) return;

        // Pass 1: configured sources (resolver, expression, path, bridge or nested source) for
        // each writable, in-scope target member. Null results may be written as defaults because
        // setDefaultWhenNull is true.
        foreach(var (name,descriptor) in targetDescriptors)
        {
            if(!CanWriteTarget(config,ctx,members,name)||SkipNav(targetType,descriptor,ctx)
                ||!TryGetConfiguredValue(source,sourceType,descriptor,config,ctx,out var configured))
                continue;
            // Collection and expand rules are looked up under the target member name and change
            // how SetValue fills that member.
            SetValue(target,descriptor,configured,ctx,true,config.GetCollection(name),config.GetExpand(name));
            (copied??=new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(name);
        }

        // Convention passes are skipped entirely when the context disables them for this
        // configuration.
        if(!ctx.ConventionEnabled(config)) return;
        // Pass 2: each source member is looked up on the target by name, through the normalizer if
        // one is set, and its raw value is handed to SetValue. A null value counts as a default
        // write only if ctx.WriteNull(false) allows it.
        foreach(var (name,descriptor) in sourceDescriptors)
        {
            if(!PropertyCache.TryGet(targetType,name,ctx.NameNormalizer,out var targetDescriptor))
                continue;
            var targetName=targetDescriptor.Name;
            // Members already set by a configured rule keep the configured value.
            if(copied?.Contains(targetName)==true) continue;
            if(!CanWriteTarget(config,ctx,members,targetName)||!CanMap(config,targetName,source)
                ||SkipNav(targetType,targetDescriptor,ctx))
                continue;
            SetValue(target,targetDescriptor,descriptor.Get(source),ctx,false,config.GetCollection(targetName));
            // With a normalizer, several source names can map to one target member, so recording
            // the first write keeps later matches from replacing it.
            if(ctx.NameNormalizer!=null) (copied??=new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(targetName);
        }

        // Pass 3: target members still unset are tried through flattening and collection bridging.
        foreach(var (name,descriptor) in targetDescriptors)
        {
            if(copied?.Contains(name)==true) continue;
            // Without a normalizer, a target name that also exists on the source was already
            // handled by pass 2, so it is skipped here even though copied was not updated.
            if(ctx.NameNormalizer==null&&sourceDescriptors.ContainsKey(name)) continue;
            if(!CanWriteTarget(config,ctx,members,name)||!descriptor.CanWrite
                ||SkipNav(targetType,descriptor,ctx)||!CanMap(config,name,source)
                ||!TryGetMappedValue(source,descriptor,ctx,out var mapped))
                continue;
            SetValue(target,descriptor,mapped,ctx,true);
        }

        return;
        }
        finally
        {
            config.ApplyAfter(source,target);
        }
    }

    /// <summary>
    /// A member with no rule is always mappable; a member with a rule is mappable only if its
    /// condition accepts the source.
    /// </summary>
    private static bool CanMap(MapConfig config,string member,object source)
    {
        return !config.Members.TryGetValue(member,out var rule)||rule.CanMap(source);
    }

    private static bool IsIgnored(MapConfig config,MapContext ctx,string member)
    {
        return Names.Contains(config.Ignored,member,ctx.NameNormalizer)||ctx.IsIgnored(member);
    }

    /// <summary>
    /// A member is writable only if it passes all three checks: it is inside the expand scope, the
    /// context allows it for this configuration, and neither the configuration nor the context
    /// ignores it.
    /// </summary>
    private static bool CanWriteTarget(MapConfig config,MapContext ctx,IReadOnlySet<string>? members,
        string member)
    {
        return InScope(members,member,ctx.NameNormalizer)&&ctx.Allows(config,member)
            &&!IsIgnored(config,ctx,member);
    }

    /// <summary>
    /// A null or empty set means no restriction, so an expand rule with no listed members maps
    /// everything.
    /// </summary>
    private static bool InScope(IReadOnlySet<string>? members,string member,Func<string,string>? normalize)
    {
        return members==null||members.Count==0||Names.Contains(members,member,normalize);
    }

    /// <summary>
    /// Unless entity navigation is enabled, targets whose type name ends in "Entity" skip complex
    /// members. For an OrderEntity, a class-typed Customer member or a List&lt;LineEntity&gt; Lines
    /// member is skipped, while simple members, simple collections and non-enumerable structs are
    /// still written.
    /// </summary>
    private static bool SkipNav(Type targetType,Prop prop,MapContext ctx)
    {
        if(ctx.EntityNavigation) return false;
        return targetType.Name.EndsWith("Entity",StringComparison.Ordinal)
            &&!TypeRules.Simple(prop.Type)&&!TypeRules.SimpleCollection(prop.Type)
            &&(TypeRules.Enumerable(prop.Type)||!prop.Type.IsValueType);
    }




    private bool TryGetMappedValue(object source,Prop target,MapContext ctx,
        out object? value)
    {
        value=null;
        // A flattened source is used only when a match exists. A match whose intermediate object
        // is null still counts and yields the target default, so for target CustomerName with a
        // null Customer the member is reset rather than left alone.
        if(ctx.Flattening
            &&TryGetFlattenValue(source,target.Name,ctx.NameNormalizer,out var flattenValue))
        {
            value=flattenValue!=null?MapToType(flattenValue,target.Type,ctx):Values.Default(target.Type);
            return true;
        }

        // Bridging is tried only for collection-typed targets, and only after flattening found
        // nothing.
        if(ctx.BridgeCollections&&TypeRules.Collection(target.Type)
            &&TryGetBridgeCollection(source,target.Type,target.Name,
                target.ItemType??CollectionTypes.Element(target.Type),ctx,
                out value))
            return true;

        return false;
    }

    private static bool TryGetFlattenValue(object source,string targetName,
        Func<string,string>? normalize,out object? value)
    {
        value=null;
        // The match depends only on types and names. The values are read from this particular
        // source afterwards.
        var match=GetFlattenMatch(source.GetType(),targetName,normalize);
        if(!match.Found) return false;

        var nested=match.Source.Get(source);
        // A null intermediate object is a successful read with a null value.
        if(nested==null) return true;

        // Matches whose nested member is not declared on the static type are resolved against the
        // runtime type of the nested object. If that type lacks the member too, the read fails.
        var nestedDescriptor=match.Nested??ResolveRuntimeProp(nested,match.NestedName!,normalize);
        if(nestedDescriptor==null) return false;

        value=nestedDescriptor.Get(nested);
        return true;
    }

/// <summary>
/// Only two normalizers can be cached: none at all, and Names.Flexible, recognized by delegate
/// identity. Any other delegate cannot serve as a stable cache key, so its matches are computed on
/// every call.
/// </summary>
internal static FlattenMatch GetFlattenMatch(Type sourceType,
    string targetName,Func<string,string>? normalize)
{
    if(ReferenceEquals(normalize,Names.Flexible))
    {
        return FlexibleFlattenCache.GetOrAdd(
            (sourceType,Names.Flexible(targetName)),
            key=>FindFlattenMatch(key.SourceType,key.TargetName,
                Names.Flexible));
    }
    if(normalize!=null)
    {
        return FindFlattenMatch(sourceType,targetName,normalize);
    }

    return FlattenCache.GetOrAdd(
        (sourceType,targetName),
        key=>FindFlattenMatch(key.SourceType,key.TargetName,null));
}

    /// <summary>
    /// Sources are tried in this order: member rule, configured path, configured bridge, nested
    /// sources. A rule whose condition rejects the source ends the search with no value, while a
    /// rule without a resolver or expression falls through to the later sources.
    /// </summary>
    private bool TryGetConfiguredValue(object source,Type sourceType,Prop target,
        MapConfig config,MapContext ctx,out object? value)
    {
        var name=target.Name;
        if(config.Members.TryGetValue(name,out var rule))
        {
            if(!rule.CanMap(source))
            {
                value=null;
                return false;
            }
            if(rule.Resolver!=null)
            {
                value=rule.Resolver(source);
                return true;
            }
            if(rule.Expression!=null)
            {
                value=ExpressionHelper.Invoke(rule.Expression,source);
                return true;
            }
        }

        // A configured path is final for this member: its result is returned even when it is
        // false, and the later sources are not tried.
        if(config.Paths.TryGetValue(name,out var path))
            return TryReadPath(source,sourceType,path.Parts,ctx.NameNormalizer,out value);
        var bridge=config.GetBridge(name);
        if(bridge!=null&&TypeRules.Collection(target.Type)
            &&TryReadBridgeCollection(source,sourceType,target.Type,
                target.ItemType??CollectionTypes.Element(target.Type),bridge,ctx,out value))
            return true;
        // Nested sources are tried in order, and the first one whose leaf type declares the member
        // wins. KeepTargets excludes members that a nested source must not supply.
        foreach(var nested in config.NestedSources)
        {
            if(!nested.KeepTargets.Contains(name)
                &&TryReadPathMember(source,sourceType,nested.Path.Parts,name,ctx.NameNormalizer,out value))
                return true;
        }
        value=null;
        return false;
    }

    /// <summary>
    /// The member is checked against the declared leaf type before any value is read. A null object
    /// along the path then gives true with a null value, so the target member is cleared instead of
    /// falling through to the next nested source.
    /// </summary>
    private static bool TryReadPathMember(object source,Type sourceType,string[] path,
        string member,Func<string,string>? normalize,out object? value)
    {
        value=null;
        if(!TryResolvePathType(sourceType,path,normalize,out var leafType)
            ||!PropertyCache.TryGet(leafType,member,normalize,out var descriptor))
            return false;
        if(!TryReadPath(source,sourceType,path,normalize,out var target)||target==null)
            return true;
        value=descriptor.Get(target);
        return true;
    }

    /// <summary>
    /// Walks declared property types rather than runtime types. A null midway does not stop the
    /// walk: later parts are still resolved by type, and the result becomes null. Only a missing
    /// property returns false.
    /// </summary>
    private static bool TryReadPath(object source,Type sourceType,string[] path,
        Func<string,string>? normalize,out object? value)
    {
        value=source;
        var currentType=sourceType;
        foreach(var part in path)
        {
            if(!PropertyCache.TryGet(currentType,part,normalize,out var descriptor))
            {
                value=null;
                return false;
            }
            value=value==null?null:descriptor.Get(value);
            currentType=descriptor.Type;
        }
        return true;
    }

    /// <summary>
    /// The type-only counterpart of TryReadPath, used to reject a path before any value is read.
    /// </summary>
    private static bool TryResolvePathType(Type sourceType,string[] path,
        Func<string,string>? normalize,out Type type)
    {
        type=sourceType;
        foreach(var part in path)
        {
            if(!PropertyCache.TryGet(type,part,normalize,out var descriptor))
                return false;
            type=descriptor.Type;
        }
        return true;
    }

    /// <summary>
    /// Looks for a nested-type source property whose name is a case-insensitive prefix of the
    /// target name, and treats the rest of the name as a member of that nested type. Candidates
    /// whose nested type declares the member win over candidates that have to be resolved at
    /// runtime.
    /// </summary>
    private static FlattenMatch FindFlattenMatch(Type sourceType,string targetName,
        Func<string,string>? normalize)
    {
        var result=new FlattenMatch();
        var nestedOnly=new FlattenMatch();
        foreach(var source in PropertyCache.Get(sourceType).Values)
        {
            var sourceKey=source.Name;
            var targetKey=targetName;
            if(normalize!=null)
            {
                sourceKey=Names.Apply(normalize,sourceKey);
                targetKey=Names.Apply(normalize,targetKey);
            }
            // A prefix must be strictly shorter than the target name, so a source property named
            // exactly like the target never becomes a flatten source.
            if(!TypeRules.Nested(source.Type)||targetKey.Length<=sourceKey.Length
                ||!targetKey.StartsWith(sourceKey,StringComparison.OrdinalIgnoreCase)) continue;
            // Without a normalizer, the remainder is cut from the original target name at the
            // source name's length. With one, it is cut from the normalized key, so its casing
            // follows the normalizer's output.
            var nestedName=normalize==null
                ?targetName[source.Name.Length..]
                :targetKey[sourceKey.Length..];
            if(string.IsNullOrWhiteSpace(nestedName)) continue;
            var match=PropertyCache.TryGet(source.Type,nestedName,normalize,out var nested)
                ?new FlattenMatch(source,nestedName,nested)
                :new FlattenMatch(source,nestedName,null);
            // PickBetter prefers the longer source name. For target CustomerAddressCity, source
            // CustomerAddress beats Customer when both declare a matching member.
            if(nested!=null) result=PickBetter(result,match);
            else nestedOnly=PickBetter(nestedOnly,match);
        }
        return result.Found?result:nestedOnly;
    }

    /// <summary>
    /// Projects each item of the matched source collection through the member named by the match,
    /// then maps each projected value to the target element type.
    /// </summary>
    private bool TryGetBridgeCollection(object source,Type targetType,string targetName,
        Type targetElem,MapContext ctx,out object? value)
    {
        value=null;
        var match=GetBridgeMatch(source.GetType(),targetName,ctx.NameNormalizer);
        if(!match.Found) return false;
        // A null or non-enumerable source value still produces an empty target collection, and the
        // read counts as found.
        if(match.Source.Get(source) is not IEnumerable sourceItems)
        {
            value=CollectionHelper.Construct(targetType,targetElem,Array.Empty<object?>());
            return true;
        }

        var list=(IList)ObjectFactory.Create(typeof(List<>).MakeGenericType(targetElem));
        var count=0;
        foreach(var item in sourceItems)
        {
            // Null items and null projected values are left out of the result but still count
            // toward the limit. With a limit of 2 and the source [null, a, b], only a is mapped.
            if(item!=null)
            {
                var itemValue=(match.Linked??ResolveRuntimeProp(item,match.ItemName!,ctx.NameNormalizer))
                    ?.Get(item);
                if(itemValue!=null) list.Add(MapToType(itemValue,targetElem,ctx));
            }
            if(++count>=ctx.CollectionLimit) break;
        }
        value=CollectionHelper.Construct(targetType,targetElem,list);
        return true;
    }

    /// <summary>
    /// Same projection as TryGetBridgeCollection, but the collection path and the item path come
    /// from a configured BridgeRule instead of name matching.
    /// </summary>
    private bool TryReadBridgeCollection(object source,Type sourceType,Type targetType,
        Type targetElem,BridgeRule rule,MapContext ctx,out object? value)
    {
        value=null;
        // The declared type at the end of the path must be enumerable; otherwise the bridge is not
        // applied and later sources are tried.
        if(!TryResolvePathType(sourceType,rule.Source.Parts,ctx.NameNormalizer,out var sourceType2)
            ||!TypeRules.Enumerable(sourceType2)
            ||!TryReadPath(source,sourceType,rule.Source.Parts,ctx.NameNormalizer,out var sourceValue))
            return false;
        // A string is enumerable as characters, so it is treated like a missing collection and
        // gives an empty target.
        if(sourceValue is not IEnumerable sourceItems||sourceValue is string)
        {
            value=CollectionHelper.Construct(targetType,targetElem,Array.Empty<object?>());
            return true;
        }

        var list=(IList)ObjectFactory.Create(typeof(List<>).MakeGenericType(targetElem));
        var count=0;
        foreach(var item in sourceItems)
        {
            if(item!=null&&TryReadPath(item,item.GetType(),rule.Item.Parts,ctx.NameNormalizer,
                out var itemValue)&&itemValue!=null)
                list.Add(MapToType(itemValue,targetElem,ctx));
            if(++count>=ctx.CollectionLimit) break;
        }
        value=CollectionHelper.Construct(targetType,targetElem,list);
        return true;
    }

/// <summary>
/// Same caching scheme as GetFlattenMatch: exact names and Names.Flexible are cached, and any other
/// normalizer recomputes the match each time.
/// </summary>
private static BridgeMatch GetBridgeMatch(Type sourceType,
    string targetName,Func<string,string>? normalize)
{
    if(ReferenceEquals(normalize,Names.Flexible))
    {
        return FlexibleBridgeCache.GetOrAdd(
            (sourceType,Names.Flexible(targetName)),
            key=>FindBridgeMatch(key.SourceType,key.TargetName,
                Names.Flexible));
    }
    if(normalize!=null)
    {
        return FindBridgeMatch(sourceType,targetName,normalize);
    }

    return BridgeCache.GetOrAdd(
        (sourceType,targetName),
        key=>FindBridgeMatch(key.SourceType,key.TargetName,null));
}

    /// <summary>
    /// Scores each enumerable source property against the target name with Names.BridgeScore, and
    /// looks up the member named by Names.Singular on the element type. If Singular gives a blank
    /// name, no bridge is possible.
    /// </summary>
    private static BridgeMatch FindBridgeMatch(Type sourceType,string targetName,
        Func<string,string>? normalize)
    {
        var singular=Names.Singular(targetName);
        if(string.IsNullOrWhiteSpace(singular)) return default;
        var result=new BridgeMatch();
        var collectionOnly=new BridgeMatch();
        foreach(var source in PropertyCache.Get(sourceType).Values)
        {
            var score=Names.BridgeScore(source.Name,targetName,singular,normalize);
            if(score==0||!TypeRules.Enumerable(source.Type)) continue;
            var match=PropertyCache.TryGet(CollectionTypes.Element(source.Type),singular,
                normalize,out var itemMember)
                ?new BridgeMatch(source,singular,itemMember,score)
                :new BridgeMatch(source,singular,null,score);
            // Candidates whose element type declares the item member win; the others keep the item
            // name for lookup against runtime item types.
            if(itemMember!=null) result=PickBetter(result,match);
            else collectionOnly=PickBetter(collectionOnly,match);
        }
        return result.Found?result:collectionOnly;
    }

    private static Prop? ResolveRuntimeProp(object source,string name,Func<string,string>? normalize)
    {
        return PropertyCache.TryGet(source.GetType(),name,normalize,out var descriptor)
            ?descriptor:null;
    }


    /// <summary>
    /// The longer source name wins, and on equal length the earlier candidate stays. For example,
    /// Customer (8 characters) loses to CustomerAddress (15).
    /// </summary>
    private static FlattenMatch PickBetter(FlattenMatch current,FlattenMatch next)
    {
        return current.Found&&next.Source.Name.Length<=current.Source.Name.Length
            ?current:next;
    }

    /// <summary>
    /// A higher score wins. On equal scores the shorter source name replaces the current one, and
    /// an equal length keeps the current one. With scores 2 and 2, Items (5) beats ItemList (8).
    /// </summary>
    private static BridgeMatch PickBetter(BridgeMatch current,BridgeMatch next)
    {
        return current.Found&&(next.Score<=current.Score
            &&(next.Score!=current.Score||next.Source.Name.Length>=current.Source.Name.Length))
            ?current:next;
    }

    /// <summary>
    /// Writes one member and reports whether anything was written. Nested values are either mapped
    /// into a new object or merged into the existing member object.
    /// </summary>
    private bool SetValue(object target,Prop prop,object? value,MapContext ctx,
        bool setDefaultWhenNull,CollectionRule? rule=null,ExpandRule? expand=null)
    {
        if(value==null)
        {
            // ctx.WriteNull decides, from the caller's flag, whether a null source value resets
            // the member to its default or leaves it untouched.
            if(!ctx.WriteNull(setDefaultWhenNull)||!prop.CanWrite) return false;
            prop.Set(target,Values.Default(prop.Type));
            return true;
        }

        if(TypeRules.Simple(prop.Type))
        {
            if(!prop.CanWrite) return false;
            prop.Set(target,Values.Convert(value,prop.Type));
            return true;
        }

        if(expand!=null)
        {
            if(!prop.CanWrite) return false;
            // An expand rule re-maps the value with the listed members only, or with all members
            // when the list is empty. The result always replaces the current member value.
            IReadOnlySet<string>? expandMembers=expand.Members.Count==0?null:expand.Members;
            prop.Set(target,MapToType(value,Nullable.GetUnderlyingType(prop.Type)??prop.Type,ctx,expandMembers));
            return true;
        }


        // Dictionary values are tried before general collections. When the member is not a
        // dictionary type, the helper returns false and the collection check runs next.
        if(value is IEnumerable dictionary&&TypeRules.Dictionary(value.GetType())
            &&MergeDictionaryProperty(target,prop,dictionary,ctx))
            return true;
        if(value is IEnumerable collection&&value is not string
            &&MergeCollectionProperty(target,prop,collection,ctx,rule))
            return true;

        // Non-collection complex values create a new object only when the member is null.
        // Otherwise they are merged into the existing object.
        var current=prop.Get(target);
        if(current==null)
        {
            if(!prop.CanWrite) return false;
            prop.Set(target,MapToType(value,Nullable.GetUnderlyingType(prop.Type)??prop.Type,ctx));
        }
        else
        {
            // A value-type member is read as a boxed copy. Merge changes only that copy, so the
            // copy has to be written back, which is impossible when the member cannot be written.
            if(prop.Type.IsValueType&&!prop.CanWrite) return false;
            Merge(current,value,ctx);
            if(prop.Type.IsValueType) prop.Set(target,current);
        }
        return true;
    }

    /// <summary>
    /// Fills a collection target as a whole and reports whether the target was one of the handled
    /// collection kinds. Dictionaries and lists honour ctx.MergeCollections, arrays are always
    /// updated in place, and other collections are always replaced.
    /// </summary>
    private bool TryMergeCollections(object target,object source,MapContext ctx)
    {
        if(target is IDictionary merge&&source is IEnumerable dictionarySource
            &&TypeRules.Dictionary(source.GetType()))
        {
            var targetType=target.GetType();
            if(ctx.MergeCollections)
                MergeDictionary(merge,dictionarySource,ctx,CollectionTypes.DictionaryKey(targetType),
                    CollectionTypes.DictionaryValue(targetType));
            else
                ReplaceDictionary(merge,dictionarySource,ctx,CollectionTypes.DictionaryKey(targetType),
                    CollectionTypes.DictionaryValue(targetType));
            return true;
        }

        // Arrays cannot grow, so they are checked before IList, which arrays also implement.
        if(target is Array array&&source is IEnumerable sourceArray&&source is not string)
        {
            UpdateArray(array,sourceArray,array.GetType().GetElementType()??typeof(object),ctx);
            return true;
        }

        if(target is IList list&&source is IEnumerable sourceList&&source is not string)
        {
            if(ctx.MergeCollections) MergeList(list,sourceList,ctx,CollectionTypes.Element(target.GetType()));
            else ReplaceList(list,sourceList,ctx,CollectionTypes.Element(target.GetType()));
            return true;
        }

        if(TypeRules.Collection(target.GetType())&&source is IEnumerable sourceCollection
            &&source is not string)
        {
            ReplaceCollection(target,sourceCollection,ctx,CollectionTypes.Element(target.GetType()));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Updates a collection-typed member. It returns false only when the member is neither an array
    /// nor a collection type, so SetValue can fall back to object mapping.
    /// </summary>
    private bool MergeCollectionProperty(object target,Prop prop,IEnumerable source,
        MapContext ctx,CollectionRule? rule=null)
    {
        var current=prop.Get(target);
        if(ReferenceEquals(current,source)) return true;

        var elemType=prop.ItemType??CollectionTypes.Element(prop.Type);

        // A writable array member always receives a new array. A read-only one is updated element
        // by element within its existing length.
        if(prop.Type.IsArray)
        {
            if(prop.CanWrite)
                prop.Set(target,CreateArray(source,elemType,ctx));
            else if(current is Array existing)
                UpdateArray(existing,source,elemType,ctx);
            return true;
        }

        if(!TypeRules.Collection(prop.Type)) return false;

        // A keyed collection rule applies only when the member already holds a list; otherwise the
        // branches below create the collection.
        if(rule!=null&&current is IList existingByKey)
        {
            MergeListByKey(existingByKey,source,ctx,elemType,rule);
            return true;
        }

        // Replace mode on a writable member builds a new collection. A read-only member, or merge
        // mode with an existing value, goes through TryMergeCollections, which itself chooses
        // between merging and replacing from the context, so replace mode clears and refills a
        // read-only collection in place.
        if(!ctx.MergeCollections&&prop.CanWrite)
            prop.Set(target,CreateCollection(source,prop.Type,elemType,ctx));
        else if(current!=null)
            TryMergeCollections(current,source,ctx);
        else if(prop.CanWrite)
            prop.Set(target,CreateCollection(source,prop.Type,elemType,ctx));
        return true;
    }

    private bool MergeDictionaryProperty(object target,Prop prop,IEnumerable source,
        MapContext ctx)
    {
        if(!TypeRules.Dictionary(prop.Type)) return false;
        var current=prop.Get(target);
        if(ReferenceEquals(current,source)) return true;
        // A new dictionary is built when the member is writable and either replace mode is on or
        // no dictionary exists yet. Otherwise an existing one is filled in place.
        if(prop.CanWrite&&(!ctx.MergeCollections||current==null))
            prop.Set(target,MapDictionary(source,prop.Type,ctx));
        else if(current!=null)
            TryMergeCollections(current,source,ctx);
        return true;
    }

    /// <summary>
    /// isNew skips the Mapped lookup that MapToType has already done for this key.
    /// </summary>
    private object MapCollection(IEnumerable source,Type targetType,MapContext ctx,
        bool isNew)
    {
        var elemType=CollectionTypes.Element(targetType);
        if(!targetType.IsArray) return CreateCollection(source,targetType,elemType,ctx,isNew);
        return CreateArray(source,elemType,ctx,isNew);
    }

    /// <summary>
    /// The dictionary is registered before it is filled, so values that refer back to the source
    /// dictionary receive this instance.
    /// </summary>
    private object MapDictionary(IEnumerable source,Type targetType,MapContext ctx)
    {
        var key=new MapKey(source,targetType);
        if(ctx.Mapped.TryGetValue(key,out var mapped)) return mapped;
        var target=(IDictionary)ObjectFactory.Create(targetType);
        ctx.Mapped[key]=target;
        ReplaceDictionary(target,source,ctx,
            CollectionTypes.DictionaryKey(targetType),
            CollectionTypes.DictionaryValue(targetType));
        return target;
    }

    /// <summary>
    /// Merges by position. Each existing element is merged in place when the item mapper can merge
    /// into it, and replaced with a freshly mapped item when it cannot. Extra source items are
    /// appended.
    /// </summary>
    private void MergeList(IList target,IEnumerable source,MapContext ctx,
        Type elemType)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        var mapper=new ItemMapper(this,elemType);
        var index=0;
        foreach(var item in source)
        {
            if(index<target.Count)
            {
                var current=target[index];
                target[index]=mapper.TryMerge(current,item,ctx)
                    ?current
                    :mapper.Map(item,ctx)!;
            }
            else
            {
                target.Add(mapper.Map(item,ctx));
            }

            index++;
            if(index>=ctx.CollectionLimit) break;
        }

        // Without KeepMissing, trailing elements the source did not reach are removed. For a
        // 5-item target and a 3-item source, items 4 and 5 go; with KeepMissing they stay, subject
        // to the trim below.
        if(!ctx.KeepMissing)
        {
            while(target.Count>index) target.RemoveAt(target.Count-1);
        }

        // KeepMissing can leave more elements than the limit allows, so the list is cut from the
        // end down to ctx.CollectionLimit.
        TrimList(target,ctx.CollectionLimit);
    }

    /// <summary>
    /// Matches elements by key instead of position, then rebuilds the list in source order. Target
    /// keys and source keys are read through the rule's separate selectors.
    /// </summary>
    private void MergeListByKey(IList target,IEnumerable source,MapContext ctx,
        Type elemType,CollectionRule rule)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        var mapper=new ItemMapper(this,elemType);
        var originals=target.Cast<object?>().ToArray();
        var matched=new HashSet<int>();
        // Each key maps to a queue of target indexes, so duplicate keys pair up in order. For a
        // target [A:1, B:2, C:1] and a source [x:1, y:3, z:1], x merges into A, y becomes a new
        // item and z merges into C, giving [A, Y, C].
        var buckets=new Dictionary<object,Queue<int>>();
        var result=new List<object?>(originals.Length);
        for(var index=0;index<originals.Length;index++)
        {
            var item=originals[index];
            if(item==null) continue;
            var key=rule.TargetKey(item);
            if(key==null) continue;
            if(!buckets.TryGetValue(key,out var queue))
            {
                queue=new Queue<int>();
                buckets.Add(key,queue);
            }
            queue.Enqueue(index);
        }

        foreach(var item in source)
        {
            // A null source item is passed to the mapper as null and its result is appended, so
            // the result keeps one entry per source position.
            if(item==null)
            {
                result.Add(mapper.Map(null,ctx));
                if(result.Count>=ctx.CollectionLimit) break;
                continue;
            }

            var key=rule.SourceKey(item);
            var used=false;
            if(key!=null&&buckets.TryGetValue(key,out var queue))
            {
                while(queue.Count>0)
                {
                    var index=queue.Dequeue();
                    if(!matched.Add(index)) continue;
                    var current=originals[index];
                    if(current==null) continue;
                    result.Add(mapper.TryMerge(current,item,ctx)?current:mapper.Map(item,ctx)!);
                    used=true;
                    break;
                }
            }

            if(!used) result.Add(mapper.Map(item,ctx)!);
            if(result.Count>=ctx.CollectionLimit) break;
        }

        // rule.KeepMissing appends unmatched originals after the mapped items, in their original
        // order and within the limit. In the example above, B is appended to give [A, Y, C, B].
        if(rule.KeepMissing)
        {
            for(var index=0;index<originals.Length;index++)
            {
                if(result.Count>=ctx.CollectionLimit) break;
                var item=originals[index];
                if(item!=null&&!matched.Contains(index)) result.Add(item);
            }
        }

        // The target is rebuilt only after all matching is finished, because the matching reads
        // from a snapshot of the original elements.
        target.Clear();
        foreach(var item in result) target.Add(item);
    }

    private static void TrimList(IList target,int limit)
    {
        while(target.Count>limit) target.RemoveAt(target.Count-1);
    }

    /// <summary>
    /// Clears the list and refills it with mapped items, stopping once ctx.CollectionLimit items
    /// have been added.
    /// </summary>
    private void ReplaceList(IList target,IEnumerable source,MapContext ctx,
        Type elemType)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        target.Clear();
        var mapper=new ItemMapper(this,elemType);
        foreach(var item in source)
        {
            target.Add(mapper.Map(item,ctx));
            if(target.Count>=ctx.CollectionLimit) return;
        }
    }

    private void ReplaceCollection(object target,IEnumerable source,MapContext ctx,
        Type elemType)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        CollectionHelper.Clear(target);
        AddItems(target,source,elemType,ctx);
    }

    /// <summary>
    /// Merges entries by mapped key: existing values are merged in place where possible and
    /// replaced otherwise. Without KeepMissing, target keys the source did not supply are removed
    /// afterwards.
    /// </summary>
    private void MergeDictionary(IDictionary target,IEnumerable source,
        MapContext ctx,Type keyType,Type valType)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        var keys=new ItemMapper(this,keyType);
        var values=new ItemMapper(this,valType);
        var targetType=target.GetType();
        // Sorted targets expose their Comparer, which is used below to decide which keys were
        // matched.
        var sorted=targetType.IsGenericType
            &&(targetType.GetGenericTypeDefinition()==typeof(SortedDictionary<,>)
            ||targetType.GetGenericTypeDefinition()==typeof(SortedList<,>));
        var comparerDescriptor=!ctx.KeepMissing&&sorted
            ?PropertyCache.Get(targetType)["Comparer"]:null;
        var comparer=comparerDescriptor?.Get(target);
        // With string keys and a StringComparer, matched keys are tracked in a set that uses the
        // same comparer the dictionary uses.
        var stringComparer=keyType==typeof(string)?comparer as StringComparer:null;
        // Otherwise matched keys are tracked by object reference. No tracking is needed when
        // KeepMissing skips removal.
        var matched=ctx.KeepMissing||stringComparer!=null?null:new HashSet<object>(ReferenceEqualityComparer.Instance);
        var matchedStrings=stringComparer==null?null:new HashSet<string>(stringComparer);

        var count=0;
        foreach(var entry in source)
        {
            if(TryReadDictionaryEntry(entry,out var sourceKey,out var sourceValue))
            {
                var key=keys.Map(sourceKey,ctx);
                if(key!=null)
                {
                    var current=target.Contains(key)?target[key]:null;
                    target[key]=values.TryMerge(current,sourceValue,ctx)
                        ?current
                        :values.Map(sourceValue,ctx);
                    matched?.Add(key);
                    matchedStrings?.Add((string)key);
                }
            }
            if(++count>=ctx.CollectionLimit) break;
        }

        // Keeping missing entries can leave more entries than the limit allows, so the dictionary
        // is trimmed and no removal pass runs.
        if(ctx.KeepMissing)
        {
            TrimDictionary(target,ctx.CollectionLimit);
            return;
        }

        if(matchedStrings!=null)
        {
            // Every matched key exists in the target, so equal counts mean nothing needs removing.
            if(matchedStrings.Count==target.Count) return;
            List<string>? obsolete=null;
            // Keys to remove are collected first, because removing while enumerating the Keys
            // collection is not allowed.
            foreach(string key in target.Keys)
                if(!matchedStrings.Contains(key)) (obsolete??=[]).Add(key);
            if(obsolete!=null) foreach(var key in obsolete) target.Remove(key);
            return;
        }

        var retained=false;
        // A quick scan finds out whether any target key is missing from the matched set before
        // doing the costlier removal work.
        foreach(var targetKey in target.Keys)
        {
            if(!matched!.Contains(targetKey))
            {
                retained=true;
                break;
            }
        }
        if(!retained) return;

        // Sorted dictionaries enumerate their keys in comparer order, so sorting the matched keys
        // with the same comparer allows a single merge-like sweep. Any target key with no equal
        // matched key at the sweep position is obsolete.
        if(comparer is IComparer typedComparer)
        {
            var keyComparer=Comparer<object>.Create(typedComparer.Compare);
            var matchedKeys=matched!.ToList();
            matchedKeys.Sort(keyComparer);
            var matchedIndex=0;
            List<object>? obsolete=null;
            foreach(var targetKey in target.Keys)
            {
                while(matchedIndex<matchedKeys.Count
                    &&keyComparer.Compare(matchedKeys[matchedIndex],targetKey)<0)
                    matchedIndex++;
                if(matchedIndex==matchedKeys.Count
                    ||keyComparer.Compare(matchedKeys[matchedIndex],targetKey)!=0)
                    (obsolete??=[]).Add(targetKey);
            }
            if(obsolete!=null) foreach(var key in obsolete) target.Remove(key);
            return;
        }

        // Unsorted targets are rebuilt from the matched keys only, with their current values, in
        // the enumeration order of the matched set.
        var retainedEntries=new List<DictionaryEntry>(matched!.Count);
        foreach(var key in matched) retainedEntries.Add(new DictionaryEntry(key,target[key]));
        target.Clear();
        foreach(var entry in retainedEntries) target[entry.Key]=entry.Value;
    }

    /// <summary>
    /// Removes the first entries in enumeration order until the count equals the limit. With 7
    /// entries and a limit of 5, the first two keys are removed.
    /// </summary>
    private static void TrimDictionary(IDictionary target,int limit)
    {
        var remove=target.Count-limit;
        if(remove<=0) return;
        List<object>? keys=null;
        foreach(var key in target.Keys)
        {
            (keys??=new(remove)).Add(key);
            if(keys.Count>=remove) break;
        }
        if(keys==null) return;
        foreach(var key in keys) target.Remove(key);
    }

    /// <summary>
    /// Clears the target and refills it. Entries that cannot be read, or whose mapped key is null,
    /// are skipped but still count toward the limit.
    /// </summary>
    private void ReplaceDictionary(IDictionary target,IEnumerable source,
        MapContext ctx,Type keyType,Type valType)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        target.Clear();
        var keys=new ItemMapper(this,keyType);
        var values=new ItemMapper(this,valType);
        var count=0;
        foreach(var entry in source)
        {
            if(TryReadDictionaryEntry(entry,out var sourceKey,out var sourceValue))
            {
                var key=keys.Map(sourceKey,ctx);
                if(key!=null) target[key]=values.Map(sourceValue,ctx);
            }
            if(++count>=ctx.CollectionLimit) return;
        }
    }

    /// <summary>
    /// Accepts a non-generic DictionaryEntry or any object that has Key and Value properties, such
    /// as KeyValuePair&lt;TKey, TValue&gt;.
    /// </summary>
    private static bool TryReadDictionaryEntry(object? entry,out object? key,out object? value)
    {
        if(entry is DictionaryEntry dictionaryEntry)
        {
            key=dictionaryEntry.Key;
            value=dictionaryEntry.Value;
            return true;
        }

        if(entry!=null)
        {
            var descriptors=PropertyCache.Get(entry.GetType());
            if(descriptors.TryGetValue("Key",out var keyDescriptor)
                &&descriptors.TryGetValue("Value",out var valueDescriptor))
            {
                key=keyDescriptor.Get(entry);
                value=valueDescriptor.Get(entry);
                return true;
            }
        }

        key=null;
        value=null;
        return false;
    }

    /// <summary>
    /// Registers the new collection before it is filled, so items that lead back to the source
    /// collection receive this same instance.
    /// </summary>
    private object CreateCollection(IEnumerable source,Type collectionType,
        Type elemType,MapContext ctx,bool isNew=false)
    {
        var key=new MapKey(source,collectionType);
        if(!isNew&&ctx.Mapped.TryGetValue(key,out var mapped)) return mapped;

        var collection=ObjectFactory.Create(collectionType);
        ctx.Mapped[key]=collection;
        AddItems(collection,source,elemType,ctx);
        return collection;
    }

    /// <summary>
    /// IList targets use Add directly. Any other collection uses the adder delegate from
    /// CollectionAdder for that collection and element type.
    /// </summary>
    private void AddItems(object collection,IEnumerable source,Type elemType,
        MapContext ctx)
    {
        var mapper=new ItemMapper(this,elemType);
        if(collection is IList list)
        {
            foreach(var item in source)
            {
                list.Add(mapper.Map(item,ctx));
                if(list.Count>=ctx.CollectionLimit) return;
            }
            return;
        }

        var add=CollectionAdder.Get(collection.GetType(),elemType);
        var count=0;
        foreach(var item in source)
        {
            add(collection,mapper.Map(item,ctx));
            if(++count>=ctx.CollectionLimit) return;
        }
    }

    /// <summary>
    /// Builds a new array no longer than the limit. For a 10-item list and a limit of 4, Capacity
    /// gives 4 and filling stops at index 4.
    /// </summary>
    private Array CreateArray(IEnumerable source,Type elemType,MapContext ctx,
        bool isNew=false)
    {
        var key=new MapKey(source,elemType.MakeArrayType());
        if(!isNew&&ctx.Mapped.TryGetValue(key,out var mapped)) return (Array)mapped;

        // Sources without a known count are buffered up to the limit first, because the array
        // length must be known before creation. Simple element types are converted during
        // buffering, which finishes the array without the item mapper.
        if(source is not ICollection)
        {
            var simple=TypeRules.Simple(elemType);
            var buffer=new List<object?>();
            foreach(var item in source)
            {
                buffer.Add(simple?Values.Convert(item,elemType):item);
                if(buffer.Count>=ctx.CollectionLimit) break;
            }
            if(simple)
            {
                var result=CollectionHelper.ToArray(buffer,elemType);
                ctx.Mapped[key]=result;
                return result;
            }
            // The buffer is an ICollection, so Capacity now reports its real count.
            source=buffer;
        }

        var array=Array.CreateInstance(elemType,Capacity(source,ctx.CollectionLimit));
        ctx.Mapped[key]=array;
        if(array.Length==0) return array;
        var mapper=new ItemMapper(this,elemType);
        var index=0;
        foreach(var item in source)
        {
            array.SetValue(mapper.Map(item,ctx),index++);
            if(index>=array.Length) break;
        }
        return array;
    }

    /// <summary>
    /// Non-ICollection sources report 0 here. CreateArray buffers such sources before calling
    /// Capacity.
    /// </summary>
    private static int Capacity(IEnumerable source,int limit)
    {
        return source is ICollection collection?Math.Min(collection.Count,limit):0;
    }

    /// <summary>
    /// Updates a fixed-length array by position. Source items beyond the array length or the limit
    /// are ignored, and elements past the end of the source keep their values. A 3-element array
    /// given 5 source items updates only indexes 0 to 2.
    /// </summary>
    private void UpdateArray(Array target,IEnumerable source,Type elemType,
        MapContext ctx)
    {
        ctx.Mapped.TryAdd(new MapKey(source,target.GetType()),target);
        if(target.Length==0) return;
        var mapper=new ItemMapper(this,elemType);
        var index=0;
        foreach(var item in source)
        {
            var current=target.GetValue(index);
            target.SetValue(mapper.TryMerge(current,item,ctx)?current:mapper.Map(item,ctx),index);
            index++;
            if(index>=target.Length) break;
            if(index>=ctx.CollectionLimit) return;
        }
    }
}
