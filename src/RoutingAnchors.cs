/*
 * Records for labelled, keyed page entries grouped under titled sections.
 */
namespace JalvaTec;

internal sealed record PageEntry(string Label, string Key);
internal sealed record PageSection(string Title, IReadOnlyList<PageEntry> Items);
