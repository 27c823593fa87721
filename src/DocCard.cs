/*
 * Shows one document group as a fixed-size WinForms card with a thumbnail, folder chip, title,
 * date, a badge for expiry or version count, and action buttons. The owning page does the real
 * work: clicks, double-clicks and right-clicks on the card and most of its labels go to the page's
 * selection, open and menu methods. The button actions and double-click opening run through Run,
 * which turns a fixed set of exception types into a warning dialog. The thumbnail comes from the
 * cache at construction or later through SetThumb. Selection state drives the check mark, the
 * background colour and the border drawn in OnPaint.
 */
using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>서류 카드 하나 — 서류를 알아볼 수 있는 글자와 그림만 보이게</summary>
internal sealed class DocCard : Panel
{
    private readonly DocCabinetPage _page;
    /// <summary>
    /// These labels are built in the constructor because their text and colours depend on the group
    /// and folder passed in.
    /// </summary>
    private readonly Label _title, _date, _badge, _chip;
    private readonly PictureBox _pic = new()
    {
        Location = new Point(10, 10),
        Size = new Size(232, 230),
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.FromArgb(248, 250, 252),
        Cursor = Cursors.Hand
    };
    private readonly Label _check = new()
    {
        Text = "✔",
        Location = new Point(14, 14),
        Size = new Size(40, 40),
        Font = new Font("맑은 고딕", 18, FontStyle.Bold),
        ForeColor = Color.White,
        BackColor = Color.FromArgb(37, 99, 235),
        TextAlign = ContentAlignment.MiddleCenter,
        Visible = false
    };
    /// <summary>
    /// OnPaint reads this flag to choose the border colour and thickness.
    /// </summary>
    private bool _selected;

    public DocGroup Group { get; }
    public bool HasThumb => _pic.Image != null;

