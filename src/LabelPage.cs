namespace JalvaTec;

/// <summary>라벨 한 장에 들어가는 글자(품명·원산지·일자·중량·납품처).</summary>
internal sealed record LabelPage(string ItemName, string Origin, string Date, string Weight, string Store);
