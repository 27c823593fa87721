namespace JalvaTec;

/// <summary>협력사 링크 한 행.
/// partnerId: company.id.</summary>
internal sealed record CoLink(long PartnerId, string LinkId, string Link, string Pin, string Note, DateTime CreatedAt, DateTime? LastOrderAt);
