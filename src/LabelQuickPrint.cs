using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using JalvaTec;
using QRCoder;

namespace JalvaTec;

/// <summary>
/// 라벨 출력 창 — 품목을 새로 고르는 게 아니라 **다른 일에서 넘어온 품목**을 이어받는다.
/// 불러오기·일괄수정·청구서에서 내보낸 뒤 “라벨도 출력” 하고 싶을 때 쓴다.
/// 품목 등록 창에 올릴 자리가 없어서 따로 띄우는 전용 창이고, 라벨 만들기 패널 전체를
/// 그대로 쓴다(모드·너비·글꼴·기본값 기억을 여기서도 다시 만들지 않는다).
/// </summary>
internal sealed class LabelQuickPrintForm : Form
{
    /// <summary>products: 넘어온 품목(연결된 것만), qty: 품목별 수량</summary>
    internal LabelQuickPrintForm(AppDb db, IEnumerable<Product> products, IReadOnlyDictionary<long, decimal>? qty = null)
    {
        Text = "라벨 출력";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 680);
        MinimizeBox = false; // 등록 창 옆에 띄우는 보조창 — 주기능 창이 아니다
        BackColor = Color.White;
        Controls.Add(new LabelQuickPrintPanel(db, products, qty) { Dock = DockStyle.Fill });
    }

    /// <summary>넘어온 (품목id, 수량) 목록에서 — 품목별로 수량을 합치고 — 라벨 출력 창을 띄운다.
    /// useQty=false(품목수 기준)면 품목당 1장씩. 연결된 품목이 하나도 없으면 알리고 끝.
    /// 같은 품목이 여러 줄에 걸칠 수 있다</summary>
    internal static void OpenFor(IWin32Window? owner, AppDb db, IEnumerable<(long productId, decimal qty)> lines, bool useQty)
        => OpenFor(owner, db, lines.Select(l => (l.productId, l.qty, 0m)), useQty);

    /// <summary>위와 같되, 줄마다 **그 줄의 실제 판매가**(discountPrice > 0 일 때만 쓴다)를 함께
    /// 넘긴다. 넘어온 가격이 지금 단가와 다른 품목은 기본값 카드만 그 가격으로 차린다.
    /// 넘어온 가격이 지금 단가와 같거나, "오늘" 당일 할인이 지금 단가를 바꾼 값과 **같으면**
    /// 기본값을 건드리지 않는다.</summary>
    internal static void OpenFor(IWin32Window? owner, AppDb db, IEnumerable<(long productId, decimal qty, decimal discountPrice)> lines, bool useQty)
    {
        var (products, qty) = Collect(db, lines, useQty);
        if (products.Count == 0)
        {
            MessageBox.Show(owner, "품목이 연결된 행이 없습니다. 품목을 연결한 뒤 다시 해 주세요.", "라벨 출력");
            return;
        }

        // Disposed once the modal dialog closes.
        using var f = new LabelQuickPrintForm(db, products, qty);
        f.ShowDialog(owner);
    }

    /// <summary>줄 목록에서 라벨에 넣을 품목(품목별 한 번, 줄 순서)과 품목별 수량을 꺼낸다 —
    /// useQty=false(품목수 기준)면 수량은 품목당 1로 둔다. 불러오기·일괄수정·청구서 합산이
    /// 모두 이 규칙을 쓴다. 판매가 정보는 넘기지 않으니 지금 단가 그대로 둔다</summary>
    internal static (List<Product> Products, Dictionary<long, decimal> Qty) Collect(
        AppDb db, IEnumerable<(long productId, decimal qty)> lines, bool useQty)
        => Collect(db, lines.Select(l => (l.productId, l.qty, 0m)), useQty);

    /// <summary>위와 같되 줄마다 판매가도(discountPrice) 받는다 — 0 이하 = 판매가 정보 없음.
    /// 품목별로 마지막 줄의 판매가를 쓰고, 그 가격이 기본값을 덮어야 할 때만 라벨 기본값 카드를
    /// 그 가격으로 차린다</summary>
    internal static (List<Product> Products, Dictionary<long, decimal> Qty) Collect(
        AppDb db, IEnumerable<(long productId, decimal qty, decimal discountPrice)> lines, bool useQty)
    {
        var qty = new Dictionary<long, decimal>();
        var price = new Dictionary<long, decimal>();
        var ids = new List<long>();
        foreach (var (productId, q, dp) in lines)
        {
            // Unlinked lines (id 0 or less) are skipped. Nonpositive quantities are dropped only
            // when counting by quantity, so a zero-quantity line still yields one label in
            // per-item mode.
            if (productId <= 0 || (useQty && q <= 0)) continue;
            // A separate id list keeps the order of first appearance, so products come out in line
            // order even when an item repeats.
            if (!qty.ContainsKey(productId)) { ids.Add(productId); qty[productId] = 0m; }
            // Lines (7, 2) and (7, 3) give quantity 5 for item 7 by quantity, or 1 per item
            // otherwise.
            qty[productId] = useQty ? qty[productId] + q : 1m;
            // Later positive prices overwrite earlier ones, so the last line with a price wins for
            // each item.
            if (dp > 0) price[productId] = dp;
        }
        // Ids that GetProduct cannot resolve are dropped here but keep their entry in qty. The
        // `with` copy changes only the card's default and leaves the fetched product as it was.
        var products = ids.Select(db.GetProduct).OfType<Product>()
            .Select(p => price.TryGetValue(p.Id, out var dp) && !IsTodayDiscounted(db, p, dp)
                ? p with { DefaultSalePrice = dp } : p).ToList();
        return (products, qty);
    }

    /// <summary>넘어온 가격이 기본값을 덮을 필요가 없는 값인가 — 지금 단가와 같거나,
    /// "오늘" 당일 할인이 지금 단가를 바꾼 값과 같으면 true(→ 기본값 그대로).
    /// 지금 단가가 0 이하면 false</summary>
    private static bool IsTodayDiscounted(AppDb db, Product p, decimal linePrice)
    {
        // Exact decimal comparison: 1000 and 1000.00 are equal, but any other difference overrides
        // the default.
        if (linePrice == p.DefaultSalePrice) return true; // price==DefaultSalePrice == 단가 그대로 — 할인가가 아니니 덮지 않는다
        if (p.DefaultSalePrice <= 0) return false;
        var (disc, dd) = PriceDiscounts.Apply(db, DateTime.Today, 0, p, p.DefaultSalePrice);
        // The price counts as today's discount only when Apply returns a non-null second value and
        // its price matches the line exactly.
        return dd is not null && disc == linePrice;
    }
}

