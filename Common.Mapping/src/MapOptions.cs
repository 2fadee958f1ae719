namespace Common.Mapping;

/// <summary>
/// Defines per-engine or per-operation mapping behavior.
/// </summary>
public sealed class MapOptions
{
    /// <summary>
    /// Per-pair rules scoped to this options instance, keyed by exact source and target types, so a
    /// rule for a base type does not apply to a derived type.
    /// </summary>
    private readonly Dictionary<(Type Source, Type Target), MapConfig> _configs = new();
    private Func<string, bool>? _ignore;
    private Func<string, bool>? _include;
    /// <summary>
    /// Records whether Depth was called, so ProjectionDepth can tell an explicit 32 from the
    /// default 32.
    /// </summary>
    private bool _depthConfigured;

    /// <summary>
    /// Runtime recursion bound used until Depth is called; Clear restores it.
    /// </summary>
    internal const int DefaultMaxDepth = 32;
    /// <summary>
    /// Projection stays shallower by default, since each nested level adds to the expression the
    /// query provider must translate.
    /// </summary>
    internal const int DefaultProjectionDepth = 8;

    /// <summary>
    /// Null value handling.
    /// </summary>
    public NullMode Nulls { get; private set; } = NullMode.Auto;

    /// <summary>
    /// Whether nested entity values are mapped recursively.
    /// </summary>
    public bool EntityNavigation { get; private set; }

    /// <summary>
    /// Whether target collection items are merged by identity.
    /// </summary>
    public bool MergeCollections { get; private set; } = true;

    /// <summary>
    /// Whether target entity collections are pruned after merging.
    /// </summary>
    public bool KeepMissing { get; private set; }

    /// <summary>
    /// Whether compatible member names are matched by convention.
    /// </summary>
    internal bool UseConvention { get; private set; } = true;

    /// <summary>
    /// Whether nested target objects can be read from flattened source names.
    /// </summary>
    public bool Flattening { get; private set; } = true;

    /// <summary>
    /// Whether collections of different types can use type converters.
    /// </summary>
    public bool BridgeCollections { get; private set; } = true;

    /// <summary>
    /// Maximum number of collection items translated during SQL projection.
    /// </summary>
    public int CollectionLimit { get; private set; } = int.MaxValue;

    /// <summary>
    /// Maximum recursion depth.
    /// </summary>
    public int MaxDepth { get; private set; } = DefaultMaxDepth;

    /// <summary>
    /// Custom name comparison normalizer.
    /// </summary>
    internal Func<string, string>? NameNormalizer { get; private set; }

    /// <summary>
    /// An explicit Depth call applies to projection too; otherwise projection uses the shallower
    /// default of 8 rather than the runtime default of 32.
    /// </summary>
    internal int ProjectionDepth => _depthConfigured ? MaxDepth : DefaultProjectionDepth;

    /// <summary>
    /// True only when no member filter, no custom name normalizer and no entity navigation is set
    /// and all convention features are on; any one change makes this false.
    /// </summary>
    internal bool ScalarConvention => _include is null && _ignore is null
        && UseConvention && Flattening && BridgeCollections
        && !EntityNavigation && NameNormalizer is null;

    /// <summary>
    /// Skips null source values.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions IgnoreNulls() { Nulls = NullMode.Ignore; return this; }

    /// <summary>
    /// Maps null source values to null target values.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions OverwriteNulls() { Nulls = NullMode.Overwrite; return this; }

    /// <summary>
    /// Replaces nested entities with null rather than mapping them.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions SkipEntityNavigation() { EntityNavigation = false; return this; }

    /// <summary>
    /// Enables nested entity navigation mapping.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions MapEntityNavigation() { EntityNavigation = true; return this; }

    /// <summary>
    /// Enables identity-preserving collection merging.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions MergeCollectionItems() { MergeCollections = true; return this; }

    /// <summary>
    /// Disables collection merging.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions ReplaceCollections() { MergeCollections = false; return this; }

    /// <summary>
    /// Keeps target collection members absent from the source collection.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions KeepMissingCollections() { KeepMissing = true; return this; }

    /// <summary>
    /// Removes target collection members absent from the source collection.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions RemoveMissingCollections() { KeepMissing = false; return this; }

    /// <summary>
    /// Configures the maximum number of collection items translated by ProjectTo.
    /// </summary>
    /// <param name="count">Maximum item count.</param>
    /// <returns>The same options.</returns>
    public MapOptions MaxItems(int count) { if (count < 1) throw new ArgumentOutOfRangeException(nameof(count)); CollectionLimit = count; return this; }

    /// <summary>
    /// Removes the collection projection cap.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions UnlimitedItems() { CollectionLimit = int.MaxValue; return this; }

    /// <summary>
    /// Enables or disables convention matching.
    /// </summary>
    /// <param name="enabled">Whether convention matching is enabled.</param>
    /// <returns>The same options.</returns>
    public MapOptions Convention(bool enabled = true) { UseConvention = enabled; return this; }

    /// <summary>
    /// Enables or disables flattening.
    /// </summary>
    /// <param name="enabled">Whether flattening is enabled.</param>
    /// <returns>The same options.</returns>
    public MapOptions Flatten(bool enabled = true) { Flattening = enabled; return this; }

