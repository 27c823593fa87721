using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 체크된 전표를 거래명세서 양식 그대로 한 장씩 이어 뽑는다.
/// </summary>
internal sealed class StatementBatchPrint : IDisposable
{
    private readonly AppDb _db;
    private readonly List<TransactionDraft> _drafts;

    // 지금 뽑는 장만 속을 가진다.
    private int _slip;
    private StatementPrintForm _sheet;

    internal static Func<PrintController> ControllerForTest;
    internal static Action<StatementBatchPrint> PreviewForTest;
    internal static Func<TransactionDraft, (string, string, string)> PublishForTest;

    private readonly PrintDocument _document = new PicturePrintDocument();
    private PrintSupport.AreaMemo _areas = new PrintSupport.AreaMemo();

    internal List<(long, int, int)> PageLog { get; } = new List<(long, int, int)>();
    internal List<(long, StatementRenderData)> SlipLog { get; } = new List<(long, StatementRenderData)>();

    public string PaperName { get; private set; } = "";

    private readonly Dictionary<long, (string Url, string Code, string Until)> _cloud = new Dictionary<long, (string Url, string Code, string Until)>();

    public StatementBatchPrint(AppDb db, IEnumerable<TransactionDraft> drafts)
    {
        _db = db;
        _drafts = drafts.ToList();

        _document.DocumentName = $"거래명세서 일괄 {_drafts.Count}건";
        _document.BeginPrint += (_, _) =>
        {
            _slip = 0;
            DropSheet();
            _areas = new PrintSupport.AreaMemo();   // 이번 인쇄의 영역 번호
            // Without these resets, a preview followed by a print would pile both runs into the
            // logs.
            PageLog.Clear();         // 인쇄할 때마다 처음부터 쌓는다
            SlipLog.Clear();
        };
        _document.QueryPageSettings += OnQueryPageSettings;
        _document.PrintPage += OnPrintPage;
        _document.EndPrint += OnEndPrint;
    }

    public IReadOnlyList<TransactionDraft> Drafts => _drafts;
    public int PartnerCount => _drafts.Select(d => d.PartnerId).Distinct().Count();
    public PrintDocument Document => _document;
    public bool PrintedToPrinter { get; private set; }

    /// <summary>프린터·양식을 맞춘다. 찍지는 않는다. 맨 앞 장으로 양식을 정한다.</summary>
    public string Configure()
    {
        // With no drafts, the document's printer and paper are left as they are.
        if (_drafts.Count == 0) return null;
        using var form = StatementPrintForm.CreateSheet(_db, _drafts[0]);
        form.ConfigureDocument(_document);
        PaperName = form.PaperName;
        return form.PrinterMismatchMessage(_document.PrinterSettings.PrinterName);
    }

    /// <summary>찍기 전에 한 번에 발행한다. 같은 건은 한 번만 보내고, 넷까지 함께 보낸다.
    /// 전체 대기 한도 안에 못 받은 건은 QR 없이 나간다.</summary>
    public int PublishToCloud(TimeSpan? limit = null)
    {
        if (_drafts.Count == 0 || !CloudOn) return 0;

        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var gate = new SemaphoreSlim(4);      // 한곳에 몰리지 않게 넷까지
        // Only saved slips not yet published are sent. GroupBy sends a slip listed twice only
        // once.
        var tasks = _drafts.Where(d => d.Id > 0 && !_cloud.ContainsKey(d.Id)).GroupBy(d => d.Id)
            .Select(g => g.First()).Select(d => Task.Run(async () =>
            {
                // The wait happens inside the task, so at most four publish calls run at the same
                // time.
                await gate.WaitAsync().ConfigureAwait(false);
                var burn = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    (string, string, string) v;
                    if (PublishForTest != null) v = PublishForTest(d);
                    else
                    {
                        var r = await CentralPublisher.PublishStatementAsync(_db, d, 8).ConfigureAwait(false);
                        // The expiry is read as UTC and shown as a local date. If it cannot be
                        // parsed, it becomes an empty string.
                        var until = DateTime.TryParse(r.ExpiresAt, null,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var u) ? u.ToLocalTime().ToString("yyyy-MM-dd") : "";
                        v = (r.Url ?? "", r.ProofCode ?? "", until);
                    }
                    // 발행된 주소는 밖에서 열리는 것만 받는다.
                    if (!StatementQr.IsExternalLink(v.Item1))
                        throw new CentralPublishException("외부주소아님", null, "발행 주소가 밖에서 열리는 https 주소가 아님");
                    StatementQr.Log("일괄 인쇄", "성공", burn.ElapsedMilliseconds, false, null, "");
                    return (d.Id, Ok: true, V: v);
                }
                catch (Exception ex)
                {
                    var f = StatementQr.Classify(ex);
                    StatementQr.Log("일괄 인쇄", "실패", burn.ElapsedMilliseconds, f.Item3, f.Item1, f.Item2);
                    return (d.Id, Ok: false, V: ("", "", ""));
                }
                finally { gate.Release(); }
            })).ToArray();

