/*
 * Converts single values to one fixed target type. Whether that type is simple, object or neither
 * is worked out once in the constructor. Complex values fall back to the runtime's full mapping or
 * merging.
 */
namespace Common.Mapping;

internal readonly struct ItemMapper {
    private readonly MapRuntime _mapper;
    private readonly Type _targetType;
    private readonly bool _simple;
    private readonly bool _object;
    private readonly object? _default;

    public ItemMapper(MapRuntime mapper, Type targetType) {
        _mapper = mapper;
        _targetType = targetType;
        _simple = TypeRules.Simple(targetType);
        _object = targetType == typeof(object);
        _default = Values.Default(targetType);
    }

    /// <summary>
    /// Order matters: null yields the cached default (0 for int), simple targets convert, an object
    /// target passes simple sources through unchanged, and everything else is mapped by the
    /// runtime.
    /// </summary>
    public object? Map(object? source, MapContext ctx) =>
        source is null ? _default :
        _simple ? Values.Convert(source, _targetType) :
        _object && TypeRules.Simple(source.GetType()) ? source :
        _mapper.MapToType(source, _targetType, ctx);

    /// <summary>
    /// Returns false without touching the target in every case where Map would not hand off to the
    /// runtime, so callers can fall back to assigning the mapped value.
    /// </summary>
    public bool TryMerge(object target, object? source, MapContext ctx) {
        if (target is null || source is null || _simple || (_object && TypeRules.Simple(source.GetType()))) return false;
        _mapper.Merge(target, source, ctx);
        return true;
    }
}
