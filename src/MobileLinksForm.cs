/*
 * Builds the mobile-access dialog. The top strip shows a fixed QR for the store app address. A row
 * of buttons below it shows, in the central host panel, one card at a time: either a per-screen
 * connection card or the app download card. Each per-screen card is a Card record built by Cards
 * from database settings. BuildCard turns it into a panel whose QR, text and buttons are redrawn
 * by a local Draw whenever the demo/real toggle or the chosen delivery person changes. Bitmaps
 * created for QRs are disposed together with the PictureBox or panel that shows them.
 */
namespace JalvaTec;

using System.Runtime.InteropServices;

/// <summary>
/// [📶 모바일 접속]  매장 앱 QR과 화면별 연결 QR을 한 창에 모은다.
/// 위쪽 카드는 매장 앱 주소 QR, 아래 단추를 누르면 그 화면의 연결 QR이 하나만 나온다
/// (여러 QR이 한 번에 보이면 폰이 엉뚱한 것을 찍을 수 있어서).
/// 각 카드는 체험 화면 QR과 우리 매장 QR 사이를 단추로 바꿀 수 있다.
/// </summary>
internal sealed class MobileLinksForm : Form {
    /// <summary>
    /// Shared prefix for StoreAppUrl, AndroidAppUrl and the demo and tablet addresses that Cards
    /// puts on each card.
    /// </summary>
    internal const string Base = "https://s.store-app.example";
    internal const string StoreAppUrl = Base + "/a/";
    /// <summary>
    /// Copied to the clipboard by the direct-install copy button on the app card.
    /// </summary>
    internal const string AndroidAppUrl = Base + "/app/quanelin.apk";
    /// <summary>
    /// Drawn as the app card's QR and copied by its store copy button.
    /// </summary>
    internal const string PlayStoreUrl = "https://play.google.com/store/apps/details?id=YOUR_APP_PACKAGE_ID";
    /// <summary>
    /// Kept for the lifetime of the form, though only the constructor reads the database through
    /// Cards.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Receives a card's SetupPage key after this dialog closes itself from a card's setup button.
    /// </summary>
    private readonly Action<string> _openPage;

    /// <summary>모바일 접속 아이콘 — 요청한 크기 이상인 PNG를 골라 size×size로 다시 그린다. 파일이 없거나 읽지 못하면 null.</summary>
    internal static Bitmap? IconImage(int size) {
        // Requests below 16 are raised to 16, so the smallest source file ever picked is the 20px
        // one.
        size = Math.Max(16, size);
        // IconSizes is ascending, so this picks the smallest file at least as large as the
        // request. For example, 30 gives 32, 16 gives 20, and 300 has no match and falls back to
        // the last entry, 256.
        int best = IconSizes.FirstOrDefault(s => s >= size, IconSizes[^1]);
        string path = Path.Combine(AppContext.BaseDirectory, "Resources", "Icons", "mobile_access",
                                   $"mobile_access_{best}.png");
        // Any read or decode failure of the kinds filtered below yields null rather than an
        // exception, as does a file removed between the existence check and the read.
        try {
            if (!File.Exists(path)) return null;
            using MemoryStream ms = new(File.ReadAllBytes(path));
            using Image img = Image.FromStream(ms);
            // The image is redrawn onto a new bitmap, so the returned Bitmap does not depend on
            // the stream or source image that the using declarations dispose when the method
            // returns.
            var bmp = new Bitmap(size, size);
            using Graphics g = Graphics.FromImage(bmp);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(img, new Rectangle(0, 0, size, size));
            return bmp;
        } catch (Exception ex) when (ex is IOException or ArgumentException or ExternalException) {
            return null;
        }
    }