        // 막은 시각을 건마다 다시 세지 않는다 — 끝난 것은 넘기고 남은 만큼만 기다린다.
        var max = limit ?? TimeSpan.FromSeconds(20);
        // The deadline is one fixed instant for the whole batch, so the total wait never goes
        // beyond the limit.
        var deadline = DateTime.UtcNow + max;

        try
        {
            // On the UI thread, the wait polls every 50 ms and pumps messages so the window keeps
            // responding.
            if (Application.MessageLoop)
                while (!Task.WaitAll(tasks, 50))
                {
                    if (DateTime.UtcNow >= deadline) break;
                    Application.DoEvents();
                }
            else
                Task.WaitAll(tasks, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero);
        }
        catch (AggregateException) { }
        // Only calls that finished in time and succeeded are stored. Results arriving after the
        // deadline are never picked up.
        foreach (var t in tasks.Where(t => t.Status == TaskStatus.RanToCompletion && t.Result.Ok)) _cloud[t.Result.Id] = t.Result.V;

        // 끝나지 않은 건 QR 없이 나간다.
        var open = tasks.Count(t => !t.IsCompleted);
        if (open > 0) StatementQr.Log("일괄 인쇄", $"시간초과 {open}건", clock.ElapsedMilliseconds, true, null, "");
        // The count includes slips published by earlier calls.
        return _cloud.Count;
    }

    /// <summary>이 경로로 발행할 수 있나.</summary>
    public bool CloudOn
        => PublishForTest != null || CentralPublisher.IsEnabled(_db);

    /// <summary>아직 발행 주소가 없는 건 수 — 인쇄 안내에 쓴다.</summary>
    public int Unpublished => CloudOn
        ? _drafts.Where(d => d.Id > 0).Select(d => d.Id).Distinct().Count(id => !_cloud.ContainsKey(id)) : 0;

    /// <summary>시험용 — 이 전표의 주소. 미리보기·인쇄 경로가 이 값을 그대로 쓴다.</summary>
    internal string CloudUrlForTest(long id) => _cloud.TryGetValue(id, out var v) ? v.Url : null;

    /// <summary>시험용 — 몇째 장(0-based)이 받은 발행 주소.</summary>
    internal string SheetCloudUrlForTest(int index)
    {
        // _slip은 대상 장만 정하고, 잰 뒤 처음으로 돌려놓는다.
        _slip = index;
        DropSheet();
        // The drop before building makes the sheet match the requested index. Building it still
        // adds an entry to SlipLog.
        var url = CurrentSheet().CloudUrlForTest;
        DropSheet();
        _slip = 0;
        return url;
    }

    private StatementPrintForm CurrentSheet()
    {
        if (_sheet == null)
        {
            // The index is clamped to the last slip, so an index past the end reuses the last
            // draft. Callers return early when there are no drafts.
            var d = _drafts[Math.Min(_slip, _drafts.Count - 1)];
            _sheet = StatementPrintForm.CreateSheet(_db, d);
            if (_cloud.TryGetValue(d.Id, out var p)) _sheet.SetCloud(p.Url, p.Code, p.Until);
            // Every slip in one run shares this memo. BeginPrint replaces it, so numbering
            // restarts on each Print.
            _sheet.Areas = _areas;         // 이번 인쇄의 영역 번호를 잇는다
            _sheet.BeginSheets();
            // The sheet is built lazily, so OnQueryPageSettings and OnPrintPage share one sheet
            // per slip and it is logged once per slip.
            SlipLog.Add((d.Id, _sheet.SheetData()));   // 장마다 만든 데이터를 남긴다
        }
        return _sheet;
    }

    private void DropSheet()
    {
        _sheet?.Dispose();
        _sheet = null;
    }

    private void OnQueryPageSettings(object sender, QueryPageSettingsEventArgs e)
    {
        if (_drafts.Count == 0) return;
        var paper = CurrentSheet().SheetPaperSize();
        if (paper != null) e.PageSettings.PaperSize = paper;
    }

    private void OnPrintPage(object sender, PrintPageEventArgs e)
    {
        if (_drafts.Count == 0) { e.HasMorePages = false; return; }
        var sheet = CurrentSheet();
        var more = sheet.PrintSheetPage(e);
        var page = sheet.LastSheetPage;
        // _slip still points at the slip just drawn, because it only advances below once that slip
        // has no more pages.
        PageLog.Add((_drafts[_slip].Id, page.Item1, page.Item2));

        if (!more)
        {
            DropSheet();
            // After the last slip, _slip equals the draft count, so OnEndPrint reads it as the
            // number of slips finished.
            _slip++;
            more = _slip < _drafts.Count;
        }
        // A cancelled page ends the job even when more pages or slips remain.
        e.HasMorePages = more && !e.Cancel;
    }

    private void OnEndPrint(object sender, PrintEventArgs e)
    {
        // 도중에 취소해도 몇 건 나갔는지 세어 둔다.
        var done = Math.Min(_slip, _drafts.Count);
        DropSheet();
        // Preview runs drop the sheet but leave no activity record and do not set
        // PrintedToPrinter. Mono leaves PrintAction unset: there the controller tells a preview.
        if (e.PrintAction != PrintAction.PrintToPrinter && (!GridColumnStore.OnMono || _document.PrintController.IsPreview)) return;

        PrintedToPrinter = true;
        // At least the first slip's partner is counted, so a run cancelled before any slip
        // finished still reports one partner.
        var partners = _drafts.Take(Math.Max(done, 1)).Select(d => d.PartnerId).Distinct().Count();
        var summary = done >= _drafts.Count
            ? $"거래명세서 일괄 인쇄 {_drafts.Count}건 (거래처 {PartnerCount}곳)"
            : $"거래명세서 일괄 인쇄 {_drafts.Count}건 중 {done}건 (거래처 {partners}곳, 도중 취소)";
        var dates = _drafts.Select(d => d.Date.Date).Distinct().OrderBy(d => d).ToList();
        var detail = $"프린터: {_document.PrinterSettings.PrinterName} · 양식: {PaperName} · 날짜: "
                   + (dates.Count == 1 ? dates[0].ToString("yyyy-MM-dd") : $"{dates[0]:yyyy-MM-dd} ~ {dates[^1]:yyyy-MM-dd}")
                   + " · 전표: " + string.Join(",", _drafts.Select(d => d.Id));
        _db.LogActivity("매출", "거래명세서 일괄 인쇄", summary, "", 0,
                        dates.Count == 1 ? dates[0] : (DateTime?)null, detail);
    }

    public void Print()
    {
        _document.PrintController = ControllerForTest?.Invoke()
            ?? new PrintControllerWithStatusDialog(new StandardPrintController(), "거래명세서 일괄 인쇄");
        _document.Print();
    }

    public void ShowPreview(IWin32Window owner)
    {
        // Mono's preview draws through a PrintControllerWithStatusDialog it finds on the document (its print
        // dialog leaves one too), so it printed at once and showed no page: there a plain one lets it use its own.
        _document.PrintController = ControllerForTest?.Invoke()
            ?? (GridColumnStore.OnMono ? new StandardPrintController() : new PrintControllerWithStatusDialog(new StandardPrintController(), "거래명세서 일괄 인쇄"));
        if (PreviewForTest != null) { PreviewForTest(this); return; }
        using var dialog = CreatePreviewDialog();
        PrintSupport.MendPreviewPrint(dialog);
        dialog.ShowDialog(owner);
    }

    internal PrintPreviewDialog CreatePreviewDialog() => new()
    {
        Document = _document, UseAntiAlias = true,
        Text = $"거래명세서 일괄 미리보기 — {_drafts.Count}건 (거래처 {PartnerCount}곳)",
        StartPosition = FormStartPosition.CenterParent, Size = new Size(1000, 860),
        ShowIcon = false,
    };

    /// <summary>시험용 — 미리보기 대화상자를 띄우지 않고 그대로 그려서 뽑는다.</summary>
    internal List<Bitmap> RenderPagesForTest(float dpi = 100f)
    {
        var preview = new PreviewPrintController();
        _document.PrintController = preview;
        _document.Print();
        var pages = new List<Bitmap>();
        foreach (var info in preview.GetPreviewPageInfo())
        {
            // PhysicalSize is in hundredths of an inch. For example, a width of 827 becomes 827 px
            // at 100 dpi and 1654 px at 200 dpi.
            var w = (int)Math.Round(info.PhysicalSize.Width * dpi / 100f);
            var h = (int)Math.Round(info.PhysicalSize.Height * dpi / 100f);
            var page = new Bitmap(w, h);
            using (var gg = Graphics.FromImage(page))
            {
                gg.Clear(Color.White);
                gg.DrawImage(info.Image, 0, 0, w, h);
            }
            info.Image.Dispose();
            pages.Add(page);
        }
        return pages;
    }

    public void Dispose()
    {
        DropSheet();
        _document.Dispose();
    }
}
