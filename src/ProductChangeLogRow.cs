namespace JalvaTec;

/// <summary>
/// 카탈로그 편집(거래처/품명 수정/삭제/병합/단가수정/옵션변경) 감사 로그.
/// </summary>
internal sealed record ProductChangeLogRow(
    DateTime ChangedAt, string Source, string FieldName,
    string OldValue, string NewValue, string Context);
