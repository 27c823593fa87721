namespace JalvaTec;

/// <summary>
/// 입금 내역이 이 시스템에 들어온 경로와 그 원문 · 파일, 날짜들, 수정 여부, 지문.
/// </summary>
internal sealed record PaymentSource(
    long PaymentId,
    string InputKind,
    string RawText,
    string FilePath,
    DateTime ActualDate,
    DateTime BookedDate,
    DateTime RecordedAt,
    bool Edited,
    string Fingerprint)
{
    /// <summary>입력 구분으로 보이는 글. 수정된 것이면 따로 표시한다.</summary>
    public string Label => Edited ? "자동(수정)" : "자동";
}
