/*
 * Edits one partner's unit price list, choosing the sale or purchase list from the partner's kind.
 * The grid is a read-only view that is reloaded from the database after every change, and edit and
 * delete find their record through the hidden Id column. Single entries are edited in
 * `PartnerPriceEditForm` and saved here. Filling from recent prices takes past transaction prices,
 * drops products already listed or inactive through the static filter, and saves each remaining
 * one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 거래처(매출처/매입처)별 품목 단가표. 거래처 종류로 매출/매입 가격표를 정해 품목 단가를 추가·수정·삭제하고,
/// 과거 거래의 최근 단가로 아직 가격표에 없는 품목을 한 번에 채운다.
/// </summary>
internal sealed class PartnerPriceForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly Partner _partner;
    private readonly TransactionKind _kind;
    private readonly DataGridView _grid = UiHelpers.Grid("PartnerPrice");
    private readonly Label _count = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(10, 9, 0, 0) };

    public PartnerPriceForm(AppDb db, Partner partner)
    {
        _db = db;
        _partner = partner;
        // A `Store` partner uses the sale list, and every other kind uses the purchase list; the
        // title, help text and all database calls follow this choice.
        _kind = partner.Kind == PartnerKind.Store ? TransactionKind.Sale : TransactionKind.Purchase;
        var kindKo = partner.Kind == PartnerKind.Store ? "매출처" : "매입처";
        Text = $"{partner.Name} 가격표 ({kindKo})";
        Size = new Size(820, 560);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        // Row one holds the title and help (auto height), row two the 48-pixel button bar, and the
        // grid takes the rest.
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(14) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(main);

        var title = new StandardIconLabel
        {
            Text = $"💲 {partner.Name} 가격표",
            AutoSize = true,
            Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
        };
        var help = new StandardIconLabel
        {
            Text = $"여기에 등록한 단가는 {(partner.Kind == PartnerKind.Store ? "매출" : "매입")} 입력(자동)에서 이 거래처를 선택하면 단가에 가장 먼저 채워집니다.",
            AutoSize = true,
            Font = new Font("맑은 고딕", 9f),
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(2, 4, 0, 4),
        };
        var titleWrap = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        titleWrap.Controls.Add(title);
        titleWrap.Controls.Add(help);
        main.Controls.Add(titleWrap, 0, 0);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var addBtn = UiHelpers.PrimaryButton("+ 품목 추가");
        addBtn.Click += (_, _) => EditPrice(null);
        var edBtn = UiHelpers.SoftButton("수정");
        edBtn.Click += (_, _) => EditSelected();
        var rmBtn = UiHelpers.SoftButton("삭제");
        rmBtn.Click += (_, _) => DeleteSelected();
        var recentBtn = UiHelpers.SoftButton("📥 최근단가로 채우기");
        recentBtn.Click += (_, _) => FillFromRecent();
        var exBtn = UiHelpers.SoftButton("엑셀");
        exBtn.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, $"{partner.Name}_가격표", false);
        var closeBtn = UiHelpers.SoftButton("닫기");
        // Close reports OK; it is also the accept button, so Enter closes the form.
        closeBtn.Click += (_, _) => DialogResult = DialogResult.OK;
        bar.Controls.AddRange([addBtn, edBtn, rmBtn, recentBtn, exBtn, closeBtn, _count]);
        main.Controls.Add(bar, 0, 1);

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Each tuple is column name, header, width and a right-align flag; columns are sized by
        // hand, and only Product is switched to fill afterwards.
        foreach (var (col, head, w, right) in new (string, string, int, bool)[]
        {
            ("Id", "ID", 5, false),   // 숨김 칸 — 표의 최소 폭(5)보다 좁게는 못 잡는다
            ("Product", "품목", 200, false),
            ("Spec", "규격", 90, false),
            ("Grade", "등급", 70, false),
            ("Unit", "단위", 60, false),
            ("Price", "단가", 100, true),
            ("Memo", "메모", 130, false),
            ("Updated", "수정일", 90, false),
        })
        {
            var c = new DataGridViewTextBoxColumn { Name = col, HeaderText = head, Width = w };
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; // 가격 계열 오른쪽 정렬
            _grid.Columns.Add(c);
        }
        // The hidden Id column is the key that edit and delete read from the current row.
        _grid.Columns["Id"].Visible = false;
        _grid.Columns["Product"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellDoubleClick += (_, _) => EditSelected();
        main.Controls.Add(_grid, 0, 2);

        AcceptButton = closeBtn;
        LoadRows();
    }

    private void LoadRows()
    {
        // Each call clears and rebuilds every row, so the count always matches the list just
        // fetched.
        _grid.Rows.Clear();
        var list = _db.GetPartnerPrices(_partner.Id, _kind);
        // The price is shown as formatted money text and the update time as a date only, so cell
        // values are display strings rather than numbers.
        foreach (var x in list)
            _grid.Rows.Add(x.Id, x.ProductName, x.Spec, x.Grade, x.Unit, UiHelpers.Money(x.UnitPrice), x.Memo, x.UpdatedAt.ToString("yyyy-MM-dd"));
        _count.Text = $"{list.Count}개 품목";
    }

    private void EditSelected()
    {
        // With no current row or no id this does nothing silently, unlike delete, which shows a
        // message.
        if (_grid.CurrentRow?.Cells["Id"].Value == null) return;
        var id = Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value);
        // The record is fetched again from the database rather than read from the grid; if it no
        // longer exists, null is passed, which is the same call the add button makes.
        var existing = _db.GetPartnerPrices(_partner.Id, _kind).FirstOrDefault(x => x.Id == id);
        EditPrice(existing);
    }

    private void EditPrice(PartnerPrice record)
    {
        using var dlg = new PartnerPriceEditForm(_db, _partner, _kind, record);
        // Nothing is saved unless the editor returns OK; on OK its `Value` is saved and the grid
        // reloaded.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.SavePartnerPrice(dlg.Value);
        LoadRows();
    }

    private void DeleteSelected()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value == null) { MessageBox.Show(this, "삭제할 품목을 먼저 선택하세요.", "가격표"); return; }
        var id = Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value);
        // The product name is used only in the confirmation text.
        var product = Convert.ToString(_grid.CurrentRow.Cells["Product"].Value);
        if (MessageBox.Show(this, $"'{product}' 단가를 가격표에서 삭제할까요?", "가격표 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.DeletePartnerPrice(id);
        LoadRows();
    }

    /// <summary>
    /// 최근단가로 가격표 채우기: 과거 거래에 실제로 입력했던 단가 중 가장 최근(GetPartnerRecentProductPrices)을
    /// 아직 가격표에 없는 품목을 대상으로 한 번에 등록한다(이미 등록된 품목은 건드리지 않는다 — 덮어쓰기 방지).
    /// </summary>
    private void FillFromRecent()
    {
        var recent = _db.GetPartnerRecentProductPrices(_partner.Id, _kind);
        if (recent.Count == 0) { MessageBox.Show(this, "이 거래처와의 과거 거래 단가가 없습니다.\n먼저 [+ 품목 추가]로 직접 등록하세요.", "최근단가로 채우기"); return; }

        var existing = _db.GetPartnerPrices(_partner.Id, _kind);
        // Listed entries with a product id are matched by id, and those with id 0 by name; the
        // filter applies the same split to recent rows.
        var existingPids = existing.Where(x => x.ProductId > 0).Select(x => x.ProductId).ToHashSet();
        var existingNames = existing.Where(x => x.ProductId == 0).Select(x => x.ProductName).ToHashSet();
        // The full product list lets the filter recognise inactive products.
        var targets = FilterRecentForPriceList(recent, existingPids, existingNames, _db.GetProducts("")); // 단종 품목은 추가 후보에서 뺀다
        if (targets.Count == 0) { MessageBox.Show(this, "이미 가격표에 모두 등록되어 있습니다.\n(기존 단가를 바꾸려면 해당 품목을 더블클릭해 수정하세요.)", "최근단가로 채우기"); return; }
        if (MessageBox.Show(this, $"과거 거래에서 찾은 {targets.Count}개 품목의 최근 단가를 가격표에 추가할까요?\n(이미 등록된 품목은 건드리지 않습니다.)",
            "최근단가로 채우기", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Each target is saved as a copy whose memo is replaced with a fixed marker text, whatever
        // memo the recent row carried.
        foreach (var t in targets)
            _db.SavePartnerPrice(t with { Memo = "최근단가" });
        LoadRows();
        MessageBox.Show(this, $"{targets.Count}개 품목을 추가했습니다.", "최근단가로 채우기");
    }

    /// <summary>최근단가 채우기의 <b>저장 대상</b> 거르기: ProductId가 단종(<paramref name="allProducts"/>의 <c>IsActive</c>==false)인 행, 그리고 이미 가격표에 있는 품목은 뺀다. 대상이 없으면 빈 목록. 순수/정적 함수다. <see cref="PartnerPrice.ProductId"/>가 0인(ProductName만 가진) 행은 단종 여부를 따질 수 없으니 이름으로만 거른다.</summary>
    internal static List<PartnerPrice> FilterRecentForPriceList(IEnumerable<PartnerPrice> recent, HashSet<long> existingPids, HashSet<string> existingNames, IEnumerable<Product> allProducts)
    {
        // Ids of products whose `IsActive` is false; a product missing from the list is not
        // treated as inactive.
        var inactive = allProducts.Where(p => !p.IsActive).Select(p => p.Id).ToHashSet();
        // A row with id 0 or less skips the inactive test and is matched by name, and a positive
        // id is matched by id. Example: recent rows P5 (active, unlisted), P7 (inactive), P9
        // (listed), and two id-0 rows named X (listed by name) and Y give [P5, Y].
        return recent.Where(r => r.ProductId <= 0 || !inactive.Contains(r.ProductId)).Where(r => r.ProductId > 0 ? !existingPids.Contains(r.ProductId) : !existingNames.Contains(r.ProductName)).ToList();
    }

}
