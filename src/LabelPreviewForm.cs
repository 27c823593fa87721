using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>
/// 라벨 인쇄 미리보기 — 페이지 넘기기·보기 장수·프린터·묶음 횟수·위치 보정을 고른 뒤 인쇄한다.
/// </summary>
internal sealed class LabelPreviewForm : Form
{
    /// <summary>[테스트 전용] 실제 창을 띄우지 않고 주입된 결과를 돌려준다 — Run()의 닫고/인쇄 분기를 검증용이다.
    /// 운영 경로는 null이라 기존 ShowDialog() 그대로다.</summary>
    public static Func<LabelPreviewForm, DialogResult>? ShowForTest;

    private readonly AppDb _db;
    private readonly LabelPrintJob _job;
    private readonly PrintPreviewControl _preview;
    private readonly ComboBox _printer;
    private readonly Label _pageLabel;
    private readonly Label _total;
    private readonly NumericUpDown _sets, _offX, _offY;
    private int _page;
    private bool _needConfirm;
    private bool _canEditItem;
    private Button? _editItemBtn;

    /// <summary>[테스트 전용] 프린터 확인창 대신 주입값을 돌려준다(null이면 기존 확인창 그대로).</summary>
    internal static Func<string, bool>? ConfirmPrinterForTest;
    public bool Printed { get; private set; }
    /// <summary>미리보기에서 품목 문구를 고쳤는지 — 호출부가 목록을 다시 불러오는 데 쓴다.</summary>
    public bool ItemEdited { get; private set; }
    /// <summary>[테스트 전용] 다음 인쇄가 프린터 확인창을 띄우는지 — 기본 프린터가 라벨용이 아닐 때 보호한다.</summary>
    internal bool NeedPrinterConfirmForTest => _needConfirm;
    /// <summary>[테스트 전용] 지금 선택된 프린터 — 확인창을 띄우지 않고 이 값으로 인쇄를 검증한다.</summary>
    internal string SelectedPrinterForTest => _printer.SelectedItem as string ?? "";

    // [테스트 전용] 미리보기가 화면에 깔아 둔 부품 — 빠른 수정을 실제 폼 없이 검증한다.
    internal LabelPrintJob Job => _job;
    internal Button? EditItemButtonForTest => _editItemBtn;
    internal bool EditItemAllowedForTest => _canEditItem;

    public LabelPreviewForm(AppDb db, IReadOnlyList<LabelPage> pages, string title)
    {
        _db = db;
        Text = "라벨 인쇄 미리보기 — " + title;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 720);
        MinimumSize = new Size(900, 600);
        Font = new Font("맑은 고딕", 11);
        BackColor = Color.White;
        // KeyPreview lets the form's KeyDown see arrow and page keys even while the combo or a
        // number box has focus.
        KeyPreview = true;

        _preview = new PrintPreviewControl { Dock = DockStyle.Fill, AutoZoom = true, BackColor = Color.FromArgb(148, 163, 184) };

