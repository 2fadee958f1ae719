/*
 * Scored match result; found only when Source and ItemName are both set.
 */
namespace Common.Mapping;

internal readonly record struct BridgeMatch(Prop? Source, string? ItemName, Prop? Linked, int Score) {
    public bool Found => Source is not null && ItemName is not null;
}
