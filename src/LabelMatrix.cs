using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 자동매칭 미리보기의 표 한 줄. 반품 미리보기와 라벨 미리보기가 같은 표를 쓴다.
/// </summary>
/// <param name="Qty">납품처 순서대로 구해 온 수량.</param>
/// <param name="Total">이 품목의 주문 합계.</param>
/// <param name="Overlap">칸마다 가격표 묶음으로 덮어쓴 수량이 섞여 있었는지.</param>
internal sealed record LabelMatrixRow(LabelItem Item, int[] Qty, int Total, bool[]? Overlap = null)
{
    /// <summary>n번째 납품처 칸에 가격표 묶음 수량이 섞여 있었는가</summary>
    public bool OverlapAt(int n) => Overlap is { } o && n < o.Length && o[n];
    /// <summary>재고 칸에 넣을 글자 — 재고 표시와 합계</summary>
    public string StockCell => $"{LabelLogic.StockHead(Item.Stock)} / {Total}";
}

/// <summary>
/// 자동매칭 미리보기 창에 보일 표 — 납품처 목록(열)과 품목별 줄.
/// </summary>
internal sealed record LabelMatrix(List<string> Stores, List<LabelMatrixRow> Rows);
