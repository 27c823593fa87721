/*
 * Makes products from POS items, or links existing products to their POS codes. BuildPlan filters
 * POS items by last purchase date and keeps one per normalized barcode. It then sorts each item
 * into already linked, link to an existing product with the same barcode, or create. Apply carries
 * out the links first, then the creations, checking again for each creation that no product has
 * appeared meanwhile. CreateForBarcode makes a single product on demand for the PDA import, using
 * the dictionary built by PosCache. The dialog rebuilds the plan whenever the period changes,
 * backs up before applying, and rebuilds again afterwards.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace JalvaTec;

/// <summary>
/// 포스에 등록된 상품을 그대로 가져와 품목으로 만든다 — 바코드가 같은 품목이 이미 있으면
/// 만들지 않고 포스 코드만 잇는다.
/// </summary>
internal static class PosProductImport
{
    public const string Source = "포스 상품 가져오기";
    /// <summary>PDA 명세서 자동 생성이 처음 본 바코드의 품목을 포스 상품에서 만드는 설정.</summary>
    public const string AutoKey = "pos.auto_create_products";

    /// <summary>
    /// Normalization shared with the PDA import: trim, then strip leading zeros.
    /// </summary>
    private static string Key(string barcode) => (barcode ?? "").Trim().TrimStart('0');

    /// <param name="since">포스에서 이 날 이후 매입된 상품만 본다.</param>
    public static Plan BuildPlan(AppDb db, DateTime since)
    {
        var sinceText = since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Dates are compared as ordinal strings on the first 10 characters, which orders correctly
        // for yyyy-MM-dd text. Items with shorter dates are dropped. Per barcode the latest
        // purchase wins, and normalized barcodes under 4 characters are dropped.
        var items = PosScale.ForMatching(db.GetPosItems(), db)
            .Where(x => x.LastBuyDate.Length >= 10 && string.CompareOrdinal(x.LastBuyDate[..10], sinceText) >= 0)
            .GroupBy(x => Key(x.Barcode))
            .Select(g => g.OrderByDescending(x => x.LastBuyDate).First())
            .Where(x => Key(x.Barcode).Length >= 4).ToList();
        var mapped = db.GetPosItemMap();
        // have holds barcodes already mapped; taken holds product ids already mapped.
        var have = mapped.Values.Select(Key).ToHashSet();
        var create = new List<PosItem>();
        var link = new List<(PosItem Item, long ProductId)>();
        int already = 0;
        var taken = mapped.Keys.ToHashSet();
        foreach (var it in items)
        {
            if (have.Contains(Key(it.Barcode))) { already++; continue; }
            var id = FindByBarcode(db, it.Barcode);
            // Adding to taken stops a second POS item that resolves to the same product from
            // linking to it too.
            if (id > 0 && !taken.Contains(id)) { link.Add((it, id)); taken.Add(id); continue; }   // 이 PC에서 연결한 적이 없는 품목을, 바코드가 같으면 이어 준다
            if (id > 0) { already++; continue; }                 // 다른 바코드가 이미 그 품목에 붙어 있다
            create.Add(it);
        }
        // TaxUnknown counts only items to be created whose Tax is negative.
        return new Plan(create, link, already, create.Count(x => x.Tax < 0));
    }

    // 바코드 그대로, 앞의 0을 뗀 것, 앞에 0을 붙인 것 순서로 찾는다.
    private static long FindByBarcode(AppDb db, string barcode)
    {
        var trimmed = barcode.Trim();
        // For " 0123" it tries "0123", skips "123" as shorter than 4, then tries "00123".
        foreach (var key in new[] { trimmed, trimmed.TrimStart('0'), "0" + trimmed })
        {
            if (key.Length < 4) continue;
            var pid = db.FindProductIdByBarcode(key);
            if (pid > 0) return pid;
        }
        return 0;
    }

    /// <summary>
    /// Only Tax == 1 becomes taxable, so an unknown tax value (negative) is created as tax-exempt,
    /// as the dialog warns.
    /// </summary>
    private static Product NewProduct(PosItem item) => new(
        0, "", item.Name.Trim(), "", item.Spec.Trim(), "개",
        item.BuyPrice, item.SellPrice, true, "", "", "", item.Tax == 1, 0m, "");

    /// <param name="plan">연결(link)은 바코드가 이미 품목으로 들어 있는 경우 — 만들지 않고 그 품목에 포스 코드만 붙인다.</param>
    public static (int created, int linked) Apply(AppDb db, Plan plan, Action<int, int>? progress = null)
    {
        int createdCount = 0, linkedCount = 0, done = 0;
        int total = plan.Create.Count + plan.Link.Count;
        foreach (var l in plan.Link)
        {
            db.SavePosItemMap(l.ProductId, l.Item.Barcode.Trim(), "pos-import");
            linkedCount++;
            progress?.Invoke(++done, total);
        }
        foreach (var it in plan.Create)
        {
            // The progress count still advances on a skip so done reaches total.
            if (FindByBarcode(db, it.Barcode) > 0) { progress?.Invoke(++done, total); continue; }   // 돌리는 사이 생김
            var pid = db.SaveProduct(NewProduct(it), Source, it.Barcode.Trim());
            db.SaveProductBarcode(it.Barcode.Trim(), pid, 1m, "낱개", "포스");
            db.SavePosItemMap(pid, it.Barcode.Trim(), "pos-import");
            createdCount++;
            progress?.Invoke(++done, total);
        }
        return (createdCount, linkedCount);
    }

    /// <summary>
    /// An absent setting counts as on; only the exact value "0" turns it off.
    /// </summary>
    public static bool AutoEnabled(AppDb db) => PosSettings.IsEnabled(db) && db.GetSetting(AutoKey, "") != "0";

    /// <summary>
    /// PDA 명세서 자동 생성에서 처음 본 바코드를 그 자리에서 포스 상품으로 품목을 만든다.
    /// </summary>
    public static long CreateForBarcode(AppDb db, string barcode, Dictionary<string, PosItem>? cache = null)
    {
        var key = Key(barcode);
        if (key.Length < 4 || !AutoEnabled(db)) return 0;
        // The pattern binds pid so an existing product found by any barcode variant is returned
        // without creating one.
        if (FindByBarcode(db, barcode) is var pid && pid > 0) return pid;
        cache ??= PosCache(db);
        // Items that are missing from the cache or are scale items yield 0.
        if (!cache.TryGetValue(key, out var it) || it.IsScale) return 0;

        var created = db.SaveProduct(NewProduct(it), Source, $"처음 보는 바코드 {it.Barcode.Trim()}");
        db.SaveProductBarcode(it.Barcode.Trim(), created, 1m, "낱개", "포스");
        db.SavePosItemMap(created, it.Barcode.Trim(), "pos-auto");
        return created;
    }

    /// <summary>
    /// Scale items are excluded; among duplicate barcodes the highest Status wins, then the latest
    /// purchase date.
    /// </summary>
    public static Dictionary<string, PosItem> PosCache(AppDb db)
        => db.GetPosItems().Where(x => !x.IsScale).GroupBy(x => Key(x.Barcode))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Status).ThenByDescending(x => x.LastBuyDate).First());

    internal sealed record Plan(List<PosItem> Create, List<(PosItem Item, long ProductId)> Link, int AlreadyLinked, int TaxUnknown)
    {
        public string Summary() =>
            $"새로 만들 품목 {Create.Count:N0}개 · 바코드가 같은 품목에 잇기 {Link.Count:N0}개 · 이미 이어진 상품 {AlreadyLinked:N0}개";
    }
}

/// <summary>
/// 포스 상품을 품목으로 가져오는 창 — 기간을 고르면 만들 품목·이을 품목을 미리 보여 준다.
/// </summary>
internal sealed class PosProductImportDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly ComboBox _period = new() { Top = 132, Left = 10, Width = 180 };
    private readonly Label _preview = new() { Top = 166, Left = 10, Width = 650, Height = 96 };
    private readonly Label _status = new() { Top = 272, Left = 10, Width = 560, Height = 24 };
    private readonly Button _run = new() { Text = "만들기", Top = 300, Left = 592, Width = 78, Height = 30 };
    /// <summary>
    /// Set by Recalc and consumed by RunImport, so the import applies exactly what the preview
    /// showed.
    /// </summary>
    private PosProductImport.Plan? _plan;

    /// <summary>
    /// Also suppresses the POS tax sync in the refresh handler.
    /// </summary>
    internal static bool SkipBackupForTest;

    /// <summary>만든 뒤 호출자가 보여 줄 결과 문구.</summary>
    public string ResultText { get; private set; } = "";

    /// <summary>기간(기본 최근 1년)을 고르면 만들 품목·이을 품목 수를 바로 다시 잰다.</summary>
    public PosProductImportDialog(AppDb db)
    {
        _db = db;
        Text = PosProductImport.Source;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 342);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        var intro = new Label
        {
            Top = 10, Left = 10, Width = 650, Height = 112,
            Text = "포스에 등록된 상품을 바로장부 품목으로 만듭니다.\n"
                + "· 바코드가 같은 품목이 이미 있으면 새로 만들지 않고 포스 코드만 잇습니다.\n"
                + "· 고른 기간 안에 포스에서 매입한 상품만 가져옵니다(저울 상품은 빼고).\n"
                + "· 만들기 전에 장부를 통째로 백업합니다.",
        };
        _period.DropDownStyle = ComboBoxStyle.DropDownList;
        _period.Items.AddRange(new object[] { "최근 1개월", "최근 3개월", "최근 1년", "최근 2년" });
        var finder = new Button { Text = "다시 보기", Top = 131, Left = 200, Width = 96, Height = 28 };
        var cancel = new Button { Text = "닫기", Top = 300, Left = 508, Width = 78, Height = 30, DialogResult = DialogResult.Cancel };
        // Set before the change handler is attached, so the explicit Recalc at the end of the
        // constructor is the only initial calculation.
        _period.SelectedIndex = 2;
        _period.SelectedIndexChanged += _period_SelectedIndexChanged;
        finder.Click += _finder_Click;
        _run.Click += _run_Click;
        cancel.Click += _cancel_Click;
        Controls.AddRange(new Control[] { intro, _period, finder, _preview, _status, _run, cancel });
        CancelButton = cancel;
        Recalc();
    }

    /// <summary>
    /// Index 2 and any unexpected index fall to one year.
    /// </summary>
    private DateTime Since() => _period.SelectedIndex switch
    {
        0 => DateTime.Today.AddMonths(-1),
        1 => DateTime.Today.AddMonths(-3),
        3 => DateTime.Today.AddYears(-2),
        _ => DateTime.Today.AddYears(-1),
    };

    internal void Recalc()
    {
        _plan = PosProductImport.BuildPlan(_db, Since());
        _preview.Text = _plan.Summary();
        _status.Text = _plan.TaxUnknown > 0 ? $"과세·면세를 모르는 상품 {_plan.TaxUnknown:N0}개 — 포스에서 받지 못하면 면세로 만들어집니다(품목 관리에서 고칠 수 있음)." : "과세·면세는 포스 설정 그대로 만듭니다. 분류는 '신규품목'으로 들어갑니다(품목 관리에서 정리).";
        // The run button stays disabled when there is nothing to create or link.
        _run.Enabled = _plan.Create.Count + _plan.Link.Count > 0;
    }

    internal void RunImport()
    {
        if (_plan == null || _plan.Create.Count + _plan.Link.Count == 0) return;
        if (!SkipBackupForTest)
        {
            var backup = BackupService.BackupNowFull(_db);
            // A failed local backup stops here before any change is made.
            if (!backup.LocalOk) { MessageBox.Show(this, "백업을 만들지 못해 멈췄습니다(아무것도 바꾸지 않음).\n" + backup.Error, Text); return; }
        }
        _run.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            var (createdCount, linkedCount) = PosProductImport.Apply(_db, _plan, (done, total) =>
            {
                // 수천 개 상품이면 몇 초 걸리므로 진행을 보여 준다.
                if (done % 50 == 0 || done == total) { _status.Text = $"만드는 중… {done:N0} / {total:N0}"; Application.DoEvents(); }
            });
            ResultText = $"품목 {createdCount:N0}개를 만들고 {linkedCount:N0}개를 이었습니다.";
            _status.Text = ResultText + " 이제 PDA·명세서의 바코드가 바로 품목으로 잡힙니다.";
        }
        finally { Cursor = Cursors.Default; }
        // Rebuilding the plan shows the new mappings as already linked and disables the run button
        // when nothing remains.
        Recalc();
    }

    // 테스트에서 화면 값을 읽고 바꾸는 통로.
    internal string PreviewForTest => _preview.Text;
    internal void SetPeriodForTest(int index) => _period.SelectedIndex = index;

    private void _period_SelectedIndexChanged(object? sender, EventArgs e) => Recalc();

    private void _run_Click(object? sender, EventArgs e) => RunImport();

    private void _cancel_Click(object? sender, EventArgs e) => DialogResult = DialogResult.Cancel;

    /// <summary>
    /// Fetching masters can take a while, so the handler awaits the sync off the UI thread.
    /// </summary>
    private async void _finder_Click(object? sender, EventArgs e)
    {
        Recalc();
        // 과세 여부를 모르는 줄은 포스에서 한 번 받아 온 뒤 다시 잰다.
        if (_plan is { TaxUnknown: > 0 } && PosSettings.IsConfigured(_db) && !PosLink.IsLockedOut && !SkipBackupForTest)
        {
            _run.Enabled = false;
            _status.Text = "포스에서 과세·면세 정보를 받는 중… (30초쯤)";
            var sync = await Task.Run(() => PosLink.SyncMasters(_db));
            // The window may have been closed during the await; touching disposed controls would
            // throw.
            if (IsDisposed) return;   // 기다리는 사이 창을 닫으면 컨트롤을 건드리지 않는다
            Recalc();
            if (!sync.Ok) _status.Text = "포스에서 받지 못했습니다: " + sync.Message;
        }
    }
}
