namespace JalvaTec;

/// <summary>엑셀 가져오기의 한 칸: 키, 화면 이름, 첫 행 제목으로 알아볼 표현들, 꼭 있어야 하는지.</summary>
internal sealed record ImportField(string Key, string Label, IReadOnlyList<string> Aliases, bool Required = false);
