/*
 * Adds a 💡 help button to screens and runs a step-by-step coach tour of the screen it sits on.
 * AttachBulb places the button and keeps its position and visibility in step with TutorialStore
 * and operator mode. Clicking it calls Start, which builds a step list from fixed per-page texts
 * plus help for recognized grid columns, then hands that list to a TutorialSession. The session
 * owns a non-activating coach window and a click-through highlight frame, and takes keys through
 * an application-wide message filter until it closes. Each step's target rectangle is computed
 * when the step is shown, so the frame follows the control's current position.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

// 사용법 강조(강화안 2단계).
// 화면마다 오른쪽 위에 💡 단추를 심는다. 누르면 이 화면의 핵심 단계를 풍선으로 보여 준다.
// 풍선은 제목·설명·이동·닫기가 있는 작은 부모 창이고, 강조 띠는 별도의 투명한 최상위 창이다.
// 우클릭으로 단추를 숨길 수 있고, 환경설정 > 화면 테마에서 다시 켤 수 있다.
internal static class TutorialGuide
{
    /// <summary>
    /// A non-null test override wins outright through ??; only when it is null do the stored
    /// operator flag or the PC check decide.
    /// </summary>
    internal static bool IsAllowed => FeatureAccess.OperatorForTest ?? (_operatorMode || DemoMode.IsOperatorPc());

    private static bool _operatorMode;
    // 값이 바뀌면 붙어 있는 단추를 갱신한다.
    public static void SetOperatorMode(bool isOperator)
    {
        // Returning early on an unchanged value means TutorialStore listeners are notified only on
        // a real change, so attached buttons are not re-synced for nothing.
        if (_operatorMode == isOperator) return;
        _operatorMode = isOperator;
        TutorialStore.NotifyChanged();
    }
    /// <summary>
    /// One running tour: owns its coach and highlight windows and, while open, sits in the
    /// application message filter chain so keyboard navigation works even though neither window
    /// takes focus.
    /// </summary>
    private sealed class TutorialSession : IMessageFilter
    {
        private readonly List<TutorialStep> _steps;
        private readonly TutorialNavigator _navigator;
        private readonly CoachForm _coach = new();
        private readonly HighlightForm _highlight = new();

        public TutorialSession(List<TutorialStep> steps)
        {
            _steps = steps;
            // The navigator is sized once from the step count; steps are not added after the
            // session is built.
            _navigator = new TutorialNavigator(steps.Count);
        }

        public void Start()
        {
            // Handlers are wired before the filter is added and the first step shown, so a key or
            // click arriving at once already reaches this session.
            _coach.PreviousClicked += Previous;
            _coach.NextClicked += Next;
            _coach.CloseClicked += Close;
            _coach.HideForeverClicked += HideForever;
            Application.AddMessageFilter(this);
            ShowStep();
        }

        private void Previous()
        {
            // Previous returns false at the first step, and then nothing is redrawn.
            if (_navigator.Previous()) ShowStep();
        }

        private void Next()
        {
            // On the last step Next returns false and the tour ends, which is why the button text
            // becomes "마침" there.
            if (_navigator.Next()) ShowStep();
            else Close();
        }

        private void ShowStep()
        {
            var step = _steps[_navigator.Index];
            // TargetScreenRect runs the step's delegate now, so a moved, resized or scrolled
            // target is measured where it is at this moment; null means no target (text-only guide
            // steps, or a hidden or disposed control).
            var target = step.TargetScreenRect();
            if (target is { } rect)
            {
                // Growing the target by 4 px on each side leaves room for the frame's 5 px pen, so
                // the border surrounds the control instead of covering its edge.
                _highlight.Bounds = Rectangle.Inflate(rect, 4, 4);
                if (!_highlight.Visible) _highlight.Show();
            }
            else _highlight.Hide();

            _coach.SetStep(step.Title, step.Body, _navigator.Index + 1, _steps.Count,
                _navigator.Index > 0, _navigator.Index + 1 < _steps.Count);
            // With no target, the monitor under the mouse cursor, as a 1x1 rectangle, decides
            // which screen the coach appears on.
            var screen = Screen.FromRectangle(target ?? ToRectangle(Cursor.Position)).WorkingArea;
            // Places the coach 12 px right of the target, clamped to the working area: target
            // right 1500, screen 0–1920, coach width 430 gives min(1920-430, max(0, 1512)) = 1490,
            // so it slides left to stay fully visible. Without a target it sits 30 px in from the
            // right edge.
            var left = target is { } t ? Math.Min(screen.Right - _coach.Width, Math.Max(screen.Left, t.Right + 12)) : screen.Right - _coach.Width - 30;
            // The top lines up with the target's top but is pushed up so the coach's bottom stays
            // on screen; without a target it is 80 px below the screen top.
            var top = target is { } anchor ? Math.Min(screen.Bottom - _coach.Height, Math.Max(screen.Top, anchor.Top)) : screen.Top + 80;
            _coach.Location = new Point(left, top);
            if (!_coach.Visible) _coach.Show();
            _coach.BringToFront();
        }

        private void Close()
        {
            // The filter is removed first so no further key reaches a session whose windows are
            // being closed.
            Application.RemoveMessageFilter(this);
            _coach.Close();
            _highlight.Close();
        }

        private void HideForever()
        {
            // Closing first keeps the message box from appearing while the coach and frame are
            // still topmost.
            Close();
            TutorialStore.ShowBulb = false;
            MessageBox.Show("도움말 풍선을 껐습니다.\n다시 보려면: 8.시스템 > 08.환경설정 > [화면 테마] 탭에서 켤 수 있습니다.",
                "화면 도움말", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Only key-down messages (WM_KEYDOWN) are looked at; everything else passes through
            // untouched.
            if (m.Msg != 0x0100) return false;
            // The key code comes from WParam. Modifiers are not part of it, so Shift+Enter counts
            // as Enter.
            var key = (Keys)(int)m.WParam;
            if (key == Keys.Escape)
            {
                Close();
                // Returning true swallows the key, so the screen underneath does not also act on
                // Escape, Enter, Space or Left while the tour is open. Other keys, Right included,
                // pass through.
                return true;
            }
            if (key is Keys.Enter or Keys.Space)
            {
                Next();
                return true;
            }
            if (key == Keys.Left)
            {
                Previous();
                return true;
            }
            return false;
        }
    }

    private sealed class CoachForm : Form
    {
        public event Action? PreviousClicked;
        public event Action? NextClicked;
        public event Action? CloseClicked;
        public event Action? HideForeverClicked;
        /// <summary>
        /// Together with the no-activate extended style (WS_EX_NOACTIVATE) below, showing or
        /// clicking the coach does not take focus from the screen being explained.
        /// </summary>
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= 0x08000000;
                return p;
            }
        }
        private readonly Label _title = new StandardIconLabel { AutoSize = false, Dock = DockStyle.Top, Height = 42, Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Padding = new Padding(12, 10, 8, 0) };
        private readonly Label _body = new StandardIconLabel { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 11f), Padding = new Padding(12, 8, 12, 8) };
        private readonly Label _count = new StandardIconLabel { AutoSize = true, Padding = new Padding(8, 10, 8, 0) };
        private readonly Button _prev = UiHelpers.SoftButton("이전");
        private readonly Button _next = UiHelpers.PrimaryButton("다음");

        public CoachForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(430, 260);
            BackColor = Color.FromArgb(255, 253, 235);
            Padding = new Padding(2);
            // Right-to-left flow puts the first added control at the far right: close, then next,
            // previous, the step counter, and the hide-forever button leftmost.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var close = UiHelpers.SoftButton("닫기");
            close.Click += (_, _) => CloseClicked?.Invoke();
            var forever = UiHelpers.SoftButton("앞으로 안 보기");
            forever.ForeColor = UiTheme.TextMuted;
            forever.Width = 110;
            new HelpTip().SetToolTip(forever, "도움말 풍선을 끕니다. 환경설정 > 화면 테마에서 다시 켤 수 있습니다.");
            forever.Click += (_, _) => HideForeverClicked?.Invoke();
            _prev.Click += (_, _) => PreviousClicked?.Invoke();
            _next.Click += (_, _) => NextClicked?.Invoke();
            actions.Controls.AddRange([close, _next, _prev, _count, forever]);
            // Docking is laid out from the last added control back to the first, so actions
            // (bottom) and title (top) claim their strips before the body, added first, fills what
            // remains.
            Controls.Add(_body);
            Controls.Add(_title);
            Controls.Add(actions);
            Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, ClientRectangle, Color.FromArgb(245, 158, 11), ButtonBorderStyle.Solid);
        }

        public void SetStep(string title, string body, int current, int total, bool canPrev, bool canNext)
        {
            _title.Text = "💡 " + title;
            _body.Text = body;
            // Current is 1-based, so the second of five steps reads "2 / 5".
            _count.Text = $"{current} / {total}";
            _prev.Enabled = canPrev;
            // The next button is never disabled; on the last step it only changes its label, and
            // clicking it ends the tour through Next.
            _next.Text = canNext ? "다음" : "마침";
        }
    }

    /// <summary>
    /// A frame drawn around the current target. The magenta TransparencyKey makes the whole
    /// background see-through, leaving only the painted border.
    /// </summary>
    private sealed class HighlightForm : Form
    {
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // Adds the transparent extended style (WS_EX_TRANSPARENT) to no-activate, so mouse
                // input passes through the frame to the control under it.
                p.ExStyle |= 0x08000020;
                return p;
            }
        }

        public HighlightForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(37, 99, 235), 5f);
            // The rectangle is inset so the 5 px pen stays inside the window's bounds instead of
            // being cut off at the edges.
            e.Graphics.DrawRectangle(pen, 2, 2, Width - 5, Height - 5);
        }
    }

    // 화면에 붙은 💡 단추를 눌러 이 화면의 도움말을 띄운다.
    public static void ShowCurrentScreen(Control host)
    {
        // Finds the first bulb in depth-first order by its name prefix and clicks it, so the tour
        // starts through the same handler as a mouse click; no bulb means nothing happens.
        if (!IsAllowed) return;
        Descendants(host).OfType<Button>()
            .FirstOrDefault(x => x.Name.StartsWith("TutorialBulb_", StringComparison.Ordinal))?.PerformClick();
    }
    /// <summary>
    /// Counts every bulb by name, including hidden ones.
    /// </summary>
    internal static int BulbCountForTest(Control host)
        => Descendants(host).OfType<Button>().Count(x => x.Name.StartsWith("TutorialBulb_", StringComparison.Ordinal));

    // 사용법 강조(강화안 2단계): 화면마다 오른쪽 위에 💡 단추를 놓고,
    // 누르면 이 화면의 핵심 단계를 풍선으로 보여 준다.
    // host에는 단추를 UserControl이라면 자기 자신, Form이라면 상단 액션 줄을 넘긴다
    // (UserControl은 Dock되어 붙으므로 액션 줄 때문에 가려질 수 있다).
    public static Button AttachBulb(Control host, string pageKey, string title, string intro)
    {
        // The name prefix is what ShowCurrentScreen and BulbCountForTest look for; pageKey after
        // it also picks the guide texts.
        var bulb = new StandardActionButton
        {
            Name = "TutorialBulb_" + pageKey,
            Text = "💡",
            Size = new Size(38, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(255, 244, 163),
            ForeColor = Color.FromArgb(120, 70, 0),
            Font = new Font("Segoe UI Emoji", 15f),
            Cursor = Cursors.Hand,
            TabStop = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        bulb.FlatAppearance.BorderColor = Color.FromArgb(245, 158, 11);
        new HelpTip().SetToolTip(bulb, "이 화면 사용법 보기 (간단 도움말)\n오른쪽 클릭: 도움말 버튼 끄기");
        // IsAllowed is checked again at click time because operator mode can change after the
        // button was attached.
        bulb.Click += (_, _) => { if (IsAllowed) Start(host, title, intro, pageKey); };
        // 우클릭 메뉴: 눌렀다가 여기서 갔다가를 반복하지 않도록.
        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        menu.Items.Add("도움말 단추 숨기기", null, (_, _) =>
        {
            TutorialStore.ShowBulb = false;
            var f = host.FindForm();
            if (f is not null) UiHelpers.ShowToast(f, "도움말 단추를 숨겼습니다. 환경설정 > 화면 테마에서 다시 켤 수 있습니다.", null, 8000);
        });
        bulb.ContextMenuStrip = menu;
        host.Controls.Add(bulb);
        // 도움말 표시가 바뀌면 바로 반영한다.
        void Sync()
        {
            // Keeps the button 8 px from the right edge and 7 px from the top: a host 1000 px wide
            // puts it at x = 954; a host narrower than the button is pinned at x = 2.
            bulb.Location = new Point(Math.Max(2, host.ClientSize.Width - bulb.Width - 8), 7);
            bulb.Visible = IsAllowed && TutorialStore.ShowBulb;
            // Bringing it to the front keeps it above docked panels and grids in the same host.
            if (bulb.Visible) bulb.BringToFront();
        }
        // Resize moves the button along with the right edge; Changed reacts to the show-button
        // setting and operator mode.
        host.Resize += (_, _) => Sync();
        TutorialStore.Changed += Sync;
        // TutorialStore.Changed is static and would keep the button and host alive and call Sync
        // on disposed controls; unsubscribing on Disposed ends that link.
        host.Disposed += (_, _) => TutorialStore.Changed -= Sync;
        Sync();
        // 처음 열 때 자동으로 띄우지 않는다(이 장부는 쓰던 사람이 쓰던 대로 씁니다).
        return bulb;
    }

    // 이 화면의 단계를 모아 풍선 안내를 시작한다.
    private static void Start(Control host, string title, string intro, string pageKey)
    {
        var steps = BuildSteps(host, title, intro, pageKey);
        // A guard only: BuildSteps always adds the host step, so the list has at least one entry.
        if (steps.Count > 0)
            new TutorialSession(steps).Start();
    }

    /// <summary>
    /// Order of steps: the whole host first, then the page's fixed guide texts (with no target),
    /// then one step per visible column that has help, in display order within each grid.
    /// </summary>
    internal static List<TutorialStep> BuildSteps(Control host, string title, string intro, string pageKey = "")
    {
        var steps = new List<TutorialStep>
        {
            new(() => ScreenRect(host), title, intro)
        };

        foreach (var (target, message) in GuideSteps(pageKey))
            steps.Add(new TutorialStep(() => null, target, message));

        foreach (var grid in Descendants(host).OfType<DataGridView>())
        {
            foreach (var col in grid.Columns.Cast<DataGridViewColumn>()
                .Where(x => x.Visible && x.Width > 0).OrderBy(x => x.DisplayIndex))
            {
                var header = col.HeaderText.Trim();
                // Columns with a blank header are skipped even if their Name has a help entry.
                if (header.Length == 0) continue;
                // Looks up the trimmed header first, then the column's Name; the dictionary
                // ignores case in both lookups.
                if (ColumnHelp.TryGetValue(header, out var m) || ColumnHelp.TryGetValue(col.Name, out m))
                {
                    steps.Add(new TutorialStep(() => ColumnRect(grid, col), "표의 ‘" + header + "’ 열", m));
                    // The limit of 15 is checked only after a column step is added, so a list of
                    // guide texts alone is not cut.
                    if (steps.Count >= 15) return steps;
                }
            }
        }
        return steps;
    }

    /// <summary>
    /// An unknown or empty pageKey gives no guide texts, leaving only the host step and column
    /// help.
    /// </summary>
    private static (string, string)[] GuideSteps(string pageKey) => pageKey switch
    {
        "sale_edit" => EditSteps(sale: true),
        "purchase_edit" => EditSteps(sale: false),
        "order_input" =>
        [
            ("이 화면은 무엇인가요?", "문자·카톡으로 받은 주문을 통째로 붙여넣으면 품목·수량을 자동으로 읽어 매출 전표로 만들어 주는 화면입니다.\n물론 표에 직접 한 줄씩 적어도 됩니다."),
            ("① 거래처 선택", "왼쪽 위 검색칸에 상호 몇 글자를 적고 Enter를 누르세요. 한 곳이면 바로 선택되고, 여러 곳이면 방향키로 선택합니다.\n주문 문자를 붙여넣으면 문자 속 이름으로 거래처를 자동으로 알아맞히기도 합니다."),
            ("② 주문 문자 붙여넣기", "'주문내용' 칸에 받은 문자를 그대로 붙여넣으세요(Ctrl+V). 행마다 품목과 수량을 자동으로 알아채 아래 표에 채워줍니다.\n영수증·주문지 사진이 있으면 AI 스캔으로도 올릴 수 있습니다."),
            ("③ 인식 결과 확인", "표에 올라온 품목명·수량·단가를 훑어보고 틀린 곳만 수정하세요.\n품목명 칸은 몇 글자만 적어도 자동완성 목록이 나타납니다."),
            ("④ 단가 확인 후 F5 저장", "단가는 최근 거래가로 자동 제안됩니다. 오른쪽 '최근 입력단가' 표에서 원하는 행을 더블클릭하면 그 단가가 바로 들어갑니다.\n확인이 끝나면 F5로 저장 — 매출 전표가 만들어집니다."),
            ("오른쪽 '주문 내역'", "저장한 주문(매출)이 날짜별로 쌓이는 곳입니다. 행을 누르면 품목별 상세가 아래에 보입니다.")
        ],
        "sale_ledger" => LedgerSteps(sale: true),
        "purchase_ledger" => LedgerSteps(sale: false),
        "products" =>
        [
            ("① 검색과 분류 필터", "위 검색칸에 품목명 몇 글자를 적으면 바로 걸러집니다.\n분류에서 '신규품목'만 선택해 보면 전표에서 자동 등록된 품목들을 한자리에 모아 정리할 수 있습니다."),
            ("② 여러 개를 일괄", "Shift나 Ctrl을 누른 채 여러 행을 선택한 뒤 마우스 오른쪽 버튼을 누르면\n분류 일괄변경 · 품목그룹 일괄지정 · 사용중지 · 삭제를 한 번에 처리할 수 있습니다."),
            ("③ 품목코드 읽는 법", "코드가 00으로 시작하는 8자리면 전표에서 자동 등록된 '임시' 품목입니다.\n분류를 정해 주는 순간 정식 6자리 코드로 자동 승격되니, 임시 코드는 신경 쓰지 말고 분류만 정리하세요."),
            ("④ 수정과 이력 보기", "품목을 두 번 누르면 수정 창이 열립니다. 오른쪽 버튼 메뉴에서 이 품목의 변경 이력도 볼 수 있습니다.")
        ],
        "delivery_order" =>
        [
            ("① 오늘 나갈 주문 한눈에", "선택한 날짜에 납품할 주문이 거래처별로 정리되어 보입니다.\n거래처 행을 두 번 누르면 품목별 상세 내용이 열립니다."),
            ("② 추가·수정·검색", "[＋ 추가]로 주문을 새로 넣고, 잘못된 줄은 [삭제]로 삭제합니다.\n위 검색칸으로 거래처나 품목을 바로 찾을 수 있습니다."),
            ("③ 인쇄는 두 가지", "[인쇄]는 바로 출력합니다.\n[A4 편집인쇄]는 거래처 블록을 배달 순서대로 끌어 놓고 인쇄 모습을 미리 본 뒤 뽑는 화면입니다.")
        ],
        "delivery_print" =>
        [
            ("① 배달 순서대로 끌어 놓기", "거래처 블록을 마우스로 끌어 배달 동선 순서대로 배치하세요.\n화면에 보이는 순서 그대로 A4에 인쇄됩니다."),
            ("② 인쇄본만 살짝 수정", "품목이나 수량을 두 번 누르면 이 인쇄본에서만 고칠 수 있습니다.\n장부 원본은 바뀌지 않으니 안심하고 다듬으세요.")
        ],
        _ => []
    };

    /// <summary>
    /// Sale and purchase share the same steps; only the counterpart label, the ledger name and step
    /// ④ differ.
    /// </summary>
    private static (string, string)[] EditSteps(bool sale)
    {
        var who = sale ? "매출처" : "매입처";
        var ledger = sale ? "매출원장" : "매입원장";
        return
        [
            ("① 거래처부터 정하세요",
             $"위쪽 {who} 칸에 상호 몇 글자만 적고 Enter를 누르세요. 한 곳만 맞으면 바로 선택되고, 여러 곳이면 고르는 창이 열립니다.\n처음 거래하는 곳이면 [+ 거래처] 버튼으로 그 자리에서 등록할 수 있습니다."),
            ("② 품목은 몇 글자만 적으면 됩니다",
             "표의 품목명 칸에 '대파'처럼 이름 일부만 적어도 후보 목록이 뜹니다. ↑↓ 키로 고르고 Enter.\n목록에 없는 새 품목은 이름을 끝까지 적고 Enter를 누르면 자동으로 품목 등록까지 됩니다."),
            ("③ Enter만 누르면 다음 항목으로",
             "Enter를 누를 때마다 수량 → 단가 순서로 이동하고, 줄 끝에서 Enter를 치면 새 품목 행이 생깁니다.\n마우스 없이 Enter만으로 전표 한 장을 다 적도록 만들어져 있습니다."),
            sale
                ? ("④ 단가는 추천값을 참고하세요",
                   "단가 칸에 오면 최근 거래 단가가 자동으로 제안되고, '추천매출단가' 칸에는 최근 매입가에 설정한 마진율을 더한 권장 판매가가 표시됩니다.\n(마진율 기준은 환경설정 > 추천 매출단가에서 조정할 수 있습니다.)")
                : ("④ 단가는 지난 기록을 참고하세요",
                   "단가 칸에 오면 이 거래처에서 최근에 사 온 단가가 자동으로 제안됩니다.\n오늘 가격이 다르면 그냥 고쳐 적으면 됩니다."),
            ("⑤ 오른쪽 '최근 입력단가' 표 활용",
             "[매입처단] = 최근에 사 온 가격, [매출처단] = 최근에 판 가격입니다.\n입력 중인 품목의 최근 기록이 자동으로 올라오니, 원하는 행을 더블클릭(또는 Enter)하면 그 단가가 지금 칸에 바로 들어갑니다. [분리]를 누르면 별도 창으로 띄워 둘 수 있습니다."),
            ("⑥ 저장은 F5, 취소는 Esc",
             $"다 적었으면 F5 또는 [저장(F5)]을 누르세요.\n저장한 전표는 {ledger}에서 두 번 눌러 언제든 고칠 수 있고, 삭제해도 휴지통(시스템 > 휴지통)에 30일간 보관됩니다."),
            ("반품 전표는 이렇게", "왼쪽 위 [반품]을 체크하고 저장하면 반품으로 기록됩니다.")
        ];
    }

    /// <summary>
    /// Only the money word (collect or pay) and the register button's label change between sale and
    /// purchase.
    /// </summary>
    private static (string, string)[] LedgerSteps(bool sale)
    {
        var money = sale ? "수금" : "지급";
        return
        [
            ("① 기간·거래처로 좁혀 보기", "위쪽 [오늘]/[이번 달]/[3개월] 버튼이나 날짜 칸으로 기간을 정하고 [🔍 검색]을 누르세요.\n거래처를 선택하면 그 거래처의 거래·입금 내역이 행마다 잔액과 함께 나오고, [✕ 필터 해제]로 전체 목록에 돌아옵니다."),
            ("② 두 번 누르면 수정", $"표의 거래를 더블클릭하면 입력 화면이 다시 열려 품목·수량·단가를 고칠 수 있습니다.\n초록색 {money} 행을 더블클릭하면 날짜·금액을 수정하거나 지울 수 있습니다.\nIns 키(또는 [+ {(sale ? "매출" : "매입")}등록])로 새 전표도 바로 만듭니다."),
            ("③ 명세서·" + money + "까지 여기서", $"거래를 선택한 뒤 [🖨 거래명세서]로 인쇄하고, [💰 {money} 등록]으로 주고받은 돈을 기록하면 잔액이 자동 계산됩니다.\n여러 건을 한 번에 보낼 때는 스페이스바로 체크(☑)하거나 Ctrl·Shift로 여러 행을 선택하세요."),
            ("④ 잘못 지워도 괜찮아요", "삭제한 전표는 시스템 > 🗑 휴지통에 30일간 보관됩니다. 실수했을 땐 휴지통에서 복구하세요.")
        ];
    }

    // ── 공용 보조 ──

    private static Rectangle? ScreenRect(Control c)
        => c.IsDisposed || !c.Visible ? null : c.RectangleToScreen(c.ClientRectangle);

    /// <summary>
    /// Gives null when the column is scrolled out of view (display width 0), so the frame is hidden
    /// rather than drawn off-grid.
    /// </summary>
    private static Rectangle? ColumnRect(DataGridView grid, DataGridViewColumn col)
    {
        if (grid.IsDisposed || !grid.Visible || !col.Visible) return null;
        // Passing false asks for the column's full width even when it is only partly visible.
        var rect = grid.GetColumnDisplayRectangle(col.Index, false);
        if (rect.Width <= 0) return null;
        // Cutting the height to the header row highlights just the column's header cell, not the
        // whole column.
        rect.Height = grid.ColumnHeadersHeight;
        return grid.RectangleToScreen(rect);
    }

    /// <summary>
    /// Lazy depth-first walk: each control is returned before its own children, so the whole tree
    /// is visited.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var c in Descendants(child)) yield return c;
        }
    }

    /// <summary>
    /// A 1x1 rectangle lets Screen.FromRectangle pick the monitor under a single point.
    /// </summary>
    private static Rectangle ToRectangle(this Point p) => new(p.X, p.Y, 1, 1);

    // 표 열 제목(또는 열 이름)별 도움말.
    private static readonly Dictionary<string, string> ColumnHelp = new(StringComparer.OrdinalIgnoreCase)
    {
        ["날짜"] = "거래가 발생한 날짜입니다.",
        ["일자"] = "거래가 발생한 날짜입니다.",
        ["거래처"] = "물건을 사고판 거래처입니다.",
        ["품목명"] = "품목 이름입니다. 입력 화면에서는 이름 일부만 적어도 찾아줍니다.",
        ["품목요약"] = "이 거래에 들어간 대표 품목을 간단히 보여줍니다.",
        ["수량"] = "사거나 판매한 개수입니다.",
        ["단가"] = "품목 한 단위의 가격입니다.",
        ["합계금액"] = "이 거래의 전체 금액입니다.",
        ["합계"] = "수량과 단가를 계산한 금액입니다.",
        ["잔액"] = "아직 받거나 지급하지 않은 금액입니다.",
        ["미수"] = "아직 받지 못한 금액입니다.",
        ["원산지"] = "국내산·중국산처럼 생산지를 적습니다.",
        ["규격"] = "1kg·500g·50개처럼 포장 크기를 적습니다.",
        ["단위"] = "박스·봉·단처럼 수량을 세는 기준입니다.",
        ["비고"] = "추가로 기억할 내용을 입력하는 입력란입니다.",
        ["추천매출단가"] = "최근 매입가와 설정한 마진율로 계산한 권장 판매가입니다.",
        ["RecommendedSalePrice"] = "최근 매입가와 설정한 마진율로 계산한 권장 판매가입니다. 표 위 체크로 추천가·이익률·원가 중 볼 것을 선택합니다.",
        ["마진율"] = "입력한 판매가에서 예상되는 이익 비율입니다.",
        ["품목코드"] = "품목을 구분하는 번호이며 새 품목은 자동으로 발급됩니다.",
        ["분류"] = "채소·과일처럼 품목을 묶어 찾기 쉽게 합니다.",
        ["상태"] = "현재 사용할 수 있는 품목인지 보여줍니다.",
        ["최근거래"] = "이 품목을 마지막으로 거래한 날짜입니다.",
    };
}