    public DocCard(DocCabinetPage page, DocGroup group, DocFolder folder, bool selected)
    {
        _page = page;
        Group = group;
        Size = new Size(252, 372);
        Margin = new Padding(8);
        BackColor = Color.White;
        Cursor = Cursors.Hand;

        // Only the group's top version is shown; the other versions appear only as a count.
        var doc = group.Top;
        var color = DocCabinet.ColorOf(folder);
        _chip = new Label
        {
            Text = folder.Icon + " " + folder.Name,
            Location = new Point(10, 244),
            Size = new Size(220, 22),
            ForeColor = color,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            AutoEllipsis = true
        };
        _title = new Label
        {
            Text = doc.Title,
            Location = new Point(10, 264),
            Size = new Size(232, 40),
            Font = new Font("맑은 고딕", 12F, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            AutoEllipsis = true
        };
        // For the "edu" folder the date gets a year prefix from DocCabinet.YearOf.
        _date = new Label
        {
            Text = folder.Key == "edu" ? $"{DocCabinet.YearOf(doc)}년 · {doc.Date}" : doc.Date,
            Location = new Point(10, 310),
            Size = new Size(150, 22),
            Font = new Font("맑은 고딕", 10.5F),
            ForeColor = UiTheme.TextMuted
        };
        var (expiryText, level) = DocCabinet.ExpiryBadge(doc, DateTime.Today);
        // A level above zero shows the expiry text with an icon, "⚠" for level 2 and "⏰" for level
        // 1. At level 0 with, say, 3 versions, the version count replaces the expiry text.
        var badgeText = level > 0
            ? (level == 2 ? "⚠ " : "⏰ ") + expiryText
            : group.Versions.Count > 1 ? $"같은 서류 다른 판 {group.Versions.Count}개" : expiryText;
        _badge = new Label
        {
            Text = badgeText,
            Location = new Point(10, 338),
            Size = new Size(232, 26),
            Font = new Font("맑은 고딕", 10F, FontStyle.Bold),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = level == 2 ? Color.White : level == 1 ? Color.FromArgb(124, 45, 18) : UiTheme.TextMuted,
            BackColor = level == 2 ? Color.FromArgb(220, 38, 38) : level == 1 ? Color.FromArgb(254, 215, 170) : Color.Transparent
        };
        // When the badge is showing an expiry warning, the version count it displaced goes into a
        // tooltip so it is still visible.
        if (level > 0 && group.Versions.Count > 1)
            new HelpTip().SetToolTip(_badge, $"같은 서류 다른 판 {group.Versions.Count}개");
        var seeBtn = UiHelpers.SoftButton("🔍 보기");
        seeBtn.AutoSize = false;
        seeBtn.Padding = Padding.Empty;
        seeBtn.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
        seeBtn.Location = new Point(162, 304);
        seeBtn.Size = new Size(82, 32);
        seeBtn.Click += (_, _) => Run(() => _page.OpenCard(this));

        var detail =
            doc.Title + "\n" + doc.Date +
            (doc.OrigName.Length > 0 ? "\n원래 파일: " + doc.OrigName : "") +
            (doc.Note.Length > 0 ? "\n메모: " + doc.Note : "") +
            "\n\n두 번 누르면 크게 보기 · 오른쪽 클릭 메뉴 · Ctrl·Shift+클릭 여러 개 고르기";
        var tip = new HelpTip();

        Controls.AddRange([_check, _pic, _chip, _title, _date, _badge, seeBtn]);

        // Adding 40 pixels makes the card 412 high, which leaves room for the stamp button at y
        // 370 to 402.
        if (IsStampCandidate(folder, doc))
        {
            Height += 40;
            var stampBtn = UiHelpers.SoftButton("🔴 명세서 도장으로 쓰기");
            stampBtn.AutoSize = false;
            stampBtn.Padding = Padding.Empty;
            stampBtn.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            stampBtn.Location = new Point(10, 370);
            stampBtn.Size = new Size(232, 32);
            stampBtn.Click += (_, _) => Run(() => _page.UseAsStamp(doc));
            Controls.Add(stampBtn);
        }

        // The check mark sits inside the picture box's area, so it is raised after every control,
        // the stamp button included, to stay on top.
        _check.BringToFront();
        // The view and stamp buttons are left out because they already handle their own clicks.
        Control[] all = [this, _pic, _chip, _title, _date, _badge, _check];
        foreach (var c in all)
        {
            tip.SetToolTip(c, detail);
            c.MouseClick += (_, e) =>
            {
                // ModifierKeys is passed so the page can handle Ctrl and Shift multi-selection.
                if (e.Button == MouseButtons.Right) _page.ShowCardMenu(this, c, e.Location);
                else if (e.Button == MouseButtons.Left) _page.CardClick(this, ModifierKeys);
            };
            // A double-click only opens the document when no modifier is held, so fast Ctrl or
            // Shift clicks only change the selection.
            c.DoubleClick += (_, _) => { if (ModifierKeys == Keys.None) Run(() => _page.OpenCard(this)); };
        }

        // A cache miss leaves the picture empty until SetThumb is called.
        var cached = DocCabinet.CachedThumb(doc.Hash);
        if (cached != null) _pic.Image = cached;

        SetSelected(selected);
    }

    internal void MakeCompact()
    {
        // Scaling a 252-wide card by 0.7 gives about 176, which is what IsCompact then detects.
        // Child fonts shrink to 80% with an 8.5pt floor, so 12pt becomes 9.6pt and 10pt becomes
        // 8.5pt.
        Scale(new SizeF(0.7f, 0.7f));
        foreach (Control c in Controls)
            c.Font = new Font(c.Font.FontFamily, Math.Max(8.5f, c.Font.Size * 0.8f), c.Font.Style);
    }

    internal bool IsCompact => Width < 200;

    /// <summary>
    /// The extension is lowercased before the lookup, so ".PNG" matches the same way as ".png".
    /// </summary>
    internal static bool IsStampCandidate(DocFolder folder, MeatDocument doc) =>
        folder.Key == "seal" &&
        DocCabinet.ImageExtensions.Contains(Path.GetExtension(doc.FileName).ToLowerInvariant());

    internal bool HasStampButtonForTest =>
        Controls.OfType<Button>().Any(b => b.Text.Contains("명세서 도장으로 쓰기", StringComparison.Ordinal));

    private void Run(Action a)
    {
        // Exceptions outside the filter propagate to the caller unchanged.
        try { a(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException)
        { if (!DocCabinetPage.SuppressMessagesForTest) MessageBox.Show(this, ex.Message, "서류함", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>이 카드의 미리보기 그림을 붙인다</summary>
    public void SetThumb(Bitmap? bmp)
    {
        _pic.Image = bmp;
        // A null bitmap gives the picture a pale red background to mark a missing preview.
        if (bmp == null) _pic.BackColor = Color.FromArgb(254, 242, 242);
    }

    public void SetSelected(bool on)
    {
        _selected = on;
        _check.Visible = on;
        BackColor = on ? Color.FromArgb(219, 234, 254) : Color.White;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The selected border is 4 pixels wide and inset by 2. The unselected border is 1 pixel.
        // One is subtracted from the size because DrawRectangle covers width plus one pixels.
        using var pen = new Pen(_selected ? Color.FromArgb(37, 99, 235) : Color.FromArgb(209, 213, 219), _selected ? 4 : 1);
        e.Graphics.DrawRectangle(pen, _selected ? 2 : 0, _selected ? 2 : 0, Width - (_selected ? 4 : 1), Height - (_selected ? 4 : 1));
    }

    /// <summary>카드를 치울 때 미리보기 그림은 폐기하지 않고 PictureBox에서 떼어내기만 한다.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _pic.Image = null;
        base.Dispose(disposing);
    }

    /// <summary>시험용 — 카드가 보여주는 글자들</summary>
    internal string DescribeForTest() => $"{_chip.Text}|{_title.Text}|{_date.Text}|{_badge.Text}";
}
