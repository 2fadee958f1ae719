/*
 * Holds a source path from Names.Parse; Nested saves its Text for later Keep calls.
 */
namespace Common.Mapping;

internal sealed record SourcePath(string Text, string[] Parts);