/// <summary>미리보기 — 이미지를 비율대로 줄여 가운데 맞춰 그리고,
/// 설명(Note)이 있으면 그 아래에 한 줄로 찍는다</summary>
internal sealed class PreviewBox : Panel
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Image { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Note { get; set; } = "";

    public PreviewBox()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var img = Image;
        // Below 20 pixels the 10-pixel margins leave no room and the scale would be zero or
        // negative.
        if (img is null || Width < 20 || Height < 20) return;
        // A 400×300 box with an 800×600 image gives min(380/800, 280/600) = 0.4667, drawn at
        // 373×280.
        var scale = Math.Min((Width - 20f) / img.Width, (Height - 20f) / img.Height);
        var w = img.Width * scale;
        var h = img.Height * scale;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        if (Note.Length > 0)
        {
            // 설명이 달린 이미지는 아래 여백(44)을 남긴다 — 설명 줄이 밑에서 잘리지 않게
            var scale2 = Math.Min((Width - 20f) / img.Width, (Height - 44f) / img.Height);
            // If the box is 44 pixels high or less, the margin-only scale is kept.
            if (scale2 > 0) { scale = scale2; w = img.Width * scale; h = img.Height * scale; }
        }
        // The top is fixed at 10 so the note at 14 + h sits 4 pixels under the image.
        e.Graphics.DrawImage(img, (Width - w) / 2, 10f, w, h);
        if (Note.Length > 0)
            TextRenderer.DrawText(e.Graphics, Note, Font,
                new Rectangle(4, (int)(14f + h), Width - 8, 24),
                UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        // The panel disposes whatever image it holds, so a caller must not keep using that image
        // afterwards.
        if (disposing) Image?.Dispose();
        base.Dispose(disposing);
    }
}
