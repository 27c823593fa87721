/*
 * Groups the pages of one combined PDF into receipt bundles, shows them page by page and bundle by
 * bundle, and registers chosen bundles through AppDb; a date-range picker follows. The constructor
 * loads the pages from the database, groups them automatically and builds both grids. Each edit or
 * action button changes _pages in place through PdfBundles and then calls Fill, which recounts the
 * ledger from the database and redraws both grids. Register hands off to RegisterCore, which
 * summarizes the bundles, registers the chosen ones and stamps bundle notes into the scan items'
 * memos. SplitRegions copies one page image per hand-cropped region and queues each copy as a new
 * scan item. PeriodPicker keeps two date pickers, sets them from quick-range buttons, and raises
 * Changed.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

internal sealed class PdfBundleForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly string _pdf;
    private readonly string _name;
    /// <summary>
    /// Working list of pages. Row i of _pageGrid is always _pages[i], and the Bundle numbers set
    /// here drive both the page grid and the bundle summary.
    /// </summary>
    private readonly List<PdfBundlePage> _pages;
    internal static bool SuppressMessagesForTest;
    /// <summary>
    /// Adds up the bundles registered across every Register call made while the dialog is open.
    /// </summary>
    public int Registered { get; private set; }
    private readonly DataGridView _pageGrid = UiHelpers.Grid("PdfBundlePages");
    private readonly DataGridView _bundleGrid = UiHelpers.Grid("PdfBundleSummary");
    private readonly Label _count = new() { Dock = DockStyle.Top, Height = 26, Padding = new Padding(8, 4, 0, 0), Font = UiHelpers.HeaderFont };

    public PdfBundleForm(AppDb db, string pdfPath, string displayName)
    {
        _db = db;
        _pdf = pdfPath;
        _name = displayName;
        _pages = db.GetPdfPages(pdfPath);
        // Keeps only bundles with status "저장완료", looked up by the PDF file name without its
        // extension; they feed _savedText below.
        var oldBundles = db.GetPdfBundles(Path.GetFileNameWithoutExtension(pdfPath)).Where(b => b.Status == "저장완료").ToList();
        // Assigns the first bundle numbers before the grids are built, so the first Fill already
        // shows a grouping.
        PdfBundles.AutoGroup(_pages);
        Text = $"📑 PDF 영수증별 묶음 — {displayName} ({_pages.Count}쪽)";
        Size = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        foreach (var (n, h) in new[] { ("Bundle", "묶음"), ("Page", "원본 쪽"), ("Partner", "업체명"), ("Biz", "사업자번호"), ("Date", "날짜"), ("Items", "품목 수"), ("Total", "인쇄 합계"), ("Status", "상태") })
        {
            // Only the Bundle column can be edited. Sorting is off because CellEndEdit and
            // Current() use the grid row index directly as the index into _pages.
            _pageGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, ReadOnly = n != "Bundle", SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        _pageGrid.ReadOnly = false;
        _pageGrid.AllowUserToAddRows = false;
        _pageGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _pageGrid.MultiSelect = false;
        GridLayoutKit.Apply(_pageGrid, "PdfBundlePages", ["Bundle", "Page", "Partner"]);
        foreach (var (n, h) in new[] { ("No", "묶음"), ("Partner", "업체명"), ("Date", "날짜"), ("Pages", "원본 쪽"), ("Items", "품목 수"), ("Total", "합계"), ("Check", "확인 필요"), ("Saved", "저장 상태") })
        {
            _bundleGrid.Columns.Add(n, h);
        }

        _bundleGrid.ReadOnly = true;
        _bundleGrid.AllowUserToAddRows = false;
        _bundleGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        GridLayoutKit.Apply(_bundleGrid, "PdfBundleSummary", ["No", "Partner", "Pages", "Check"]);
        _pageGrid.CellEndEdit += (_, e) =>
        {
            // Text that is not a number, or a number below 1, is dropped: Fill redraws the old
            // value from _pages. For example, typing "0" or "abc" restores the previous bundle
            // number.
            if (e.RowIndex < 0 || !int.TryParse(Convert.ToString(_pageGrid.Rows[e.RowIndex].Cells["Bundle"].Value), out var n) || n < 1)
            {
                Fill(); return;
            }

            _pages[e.RowIndex].Bundle = n;
            // Renumber runs after the single page moves, so the numbering is made consistent
            // before the grid is redrawn.
            PdfBundles.Renumber(_pages);
            Fill();
        };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
        actions.Controls.AddRange([
            Btn("⬆ 앞 묶음에 붙이기", () =>
            {
                PdfBundles.AttachToPrevious(_pages, Current());
                Fill();
            }),
            Btn("✂ 여기서 나누기", () =>
            {
                PdfBundles.SplitAt(_pages, Current());
                Fill();
            }),
            Btn("🖐 이 쪽에 영수증 여러 장 — 손으로 나누기", SplitRegions),
            Btn("↺ 처음 묶음으로", () =>
            {
                PdfBundles.AutoGroup(_pages);
                Fill();
            })
        ]);
        var help = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8),
            Text =
                "같은 업체라도 날짜·전표가 다르면 다른 묶음입니다. '묶음' 칸 숫자를 고쳐 쪽을 옮길 수 있습니다. 확인 필요가 없는 묶음은 바로, 있는 묶음은 [선택한 묶음 등록]으로 확인 후 등록합니다.\n" +
                "등록한 묶음은 왼쪽 목록의 첫 쪽에서 검수·저장합니다. 통합 원본 PDF는 그대로 두고, 저장할 때 그 묶음 쪽만 분리 PDF로 연결합니다."
        };
        var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = UiHelpers.PrimaryButton("검토 완료 항목 일괄 등록"); ok.AutoSize = true;
        ok.Click += (_, _) => Register(true);
        var sel = UiHelpers.SoftButton("선택 묶음 등록(확인함)"); sel.AutoSize = true;
        sel.Click += (_, _) => Register(false);
        var cancel = UiHelpers.SoftButton("닫기");
        cancel.Click += (_, _) => Close();
        // With RightToLeft flow, cancel is added first and so appears rightmost.
        btns.Controls.AddRange([cancel, ok, sel]);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
        split.Panel1.Controls.Add(_pageGrid);
        split.Panel2.Controls.Add(_bundleGrid);
        // The Fill-docked split is added first, so it takes only the space left after the
        // later-added bars dock to the top and bottom.
        Controls.Add(split); Controls.Add(actions); Controls.Add(_count); Controls.Add(help); Controls.Add(btns);
        // Keys are the saved bundle's comma-joined page list. Fill joins a summary's page keys the
        // same way, so the saved text shows only when the page set and its order match exactly.
        _savedText = oldBundles.ToDictionary(b => b.Pages, b => $"저장 #{b.TxId}" + (b.SplitPath.Length > 0 ? " · 분리 PDF ✔" : " · 분리 PDF ✖"));
        Fill();
    }

    internal List<PdfBundlePage> PagesForTest => _pages;
    internal List<PdfBundleSummary> SummaryForTest => PdfBundles.Summarize(_pages);

    /// <summary>
    /// Wraps an action so that an InvalidOperationException, ArgumentException or IOException is
    /// shown as a message box. Any other exception is not caught here.
    /// </summary>
    private Button Btn(string text, Action a)
    {
        var b = UiHelpers.SoftButton(text); b.AutoSize = true;
        b.Click += (_, _) =>
        {
            try { a(); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        };
        return b;
    }

    private readonly Dictionary<string, string> _savedText;

    /// <summary>
    /// Returns an index into _pages and throws when no row is selected; the Btn wrapper turns that
    /// into a message.
    /// </summary>
    private int Current() => (_pageGrid.CurrentRow ?? throw new InvalidOperationException("쪽을 선택하세요.")).Index;

    /// <summary>원장 회계: 저장됨 · 확인됨(대기) · 확인 필요(불일치). 저장됨+확인됨+확인필요+미처리 = 전체라야 0건 분실이 아님이 증명된다.</summary>
    internal (int saved, int waiting, int missing, int splitWholes) Accounting()
    {
        // Same count as Accounting2, without the mismatched figure.
        var x = Accounting2();
        return (x.saved, x.waiting, x.missing, x.splitWholes);
    }

    internal (int saved, int waiting, int missing, int splitWholes, int mismatched) Accounting2()
    {
        var bundles = _db.GetPdfBundles(Path.GetFileNameWithoutExtension(_pdf));
        // The Pages field of a stored bundle is a comma-separated list of page keys; each status
        // becomes one set of keys.
        var saved = bundles.Where(b => b.Status == "저장완료").SelectMany(b => b.Pages.Split(',')).ToHashSet();
        var mismatch = bundles.Where(b => b.Status == "불일치").SelectMany(b => b.Pages.Split(',')).ToHashSet();
        var waiting = bundles.Where(b => b.Status == "확인됨").SelectMany(b => b.Pages.Split(',')).ToHashSet();
        var pageKeys = _pages.Select(p => p.Key).ToList();
        // Each page is counted once, by precedence: saved, then mismatch, then waiting, and
        // everything else is unprocessed. For example, take 10 pages where 4 are saved (one of
        // them also marked mismatch), 2 are mismatch only and 3 are waiting. That gives done 4,
        // bad 2, wait 3, and 10-4-3-2 = 1 unprocessed.
        var done = pageKeys.Count(saved.Contains);
        var bad = pageKeys.Count(k => !saved.Contains(k) && mismatch.Contains(k));
        var wait = pageKeys.Count(k => !saved.Contains(k) && !mismatch.Contains(k) && waiting.Contains(k));
        return (done, wait, pageKeys.Count - done - wait - bad, _db.CountSplitWholes(_pdf), bad);
    }

    private void Fill()
    {
        // In order: saved, waiting, unprocessed, split wholes, mismatched.
        var (a, b, c, d, e) = Accounting2();
        _count.Text = $"전체 {_pages.Count}건 — 저장 {a} · 등록 대기 {b} · 미처리 {c}" +
                      (e > 0 ? $" · ⚠ 불일치 {e}(일부 쪽만 매입에 들어감)" : "") +
                      (d > 0 ? $" · 영역으로 나눈 쪽 {d}(그 영역들이 위에 있음)" : "");
        // Rebuilt in _pages order, which keeps the row index equal to the page index.
        _pageGrid.Rows.Clear();
        foreach (var p in _pages)
        {
            // The total shows GrandTotal when it is positive and SupplyTotal otherwise. It is read
            // only when HasTotal is set.
            var row = _pageGrid.Rows.Add(
                p.Bundle, p.Key, p.Partner, p.Biz.Length > 0 ? InputFormat.BusinessNumber(p.Biz) : "",
                p.Date, p.Result?.Items.Count ?? 0,
                p.HasTotal ? UiHelpers.Money(p.Result!.GrandTotal > 0 ? p.Result.GrandTotal : p.Result.SupplyTotal) : "",
                AutoPurchasePage.StatusLabel(p.Status));
            // 짝수 묶음은 배경색으로 구분한다.
            if (p.Bundle % 2 == 0)
            {
                _pageGrid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(243, 246, 251);
            }
        }

        _bundleGrid.Rows.Clear();
        foreach (var s in PdfBundles.Summarize(_pages))
        {
            var keys = string.Join(",", s.Pages.Select(p => p.Key));
            var row = _bundleGrid.Rows.Add(
                s.No, s.Partner, s.Date, s.PagesText, s.Items, UiHelpers.Money(s.Total),
                string.Join(" · ", s.Checks),
                _savedText.GetValueOrDefault(keys, ""));
            // The summary is stored on the row so that Register can read back the bundle number of
            // each selected row.
            _bundleGrid.Rows[row].Tag = s;
            if (s.NeedsCheck)
            {
                _bundleGrid.Rows[row].Cells["Check"].Style.ForeColor = Color.Firebrick;
            }
        }
    }

    internal (int, List<string>) RegisterForTest(bool onlyClean, IEnumerable<int>? chosen = null)
        => RegisterCore(onlyClean, chosen);

    /// <summary>
    /// With onlyClean true, every bundle with no checks is registered. With false, exactly the
    /// selected bundle rows are registered, checks or not. The dialog closes with OK only if at
    /// least one bundle was registered, and at most 12 skip messages are listed.
    /// </summary>
    private void Register(bool onlyClean)
    {
        List<int>? chosen = null;
        if (!onlyClean)
        {
            chosen = _bundleGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => ((PdfBundleSummary)r.Tag!).No).ToList();
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "아래 묶음 표에서 등록할 묶음을 선택하세요.", Text);
                return;
            }
        }

        var (n, msgs) = RegisterCore(onlyClean, chosen);
        Registered += n;
        MessageBox.Show(this, $"{n}개 묶음을 등록했습니다. 왼쪽 목록에서 각 묶음의 첫 쪽을 열어 검수·저장하세요." +
                              (msgs.Count > 0 ? "\n\n등록하지 않은 묶음:\n - " + string.Join("\n - ", msgs.Take(12)) : ""), Text);
        if (n > 0)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private (int Registered, List<string> Messages) RegisterCore(bool onlyClean, IEnumerable<int>? chosen)
    {
        var summaries = PdfBundles.Summarize(_pages);
        var pick = chosen?.ToHashSet();
        // With no pick, a bundle qualifies when it has no checks. With a pick, only membership in
        // the pick counts.
        var ok = summaries.Where(b => pick == null ? !b.NeedsCheck : pick.Contains(b.No)).ToList();
        // Each bundle left out is reported by its pages and a reason: its checks, or "고르지 않음" when
        // it simply was not picked.
        var skipped = summaries.Except(ok).Select(b => b.PagesText + ": " + (b.NeedsCheck ? string.Join(" · ", b.Checks) : "고르지 않음") + " — 미처리로 남음")
            .ToList();
        var res = _db.RegisterPdfBundles(_pdf, _name, ok);
        var registered = res.Item1;
        var messages = res.Item2.Concat(skipped).ToList();
        // 확인됨 묶음의 각 쪽 메모에 묶음 표시를 남긴다.
        foreach (var b in _db.GetPdfBundles(Path.GetFileNameWithoutExtension(_pdf)).Where(b => b.Status == "확인됨").ToList())
        {
            // Non-lead pages get the note once; the Contains check keeps a second registration
            // from appending it again.
            foreach (var id in b.ScanIds.Skip(1))
            {
                var item = _db.GetAutoScanItem(id);
                if (item != null && !item.Memo.Contains("PDF 묶음"))
                {
                    // The Trim drops the leading " · " that would be left when the memo was empty.
                    _db.SaveAutoScanItem(item with { Memo = (item.Memo + " · PDF 묶음 " + PdfBundles.PagesText(b.Pages.Split(',')) + " — 첫 쪽에서 검수").Trim([' ', '·']) });
                }
            }

            var lead = _db.GetAutoScanItem(b.LeadScanId);
            if (lead != null)
            {
                // The regex removes an earlier " · PDF 묶음 …" segment, up to the next "·", before
                // the fresh note is appended. For example, "A · PDF 묶음 1-2 (첫 쪽)" becomes "A" plus
                // the new note, so repeated runs do not stack.
                _db.SaveAutoScanItem(lead with { Memo = Regex.Replace(lead.Memo, " · PDF 묶음 [^·]*", "") + " · PDF 묶음 " + PdfBundles.PagesText(b.Pages.Split(',')) + " (첫 쪽)" });
            }
        }

        return (registered, messages);
    }

    /// <summary>한 쪽 이미지를 손으로 여러 장으로 나눠 스캔 대기 큐에 넣는다.
    /// 영역마다 원본 이미지를 복사해 두고, 잘라 낸 사각형은 큐 항목의 메모에 기록한다.</summary>
    private void SplitRegions()
    {
        var p = _pages[Current()];
        // A page that is itself a region (Region > 0) cannot be split again.
        if (p.Region > 0)
        {
            throw new InvalidOperationException("이미 나눈 영역입니다. 원래 쪽 전체에서 나누세요.");
        }

        var n = 0;
        var boxes = new List<RectangleF>();
        while (true)
        {
            // Region files sit next to the page image as name_r1.jpg, name_r2.jpg and so on. The
            // copy overwrites any earlier file of the same name.
            var region = Path.Combine(Path.GetDirectoryName(p.ImagePath)!, $"{Path.GetFileNameWithoutExtension(p.ImagePath)}_r{n + 1}.jpg");
            File.Copy(p.ImagePath, region, true);
            RectangleF area;
            using (var crop = new ReceiptCropDialog(region))
            {
                if (crop.ShowDialog(this) != DialogResult.OK)
                {
                    // Cancelling deletes only the copy just made; regions already queued in this
                    // loop stay.
                    File.Delete(region);
                    break; // 여기까지 잘랐으면 그대로 반영한다(취소가 이미 넣은 것을 없애지 않음). 0개면 표시도 안 바꾼다.
                }

                area = crop.NormalizedBounds;
            }

            // 거의 같은 영역 둘이 따로 영수증이 되면 한 장을 두 건으로 등록하게 되므로 겹침을 막는다.
            if (boxes.Any(a => PdfBundles.Overlaps(a, area)))
            {
                File.Delete(region);
                MessageBox.Show(this, "방금 자른 영역이 앞에서 자른 영역과 많이 겹칩니다. 같은 영수증을 두 번 자르지 않도록 다시 잘라 주세요.", Text);
                // n is not advanced, so the next attempt reuses the same _r file name.
                continue;
            }

            boxes.Add(area);
            var backup = Path.Combine(Path.GetDirectoryName(region)!, Path.GetFileNameWithoutExtension(region) + "_원본.jpg");
            // Removes any leftover backup carrying this region file's name before the item is
            // queued.
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }

            var lines = $"원본 {_name} {p.Page}쪽 영역 {n + 1} {PdfBundles.AreaText(area)}(손으로 자름)";
            // Queued as a new purchase item with status "대기", pointing at the region file. Its
            // memo records the source page and the cropped area, and its hash is taken from the
            // region file.
            _db.SaveAutoScanItem(new AutoScanItem(0, "purchase", DateTime.Now, "", region, "대기", 0, "", lines, "",
                ScanChecks.ComposeImageHash(ScanChecks.FileSha256(region), ""), null));
            n++;
            if (MessageBox.Show(this, $"{n}번째 영역을 넣었습니다. 이 쪽에서 영수증을 하나 더 자를까요?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                break;
            }
        }

        // Nothing was queued, so the original page is left unmarked and the dialog stays open.
        if (n == 0)
        {
            return;
        }

        // 원래 쪽은 영역으로 나눴다고 표시한다.
        var old = _db.GetAutoScanItem(p.ScanId);
        if (old != null)
        {
            // The original scan item is marked as split, and its memo records the region count.
            _db.SaveAutoScanItem(old with { Status = "영역으로 나눔", Memo = (old.Memo + $" · 영역 {n}개로 나눔").Trim([' ', '·']) });
        }

        MessageBox.Show(this, $"{n}개 영역을 '스캔 대기'로 넣었습니다. [AI스캔]으로 읽은 뒤 [📑 PDF 묶음]을 다시 열어 묶으세요.", Text);
        // Closes with Retry, which is distinct from the OK result used after registration.
        DialogResult = DialogResult.Retry;
        Close();
    }

}

/// <summary>단축버튼(이번 달·전월·이번 분기·이번 반기·올해)과 직접 지정, 적용을 한 줄에 묶은 기간 선택.
/// 라벨에는 적용된 기간을 표시한다.</summary>
internal sealed class PeriodPicker : FlowLayoutPanel
{
    /// <summary>
    /// Both bounds return the date part only, so the time of day never takes part in a comparison.
    /// </summary>
    public DateTime From => _from.Value.Date;
    public DateTime To => _to.Value.Date;
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Short, Width = 104, Margin = new Padding(0, 1, 0, 1) };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Short, Width = 104, Margin = new Padding(0, 1, 0, 1) };
    private readonly Label _label = new StandardIconLabel
    {
        AutoSize = true,
        Font = UiHelpers.ToolbarButtonFont,
        ForeColor = Color.FromArgb(30, 64, 175),
        Padding = new Padding(6, 4, 0, 0),
        Margin = new Padding(0, 1, 0, 1)
    };

    public event Action? Changed;

    public PeriodPicker()
    {
        Dock = DockStyle.Fill;
        WrapContents = true;
        AutoSize = true;
        Quick("이번 달", ThisMonth);
        Quick("전월", LastMonth);
        Quick("이번 분기", ThisQuarter);
        Quick("이번 반기", ThisHalf);
        Quick("올해", ThisYear);
        Controls.Add(new StandardIconLabel { Text = "  직접:", AutoSize = true, Padding = new Padding(4, 4, 2, 0), Margin = new Padding(0, 1, 0, 1), ForeColor = UiTheme.TextMuted });
        Controls.Add(_from);
        Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(3, 4, 3, 0), Margin = new Padding(0, 1, 0, 1) });
        Controls.Add(_to);
        var go = UiHelpers.ToolbarButton("🔍 조회");
        go.Margin = new Padding(4, 1, 0, 1);
        go.Click += (_, _) => Fire();
        Controls.Add(go);
        Controls.Add(_label);
        Margin = Padding.Empty;
        // Starts on the current year; silent mode keeps Changed from firing while the control is
        // still being built.
        SetRange(ThisYear(), silent: true);
    }

    /// <summary>
    /// The range function runs at click time, so each quick button uses the date of the click.
    /// </summary>
    private void Quick(string text, System.Func<(DateTime, DateTime)> range)
    {
        var b = UiHelpers.QuickRangeButton(text);
        b.Click += (_, _) => SetRange(range());
        Controls.Add(b);
    }

    /// <summary>
    /// Quick ranges always start no later than they end, so they skip Fire's order check and raise
    /// Changed at once.
    /// </summary>
    private void SetRange((DateTime From, DateTime To) r, bool silent = false)
    {
        _from.Value = r.From;
        _to.Value = r.To;
        _label.Text = $"{r.From:yyyy-MM-dd} ~ {r.To:yyyy-MM-dd}";
        if (!silent)
        {
            Changed?.Invoke();
        }
    }

    private void Fire()
    {
        // Dates typed by hand are checked here. When they are out of order, neither the label nor
        // any listener is updated.
        if (_from.Value.Date > _to.Value.Date)
        {
            MessageBox.Show(this, "시작일이 종료일보다 늦습니다.", "기간");
            return;
        }

        _label.Text = $"{From:yyyy-MM-dd} ~ {To:yyyy-MM-dd}";
        Changed?.Invoke();
    }

    private static (DateTime, DateTime) ThisMonth()
    {
        var today = DateTime.Today;
        var first = new DateTime(today.Year, today.Month, 1);
        // For example, in February 2024: first = 2/1, and AddMonths(1).AddDays(-1) gives 2/29.
        return (first, first.AddMonths(1).AddDays(-1));
    }

    private static (DateTime, DateTime) LastMonth()
    {
        // In January this goes back to December 1 of the previous year.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        return (first, first.AddMonths(1).AddDays(-1));
    }

    private static (DateTime, DateTime) ThisQuarter()
    {
        var today = DateTime.Today;
        // For example, month 8 gives q = 2, so the quarter runs from July 1 to September 30.
        var q = (today.Month - 1) / 3;
        var first = new DateTime(today.Year, q * 3 + 1, 1);
        return (first, first.AddMonths(3).AddDays(-1));
    }

    private static (DateTime, DateTime) ThisHalf()
    {
        var today = DateTime.Today;
        // Months 1–6 start the half on January 1; otherwise it starts on July 1 and ends December
        // 31.
        var first = new DateTime(today.Year, today.Month <= 6 ? 1 : 7, 1);
        return (first, first.AddMonths(6).AddDays(-1));
    }

    private static (DateTime, DateTime) ThisYear()
    {
        var y = DateTime.Today.Year;
        return (new DateTime(y, 1, 1), new DateTime(y, 12, 31));
    }
}