    /// <summary>
    /// Enables or disables collection bridging.
    /// </summary>
    /// <param name="enabled">Whether collection bridging is enabled.</param>
    /// <returns>The same options.</returns>
    public MapOptions Bridge(bool enabled = true) { BridgeCollections = enabled; return this; }

    /// <summary>
    /// Uses a domain-specific member-name normalizer.
    /// </summary>
    /// <param name="normalize">Normalization function.</param>
    /// <returns>The same options.</returns>
    public MapOptions NormalizeNames(Func<string, string> normalize) { NameNormalizer = normalize ?? throw new ArgumentNullException(nameof(normalize)); return this; }

    /// <summary>
    /// Matches acronym-boundary variants such as UserID and UserId.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions FlexibleNames() { NameNormalizer = Names.Flexible; return this; }

    /// <summary>
    /// Restores exact and case-insensitive name matching.
    /// </summary>
    /// <returns>The same options.</returns>
    public MapOptions DefaultNames() { NameNormalizer = null; return this; }

    /// <summary>
    /// Maps only target members matched by a predicate.
    /// </summary>
    /// <param name="predicate">Target member-name predicate.</param>
    /// <returns>The same options.</returns>
    public MapOptions Only(Func<string, bool> predicate) { ArgumentNullException.ThrowIfNull(predicate); var previous = _include; _include = previous is null ? predicate : name => previous(name) || predicate(name); return this; }

    /// <summary>
    /// Maps only the named target members.
    /// </summary>
    /// <param name="targetMembers">Target member names.</param>
    /// <returns>The same options.</returns>
    public MapOptions Only(params string[] targetMembers) { var members = Names.Normalize(targetMembers); return members.Length == 0 ? this : Only(name => members.Any(member => Names.Match(name, member, NameNormalizer))); }

    /// <summary>
    /// Excludes target members matched by a predicate.
    /// </summary>
    /// <param name="predicate">Target member-name predicate.</param>
    /// <returns>The same options.</returns>
    public MapOptions Ignore(Func<string, bool> predicate) { ArgumentNullException.ThrowIfNull(predicate); var previous = _ignore; _ignore = previous is null ? predicate : name => previous(name) || predicate(name); return this; }

    /// <summary>
    /// Excludes the named target members.
    /// </summary>
    /// <param name="targetMembers">Target member names.</param>
    /// <returns>The same options.</returns>
    public MapOptions Ignore(params string[] targetMembers) { var members = Names.Normalize(targetMembers); return members.Length == 0 ? this : Ignore(name => members.Any(member => Names.Match(name, member, NameNormalizer))); }

    /// <summary>
    /// Sets the cycle-safety depth bound.
    /// </summary>
    /// <param name="maxDepth">Maximum depth.</param>
    /// <returns>The same options.</returns>
    public MapOptions Depth(int maxDepth) { if (maxDepth < 1) throw new ArgumentOutOfRangeException(nameof(maxDepth)); MaxDepth = maxDepth; _depthConfigured = true; return this; }

    /// <summary>
    /// Returns a fluent builder for a pair type.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <returns>A pair builder.</returns>
    public MapBuilder<TSource, TTarget> Configure<TSource, TTarget>() => new(this);

    /// <summary>
    /// Configures all maps for a pair.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="configure">Configuration action.</param>
    /// <returns>The same options.</returns>
    public MapOptions Configure<TSource, TTarget>(Action<MapBuilder<TSource, TTarget>> configure) { ArgumentNullException.ThrowIfNull(configure); configure(Configure<TSource, TTarget>()); return this; }

    /// <summary>
    /// Removes all options-local mapping rules.
    /// </summary>
    public void Clear() { _configs.Clear(); _ignore = null; _include = null; Nulls = NullMode.Auto; EntityNavigation = false; MergeCollections = true; KeepMissing = false; UseConvention = true; Flattening = true; BridgeCollections = true; CollectionLimit = int.MaxValue; NameNormalizer = null; MaxDepth = DefaultMaxDepth; _depthConfigured = false; }

    /// <summary>
    /// Removes options-local rules for one pair.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    public void Clear<TSource, TTarget>() => _configs.Remove((typeof(TSource), typeof(TTarget)));

    /// <summary>
    /// Returns null rather than an empty config, so callers can tell "no local rule" from "empty
    /// rule".
    /// </summary>
    internal MapConfig? Get(Type sourceType, Type targetType) => _configs.TryGetValue((sourceType, targetType), out var config) ? config : null;

    /// <summary>
    /// With no Only call every member is allowed; repeated Only calls are combined with OR, so each
    /// call widens the set instead of narrowing it.
    /// </summary>
    internal bool Allows(string member) => _include?.Invoke(member) ?? true;

    /// <summary>
    /// Ignore predicates are also combined with OR; a member is ignored if any registered predicate
    /// matches it.
    /// </summary>
    internal bool IsIgnored(string member) => _ignore?.Invoke(member) ?? false;

    /// <summary>
    /// Builds on the existing pair config, or on MapConfig.Empty, so successive builder calls
    /// accumulate instead of replacing each other.
    /// </summary>
    internal void Update(Type sourceType, Type targetType, Func<MapConfig, MapConfig> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        _configs[(sourceType, targetType)] = update(Get(sourceType, targetType) ?? MapConfig.Empty);
    }
}
