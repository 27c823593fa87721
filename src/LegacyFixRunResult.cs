namespace JalvaTec;

/// <summary>
/// 판매틀 자료 보정·옛 단가 이력 넣기 한 번의 결과 — 성공 여부, 보여 줄 글, 보정 전 백업 경로, 보정 결과(없으면 null),
/// 넣은 단가 이력 줄 수.
/// </summary>
internal sealed record LegacyFixRunResult(bool Ok, string Message, string BackupPath, LegacyFixApplyOutcome? Outcome, int Added);
