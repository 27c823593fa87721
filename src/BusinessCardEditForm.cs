/*
 * Dialog for creating or editing one business card. The left half shows the front or back photo on
 * a stage and runs AI recognition; the right half holds text fields, a memo and toggleable
 * category chips. Photos come from the file picker, drag and drop, phone uploads or PDF pages.
 * They are copied into BusinessCardPage.CardDir, and only their file names are kept in _imageFile
 * and _imageBack; _showBack decides which side every load, store and scan acts on. RecognizeAsync
 * fills only empty fields, which then fade from blue to white on the _flash timer, and SaveValue
 * builds Value from everything and closes with OK.
 */
using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>명함 등록·수정 창 — 분류는 칩 추가/해제로 고릅니다.</summary>
internal sealed class BusinessCardEditForm : FitDialogForm
{
    /// <summary>
    /// Maps each field key (company, name, title, phone, mobile, fax, email, memo) to its box;
    /// SaveValue and RecognizeAsync look boxes up by these keys, so a new field needs an entry
    /// here.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = [];
    private readonly TextBox _memo = new()
    {
        Multiline = true,
        Height = 56,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("맑은 고딕", 10.5f)
    };
    /// <summary>
    /// The photo stage fills the left half; it accepts file drops and, when the shown side has no
    /// photo, a click opens the picker.
    /// </summary>
    private readonly CardStage _stage = new() { Dock = DockStyle.Fill };
    private readonly Button _front = UiHelpers.SoftButton("앞면");
    private readonly Button _back = UiHelpers.SoftButton("뒷면");
    private readonly Button _scan = UiHelpers.PrimaryButton("🤖 명함 사진 인식");
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom, Height = 40,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
        ForeColor = UiTheme.TextMuted
    };
    /// <summary>
    /// Drives FadeGlow every 40 ms while any box in _glow is still fading; it stops itself once
    /// _glow is empty.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flash = new() { Interval = 40 };
    private readonly Dictionary<TextBox, int> _glow = [];          // 갱신된 칸 — 남은 불투명도(차분한 단일 반짝임)
    private readonly FlowLayoutPanel _chips = new()
    {
        Dock = DockStyle.Fill,
        WrapContents = true,
        Margin = new Padding(0, 2, 0, 2)
    };
    /// <summary>
    /// Categories ticked for this card. The ordinal comparer makes membership exact and
    /// case-sensitive, so names differing only by case count as separate chips.
    /// </summary>
    private readonly HashSet<string> _groups = new(StringComparer.Ordinal);
    private string _imageFile;                                     // 앞면(파일 이름만). 빈 값 = 미등록
    private string _imageBack;                                     // 뒷면
    private bool _showBack;
    /// <summary>
    /// Kept from the card passed in, or 0 when none was given, and copied into Value on save.
    /// </summary>
    private readonly long _id;
    private readonly AppDb? _db;

    /// <summary>테스트가 AI 호출을 대신 끼워 넣는 자리 — 프로덕션 코드는 건드리지 않습니다.</summary>
    internal static Func<string, Task<GeminiScanResult>>? ScanForTest;

    /// <summary>테스트 전용 — 표시 애니메이션(플래시·스캔선·대기) 없이 흐름만 확인합니다.</summary>
    internal static bool SkipAnimationForTest;

    /// <summary>
    /// Holds the card passed in, or an all-empty card, until SaveValue replaces it; read it after
    /// the dialog returns OK.
    /// </summary>
    public BusinessCard Value { get; private set; }

    /// <param name="db">분류 목록을 불러오고 새 분류를 추가할 데이터베이스</param>
    public BusinessCardEditForm(BusinessCard? card, AppDb? db = null)
    {
        _db = db;
        _id = card?.Id ?? 0;
        _imageFile = card?.ImageFile ?? "";
        _imageBack = card?.ImageBack ?? "";
        // A new card starts as twelve empty strings, so the Row calls below always get non-null
        // text for the new dialog.
        Value = card ?? new BusinessCard(0, "", "", "", "", "", "", "", "", "", "", "");
        Text = card == null ? "📇 명함 등록" : "📇 명함 수정";
        ClientSize = new Size(960, 620);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("맑은 고딕", 10.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;

        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Column 0 is fixed at 470 px for the photo side, and column 1 takes whatever width is
        // left.
        Controls.Add(split);

        // 왼쪽: 앞면/뒷면 무대 + AI 인식
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Stage, Padding = new Padding(16, 14, 16, 10) };
        var sideBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = Stage };
        foreach (var b in new[] { _front, _back }) { b.AutoSize = true; b.Margin = new Padding(0, 0, 6, 0); }
        _front.Click += (_, _) => ShowSide(false);
        _back.Click += (_, _) => ShowSide(true);
        var addBtn = UiHelpers.SoftButton("📷 사진 추가");
        addBtn.AutoSize = true; addBtn.Margin = new Padding(14, 0, 0, 0);
        addBtn.Click += (_, _) => AttachImage();
        var crop = UiHelpers.SoftButton("✂ 테두리");
        crop.AutoSize = true;
        crop.Click += (_, _) => Recrop();
        new HelpTip().SetToolTip(crop, "명함 테두리를 손으로 맞춰 다시 자르기(원본에서)");
        var phone = UiHelpers.SoftButton("📱 폰에서 온 사진");
        phone.AutoSize = true;
        phone.Click += (_, _) => PickPhonePhoto();
        new HelpTip().SetToolTip(phone, "바로장부폰으로 보낸 사진(증빙 포함, 최근 7일)에서 고르기 — 두 장이면 둘째는 뒷면");
        // Raised from 40 to 76 so the five buttons have room when the flow panel wraps them onto a
        // second line.
        sideBar.Height = 76;
        sideBar.Controls.AddRange([_front, _back, addBtn, crop, phone]);

        _scan.Dock = DockStyle.Bottom;
        _scan.Height = 50;
        _scan.Font = new Font("맑은 고딕", 13f, FontStyle.Bold);
        UiHelpers.ApplyButtonRole(_scan, Color.White);
        // The handler awaits RecognizeAsync, so its UI updates run back on the form's thread after
        // each await.
        _scan.Click += async (_, _) => await RecognizeAsync();

        // 무대가 남는 높이를 떠맡는다.
        left.Controls.Add(_stage);
        // Docked controls are laid out from the last one added back to the first. So the side bar
        // takes the top, the scan button the very bottom, the status label sits above it, and the
        // stage, added first, fills what remains.
        left.Controls.Add(_status);
        left.Controls.Add(_scan);
        left.Controls.Add(sideBar);
        split.Controls.Add(left, 0, 0);

        _stage.AllowDrop = true;
        // Only file drops show the copy cursor; any other dragged data is refused.
        _stage.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            ? DragDropEffects.Copy : DragDropEffects.None;
        _stage.DragDrop += (_, e) =>
        {
            // Only the first dropped file is stored, into whichever side is showing.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                StoreImage(files[0]);
        };
        _stage.Click += (_, _) => { if (CurrentFile.Length == 0) AttachImage(); };

        // 오른쪽: 입력 칸 + 분류
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(22, 18, 22, 12), BackColor = Color.White };
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var title = new Label
        {
            Text = card == null ? "새 명함" : "명함 수정",
            AutoSize = true,
            Font = new Font("맑은 고딕", 16f, FontStyle.Bold),
            ForeColor = Ink,
            Margin = new Padding(0, 0, 0, 10)
        };
        right.Controls.Add(title, 0, 0);
        right.SetColumnSpan(title, 2);
        // Row numbers advance inside Row and the memo/category additions: title 0, seven fields 1
        // to 7, memo 8, categories 9, so row ends at 10 for the buttons.
        int row = 1;
        Row("company", "회사", Value.Company);
        Row("name", "이름", Value.Name);
        Row("title", "직함", Value.Title);
        Row("phone", "전화", Value.Phone, InputFormat.Phone);
        Row("mobile", "휴대폰", Value.Mobile, InputFormat.Phone);
        Row("fax", "팩스", Value.Fax ?? "", InputFormat.Phone);
        Row("email", "이메일", Value.Email);

        _memo.Text = Value.Memo;
        _memo.Dock = DockStyle.Fill;
        _fields["memo"] = _memo;
        right.Controls.Add(new Label { Text = "메모", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 6, 0, 0), ForeColor = UiTheme.TextSecondary }, 0, row);
        right.Controls.Add(_memo, 1, row++);

        // Existing categories are restored before BuildChips, so already-assigned names render as
        // ticked chips.
        foreach (var g in CardGroups.Split(Value.Groups)) _groups.Add(g);
        right.Controls.Add(new Label { Text = "분류", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 8, 0, 0), ForeColor = UiTheme.TextSecondary }, 0, row);
        right.Controls.Add(_chips, 1, row++);
        BuildChips();

        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // With row at 10 this loop runs for i = 1 to 7, giving one 40 px style per text field
        // after the title's AutoSize row.
        for (int i = 1; i < row - 2; i++) right.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); // 메모
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); // 분류

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 12, 0, 0) };
        var ok = UiHelpers.PrimaryButton("저장(F5)");
        ok.AutoSize = true;
        ok.Click += (_, _) => SaveValue();
        var cancel = UiHelpers.SoftButton("취소(Esc)");
        cancel.AutoSize = true;
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        buttons.Controls.AddRange([ok, cancel]);
        right.Controls.Add(buttons, 0, row);
        right.SetColumnSpan(buttons, 2);
        // The button row takes the remaining height, which keeps the fields packed at the top.
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        split.Controls.Add(right, 1, 0);

        AcceptButton = null;                                       // Enter는 메모에서 줄바꿈이어야 함
        CancelButton = cancel;
        // KeyPreview lets F5 reach the form even while a text box has focus; SuppressKeyPress
        // keeps the key from also reaching that box.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; SaveValue(); } };
        _flash.Tick += (_, _) => FadeGlow();
        // Timer and stage image are released when the form closes, so no tick fires after the
        // boxes are gone.
        FormClosed += (_, _) => { _flash.Dispose(); _stage.SetImage(null); };
        // Sets button colors, loads the front photo and sets the scan text before the form is
        // first shown.
        ShowSide(false);

        // Local function that shares `right` and `row` with the constructor, adding a label and
        // box to the current row and then advancing it.
        void Row(string key, string label, string value, Func<string, string>? format = null)
        {
            var box = new TextBox
            {
                Text = value,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("맑은 고딕", 11f),
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 4)
            };
            // Only phone, mobile and fax pass a formatter, so only those boxes are reformatted as
            // the user types.
            if (format != null) InputFormat.Attach(box, format);
            _fields[key] = box;
            right.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.TextSecondary }, 0, row);
            right.Controls.Add(box, 1, row++);
        }
    }

    /// <summary>기본 분류 + 이미 달린 분류(복원). 끝의 [＋]로 새 분류를 만듭니다.</summary>
    private void BuildChips()
    {
        // Chips are rebuilt from scratch on every toggle rather than restyled in place, so the
        // check mark, colors and font always match _groups.
        _chips.Controls.Clear();
        // Without a database only the default categories are offered, and the [＋] button is not
        // added either.
        var boardOrder = _db == null ? CardGroups.Defaults.ToList() : CardGroups.All(_db);
        // Names ticked on the card but missing from the board list are appended so they can still
        // be unticked; they follow the board order in set order.
        foreach (var extra in _groups)                              // 이미 달린 낯선 이름도 칩으로(해제용)
            if (!boardOrder.Contains(extra)) boardOrder.Add(extra);
        foreach (var g in boardOrder)
        {
            bool on = _groups.Contains(g);
            var chip = new Button
            {
                Text = (on ? "✓ " : "") + g, AutoSize = true, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 2, 5, 2), Padding = new Padding(4, 0, 4, 0), Height = 28,
                BackColor = on ? Accent : Color.FromArgb(241, 245, 249),
                ForeColor = on ? Color.White : UiTheme.TextSecondary,
                Font = new Font("맑은 고딕", 9.5f, on ? FontStyle.Bold : FontStyle.Regular),
                Tag = g
            };
            chip.FlatAppearance.BorderSize = 0;
            chip.Click += (_, _) =>
            {
                // Remove returns false when the name was not ticked, which then adds it, so one
                // click toggles membership.
                if (!_groups.Remove(g)) _groups.Add(g);
                BuildChips();
            };
            _chips.Controls.Add(chip);
        }
        if (_db != null)                                            // 내 이름의 분류를 바로 만듭니다
        {
            var plus = new Button
            {
                Text = "＋", Width = 32, Height = 28, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 2, 0, 2), ForeColor = Accent, BackColor = Color.White
            };
            plus.FlatAppearance.BorderColor = Color.FromArgb(0xDD, 0xD6, 0xFE);
            plus.Click += (_, _) =>
            {
                // A blank or cancelled prompt adds nothing.
                string? name = LabelMainForm.Prompt(this, "새 분류", "분류 이름(예: 납품처, 협회, 학교)", "");
                if (string.IsNullOrWhiteSpace(name)) return;
                try
                {
                    CardGroups.Add(_db, name);
                    // The local name has commas turned into spaces and is trimmed, so " Club,A "
                    // becomes "Club A". The new category is ticked at once.
                    _groups.Add(name.Replace(",", " ").Trim());     // 만들자마자 이 명함의 분류로
                    BuildChips();
                }
                catch (ArgumentException ex)
                {
                    // When CardGroups.Add throws ArgumentException, the lines after it are
                    // skipped, so the category is neither ticked nor redrawn.
                    MessageBox.Show(this, ex.Message, "분류");
                }
            };
            new HelpTip().SetToolTip(plus, "새 분류 만들기");
            _chips.Controls.Add(plus);
        }
    }

    /// <summary>
    /// Test hook performing the same toggle as a chip click.
    /// </summary>
    internal void ToggleGroupForTest(string g)
    {
        if (!_groups.Remove(g)) _groups.Add(g);
        BuildChips();
    }

    /// <summary>무대가 앞뒤 중 어느 면을 보여 주는지에 따라 고릅니다.</summary>
    private string CurrentFile => _showBack ? _imageBack : _imageFile;

    /// <summary>
    /// An empty name maps to an empty path, which File.Exists reports as false, so "no photo" needs
    /// no separate check.
    /// </summary>
    private static string FullPath(string file) =>
        file.Length == 0 ? "" : Path.Combine(BusinessCardPage.CardDir, file);

    private static readonly Color Ink = Color.FromArgb(30, 41, 59);
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);
    private static readonly Color Stage = Color.FromArgb(241, 245, 249);

    /// <summary>앞면/뒷면을 전환합니다.</summary>
    private void ShowSide(bool back)
    {
        // Every later store, crop and scan acts on the side set here.
        _showBack = back;
        _front.BackColor = back ? Stage : Color.White;
        _front.ForeColor = back ? UiTheme.TextMuted : Ink;
        _back.BackColor = back ? Color.White : Stage;
        _back.ForeColor = back ? Ink : UiTheme.TextMuted;
        // The dot on the back button marks that a back photo exists, even while the front is
        // showing.
        _back.Text = _imageBack.Length > 0 ? "뒷면 ●" : "뒷면";
        string path = FullPath(CurrentFile);
        // The image is reloaded from disk each time, so a file replaced by Recrop or cropping is
        // shown fresh.
        _stage.SetImage(File.Exists(path) ? LoadUnlocked(path) : null);
        _stage.Hint = back ? "뒷면 사진을 끌어다 놓거나 [📷 사진 추가]" : "명함 사진을 끌어다 놓거나\n여기를 눌러 선택하세요";
        _scan.Enabled = true;                                     // 사진이 없어도 누르면 넣는 길을 안내합니다
        _scan.Text = File.Exists(path) ? "🤖 명함 사진 인식 (AI 1회)" : "📷 먼저 명함 사진 추가";
        _status.Text = File.Exists(path) ? "사진에서 글자를 읽어 빈 항목을 채웁니다" : "사진을 넣으면 [명함 사진 인식]으로 칸을 채울 수 있습니다";
    }

    /// <summary>파일을 잠그지 않고 읽어 EXIF 방향을 보정한 새 비트맵으로 돌려줍니다.</summary>
    private static Image LoadUnlocked(string path)
    {
        // FileShare.ReadWrite lets the file be opened while another process still has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var fromFile = Image.FromStream(fs);
        // Copying into a new Bitmap detaches the image from the stream; GDI+ needs the stream of
        // FromStream kept open, and here it is disposed when the method returns.
        var image = new Bitmap(fromFile);
        // The EXIF orientation is read from the file image, and the matching flip, if any, is
        // applied to the copy.
        if (ImageMetadata.FlipFor(ImageMetadata.OrientationOf(fromFile)) is { } flip)
            image.RotateFlip(flip);
        return image;
    }

    /// <summary>사진 선택 창을 엽니다.</summary>
    private void AttachImage()
    {
        using var dialog = new OpenFileDialog
        {
            Title = _showBack ? "명함 뒷면 사진" : "명함 사진",
            Filter = "이미지|*.jpg;*.jpeg;*.png;*.bmp|모든 파일|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            StoreImage(dialog.FileName);
    }

    /// <summary>명함 원본을 앱 폴더로 복사하고 미리보기를 갱신합니다(기존 파일은 덮지 않고 이름을 바꿉니다).</summary>
    internal void StoreImage(string source)
    {
        try
        {
            Directory.CreateDirectory(BusinessCardPage.CardDir);
            // Only the bare file name is kept; FullPath later rejoins it with CardDir.
            string name = UiHelpers.UniqueFileName(BusinessCardPage.CardDir, Path.GetFileName(source));
            // Overwrite is false, so an existing target raises IOException, which the filter below
            // turns into a warning instead of replacing a file.
            File.Copy(source, Path.Combine(BusinessCardPage.CardDir, name), false);
            // The copy goes to the side currently shown; StorePhoneFile sets _showBack before
            // calling here to choose the side.
            if (_showBack) _imageBack = name; else _imageFile = name;
            ShowSide(_showBack);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(this, "사진을 넣지 못했습니다.\n" + ex.Message, "명함 사진",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>폰에서 온 사진 — 최근 7일 안에 폰에서 받은 파일에서 고릅니다. 두 장이면 둘째는 뒷면.</summary>
    private void PickPhonePhoto()
    {
        // Phone uploads come from the database, so without one the button does nothing.
        if (_db == null) return;
        // Keeps phone-sourced files from the last seven days that still exist on disk, newest
        // first, at most 60.
        var files = _db.GetReceiptFiles(DateTime.Today.AddDays(-7), DateTime.Today, "")
            .Where(f => f.Source == "phone" && File.Exists(f.FilePath))
            .OrderByDescending(f => f.ReceivedAt).Take(60).ToList();
        if (files.Count == 0)
        {
            MessageBox.Show(this, "최근 7일 안에 폰에서 온 사진이 없습니다.", "폰에서 온 사진");
            return;
        }
        using var pick = new Form
        {
            Text = "📱 폰에서 온 사진 선택",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(520, 420),
            MinimizeBox = false, MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            Font = Font
        };
        var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 11f), IntegralHeight = false };
        // Items are added in the same order as `files`, so the list index picks the matching
        // record below.
        foreach (var f in files)
            list.Items.Add($"{f.ReceivedAt:MM-dd HH:mm} · {(string.IsNullOrWhiteSpace(f.PartnerName) ? "폰" : f.PartnerName)} · {Path.GetFileName(f.FilePath)}");
        // The newest photo is preselected, so pressing Enter applies it.
        list.SelectedIndex = 0;
        var apply = UiHelpers.PrimaryButton("사진 적용");
        apply.Dock = DockStyle.Bottom;
        apply.Height = 44;
        apply.DialogResult = DialogResult.OK;
        // Setting DialogResult on the modal form closes it, so a double-click acts like the apply
        // button.
        list.DoubleClick += (_, _) => pick.DialogResult = DialogResult.OK;
        pick.Controls.Add(list);
        pick.Controls.Add(apply);
        pick.AcceptButton = apply;
        if (pick.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        StorePhoneFile(files[list.SelectedIndex].FilePath);
    }

    /// <summary>폰 사진을 명함 사진으로 넣습니다 — PDF(앱에서 스캔한 명함)면 1·2페이지를 앞·뒷면으로, 그림이면 앞면.</summary>
    internal void StorePhoneFile(string path)
    {
        // Any non-PDF file is stored as the front, whichever side is showing.
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            _showBack = false;
            StoreImage(path);
            return;
        }
        try
        {
            byte[] pdf = PcScanDocument.ReadPdf(path);
            int pages = PcScanDocument.PageCount(pdf);
            _showBack = false;
            // Page 0 becomes the front. Page 1 becomes the back only when the PDF has more than
            // one page; later pages are ignored.
            StoreImage(PcScanDocument.RenderPage(pdf, 0));
            if (pages > 1)
            {
                _showBack = true;
                StoreImage(PcScanDocument.RenderPage(pdf, 1));
                // The flag is reset and the front redrawn, so the stage ends on the front after
                // filling the back.
                _showBack = false;
                ShowSide(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            MessageBox.Show(this, "사진을 열지 못했습니다.\n" + ex.Message, "폰에서 온 사진",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>현재 면의 저장된 사진을 맞추는 창을 다시 엽니다.</summary>
    private void Recrop()
    {
        string path = FullPath(CurrentFile);
        // Does nothing when the side shown has no stored photo.
        if (!File.Exists(path)) return;
        // 명함 사진은 잘라낸 종이가 아니라 원본(…_명함.jpg)에서 다시 그립니다 — 1회차에서 바닥 일부가 잘려 나가고
        // 모서리도 정확하지 않으니 반복할수록 여백이 줄어들었고, 종이에서 다시 자르면 종이 전체가 나옵니다.
        string? original = Path.GetFileNameWithoutExtension(path).EndsWith("_명함", StringComparison.Ordinal)
            ? Directory.GetFiles(BusinessCardPage.CardDir,
                Path.GetFileNameWithoutExtension(path)[..^3] + ".*").FirstOrDefault()
            : null;
        string source = path;
        if (original != null && File.Exists(original))
        {
            // The original is copied to a temp file named like the cropped one, so the dialog
            // works on a copy and the original stays as it was.
            source = Path.Combine(Path.GetTempPath(), Path.GetFileName(path));
            File.Copy(original, source, true);
        }
        using var crop = new ReceiptCropDialog(source);
        crop.Text = "✂ 명함 테두리 조정";
        // Only a confirmed dialog writes the re-cropped temp file over the stored photo; a cancel
        // leaves it unchanged.
        if (crop.ShowDialog(this) == DialogResult.OK && source != path)
            File.Copy(source, path, true);
        if (source != path) File.Delete(source);
        ShowSide(_showBack);
    }

    /// <summary>AI 인식 1회 — 오늘 사용 한도 안내·비용 고지·동의 확인을 거칩니다.</summary>
    internal async Task RecognizeAsync()
    {
        // Side, name and path are captured before any await, so results land on the side that was
        // scanned even if the user switches sides meanwhile.
        string file = CurrentFile;
        string path = FullPath(file);
        bool back = _showBack;
        if (!File.Exists(path)) { AttachImage(); return; }        // 사진 없이도 누르면 바로 넣는 길로 안내합니다
        AppDb? db = _db;
        // With the test hook set, the database, consent and usage checks are all skipped.
        if (ScanForTest == null)
        {
            if (db == null) return;
            if (!AiConsent.EnsureInteractive(this, db) ||
                !AiUsagePolicy.Confirm(this, db, 1, "명함 사진 1장"))
            {
                return;
            }
        }
        // The button stays disabled until the scan ends, which blocks a second scan starting while
        // one is awaited.
        _scan.Enabled = false;
        _scan.Text = "읽는 중…";
        _status.ForeColor = Accent;
        _status.Text = "✨ 명함을 읽고 있습니다";
        _stage.StartScan();
        GeminiScanResult result;
        try
        {
            result = ScanForTest != null
                ? await ScanForTest(path)
                : await AiVisionService.ScanAsync(db!, path, AiScanPurpose.BusinessCard);
        }
        catch (Exception ex)
        {
            // On failure the stage stops with no corners and the button is restored; the error box
            // is suppressed under the test hook.
            _stage.StopScan(null);
            _status.ForeColor = UiTheme.Danger;
            _status.Text = "읽지 못했습니다";
            _scan.Text = "🤖 명함 사진 인식";
            _scan.Enabled = true;
            if (ScanForTest == null)
                MessageBox.Show(this, ex.Message, "명함 인식", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string? cropped = null;
        try
        {
            // The returned value is stored as an image file name below.
            cropped = CardScan.CropToCard(path, result);      // 잘라 내기에 실패해도 인식 결과는 남깁니다
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException or ArgumentException or System.Runtime.InteropServices.ExternalException) { cropped = null; }
        using (var preview = LoadUnlocked(path))            // 파일이 붙잡히지 않도록 즉시 해제
            _stage.StopScan(CardScan.Corners(result, preview.Width, preview.Height));
        // Gives the corner animation time to show before the cropped photo replaces it.
        if (!SkipAnimationForTest) await Task.Delay(700);
        if (cropped != null)                                       // AI로 잘라 낸 것을 바로 보여 줍니다
        {
            // The cropped file replaces the photo of the scanned side; the original stored file is
            // left on disk.
            if (back) _imageBack = cropped; else _imageFile = cropped;
            ShowSide(_showBack);
        }
        int filled = 0;
        // Each key must be one registered in _fields, since the indexer below is used without a
        // check.
        foreach (var (key, value) in CardScan.Fields(result))
        {
            TextBox box = _fields[key];
            // A box is overwritten only when it is blank or holds what CardScan treats as a
            // placeholder.
            if (box.Text.Trim().Length > 0 && !CardScan.IsPlaceholder(box.Text)) continue;  // 이미 적힌 칸은 보존
            box.Text = key is "phone" or "mobile" or "fax" ? InputFormat.Phone(value) : value;
            // Every filled box starts at full strength 255. The 110 ms pause between fields makes
            // them light one after another while the timer fades each one.
            _glow[box] = 255;                                     // 채워진 항목이 순서대로 한 번 빛납니다
            _flash.Start();
            filled++;
            if (!SkipAnimationForTest) await Task.Delay(110);
        }
        _scan.Text = "🤖 다시 인식";
        _scan.Enabled = true;
        _status.ForeColor = UiTheme.Success;
        // For example, three filled fields plus a successful crop gives "✔ 3개 항목을 입력했습니다 · 명함만
        // 반듯하게 잘랐습니다 — 확인하고 저장하세요".
        _status.Text = filled > 0
            ? $"✔ {filled}개 항목을 입력했습니다{(cropped != null ? " · 명함만 반듯하게 잘랐습니다" : "")} — 확인하고 저장하세요"
            : "새로 채울 칸이 없습니다(이미 적힌 칸은 그대로 둡니다)";
    }

    private void FadeGlow()
    {
        // The keys are copied to a list first because entries are removed while iterating.
        foreach (var box in _glow.Keys.ToList())
        {
            // Each 40 ms tick takes 12 off. From 255 it reaches 3 after 21 ticks and is removed on
            // the 22nd, so a glow lasts about 0.9 s.
            int left = _glow[box] - 12;                           // 엷은 파랑 → 흰색으로 부드럽게
            if (left <= 0) { _glow.Remove(box); box.BackColor = Color.White; continue; }
            _glow[box] = left;
            float t = left / 255f;
            // At t = 1 the color is (219, 234, 254), a pale blue; as t falls toward 0 each channel
            // rises to 255, giving white.
            box.BackColor = Color.FromArgb((int)(255 - t * 36), (int)(255 - t * 21), (int)(255 - t * 1));
        }
        if (_glow.Count == 0) _flash.Stop();
    }

    /// <summary>
    /// Validates, builds Value and closes with OK; on failure the dialog stays open and Value is
    /// unchanged.
    /// </summary>
    private void SaveValue()
    {
        // Text fields are trimmed on save; the memo is passed untrimmed so its line breaks and
        // spacing survive.
        string f(string k) => _fields[k].Text.Trim();
        // A card needs at least a company or a name; all other fields may be empty.
        if (f("company").Length == 0 && f("name").Length == 0)
        {
            MessageBox.Show(this, "회사 또는 이름을 입력하세요.", "명함");
            return;
        }
        // Argument order matters: image file comes before fax, then back image, then the joined
        // categories.
        Value = new BusinessCard(_id, f("company"), f("name"), f("title"), f("phone"),
            f("mobile"), f("email"), _memo.Text, _imageFile, f("fax"), _imageBack, CardGroups.Join(_groups));
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Test accessors read or write the same state the UI uses; SaveForTest goes through the same
    /// validation as F5.
    /// </summary>
    internal string FieldForTest(string key) => _fields[key].Text;
    internal void SetFieldForTest(string key, string value) => _fields[key].Text = value;
    internal string ImageFileForTest => _imageFile;
    internal string StatusForTest => _status.Text;
    internal void SaveForTest() => SaveValue();
}
