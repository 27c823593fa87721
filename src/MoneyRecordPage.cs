/*
 * Lists money records of one kind between two picked dates in a grid, with a count and totals line
 * beneath it, and opens dialogs to add, edit or reclassify them. LoadRows is the refresh path: the
 * constructor calls it last, and the search button, each saved edit and the dialogs that can
 * change data call it again, clearing and refilling the grid from AppDb. Only the "카드지출" kind gets
 * the import, mail and merchant buttons plus a right-click menu that changes VAT class or category
 * for all selected rows. The hidden Id column ties each grid row back to its stored record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PDFtoImage;
using QRCoder;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace JalvaTec;

sealed class MoneyRecordPage : UserControl
{
    private readonly AppDb _db;
    private readonly string _kind;
    private readonly DataGridView _grid = UiHelpers.Grid("MoneyRecord");
    /// <summary>
    /// The default range runs from three months ago to today; LoadRows uses only the Date part of
    /// both pickers, so the time of day is ignored.
    /// </summary>
    private readonly DateTimePicker _from = new() { Width = 112, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today.AddMonths(-3) };
    private readonly DateTimePicker _to = new() { Width = 112, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };

    public MoneyRecordPage(AppDb db, string kind, string title)
    {
        _db = db;
        _kind = kind;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);
        // Any kind other than the two named ones falls through to the default icon and
        // description.
        string toolbarTitle = kind switch { "카드지출" => "💳 " + title, "은행입출금" => "🏦 " + title, _ => "💸 " + title };
        string toolbarDesc = kind switch
        {
            "카드지출" => "카드지출 등록·수정(더블클릭) | 기간을 정해 조회하며 하단에 건수·합계가 표시됩니다.",
            "은행입출금" => "입출금 등록·수정(더블클릭) | 기간을 정해 조회하며 하단에 건수·합계가 표시됩니다.",
            _ => "비용 등록·수정(더블클릭) | 기간을 정해 조회하며 하단에 건수·합계가 표시됩니다."
        };

        // 툴바 — 좌: 제목·설명, 가운데: 기간·조회·등록, 우: 분류 관리
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle(toolbarTitle, toolbarDesc));
        var add = UiHelpers.ToolbarPrimaryButton("+ 등록");
        add.Click += (_, _) => EditRecord(null);
        var search = UiHelpers.ToolbarButton("조회");
        search.Click += (_, _) => LoadRows();
        _from.Margin = new Padding(0, 2, 2, 2);
        _to.Margin = new Padding(0, 2, 4, 2);
        bar.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 5, 2, 0) });
        bar.Controls.Add(_from);
        bar.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 5, 2, 0) });
        bar.Controls.Add(_to);
        bar.Controls.Add(search);
        bar.Controls.Add(add);
        var categories = UiHelpers.ToolbarButton("🗂 분류 관리");
        categories.Click += (_, _) => OpenCategoryManager();
        bar.Controls.Add(categories);
        if (kind == "카드지출")
        {
            var hometaxImport = UiHelpers.ToolbarButton("홈택스 카드 내역 가져오기");
            hometaxImport.TextImageRelation = TextImageRelation.ImageBeforeText;
            hometaxImport.ImageAlign = ContentAlignment.MiddleLeft;
            SiteShortcuts.AttachIcon(hometaxImport, SiteShortcuts.Hometax, 20);
            hometaxImport.Click += (_, _) =>
            {
                using var dlg = new HometaxHelperDialog(_db, false, null, null, 1);
                dlg.ShowDialog((IWin32Window?)FindForm() ?? this);
                // The grid is reloaded only when the dialog reports at least one imported file.
                if (dlg.ImportedFiles > 0) LoadRows();
            };
            bar.Controls.Add(hometaxImport);
            var cardMail = UiHelpers.ToolbarButton("📧 결제 메일 수집");
            cardMail.Click += (_, _) =>
            {
                using var dialog = new CardMailDialog(_db);
                dialog.ShowDialog((IWin32Window?)FindForm() ?? this);
                // Reloads whether or not the mail dialog collected anything.
                LoadRows();
            };
            bar.Controls.Add(cardMail);
            var merchants = UiHelpers.ToolbarButton("업체별 정리");
            merchants.Click += (_, _) => OpenMerchants("");
            bar.Controls.Add(merchants);
            // Multi-select lets the context menu below act on several rows in one step.
            _grid.MultiSelect = true;
            var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
            var vatMenu = new ToolStripMenuItem("공제 구분 변경");
            // Each menu item passes the second value of its pair to SetVatForSelected, so choosing
            // "공제" stores an empty VAT class.
            foreach (var (text, vat) in new[] { ("공제", ""), ("불공제", "불공제"), ("면세 매입", "면세매입") })
                vatMenu.DropDownItems.Add(text, null, (_, _) => SetVatForSelected(vat));
            menu.Items.Add(vatMenu);
            var catMenu = new ToolStripMenuItem("분류 변경");
            // 분류는 초기설정 목록과 카드 매입장부 가운데 하나를 바로 고를 수 있게 한다.
            catMenu.DropDownItems.Add("(불러오는 중)");
            // The list is rebuilt each time the submenu opens, so the placeholder shows only until
            // the first opening and later category changes are picked up.
            catMenu.DropDownOpening += (_, _) =>
            {
                catMenu.DropDownItems.Clear();
                foreach (var category in ExpenseLists.CategoryItems(_db, _kind))
                {
                    var name = category;
                    catMenu.DropDownItems.Add(name, null, (_, _) => SetCategoryForSelected(name));
                }
            };
            menu.Items.Add(catMenu);
            // Acts on the current row, not the whole selection; with no current row or no partner
            // it passes an empty string, the same as the toolbar button.
            menu.Items.Add("이 업체 정리", null, (_, _) => OpenMerchants(_grid.CurrentRow?.Cells["Partner"].Value?.ToString() ?? ""));
            _grid.ContextMenuStrip = menu;
            // Right-clicking a row outside the selection replaces the selection with that row and
            // moves the current cell to it, so the menu acts on the clicked row; right-clicking
            // inside an existing selection keeps all selected rows.
            _grid.CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !_grid.Rows[e.RowIndex].Selected) { _grid.ClearSelection(); _grid.Rows[e.RowIndex].Selected = true; _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells["Date"]; } };
        }
        layout.Controls.Add(bar, 0, 0);

        _grid.Columns.Add("Id", "ID"); _grid.Columns.Add("Date", "날짜"); _grid.Columns.Add("Category", "분류");
        _grid.Columns.Add("Partner", "거래처/사용처"); _grid.Columns.Add("Amount", "금액");
        _grid.Columns.Add("Method", kind == "카드지출" ? "카드" : "결제수단");
        _grid.Columns.Add("Vat", "부가세"); _grid.Columns.Add("Item", "구매내역"); _grid.Columns.Add("Memo", "메모");
        UiHelpers.RightAlign(_grid, "Amount");
        // Id stays hidden but is read back by the selection and edit methods; Item is shown only
        // for "카드지출".
        _grid.Columns["Id"].Visible = false; _grid.Columns["Item"].Visible = kind == "카드지출";
        GridLayoutKit.Apply(_grid, "MoneyRecord", new[] { "Date", "Amount" }, null, null, null, null,
            new[] { "Category", "Partner", "Item", "Memo" });
        _grid.CellDoubleClick += (_, _) => EditSelected();
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(_summary, 0, 2);
        LoadRows();
    }

    private void LoadRows()
    {
        // Clearing first means selection and current row are lost on every refresh.
        _grid.Rows.Clear();
        var records = _db.GetMoneyRecords(_kind, _from.Value.Date, _to.Value.Date);
        // 카드 매입장부에서 업종 정리를 저장했으면 건별로 어떤 내역이 합쳐졌는지 보인다.
        var itemsById = _kind == "카드지출" ? _db.GetCardMailItemsByMoneyId() : new Dictionary<long, string>();
        // The Vat cell appends a clip mark when the record has any evidence attached.
        foreach (var e in records)
            _grid.Rows.Add(e.Id, e.Date.ToString("yyyy-MM-dd"), e.Category, e.PartnerName, UiHelpers.Money(e.Amount),
                e.PaymentMethod, OverseasExpense.VatText(e) + (e.Evidence.Length > 0 ? " 📎" : ""),
                itemsById.TryGetValue(e.Id, out var item) ? item : "", e.Memo);
        var overseas = records.Where(OverseasExpense.IsOverseas).ToList();
        // 면세 매입은 우리 회사의 면세 매출과 짝을 맞춰 봐야 하므로 따로 센다.
        var duty = records.Where(x => x.VatClass == "면세매입").ToList();
        // Example: records of 10,000, 20,000 and 5,000 where the 5,000 one is "면세매입" give count 3,
        // total 35,000 and a duty segment of 1 record, 5,000; segments with zero records are left
        // out, and one record can fall into both the duty and overseas segments.
        _summary.Text = $"건수: {records.Count:#,0}   합계: {UiHelpers.Money(records.Sum(x => x.Amount))}원"
                        + (duty.Count > 0 ? $"   · 면세 매입 {duty.Count}건 {UiHelpers.Money(duty.Sum(x => x.Amount))}원" : "")
                        + (overseas.Count > 0 ? $"   · 해외 결제(부가세 공제 비대상) {overseas.Count}건 {UiHelpers.Money(overseas.Sum(x => x.Amount))}원" : "");
    }

    private void SetVatForSelected(string vat)
    {
        // Rows with a null Id are dropped before conversion, so they never reach the database
        // call.
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Cells["Id"].Value)
            .OfType<object>().Select(Convert.ToInt64).ToList();
        // With nothing selected there is no database call and no reload.
        if (ids.Count == 0) return;
        // VAT changes go through CardMerchants.ApplyRows, while category changes below go straight
        // to AppDb.
        CardMerchants.ApplyRows(_db, ids, vat);
        LoadRows();
    }

    private void SetCategoryForSelected(string category)
    {
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Cells["Id"].Value)
            .OfType<object>().Select(Convert.ToInt64).ToList();
        if (ids.Count == 0) return;
        _db.UpdateMoneyCategory(ids, category);
        LoadRows();
    }

    // 화면 없이도 시험할 수 있게 드러낸다.
    internal void SetCategoryForSelectedForTest(string category) => SetCategoryForSelected(category);

    private void OpenMerchants(string find)
    {
        using var dialog = new CardMerchantDialog(_db, _from.Value.Date, _to.Value.Date, find);
        dialog.ShowDialog((IWin32Window?)FindForm() ?? this);
        if (dialog.Changed) LoadRows();
    }

    internal void SelectRowsForTest(params long[] ids)
    {
        _grid.ClearSelection();
        foreach (DataGridViewRow row in _grid.Rows)
            if (row.Cells["Id"].Value is long id && ids.Contains(id)) row.Selected = true;
    }

    internal void SetVatForSelectedForTest(string vat) => SetVatForSelected(vat);
    internal string SummaryForTest => _summary.Text;

    private void EditSelected()
    {
        // Returns quietly when there is no current row or its Id is empty.
        if (_grid.CurrentRow?.Cells["Id"].Value is null) return;
        var id = Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value);
        // The record is re-read by Id over a window of twenty years on either side of today; if
        // none matches, null is passed on and the form opens as it does for a new record.
        var record = _db.GetMoneyRecords(_kind, DateTime.Today.AddYears(-20), DateTime.Today.AddYears(20)).FirstOrDefault(x => x.Id == id);
        EditRecord(record);
    }

    private void EditRecord(MoneyRecord? record)
    {
        using var form = new MoneyRecordEditForm(_kind, record, _db);
        // Cancelling the form leaves the database and the grid untouched.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveMoneyRecord(form.Value);
        // The saved category is passed to ExpenseLists.Remember for this kind before the grid
        // refreshes.
        ExpenseLists.Remember(_db, _kind, form.Value.Category);
        LoadRows();
    }

    private void OpenCategoryManager()
    {
        using var dialog = new ExpenseCategoryDialog(_db, _kind);
        // No reload follows, so the grid shows the same categories until the next LoadRows.
        dialog.ShowDialog(this);
    }

}
