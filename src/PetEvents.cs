namespace JalvaTec;

/// <summary>펫에게 알리는 신호 — 저장(매출·매입)과 순간 반응(발행·수금·계산…). 어느 스레드에서 불러도 된다.</summary>
internal static class PetEvents
{
    internal static event Action<PetSaveKind>? Saved;
    internal static event Action<PetMoment>? Moment;

    internal static void NotifySaved(PetSaveKind kind) => Saved?.Invoke(kind);

    internal static void NotifyMoment(PetMoment moment) => Moment?.Invoke(moment);

    /// <summary>말풍선·상태 줄에 쓰는 저장 종류 이름.</summary>
    internal static string KindName(PetSaveKind kind) => kind == PetSaveKind.Sale ? "매출" : "매입";
}
