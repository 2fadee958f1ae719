using System.Reflection;

namespace Common.Mapping;

/// <summary>
/// Cached reflection result for one property.
/// Stores the member info, typed accessors, and sequence element type.
/// </summary>
/// <param name="Name">Property name.</param>
/// <param name="Type">Property runtime type.</param>
/// <param name="Info">Reflection metadata.</param>
/// <param name="Get">Compiled getter.</param>
/// <param name="Set">Compiled setter, or a no-op when the property is read-only.</param>
/// <param name="CanWrite">True when the property has a public setter.</param>
/// <param name="ItemType">Element type for collections and dictionaries.</param>
internal sealed record Prop(
    string Name,
    Type Type,
    PropertyInfo Info,
    Func<object, object?> Get,
    Action<object, object?> Set,
    bool CanWrite,
    Type? ItemType);
