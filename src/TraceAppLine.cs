namespace JalvaTec;

/// <summary>이력신고 QR의 한 줄 — No는 QR 안의 1부터 세는 순서, PartName은 형식2(2.)에서 비어 있다.</summary>
sealed record TraceAppLine(int No, string Trace, string PartName, string PartCode, decimal Kg);
