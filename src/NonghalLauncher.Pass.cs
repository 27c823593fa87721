using System.Text.Json;

namespace JalvaTec;

// 시작 통행증 보관 — 라이선스 서버가 준 통행증을 농할 프로그램이 읽는 자리(PassPath)에 그대로 둔다.
internal static partial class NonghalLauncher
{
    /// <summary>
    /// 응답의 "pass"(없으면 응답 전체)가 JSON 객체일 때만 통행증 파일을 바꾼다 — 반쯤 쓴 파일이 남지 않게 임시 파일에 쓴 뒤 옮긴다.
    /// </summary>
    internal static void ApplyPassResponse(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var pass = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("pass", out var p) ? p : doc.RootElement;
        if (pass.ValueKind != JsonValueKind.Object) return;
        Directory.CreateDirectory(Path.GetDirectoryName(PassPath)!);
        var temp = PassPath + ".tmp";
        File.WriteAllText(temp, pass.GetRawText());
        if (File.Exists(PassPath)) File.Replace(temp, PassPath, null);
        else File.Move(temp, PassPath);
    }
}
