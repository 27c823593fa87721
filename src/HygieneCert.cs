namespace JalvaTec;

/// <summary>위생교육 이수 기록 한 건(hygiene_certs) — 해·종류(정기/신규)마다 지금 것 하나. DocId는 서류함의 수료증(0 = 기록만).</summary>
internal sealed record HygieneCert(long Id, int Year, string Kind, string DoneDate, string Org, decimal Hours, long DocId, string Note);
