/*
 * Declares immutable records describing a legal template's input fields and its signing parties.
 */
namespace JalvaTec;

internal sealed record LegalField(string Key, string Label, LegalFieldKind Kind = LegalFieldKind.Text, string Section = "", string Default = "", string[]? Options = null);
internal sealed record LegalParty(string Role, bool Required = true, bool Signs = true);
