/*
 * Match result; found only when Source and NestedName are both set.
 */
namespace Common.Mapping;

internal readonly record struct FlattenMatch(Prop? Source, string? NestedName, Prop? Nested) {
    public bool Found => Source is not null && NestedName is not null;
}
