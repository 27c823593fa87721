/*
 * Takes a photo or pasted text and sends it for AI reading, then shows the kind, partner, date,
 * total and item lines. The reading can be handed on, as a saved scan item, to the purchase or
 * sale input page. State lives in three fields: _imagePath (empty means text mode), _result (the
 * last reading, cleared when the input is replaced) and _busy (blocks a second reading).
 * UpdateButtons derives every button's enabled state from these. SetImage, SetText and Clear reset
 * the input, ReadAsync fills _result, and HandOff or OpenFitting act on it, so the move buttons
 * stay off until a reading with items exists.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// AI 입력함 — 사진(파일·붙여넣기)이나 글을 넣고 [AI로 읽기]를 누르면 종류(영수증·주문·명함·입금·그 밖)를
/// 가려 내용을 읽는다. 읽은 것은 [매입으로 옮기기]·[매출로 옮기기]로 스캔 건으로 저장해 매입·매출 입력(자동)
/// 화면에 넘기고(AiInboxHandoff), 명함·입금은 알맞은 화면을 연다.
/// </summary>
internal sealed class AiInboxPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    /// <summary>
    /// Starts hidden; SetImage and ClearImage swap it with _text, so only one of the two input
    /// views shows at a time.
    /// </summary>
    private readonly PictureBox _picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Visible = false };
    private readonly TextBox _text = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Name = "AiInboxText",
        PlaceholderText = "주문 문자·입금 알림·영수증 글을 붙여넣거나, 사진을 [사진 열기]·Ctrl+V로 넣으세요.",
    };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(8, 6, 8, 6), ForeColor = UiTheme.TextStrong, BackColor = UiTheme.PanelBg };
    private readonly DataGridView _items = UiHelpers.MakeGrid(
        ("Name", "품목", 180, null),
        ("Spec", "규격", 90, null),
        ("Qty", "수량", 70, DataGridViewContentAlignment.MiddleRight),
        ("Unit", "단위", 60, DataGridViewContentAlignment.MiddleCenter),
        ("Price", "단가", 90, DataGridViewContentAlignment.MiddleRight),
        ("Amount", "금액", 100, DataGridViewContentAlignment.MiddleRight));
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(6, 6, 0, 0), ForeColor = UiTheme.TextSecondary };
    private readonly Button _read = UiHelpers.ToolbarPrimaryButton("🤖 AI로 읽기");
    private readonly Button _toPurchase = UiHelpers.ToolbarButton("매입으로 옮기기");
    private readonly Button _toSale = UiHelpers.ToolbarButton("매출로 옮기기");
    private readonly Button _openFit = UiHelpers.ToolbarButton("알맞은 화면 열기");
    /// <summary>
    /// Empty means no picture; ReadAsync and HandOff test its length to choose between the image
    /// and text paths.
    /// </summary>
    private string _imagePath = "";
    private GeminiScanResult? _result;
    private bool _busy;

    /// <summary>시험용 — 마지막으로 읽은 결과.</summary>
    internal GeminiScanResult? ResultForTest => _result;

    public AiInboxPage(AppDb db, Action<string>? openPage)
    {
        _db = db;
        _openPage = openPage;
        Dock = DockStyle.Fill;
        BackColor = Color.White;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🤖 AI 입력함", "사진이나 글을 넣으면 AI가 영수증·주문·명함·입금을 가려 읽고, 매입·매출 입력으로 넘깁니다."));
        var open = UiHelpers.ToolbarButton("📂 사진 열기");
        open.Click += (_, _) => PickImage();
        var paste = UiHelpers.ToolbarButton("📋 붙여넣기");
        paste.Click += (_, _) => PasteClipboard();
        var clear = UiHelpers.ToolbarButton("비우기");
        clear.Click += (_, _) => Clear();
        _read.Click += async (_, _) => await ReadAsync();
        _toPurchase.Click += (_, _) => HandOff(sale: false);
        _toSale.Click += (_, _) => HandOff(sale: true);
        _openFit.Click += (_, _) => OpenFitting();
        bar.Controls.AddRange([open, paste, clear, _read, _toPurchase, _toSale, _openFit]);

        // The text side keeps its 420 px when the page grows: sized first, so the distance is not clamped
        // to a new control's 150 px and then stretched with it.
        var split = new SplitContainer { Size = new Size(1200, 600), SplitterDistance = 420, FixedPanel = FixedPanel.Panel1, Dock = DockStyle.Fill, BackColor = UiTheme.BorderLight };
        split.Panel1.BackColor = Color.White;
        split.Panel2.BackColor = Color.White;
        split.Panel1.Padding = new Padding(8);
        split.Panel2.Padding = new Padding(8);
        split.Panel1.Controls.Add(_text);
        split.Panel1.Controls.Add(_picture);
        // Read-only with no new-row line, since the grid only displays the reading; the item name
        // column takes the leftover width.
        _items.Dock = DockStyle.Fill;
        _items.ReadOnly = true;
        _items.AllowUserToAddRows = false;
        _items.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        split.Panel2.Controls.Add(_items);
        split.Panel2.Controls.Add(_summary);

        // Docked controls are laid out in reverse order of adding, so bar takes the top first,
        // _status the bottom, and split fills the rest.
        Controls.Add(split);
        Controls.Add(_status);
        Controls.Add(bar);
        _text.KeyDown += (_, e) =>
        {
            // Ctrl+V with a picture on the clipboard takes the picture; plain text pastes as usual.
            if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage()) { PasteClipboard(); e.SuppressKeyPress = true; }
        };
        // Puts the placeholder summary in place and sets the buttons before the page is first
        // shown.
        ShowResult(null);
    }

    public void OnActivated() => UpdateButtons();

    private void PickImage()
    {
        using var dialog = new OpenFileDialog { Filter = "사진 (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", Title = "AI로 읽을 사진" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        SetImage(dialog.FileName);
    }

    private void PasteClipboard()
    {
        // A clipboard picture wins over clipboard text when both are present.
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            // A pasted picture is kept as a file so it can be archived and handed on like a photo.
            var path = Path.Combine(Path.GetTempPath(), $"ai_inbox_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // The clipboard image is disposed once saved; SetImage reads the file back, so the
            // page keeps only its own copy.
            using (image) image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            SetImage(path);
        }
        else if (Clipboard.ContainsText()) { ClearImage(); _text.Text = Clipboard.GetText(); }
    }

    internal void SetImage(string path)
    {
        ClearImage();
        // The bytes are read into memory and the bitmap is copied. Image.FromStream needs its
        // stream for the image's whole life, and copying lets both the stream and the file go
        // after the using blocks.
        using (var stream = new MemoryStream(File.ReadAllBytes(path)))
        using (var loaded = Image.FromStream(stream))
            _picture.Image = new Bitmap(loaded);
        _imagePath = path;
        _picture.Visible = true;
        _text.Visible = false;
        // A new input voids the earlier reading; ShowResult then turns the move buttons off.
        _result = null;
        ShowResult(null);
    }

    internal void SetText(string text) { ClearImage(); _text.Text = text; _result = null; ShowResult(null); }

    private void ClearImage()
    {
        // Disposes the shown bitmap, which is the page's own copy made in SetImage.
        _picture.Image?.Dispose();
        _picture.Image = null;
        _picture.Visible = false;
        _text.Visible = true;
        _imagePath = "";
    }

    private void Clear()
    {
        ClearImage();
        _text.Text = "";
        _result = null;
        ShowResult(null);
    }

    /// <summary>넣은 사진이나 글을 AI로 읽는다(AiScanPurpose.InboxAuto).</summary>
    internal async Task ReadAsync()
    {
        // Re-entry guard: a second click while a reading runs does nothing.
        if (_busy) return;
        if (_imagePath.Length == 0 && _text.Text.Trim().Length == 0) { _status.Text = "먼저 사진이나 글을 넣으세요."; return; }
        _busy = true;
        UpdateButtons();
        _status.Text = "AI가 읽는 중입니다…";
        try
        {
            // Runs at most twice. If attempt 0 throws AiConsentRequiredException and the consent
            // dialog returns true, the filter swallows it and attempt 1 reads again. A refusal, or
            // a second consent error, leaves the filter false, and the exception reaches the outer
            // catch as an InvalidOperationException.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // A picture takes precedence over any text in the box.
                    _result = _imagePath.Length > 0
                        ? await AiVisionService.ScanAsync(_db, _imagePath, AiScanPurpose.InboxAuto)
                        : await AiVisionService.ScanTextAsync(_db, _text.Text, AiScanPurpose.InboxAuto);
                    break;
                }
                // Consent is asked once; when given, the same reading runs again.
                catch (AiConsentRequiredException) when (attempt == 0 && AiConsent.ShowDialog(FindForm(), _db)) { }
            }
            ShowResult(_result);
            _status.Text = $"읽었습니다 ({_result.Provider}) — 내용을 확인하고 옮기세요.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            // Only the first line of the message fits the one-line status; the full text goes to
            // the message box, which is skipped when the page is disposed or hidden.
            _status.Text = "읽지 못했습니다 — " + ex.Message.Split('\n')[0];
            if (!IsDisposed && Visible) MessageBox.Show(this, ex.Message, "AI 입력함", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on every exit path, so the buttons come back even if an unlisted exception type
            // escapes.
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Trimmed and lower-cased before matching, so " Receipt" maps like "receipt"; an empty value
    /// is unknown and any other value is other text.
    /// </summary>
    internal static string SceneLabel(string sceneType) => sceneType.Trim().ToLowerInvariant() switch
    {
        "receipt" => "매입 영수증·거래명세서",
        "order" => "주문(매출)",
        "business_card" => "명함·사업자등록증",
        "deposit" => "입금 알림",
        "" => "알 수 없음",
        _ => "그 밖의 글",
    };

    private void ShowResult(GeminiScanResult? r)
    {
        _items.Rows.Clear();
        if (r is null)
        {
            _summary.Text = "읽은 내용이 여기에 나옵니다.";
            UpdateButtons();
            return;
        }
        // Only non-empty fields add a line, and a zero total counts as absent.
        var lines = new List<string> { "종류: " + SceneLabel(r.SceneType) };
        if (r.PartnerName.Length > 0) lines.Add("거래처: " + r.PartnerName);
        if (r.Date.Length > 0) lines.Add("날짜: " + r.Date);
        if (r.TotalAmount != 0) lines.Add("합계: " + UiHelpers.Money(r.TotalAmount) + "원");
        if (r.BizNo.Length > 0) lines.Add("사업자번호: " + r.BizNo + (r.Representative.Length > 0 ? " · 대표 " + r.Representative : ""));
        // Phone and address share one line and are joined with a dot only when both are present.
        if (r.Phone.Length > 0 || r.Address.Length > 0) lines.Add(string.Join(" · ", new[] { r.Phone, r.Address }.Where(x => x.Length > 0)));
        _summary.Text = string.Join("\n", lines);
        // Quantity shows up to three decimals without trailing zeros: 2.5 stays 2.5, and 3.000
        // shows as 3.
        foreach (var item in r.Items)
            _items.Rows.Add(item.Name, item.Spec, item.Quantity.ToString("0.###"), item.Unit, UiHelpers.Money(item.UnitPrice), UiHelpers.Money(item.Amount));
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        _read.Enabled = !_busy;
        var scene = _result?.SceneType.Trim().ToLowerInvariant() ?? "";
        // Moving needs at least one item line, so a reading with none keeps both move buttons off.
        _toPurchase.Enabled = !_busy && _result is { Items.Count: > 0 };
        _toSale.Enabled = !_busy && _result is { Items.Count: > 0 };
        // The or belongs to the pattern, so this is on only when idle and the scene is a card or a
        // deposit.
        _openFit.Enabled = !_busy && scene is "business_card" or "deposit";
    }

    /// <summary>
    /// 읽은 결과를 스캔 건(스캔완료)으로 저장하고 매입·매출 입력(자동) 화면에 넘긴다. 사진은 영수증 보관함에 둔다.
    /// </summary>
    internal long HandOff(bool sale)
    {
        // Without a reading nothing is saved and 0 is returned.
        if (_result is not { } r) return 0;
        var now = DateTime.Now;
        // The read date is normalised against now; the out value is not used here.
        var date = ScanChecks.NormalizeScanDate(r.Date, now, out _);
        // The picture is copied into the receipt archive only if its file still exists; otherwise
        // the scan keeps an empty image path.
        var image = _imagePath.Length > 0 && File.Exists(_imagePath) ? ReceiptArchiveService.Archive(_imagePath) : "";
        // Falls back to summing items, where an item with zero amount counts as quantity times
        // unit price. For example, 2 × 1,500 plus an item of 4,000 gives 7,000.
        var total = r.TotalAmount != 0 ? r.TotalAmount : r.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
        // Id 0 marks a new row. The state is set straight to 스캔완료, with the whole reading stored
        // as JSON and a note of time and source.
        var scan = new AutoScanItem(0, sale ? "sale" : "purchase", date, r.PartnerName, image, "스캔완료", total,
            JsonSerializer.Serialize(r), $"PC {now:MM-dd HH:mm} · AI 입력함");
        // The saved id replaces 0, so the handed-on record and the return value both point at the
        // stored row.
        scan = scan with { Id = _db.SaveAutoScanItem(scan) };
        if (sale)
        {
            // The scan is parked in a static slot for the target page to pick up, and that page is
            // opened by key. With no openPage callback the scan stays saved and parked, but no
            // page opens.
            AiInboxHandoff.PendingSale = scan;
            _openPage?.Invoke("order_input");
        }
        else
        {
            AiInboxHandoff.PendingPurchase = scan;
            _openPage?.Invoke("auto_purchase");
        }
        _status.Text = (sale ? "매출" : "매입") + " 입력으로 넘겼습니다.";
        return scan.Id;
    }

    /// <summary>명함은 명함 관리, 입금 알림은 돈 관리 도우미를 연다.</summary>
    private void OpenFitting()
    {
        // Uses the same normalisation as UpdateButtons, so the button and this action agree on the
        // scene.
        var scene = _result?.SceneType.Trim().ToLowerInvariant() ?? "";
        if (scene == "business_card") _openPage?.Invoke("business_card");
        else if (scene == "deposit") _openPage?.Invoke("money_helper");
    }
}
