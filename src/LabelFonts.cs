namespace JalvaTec;

using System.Collections.Concurrent;
using System.Drawing;

/// <summary>
/// 라벨 미리보기·전용 폼 폰트 — 1픽셀 차이는 사람 눈에 거의 안 보이므로 공유 캐시로
/// 크기/굵기별 폰트를 재사용한다(등록 밀림/단가 외 UI 재그리기 비용 절감).
/// 공유 폰트 — 절대 Dispose 하지 말 것.
/// </summary>
internal static class LabelFonts
{
    private static readonly ConcurrentDictionary<(string Family, int DecPt, FontStyle Style), Font> Cache = new();

    public static Font Get(float pt, FontStyle style = FontStyle.Regular, string family = "맑은 고딕")
    {
        // The key is the clamped size in tenths of a point. So 11.5pt gives 115, and 100pt shares
        // the 72pt (720) entry.
        var dec = (int)System.Math.Round(System.Math.Clamp(pt, 6f, 72f) * 10f);
        return Cache.GetOrAdd((family, dec, style), k => new Font(k.Family, k.DecPt / 10f, k.Style));
    }
}