    /// <summary>
    /// The constructor lays out four docked regions, builds one picker button per card plus the app
    /// button, and wires each picker button to replace the host panel's content.
    /// </summary>
    internal MobileLinksForm(AppDb db, Action<string> openPage) {
        _db = db;
        _openPage = openPage;
        Text = "모바일 접속 주소";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 680);
        MinimumSize = new Size(760, 560);
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        // 상단 — 매장 앱 QR 카드.
        var head = new Panel { Dock = DockStyle.Top, Height = 200, Padding = new Padding(16, 10, 16, 6) };
        // 매장 앱 주소 QR 이미지.
        var qr = new PictureBox {
            Size = new Size(150, 150), Location = new Point(18, 12), BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom
        };
        // The store app QR is drawn once into a 150×150 white bitmap, inside a 142px square inset
        // by 4px, and never changes afterwards.
        var appBmp = new Bitmap(150, 150);
        using (Graphics g = Graphics.FromImage(appBmp)) {
            g.Clear(Color.White);
            QrRender.Draw(g, new Rectangle(4, 4, 142, 142), StoreAppUrl);
        }
        qr.Image = appBmp;
        // The PictureBox does not own its Image, so the bitmap is disposed explicitly when the box
        // goes away.
        qr.Disposed += (_, _) => appBmp.Dispose();
        var title = new Label {
            AutoSize = true, Location = new Point(184, 14),
            Font = new Font("맑은 고딕", 13, FontStyle.Bold), ForeColor = UiTheme.TitleColor,
            Text = "📱 velvinix 매장 앱 — 사장님·직원은 이 QR 하나"
        };
        var appText = new Label {
            Location = new Point(186, 46), Size = new Size(860, 146),
            Font = new Font("맑은 고딕", 10), ForeColor = UiTheme.TextSecondary,
            Text = "폰 카메라로 찍어 연 뒤 홈 화면에 추가하면 'velvinix 매장' 아이콘 하나가 생깁니다. "
                 + "매입 발주·배송·영수증·태블릿 창고판이 그 안의 칸입니다.\n"
                 + "안드로이드: 플레이스토어에서 'velvinix' 앱 설치(아래 [📲 velvinix 앱 받기] QR) — 프린터 인쇄·문자 주문까지 됩니다.    "
                 + "아이폰: 사파리 아래 공유 □↑ → [홈 화면에 추가]\n"
                 + "칸마다 처음 한 번은 연결이 필요합니다 — 아래 단추를 누르면 그 화면의 연결 QR이 하나만 나옵니다. "
                 + "매출처 주문서는 거래처가 쓰는 화면이라 따로입니다."
        };
        head.Resize += (_, _) => {  // 창 폭에 맞춰 안내 글 폭을 넓힘
            // Keeps 200px for the QR column. A 1000px-wide head gives 800px of text, and anything
            // under 500px wide is held at 300px.
            appText.Width = Math.Max(300, head.ClientSize.Width - 200);
        };
        head.Controls.AddRange(new Control[] { qr, title, appText });