        _printer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 12), Width = 300 };
        _pageLabel = new Label
        {
            AutoSize = false, Height = 40, Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("맑은 고딕", 14, FontStyle.Bold)
        };
        _total = new Label
        {
            AutoSize = false, Height = 44, Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleLeft, Font = new Font("맑은 고딕", 16, FontStyle.Bold),
            ForeColor = Color.FromArgb(29, 78, 216)
        };
        _sets = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 1, Width = 80, Font = new Font("맑은 고딕", 14) };
        _offX = new NumericUpDown { Minimum = -10, Maximum = 10, DecimalPlaces = 1, Increment = 0.5m, Width = 70 };
        _offY = new NumericUpDown { Minimum = -10, Maximum = 10, DecimalPlaces = 1, Increment = 0.5m, Width = 70 };
        var installed = PrintSupport.InstalledPrinterNames();
        var saved = PrintSupport.SavedPrinter(db, "printer_라벨");
        _job = new LabelPrintJob(pages, LabelTexts.Load(db), saved)
        {
            OffsetXmm = LabelTexts.OffsetMm(db, "label.offset_x"),
            OffsetYmm = LabelTexts.OffsetMm(db, "label.offset_y")
        };
        _printer.Items.AddRange(installed);
        var pick = _job.Document.PrinterSettings.PrinterName;
        // 라벨 프린터를 고른 적이 없으면 기본 프린터가 라벨용이 아닐 수 있으므로,
        // 라벨 프린터를 추측해 고르고 첫 인쇄 때 한 번 확인을 받는다.
        _needConfirm = !LabelTexts.PrinterChosen(db, installed);
        // If no printer looks like a label printer, the guess is null and the document's own
        // printer is kept.
        if (_needConfirm) { var guess = LabelTexts.GuessLabelPrinter(installed); if (guess != null) pick = guess; }
        // If pick is not installed, the first installed printer is used. With none installed
        // nothing is selected, and DoPrint reports the missing printer.
        _printer.SelectedItem = installed.Contains(pick) ? pick : installed.FirstOrDefault();
        // 콤보박스가 다른 프린터로 잡혔으면 인쇄 작업에도 그 프린터를 반영한다.
        if (_printer.SelectedItem is string initialPrinter && initialPrinter != pick) _job.SetPrinter(initialPrinter);

        // The offset handlers are not attached yet, so this only shows the loaded values. Setting
        // a Value outside -10..10 throws ArgumentOutOfRangeException, so stored offsets must stay
        // in that range.
        _offX.Value = (decimal)_job.OffsetXmm;
        _offY.Value = (decimal)_job.OffsetYmm;
        _preview.Document = _job.Document;
        _preview.Columns = 1;
        _preview.Rows = 1;

        var side = new Panel { Dock = DockStyle.Right, Width = 340, Padding = new Padding(16), BackColor = Color.FromArgb(248, 250, 252) };
        var printBtn = BigButton("🖨  인쇄", Color.FromArgb(5, 150, 105), 72);
        printBtn.Dock = DockStyle.Bottom;
        printBtn.Click += (_, _) => DoPrint();
        var closeBtn = BigButton("닫기", Color.FromArgb(100, 116, 139), 48);
        closeBtn.Dock = DockStyle.Bottom;
        closeBtn.Click += (_, _) => Close();

        // 한 장씩 넘기는 큰 버튼
        var nav = new TableLayoutPanel { Dock = DockStyle.Top, Height = 56, ColumnCount = 2 };
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var prev = BigButton("◀ 앞 장", Color.FromArgb(71, 85, 105), 48);
        var next = BigButton("다음 장 ▶", Color.FromArgb(71, 85, 105), 48);
        prev.Dock = next.Dock = DockStyle.Fill;
        // Stepping by _perView moves a whole screen. Go clamps at both ends and snaps back to the
        // start of a view.
        prev.Click += (_, _) => Go(_page - _perView);
        next.Click += (_, _) => Go(_page + _perView);
        nav.Controls.Add(prev, 0, 0);
        nav.Controls.Add(next, 1, 0);

        // 보기 장수 — 한 화면에 1/4/8/16장 (큰 버튼, 누르면 바로 다시 그림)
        var viewRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 46, ColumnCount = 4,
            Padding = new Padding(0, 4, 0, 0)
        };
        // foreach gives each lambda its own n, so every button passes its own count.
        foreach (int n in new[] { 1, 4, 8, 16 })
        {
            viewRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            var vb = new Button
            {
                Text = n + "장", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
                Font = new Font("맑은 고딕", 11, FontStyle.Bold),
                Cursor = Cursors.Hand, Margin = new Padding(2)
            };
            vb.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            vb.Click += (_, _) => SetPerView(n);
            _viewButtons.Add((n, vb));
            viewRow.Controls.Add(vb);
        }

        var printerLabel = new Label { Text = "프린터", Dock = DockStyle.Top, Height = 30, Font = new Font("맑은 고딕", 12, FontStyle.Bold) };
        _printer.Dock = DockStyle.Top;
        _printer.SelectedIndexChanged += (_, _) =>
        {
            if (_printer.SelectedItem is string n) { _job.SetPrinter(n); _preview.InvalidatePreview(); }
        };

        var setsRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(0, 8, 0, 0) };
        setsRow.Controls.Add(new Label { Text = "같은 묶음을", AutoSize = true, Font = new Font("맑은 고딕", 12), Margin = new Padding(0, 8, 6, 0) });
        setsRow.Controls.Add(_sets);
        setsRow.Controls.Add(new Label { Text = "번 인쇄", AutoSize = true, Font = new Font("맑은 고딕", 12), Margin = new Padding(6, 8, 0, 0) });
        _sets.ValueChanged += (_, _) => { _job.Sets = (int)_sets.Value; _preview.InvalidatePreview(); Refresh2(); };

        // 위치 어긋남 보정 — 라벨이 한쪽으로 밀려 나올 때만 손본다(기본 0 = 그대로).
        var offRow = new GroupBox
        {
            Text = "위치 맞춤(mm) — 라벨이 한쪽으로 밀릴 때만",
            Dock = DockStyle.Top, Height = 70, Font = new Font("맑은 고딕", 9.5f)
        };
        var offBody = new FlowLayoutPanel { Dock = DockStyle.Fill };
        offBody.Controls.Add(new Label { Text = "오른쪽 +", AutoSize = true, Margin = new Padding(0, 6, 2, 0) });
        offBody.Controls.Add(_offX);
        offBody.Controls.Add(new Label { Text = "아래 +", AutoSize = true, Margin = new Padding(10, 6, 2, 0) });
        offBody.Controls.Add(_offY);
        offRow.Controls.Add(offBody);
        _offX.ValueChanged += (_, _) => { _job.OffsetXmm = (float)_offX.Value; _preview.InvalidatePreview(); };
        _offY.ValueChanged += (_, _) => { _job.OffsetYmm = (float)_offY.Value; _preview.InvalidatePreview(); };

        // 글자가 칸에서 넘칠 때 해답: 라벨 모양 창으로 바로 보내 칸 크기를 손본다.
        // 라벨 모양 창이 이미 열려 있으면 이 버튼은 숨긴다.
        var layoutBtn = BigButton("🏷 칸이 잘리면: 라벨 모양 조절", Color.FromArgb(71, 85, 105), 44);
        layoutBtn.Dock = DockStyle.Top;
        layoutBtn.Font = new Font("맑은 고딕", 11, FontStyle.Bold);
        layoutBtn.Visible = !LabelLayoutForm.IsOpen;
        layoutBtn.Click += (_, _) =>
        {
            using var f = new LabelLayoutForm(_db);
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                _job.Texts = LabelTexts.Load(_db);
                _job.OffsetXmm = LabelTexts.OffsetMm(_db, "label.offset_x");
                _job.OffsetYmm = LabelTexts.OffsetMm(_db, "label.offset_y");
                // The handlers are attached by now, so a changed value also rewrites the job
                // offsets through ValueChanged.
                _offX.Value = (decimal)_job.OffsetXmm;
                _offY.Value = (decimal)_job.OffsetYmm;
                _preview.InvalidatePreview();
            }
        };

        // 원산지·품명은 매장마다 다를 수 있다. 미리보기에서 바로 고치면
        // [등록]으로 되돌아갈 필요 없이 곧바로 출력할 수 있다 — 수정한 문구는 이번 라벨에도 즉시 반영한다.
        var edit = _editItemBtn = BigButton("✏ 원산지 · 품명 바로 수정", Color.FromArgb(217, 119, 6), 46);
        edit.Dock = DockStyle.Top;
        edit.Font = LabelFonts.Get(12, FontStyle.Bold);
        // This is decided once at construction. Opening the layout window later does not hide the
        // button.
        _canEditItem = !LabelLayoutForm.IsOpen && !AppMode.ReadOnly && HasEditableItem();
        edit.Visible = _canEditItem;
        edit.Click += (_, _) => EditCurrentItem();

        // Docked controls stack in reverse of the order they are added, so this Top list appears
        // bottom-up: _pageLabel ends up at the very top and printBtn at the very bottom.
        side.Controls.Add(layoutBtn);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        side.Controls.Add(edit);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        side.Controls.Add(offRow);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 16 });
        side.Controls.Add(setsRow);
        side.Controls.Add(_total);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
        if (_needConfirm)
        {
            _printer.BackColor = Color.FromArgb(254, 243, 199);
            side.Controls.Add(new Label
            {
                Text = "처음 인쇄: 라벨 프린터가 맞는지 확인해 주세요",
                Dock = DockStyle.Top, Height = 26,
                ForeColor = Color.FromArgb(180, 83, 9), Font = new Font("맑은 고딕", 10, FontStyle.Bold)
            });
        }
        side.Controls.Add(_printer);
        side.Controls.Add(printerLabel);
        side.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12 });
        side.Controls.Add(nav);
        side.Controls.Add(viewRow);
        side.Controls.Add(_pageLabel);
        side.Controls.Add(closeBtn);
        side.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 10 });
        side.Controls.Add(printBtn);

        // _preview is added before side so that side docks Right first and the Fill preview takes
        // only the space that is left.
        Controls.Add(_preview);
        Controls.Add(side);

        KeyDown += (_, e) =>
        {
            // Marking the key handled keeps the focused control from also acting on it.
            if (e.KeyCode is Keys.Right or Keys.PageDown) { Go(_page + _perView); e.Handled = true; }
            else if (e.KeyCode is Keys.Left or Keys.PageUp) { Go(_page - _perView); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) Close();
        };

        // This call comes last because Go and Refresh2 need _job, _viewButtons and _pageLabel to
        // be ready. A missing or non-numeric setting falls back to 1 view, and SetPerView saves
        // the setting again on every open.
        SetPerView(int.TryParse(db.GetSetting(PerViewKey, ""), out var savedPerView) ? savedPerView : 1);
    }

    /// <summary>[공용 컨트롤] 라벨 미리보기·라벨 모양 창이 공유하는 큰 버튼 — 흰 글씨, 높이 60 이상이면 큰 글씨.</summary>
    internal static Button BigButton(string text, Color back, int height)
        => new()
        {
            Text = text, Height = height, FlatStyle = FlatStyle.Flat,
            BackColor = back, ForeColor = Color.White,
            Font = new Font("맑은 고딕", height >= 60 ? 18 : 12, FontStyle.Bold),
            Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 }, UseVisualStyleBackColor = false
        };

    /// <summary>라벨 묶음에 등록 품목과 이어진 라벨이 있는지 — 없으면 수정 버튼을 숨긴다.</summary>
    private bool HasEditableItem()
    {
        if (_job.Pages.Count == 0) return false;
        var all = _db.GetLabelItems(false);
        // A page counts as editable when any registered item shares its name, even if the origin
        // differs.
        return _job.Pages.Any(p => all.Any(i => i.Name == p.ItemName && i.Origin == p.Origin)
            || all.Any(i => i.Name == p.ItemName));
    }

    /// <summary>라벨 묶음에 이어진 등록 품목을 빠른 수정 창으로 연다 — 지금 보는 라벨의 품목을 먼저 고른 상태로 연다.
    /// 저장하면 미리보기 라벨에도 고친 문구를 반영해 바로 출력할 수 있다.</summary>
    internal bool EditCurrentItem()
    {
        // The read-only check repeats here because this method is internal and can be called
        // without the button.
        if (_job.Pages.Count == 0 || AppMode.ReadOnly) return false;
        var all = _db.GetLabelItems(false);
        var items = new List<LabelItem>();
        // Items are deduplicated by Id, so many pages of one item list it once.
        var seen = new HashSet<long>();
        foreach (var p in _job.Pages)
        {
            var it = itemOf(p, all);
            if (it != null && seen.Add(it.Id)) items.Add(it);
        }
        if (items.Count == 0)
        {
            MessageBox.Show(this, "이 라벨과 연결된 등록 품목을 찾지 못했습니다.\n[⚙ 라벨 설정]에서 확인해 주세요.",
                "품목 수정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // 지금 보는 라벨의 품목을 먼저 고른 상태로 연다(없으면 첫 품목).
        var shown = _job.Pages[Math.Clamp(_page, 0, _job.Pages.Count - 1) % _job.Pages.Count];
        var cur = itemOf(shown, all) ?? items[0];
        var pair = LabelQuickItemEditDialog.Run(this, _db, items, cur, shown.Store);
        // A null result (cancelled) returns without touching the job or ItemEdited.
        if (pair is not (var oldItem, var edited)) return false;
        // The update is keyed on the old name and origin, so every page carrying that pair picks
        // up the new text.
        _job.UpdateItem(oldItem.Name, oldItem.Origin, edited.Name, edited.Origin, edited.Spec);
        ItemEdited = true;
        _preview.InvalidatePreview();
        Refresh2();
        return true;

        // This prefers an exact name-and-origin match and falls back to the first item with the
        // same name, so a page whose origin differs still finds its item.
        static LabelItem? itemOf(LabelPage p, List<LabelItem> all)
            => all.FirstOrDefault(i => i.Name == p.ItemName && i.Origin == p.Origin)
               ?? all.FirstOrDefault(i => i.Name == p.ItemName);
    }

    private void Go(int page)
    {
        // Math.Max keeps the upper bound at 0 when there are no pages. Clamp throws if its max is
        // below its min.
        _page = Math.Clamp(page, 0, Math.Max(0, _job.TotalPages - 1));
        _page -= _page % _perView;       // 보기 단위의 맨 앞 장으로 맞춘다(4장씩이면 0·4·8…)
        _preview.StartPage = _page;
        Refresh2();
    }

    internal const string PerViewKey = "label.preview_per_view";

    internal void SetPerView(int n)
    {
        // A saved or passed value of 2, 0 or -3 all become 1, so the grid below always has a
        // matching shape.
        _perView = n is 4 or 8 or 16 ? n : 1;    // 1/4/8/16장 · 그 외 값은 1장으로 안전하게
        (_preview.Columns, _preview.Rows) = _perView switch
        {
            4 => (2, 2), 8 => (4, 2), 16 => (4, 4),
            _ => (1, 1)
        };
        _preview.AutoZoom = true;
        // 고른 버튼을 강조한다 — 어떤 장수로 보는지 화면만으로 안다(배경색과 글씨 색을 함께 바꿈).
        foreach (var (n2, btn) in _viewButtons)
        {
            btn.BackColor = n2 == _perView ? Color.FromArgb(37, 99, 235) : Color.White;
            btn.ForeColor = n2 == _perView ? Color.White : Color.FromArgb(51, 65, 85);
        }
        // 고른 장수는 기억했다가 다음 미리보기에서 그대로 연다.
        _db.SaveSetting(PerViewKey, _perView.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Go(_page);            // 보기 단위의 맨 앞 장으로 맞추고 바로 그린다
    }

    internal int PerViewForTest => _perView;
    internal int PageForTest => _page;
    /// <summary>[테스트 전용] 실제 미리보기 창과 같은 페이지 이동.</summary>
    internal void GoForTest(int page) => Go(page);
    internal string PageLabelForTest => _pageLabel.Text;

    private void Refresh2()
    {
        // A smaller page total after a copies change or an item edit can leave _page past the end,
        // so it is clamped again here.
        _page = Math.Clamp(_page, 0, Math.Max(0, _job.TotalPages - 1));
        // Example: page index 8, 4 per view, 10 pages gives to = 10 and "9~10 / 10 장". With 9
        // pages, to = 9 = _page + 1, so it shows "9 / 9 장".
        var to = Math.Min(_job.TotalPages, _page + _perView);
        _pageLabel.Text = _perView == 1 || to == _page + 1
            ? $"{_page + 1} / {_job.TotalPages} 장"
            : $"{_page + 1}~{to} / {_job.TotalPages} 장";
        _total.Text = $"모두 {_job.TotalPages}장 인쇄합니다";
    }

    private void DoPrint()
    {
        // 선택된 프린터로 인쇄하고, 그 프린터와 위치 보정값을 설정에 저장한다.
        if (_printer.SelectedItem is not string name || name.Length == 0)
        {
            MessageBox.Show(this, "프린터가 없습니다. 라벨 프린터를 켜고 연결해 주세요.",
                "인쇄", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Confirmation is asked only while _needConfirm is set. Answering No returns before the
        // flag is cleared, so the next press asks again.
        if (_needConfirm)
        {
            var ok = ConfirmPrinterForTest?.Invoke(name) ?? MessageBox.Show(this,
                $"[{name}] 프린터로 라벨을 인쇄할까요?\n\n"
                + "다음부터는 이 프린터로 바로 인쇄합니다.\n"
                + "(바꾸려면 이 창의 프린터 칸이나 라벨출력기 [⚙ 환경설정]에서)",
                "라벨 프린터 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (!ok)
            {
                _printer.Focus();           // 직원이 라벨 프린터를 직접 고르도록 목록을 펼친다
                _printer.DroppedDown = true;
                return;
            }
        }
        _needConfirm = false;
        _job.SetPrinter(name);                       // 조작 중 기본 프린터가 바뀌어도 여기서 다시 잡는다
        // The printer and offsets are saved before Print, so they are kept even if printing
        // throws.
        _db.SaveSetting("printer_라벨", name);       // 환경설정 화면과 서로 통한다
        // InvariantCulture with "0.0" always writes a dot, for example -1.5 becomes "-1.5"
        // whatever the Windows locale.
        _db.SaveSetting("label.offset_x", _job.OffsetXmm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        _db.SaveSetting("label.offset_y", _job.OffsetYmm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        try
        {
            // 인쇄 진행 창을 띄우지 않고 바로 인쇄한다.
            _job.Document.PrintController = new StandardPrintController();
            _job.Document.Print();
            Printed = true;
            // DialogResult must be OK for Run to report success. The catch leaves the form open
            // with Printed still false.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "인쇄하지 못했습니다.\n프린터 전원과 연결을 확인해 주세요.\n\n(" + ex.Message + ")",
                "인쇄", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private int _perView = 1;              // 한 화면에 보이는 장수 — 1장이면 크게, 여러 장이면 차례로 넘긴다
    /// <summary>보기 장수 버튼(고르면 배경색으로 강조).</summary>
    private readonly List<(int N, Button Btn)> _viewButtons = new();

    protected override void Dispose(bool disposing)
    {
        // The job owns the print document and is released with the form.
        if (disposing) _job.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// 미리보기를 띄우고, 실제로 인쇄했으면 true를 돌려준다(닫기는 false).
    /// 글자가 칸을 넘거나 너무 작아지는 라벨이 있으면 안내하고 인쇄하지 않는다.
    /// </summary>
    public static bool Run(IWin32Window? owner, AppDb db, IReadOnlyList<LabelPage> pages, string title)
    {
        // An empty batch never opens the window.
        if (pages.Count == 0) return false;
        var texts = LabelTexts.Load(db);

        // 같은 라벨은 한 번만 그려 보고 칸을 넘는 라벨이 하나라도 있으면 멈춘다.
        var lost = pages.DistinctBy(p => (p.ItemName, p.Origin, p.Weight, p.Store))
            .Select(p => (p.ItemName, Lost: LabelRenderer.TooSmall(p, texts)))
            .Where(x => x.Lost.Count > 0).ToList();
        // This is reset on every call, and it is an empty list when nothing overflows.
        LastTooLongForTest = lost.Select(x => x.ItemName).ToList();
        if (lost.Count > 0)
        {
            // With the test hook set, the warning is skipped but printing is still refused.
            if (ShowForTest is null)
                MessageBox.Show(owner,
                    "글자가 길어 라벨 칸에 다 들어가지 않거나 5pt보다 작아지는 품목이 있어 "
                    + $"인쇄하지 않습니다.\n\n{string.Join("\n", lost.Take(8).Select(x => "· " + x.ItemName + ": "
                        + string.Join(" / ", x.Lost.Select(s => s.Length > 30 ? s[..30] + "…" : s))))}"
                    + "\n\n[⚙ 설정]에서 원산지·원재료·품명 글을 줄이거나 [라벨 모양]에서 칸을 넓혀 주세요.",
                    "라벨 글자 넘침", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        using var form = new LabelPreviewForm(db, pages, title);
        var result = ShowForTest?.Invoke(form) ?? form.ShowDialog(owner);
        // Under the test hook an OK result counts as printed even though Print never ran.
        return result == DialogResult.OK && (form.Printed || ShowForTest is not null);
    }

    /// <summary>[테스트 전용] 마지막 Run() 호출에서 칸을 넘긴 품목 이름.</summary>
    internal static List<string> LastTooLongForTest = new();
}
