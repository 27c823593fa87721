/*
 * Immutable record of one note on a partner, with a date string, follow-up text and a done flag.
 */
namespace JalvaTec;

internal sealed record PartnerNote(long Id, long PartnerId, string NoteDate, string Kind, string Content, string FollowUp, bool Done);