        // WrapContents is false, so all picker buttons stay on a single row.
        var picker = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(14, 8, 14, 4), WrapContents = false };
        picker.Controls.Add(new Label {
            AutoSize = true, Margin = new Padding(0, 9, 10, 0),
            Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TitleColor, Text = "화면별 연결 QR:"
        });
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4), AutoScroll = true };
        var hint = new Label {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 11), ForeColor = UiTheme.TextMuted,
            Text = "위 단추를 누르면 그 화면의 QR이 여기에 하나만 나옵니다.\n(여러 QR이 한 번에 보이면 폰이 엉뚱한 것을 찍을 수 있어서입니다)"
        };
        // The hint is the host's only content until the first picker click removes it. It is never
        // added back.
        host.Controls.Add(hint);

        var cards = Cards(db);
        var pickButtons = new List<Button>();
        // Each button captures its own Card, so a click always rebuilds that card fresh with a new
        // BuildCard call, and the card state from earlier clicks is not kept.
        foreach (Card c in cards) {
            var b = UiHelpers.SoftButton(c.Title);
            b.AccessibleName = "연결 QR " + c.Title;
            b.Margin = new Padding(0, 0, 8, 0);
            b.Click += (_, _) => {
                // The collection is copied first because controls are removed while iterating.
                // Every removed control except the shared hint is disposed, and the form disposes
                // the hint instead.
                foreach (Control ctl in host.Controls.Cast<Control>().ToList()) {
                    host.Controls.Remove(ctl);
                    if (!ReferenceEquals(ctl, hint)) ctl.Dispose();
                }
                host.Controls.Add(BuildCard(c));
                // pickButtons also holds appBtn, so exactly one button in the whole row is bold:
                // the one last clicked.
                foreach (Button x in pickButtons) x.Font = new Font(x.Font, ReferenceEquals(x, b) ? FontStyle.Bold : FontStyle.Regular);
            };
            pickButtons.Add(b);
            picker.Controls.Add(b);
        }
        // 맨 끝 단추 — 앱 받기 카드(플레이스토어 QR과 설치 안내).
        var appBtn = UiHelpers.SoftButton("📲 velvinix 앱 받기");
        appBtn.AccessibleName = "velvinix 앱 받기 QR";
        appBtn.Margin = new Padding(8, 0, 8, 0);
        appBtn.Click += (_, _) => {
            foreach (Control c in host.Controls.Cast<Control>().ToList()) {
                host.Controls.Remove(c);
                if (!ReferenceEquals(c, hint)) c.Dispose();
            }
            host.Controls.Add(BuildAppCard());
            foreach (Button x in pickButtons) x.Font = new Font(x.Font, ReferenceEquals(x, appBtn) ? FontStyle.Bold : FontStyle.Regular);
        };
        pickButtons.Add(appBtn);
        picker.Controls.Add(appBtn);

        var bottom = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8)
        };
        var ok = UiHelpers.SoftButton("닫기");
        ok.Click += (_, _) => Close();
        bottom.Controls.Add(ok);
        bottom.Controls.Add(new Label {
            AutoSize = true, Margin = new Padding(0, 9, 16, 0), ForeColor = UiTheme.TextMuted,
            Text = "체험 화면은 가짜 매장이라 적은 내용이 우리 장부에 들어가지 않습니다. 매입 서류 등록은 따로입니다."
        });

        // The Fill host is added first and head last. With this docking order, head takes the
        // topmost strip, picker sits below it, bottom takes the lower edge, and host fills what
        // remains.
        Controls.Add(host);
        Controls.Add(picker);
        Controls.Add(bottom);
        Controls.Add(head);
        // The hint may already have been removed from host, so disposing it with the form covers
        // both cases.
        Disposed += (_, _) => hint.Dispose();
    }

    /// <summary>화면별 연결 카드 4개. 카드마다 체험 화면 주소와 우리 매장 주소를 같이 둔다 —
    /// 어느 쪽을 보일지는 카드 안의 단추로 바꾼다. 배송 카드는 담당자마다 고유 주소가 있다.</summary>
    internal static List<Card> Cards(AppDb db) {
        // The purchase-order card only gets a real address when PoMobile.Enabled is true and a
        // link setting is stored. Otherwise its RealUrl and RealNote are empty, and BuildCard
        // keeps it in demo mode with the swap button hidden.
        bool poOn = PoMobile.Enabled(db) && db.GetSetting("po.mobile.link", "").Length > 0;
        // 사람 선택이 필요한 것: 배송 담당자(고유 코드)
        var people = db.GetDeliveryStaff().Where(s => s.Link.Length > 0)
            .Select(s => new Person(s.Name, s.Link, s.Pin)).ToList();
        // Returns the four cards in this order, which is also the left-to-right order of the
        // picker buttons before the app button.
        return [
            new Card(Title: "📝 매입 발주", Who: "관리자 폰 — 밤에 폰으로 발주하고 카톡으로 보내기",
                DemoUrl: Base + "/o/m/#demo", DemoPin: "123456",
                RealUrl: poOn ? db.GetSetting("po.mobile.link", "") : "",
                RealNote: poOn ? "확인번호 " + db.GetSetting("po.mobile.pin", "") + " — 사장님 본인만 쓰세요" : "",
                SetupHint: "10.발주 → 01.📝 매입 발주서 작성 → [📱 모바일 발주]에서 켭니다.",
                SetupPage: "po_board"),
            new Card(Title: "🏬 태블릿 창고판", Who: "작업장·창고 태블릿 — 만들기·옮기기·상인 가져감·배달·마감 세기",
                DemoUrl: Base + "/t/m/#demo", DemoPin: "123456",
                RealUrl: Base + "/t/m/",
                RealNote: FreshBoardLink.Enabled(db)
                    ? "켜져 있음 — 새 태블릿은 이 QR로 열고, 나온 글자 6개를 [📱 태블릿 연결]에 넣으세요"
                    : "태블릿으로 열면 글자 6개가 나옵니다 — 그 글자를 [📱 태블릿 연결]에 넣으면 켜집니다",
                SetupHint: "11.재고관리 → 05.태블릿 창고판 → [📱 태블릿 연결]",
                SetupPage: "fresh_board"),
            new Card(Title: "🚚 배송·영수증", Who: "배송 담당자·관리자 폰 — 그날 배송, 영수증 인쇄(블루투스), 받는 분 서명·사진",
                DemoUrl: Base + "/d/m/#demo", DemoPin: "123456",
                People: people,  // 시작은 첫 사람의 것을
                RealUrl: people.Count > 0 ? people[0].Url : "",
                RealNote: "",
                SetupHint: "10.발주 → 04.🚚 배송 담당자에 사람을 넣으면(관리자 본인도 넣으면 됨) 사람마다 QR이 생깁니다.",
                SetupPage: "delivery_staff"),
            new Card(Title: "🔗 매출처 주문서", Who: "거래처(식당·매장) 폰 — 거래처가 직접 주문 넣기",
                DemoUrl: Base + "/j/#demo", DemoPin: "",
                RealUrl: "", RealNote: "",
                SetupHint: "10.발주 → 03.🔗 매출처 주문품목관리에서 거래처마다 주문 링크를 만들어 보냅니다.",
                SetupPage: "co_links"),
        ];
    }

    /// <summary>앱 받기 카드 — 왼쪽은 플레이스토어 QR, 오른쪽은 설치 순서·참고 안내·주소 복사 단추.</summary>
    internal static Control BuildAppCard() {
        // A two-column, three-row grid. Rows 0 and 1 hold the title and subtitle spanning both
        // columns. Row 2 puts the QR in the fixed 236px column and the instructions panel in the
        // remaining width.
        var card = new TableLayoutPanel {
            Dock = DockStyle.Fill, Margin = new Padding(6), Padding = new Padding(18, 14, 18, 14),
            BackColor = UiTheme.Surface, ColumnCount = 2, RowCount = 3
        };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236f));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var title = new Label {
            AutoSize = true, Font = new Font("맑은 고딕", 13, FontStyle.Bold), ForeColor = UiTheme.TitleColor,
            Text = "velvinix 앱 (안드로이드 · 플레이스토어)", Margin = new Padding(0, 0, 0, 2)
        };
        var sub = new Label {
            AutoSize = true, Font = new Font("맑은 고딕", 10), ForeColor = UiTheme.TextMuted,
            Text = "영수증 프린터 · 거래처 문자·전화 주문에 필요", Margin = new Padding(0, 0, 0, 12)
        };
        card.Controls.Add(title, 0, 0);
        card.SetColumnSpan(title, 2);
        card.Controls.Add(sub, 0, 1);
        card.SetColumnSpan(sub, 2);

        var qr = new PictureBox {
            Size = new Size(210, 210), BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0)
        };
        var bmp = new Bitmap(210, 210);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.Clear(Color.White);
            QrRender.Draw(g, new Rectangle(6, 6, 198, 198), PlayStoreUrl);
        }
        qr.Image = bmp;
        qr.Disposed += (_, _) => bmp.Dispose();
        card.Controls.Add(qr, 0, 2);

        var right = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Margin = new Padding(0) };
        // A 28px first column fits the step numbers, while the notes grid below uses 96px for its
        // longer names.
        var steps = Grid(28);
        foreach (var (num, text) in AppSteps) {
            AddRow(steps,
                new Label {
                    AutoSize = true, Text = num, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
                    ForeColor = UiTheme.Accent, Margin = new Padding(0, 4, 0, 4)
                },
                new Label {
                    AutoSize = true, Text = text, Font = new Font("맑은 고딕", 10.5f),
                    ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 4, 0, 4)
                });
        }
        right.Controls.Add(steps);
        right.Controls.Add(new Label {
            AutoSize = false, Height = 1, Dock = DockStyle.Fill, BackColor = UiTheme.Border, Margin = new Padding(0, 10, 0, 10)
        });
        var notes = Grid(96);
        foreach (var (name, text) in AppNotes) {
            AddRow(notes,
                new Label {
                    AutoSize = true, Text = name, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                    ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 3, 0, 3)
                },
                new Label {
                    AutoSize = true, Text = text, Font = new Font("맑은 고딕", 9.5f),
                    ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 3, 0, 3)
                });
        }
        right.Controls.Add(notes);

        // The two copy buttons wrap onto a new line when the right column is too narrow.
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
        var copyStore = UiHelpers.SoftButton("플레이스토어 주소 복사");
        copyStore.AutoSize = true;
        copyStore.Click += (_, _) => {
            try {
                Clipboard.SetText(PlayStoreUrl);
            } catch (ExternalException) {
                // 클립보드가 잠겨 있으면 조용히 넘김
            }
        };
        var copyApk = UiHelpers.SoftButton("직접 설치 파일 주소 복사");
        copyApk.AutoSize = true;
        // The tooltip is attached only to the direct-install button.
        new HelpTip().SetToolTip(copyApk, "은행·카드 입출금 알림까지 쓰는 매장용(플레이스토어판에는 아직 없음). 새 폰은 설치가 막힐 수 있어요.");
        copyApk.Click += (_, _) => {
            try {
                Clipboard.SetText(AndroidAppUrl);
            } catch (ExternalException) {
                // 클립보드가 잠겨 있으면 조용히 넘김
            }
        };
        buttons.Controls.AddRange([copyStore, copyApk]);
        right.Controls.Add(buttons);
        card.Controls.Add(right, 1, 2);
        return card;

        // Builds a two-column auto-sizing grid whose first column has a fixed width and whose
        // second sizes to its text.
        static TableLayoutPanel Grid(int firstWidth) {
            var grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, firstWidth));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return grid;
        }

        static void AddRow(TableLayoutPanel grid, Control left, Control right) {
            // The post-increment yields the old count as the new row's index, so the first call
            // fills row 0 and leaves RowCount at 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(left, 0, row);
            grid.Controls.Add(right, 1, row);
        }
    }

    /// <summary>
    /// Must stay in ascending order for the lookup in IconImage to pick the smallest sufficient
    /// size.
    /// </summary>
    private static readonly int[] IconSizes = [20, 24, 32, 40, 48, 64, 256];

    /// <summary>
    /// Each pair is a step number and its text, laid out as one row of the steps grid.
    /// </summary>
    internal static readonly (string, string)[] AppSteps = [
        ("1", "폰 카메라로 왼쪽 QR 촬영 → 플레이스토어 [설치]  (또는 플레이스토어에서 'velvinix' 검색)"),
        ("2", "PC [앱 권한] QR 촬영 → 코드 6자리 입력"),
        ("3", "영수증 프린터: 앱 설정 → 블루투스 허용 → 프린터 선택"),
        ("4", "문자·카톡·전화 주문: 앱 설정 → [거래처 문자 → PC]"),
    ];
    /// <summary>
    /// Each pair is a note name and its text, laid out as one row of the notes grid.
    /// </summary>
    internal static readonly (string, string)[] AppNotes = [
        ("업데이트", "플레이스토어가 저절로 업데이트"),
        ("프린터 등록", "폰 설정 › 블루투스 (비밀번호 0000 또는 1234)"),
        ("아이폰", "앱 없음 — 사파리에서 링크 열기 → 공유 □↑ → [홈 화면에 추가]"),
        ("은행·카드 알림", "플레이스토어판에는 아직 없음 — 꼭 필요하면 아래 [직접 설치 파일 주소 복사]"),
    ];

    /// <summary>
    /// People is set only on the delivery card. When it is present and non-empty, the real QR
    /// follows the person chosen in the combo box instead of RealUrl.
    /// </summary>
    internal sealed record Card(string Title, string Who, string DemoUrl, string DemoPin,
                                string RealUrl, string RealNote, string SetupHint, string SetupPage,
                                IReadOnlyList<Person>? People = null);
    internal sealed record Person(string Name, string Url, string Code);

    /// <summary>
    /// Builds one card panel. The local demo flag, the combo selection and the Draw function are
    /// captured by the event handlers, so each card keeps its own toggle state until it is removed.
    /// </summary>
    private Control BuildCard(Card c) {
        var box = new Panel {
            Dock = DockStyle.Fill, Margin = new Padding(6), Padding = new Padding(14),
            BackColor = UiTheme.Surface, BorderStyle = BorderStyle.FixedSingle
        };
        var qr = new PictureBox { Size = new Size(210, 210), Location = new Point(14, 62), BackColor = Color.White,
                                   SizeMode = PictureBoxSizeMode.Zoom };
        var title = new Label {
            AutoSize = true, Location = new Point(12, 10),
            Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold), ForeColor = UiTheme.TitleColor, Text = c.Title
        };
        var who = new Label { AutoSize = true, Location = new Point(14, 36), ForeColor = UiTheme.TextMuted, Text = c.Who };
        var info = new Label {
            Location = new Point(238, 62), Size = new Size(240, 116),
            Font = new Font("맑은 고딕", 10)
        };
        var pick = new ComboBox();
        // 배송 담당자가 1명 이상이면 QR은 사람마다 고유 코드가 다르다 — 이름을 골라 그 폰에 켜야 한다.
        var actions = new FlowLayoutPanel { Location = new Point(234, 180), Size = new Size(250, 92), WrapContents = true };

        pick.Location = new Point(238, 60);
        pick.Width = 200;
        pick.DropDownStyle = ComboBoxStyle.DropDownList;
        pick.Visible = c.People is { Count: > 0 };
        // The combo box takes the top of the text column. The info label moves from 62 to 90 and
        // shrinks from 116 to 88 in height, so its bottom stays at 178, just above the action row
        // at 180.
        if (c.People is { Count: > 0 }) {
            pick.Items.AddRange(c.People.Select(x => x.Name).ToArray());
            pick.SelectedIndex = 0;
            info.Top = 90;
            info.Height = 88;
        }

        bool demo = c.RealUrl.Length == 0;   // 매장 주소가 없으면 처음부터 체험 화면
        Button swap = UiHelpers.SoftButton("");
        Button copy = UiHelpers.SoftButton("주소 복사");
        Button setup = UiHelpers.SoftButton("설정하러 가기");
        actions.Controls.AddRange([swap, copy, setup]);

        box.Controls.AddRange([title, who, qr, pick, info, actions]);
        box.Resize += (_, _) => {  // 카드 폭에 맞춰 안내 글과 단추 줄 폭을 넓힘
            // Subtracts the 238px left offset and 14px right padding, with a floor of 160. A
            // 700px-wide card gives 448px of text and a 452px action row.
            info.Width = Math.Max(160, box.ClientSize.Width - 238 - 14);
            actions.Width = info.Width + 4;
        };

        // The selected index is used directly against People, whose order matches the names added
        // to the combo box.
        Person? Chosen() => c.People is { Count: > 0 } && pick.SelectedIndex >= 0 ? c.People[pick.SelectedIndex] : null;
        // In real mode, a chosen person's address takes priority over RealUrl.
        string CurrentUrl() => demo ? c.DemoUrl : (Chosen()?.Url ?? c.RealUrl);

        void Draw() {
            // The previous bitmap is disposed before it is replaced, so only the current QR bitmap
            // stays alive.
            qr.Image?.Dispose();
            var bmp = new Bitmap(210, 210);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                QrRender.Draw(g, new Rectangle(6, 6, 198, 198), CurrentUrl());
            }
            qr.Image = bmp;
            // In demo mode, the text shows the demo PIN if there is one, then either RealNote or a
            // lead-in, then the setup hint. In real mode, it shows the chosen person's name and
            // code, or RealNote for cards without people.
            info.Text = demo
                ? "체험 화면 QR" + (c.DemoPin.Length > 0 ? " — 확인번호 " + c.DemoPin : "") + "\n가짜 매장으로 바로 눌러 볼 수 있어요.\n\n"
                  + (c.RealNote.Length > 0 ? c.RealNote + "\n" : "우리 매장 연결: ") + c.SetupHint
                : (Chosen() is { } ch ? ch.Name + " 님 QR — 고유 코드 " + ch.Code + "\n그 사람 폰으로만 찍게 하세요.\n영수증 인쇄는 안드로이드 폰에서 됩니다(아이폰은 아직 안 됨)."
                    : "우리 매장 QR\n" + c.RealNote);
            info.ForeColor = demo ? UiTheme.TextSecondary : UiTheme.TitleColor;
            swap.Text = demo ? "우리 매장 QR" : "체험 화면 QR";
            // Cards with no real address never show the swap button, so they cannot leave demo
            // mode.
            swap.Visible = c.RealUrl.Length > 0;
            // The person can only be changed while the real QR is shown.
            pick.Enabled = !demo;
        }

        pick.SelectedIndexChanged += (_, _) => Draw();
        swap.Click += (_, _) => { demo = !demo; Draw(); };
        copy.Click += (_, _) => {
            try {
                // Copies whichever address the QR currently encodes, demo or real, including the
                // chosen person's.
                Clipboard.SetText(CurrentUrl());
                UiHelpers.ShowCopyCompleted(copy);
            } catch (ExternalException) {
                // 클립보드가 잠겨 있으면 조용히 넘김
            }
        };
        setup.Click += (_, _) => {
            // The dialog closes first, then the owner's callback receives the card's setup page
            // key.
            Close();
            _openPage(c.SetupPage);
        };
        // Covers the last bitmap Draw created, which nothing else disposes.
        box.Disposed += (_, _) => qr.Image?.Dispose();
        // The first draw sets the initial QR, text, swap label and combo state before the panel is
        // shown.
        Draw();
        return box;
    }
}
