/*
 * Immutable record of a campaign invitee with partner id and name; Link and Pin may be null.
 */
namespace JalvaTec;

internal sealed record GbLocalInvitee(string CampaignId, string InviteeId, long PartnerId, string PartnerName, string Kind, string? Link, string? Pin);
