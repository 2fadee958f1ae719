namespace Common.Mapping;

/// <summary>
/// Holds per-graph state for nested mapping: tracks visited references,
/// the nesting depth and objects already produced for a target type.
/// </summary>
internal sealed class MapContext(MapOptions? options = null)
{
    public readonly MapOptions? Options = options;

    private HashSet<RefPair>? _seen;

    // Objects already produced for a source and target type.
    public readonly Dictionary<MapKey, object?> Mapped = new();

    // Safety budget for nested object graphs.
    public int Depth;

    // Tracks source-destination pairs that are still being populated in the current stack.
    public bool Visit(object target, object source) => (_seen ??= []).Add(new(target, source));

    /// <summary>
    /// A null Options object means every flag below takes its default. Merging, flattening and
    /// bridging default to on, while entity navigation and keep-missing default to off.
    /// </summary>
    public bool EntityNavigation => Options?.EntityNavigation ?? false;

    public bool MergeCollections => Options?.MergeCollections ?? true;

    public bool KeepMissing => Options?.KeepMissing ?? false;

    public bool Flattening => Options?.Flattening ?? true;

    public bool BridgeCollections => Options?.BridgeCollections ?? true;

    public int CollectionLimit => Options?.CollectionLimit ?? int.MaxValue;

    public Func<string, string>? NameNormalizer => Options?.NameNormalizer;

    public bool ConventionEnabled(MapConfig config)
    {
        // An unset flag means enabled. Convention stays on unless either the options or the config
        // sets it to false.
        if (Options?.UseConvention == false || config.UseConvention == false)
            return false;

        return true;
    }

    public bool Allows(MapConfig config, string member)
    {
        if (Options?.Allows(member) == false)
            return false;

        // A null Included list allows every member that the options have not refused.
        return config.Included is null || Names.Contains(config.Included, member, NameNormalizer);
    }

    public bool IsIgnored(string member) => Options?.IsIgnored(member) ?? false;

    public bool Enter()
    {
        // Each successful Enter must be paired with one Exit, or Depth drifts.
        if (Depth >= (Options?.MaxDepth ?? MapOptions.DefaultMaxDepth))
            return false;

        Depth++;
        return true;
    }

    public void Exit() => Depth--;

    /// <summary>
    /// With no options or an unrecognized mode, the per-member configured choice decides.
    /// </summary>
    public bool WriteNull(bool configured) => Options?.Nulls switch
    {
        NullMode.Ignore => false,
        NullMode.Overwrite => true,
        _ => configured
    };
}
