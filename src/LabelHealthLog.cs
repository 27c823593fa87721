using System.Globalization;

namespace JalvaTec;

/// <summary>라벨출력기 상태 기록 — 데이터 폴더의 label-health.log에 시각과 한 줄을 덧붙인다(켜다 멈춤 등).
/// 기록이 실패해도 부른 쪽은 그대로 간다.</summary>
internal static class LabelHealthLog
{
    private static readonly object Gate = new();

    internal static string FilePath => Path.Combine(AppPaths.DataDir, "label-health.log");

    public static void Event(string text)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "  " + text.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
