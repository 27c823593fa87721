using System;

namespace JalvaTec;

// 라벨 규격 프리셋을 한 곳에 모은다.
// MarginLeft / MarginTop 은 값으로 굳히지 않는다. A4 규격지는 칸들을 가운데에 놓도록
// 남는 폭·높이의 절반을 가장자리로 잡고, 롤은 가장자리를 두지 않는다.
internal static class LabelPaperPresets
{
    internal sealed record Preset(string Title, bool Sheet, float W, float H, int Cols, int Rows, float GapX, float GapY)
    {
        /// <summary>
        /// Sheets are centred on A4 (210×297 mm). For 3×7 at 63.5×38.1 mm with a 2.5 mm gap: left =
        /// (210 − 190.5 − 5) / 2 = 7.25, which rounds to 7.2. Top ≈ (297 − 266.7) / 2 ≈ 15.2.
        /// Math.Max clamps the margin to 0 when the cells are wider than the page, and rolls always
        /// get 0.
        /// </summary>
        public float MarginLeft => Sheet ? (float)Math.Round(Math.Max(0, (210 - Cols * W - (Cols - 1) * GapX) / 2), 1) : 0;
        /// <summary>
        /// No preset sets GapY, so the top margin is half of the height the rows leave free.
        /// </summary>
        public float MarginTop => Sheet ? (float)Math.Round(Math.Max(0, (297 - Rows * H - (Rows - 1) * GapY) / 2), 1) : 0;
    }

    // 용지 셋트의 '가로, 세로' 만큼 칸을 짠다(3, 7 = 3칸씩 7줄).
    private static Preset A4(int cols, int rows, float w, float h, float gx = 2.5f) =>
        new($"A4 {cols * rows}칸  ({cols}×{rows}, {w:0.#}×{h:0.#}mm)", true, w, h, cols, rows,
            cols > 1 ? gx : 0, 0);

    /// <summary>전면 출력에 쓰는 셋트: A4 한 장에 깐 칸 수.</summary>
    public static readonly Preset[] Sheets =
    [
        A4(1, 2, 199.6f, 143.5f, 2.5f),
        A4(2, 2, 99.1f, 139, 2.5f),
        A4(2, 3, 99.1f, 93.1f, 2.5f),
        A4(2, 4, 99.1f, 67.7f, 2.5f),
        A4(2, 5, 99.1f, 57, 2.5f),
        A4(2, 6, 99.1f, 46.6f, 2.5f),
        A4(2, 7, 99.1f, 38.1f, 2.5f),
        A4(2, 8, 99.1f, 33.9f, 2.5f),
        A4(3, 6, 63.5f, 46.6f, 2.5f),
        A4(3, 7, 63.5f, 38.1f, 2.5f),
        A4(3, 8, 63.5f, 33.9f, 2.5f),
        A4(4, 10, 48.5f, 25.4f, 0),
        A4(5, 13, 38.1f, 21.2f, 2.5f),
    ];

    // 연속 감열지는 폭을 찢지 않으니 한 칸뿐이다.
    private static Preset Roll(float w, float h) => new($"{w:0.#}×{h:0.#}mm", false, w, h, 1, 1, 2, 0);

    // 롤은 자주 쓰는 것만.
    public static readonly Preset[] Rolls =
    [
        Roll(40, 30),
        Roll(50, 30),
        Roll(48, 58),
        Roll(58, 40),
        Roll(60, 40),
        Roll(70, 50),
        Roll(80, 50),
        Roll(100, 70),
        Roll(100, 100),
        Roll(100, 150),
    ];
}
