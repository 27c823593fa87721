/*
 * Decides at startup whether to ask how this PC should begin, and then shows a three-way radio
 * dialog: new store, pair with another site's main PC, or sub PC of the same store. Run routes the
 * answer. A new store goes through FirstRunSetupForm and its sample seeding, and pairing may hand
 * off to the label console. The outcome is saved under ChosenKey, so later starts skip the
 * question. The static test hooks replace the dialogs when set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class FirstStartChooser : Form
{
    /// <summary>
    /// Cancel also stands for a completed sub PC connection, since both end this startup path.
    /// </summary>
    internal enum Choice
    {
        Cancel,
        NewStore,
        Connect,
    }

    /// <summary>
    /// When set, Run uses these instead of showing dialogs, skips RunSetup, and ends instead of
    /// looping when pairing fails.
    /// </summary>
    internal static Func<Choice> AnswerForTest;
    internal static Func<AppDb, bool> PairForTest;
    /// <summary>사용자가 시작 방식을 직접 고른 기록(같은 PC 재설치여도 다시 묻지 않도록 DB에 남김).</summary>
    public const string ChosenKey = "start.mode_chosen";

    /// <summary>
    /// Each check returns false on any sign of earlier use. Only a run with no --auto-login
    /// argument, no stored choice, a blank license key, no cached license state, no products and no
    /// partners is asked.
    /// </summary>
    internal static bool ShouldAsk(AppDb db, string[] args)
    {
        if (Array.Exists(args, arg => arg == "--auto-login"))
            return false;  // 예약 작업 실행
        if (db.GetSetting(ChosenKey, "").Length > 0) return false;  // 이미 선택함
        if (db.GetSetting("license.key", "").Trim().Length > 0) return false;  // 체험·가입됨(옛 버전)
        if (LicenseClient.CachedState(db) != null) return false;  // 이미 장부를 쓴 흔적
        if (db.CountProducts() > 0) return false;  // 이미 장부를 쓴 흔적(안전망)
        return db.GetPartners(null, "").Count == 0;  // 장부 쓴 흔적 없음 → 처음 설치
    }

    internal FirstStartChooser()
    {
        Text = "바로장부 시작";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = SystemColors.Window;
        Font = new Font("맑은 고딕", 10f);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception)
        {
        }

        Color grayText = SystemColors.GrayText;
        Label heading = new Label {
            Text = "이 PC에서 바로장부를 처음 실행합니다.",
            AutoSize = true,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4)
        };
        Label hint = new Label {
            Text = "시작 방법을 선택한 뒤 [다음]을 누르세요.",
            AutoSize = true,
            ForeColor = grayText,
            Margin = new Padding(0, 0, 0, 12)
        };
        // New store is preselected, so pressing Next without changing anything picks it; the three
        // radio buttons share one container and so exclude each other.
        NewStoreButton = Option("새 장부 만들기 (1개월 무료 체험)");
        NewStoreButton.Checked = true;
        ConnectButton = Option("다른 사업장(본사·지점) 메인 PC와 연결");
        Label connectDetail = new Label {
            Text = "메인 PC에서 받은 6자리 연결 번호가 필요합니다.\n번호 만드는 곳: 메인 PC의 주문장 > [라벨출력기 설정] > ④",
            AutoSize = true,
            ForeColor = grayText,
            Font = new Font("맑은 고딕", 9f),
            Margin = new Padding(20, 0, 0, 2)
        };
        SubPcLink = Option("같은 매장 메인 PC의 서브 컴으로 연결");
        Button okButton = UiHelpers.PrimaryButton("다음");
        Button cancelButton = UiHelpers.OutlineButton("취소");
        okButton.Height = 32;
        okButton.MinimumSize = new Size(88, 32);
        cancelButton.Height = 32;
        cancelButton.MinimumSize = new Size(88, 32);
        cancelButton.DialogResult = DialogResult.Cancel;
        // The OK button has no DialogResult; Go sets it, so the dialog closes only when Go
        // decides.
        okButton.Click += (object _, EventArgs _) => Go();
        AcceptButton = okButton;
        CancelButton = cancelButton;
        // Double-clicking any option acts like pressing Next.
        RadioButton[] radioButtons = new RadioButton[3] {
            NewStoreButton,
            ConnectButton,
            SubPcLink
        };
        foreach (RadioButton radioButton in radioButtons)
        {
            radioButton.DoubleClick += (sender, e) => Go();
        }
        // RightToLeft flow puts the first-added cancel button at the far right with Next to its
        // left.
        FlowLayoutPanel actionBar = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            WrapContents = false
        };
        actionBar.Controls.Add(cancelButton);
        actionBar.Controls.Add(okButton);
        TableLayoutPanel footerBar = new TableLayoutPanel {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 1,
            BackColor = SystemColors.Control,
            Padding = new Padding(16, 10, 16, 10)
        };
        footerBar.Controls.Add(actionBar);
        TableLayoutPanel panel = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(20, 18, 24, 16)
        };
        Control[] obj = new Control[6] {
            heading,
            hint,
            NewStoreButton,
            ConnectButton,
            connectDetail,
            SubPcLink
        };
        foreach (Control control in obj)
        {
            panel.Controls.Add(control);
        }
        Label barLine = new Label {
            Dock = DockStyle.Bottom,
            Height = 1,
            BackColor = SystemColors.ControlLight
        };
        Controls.Add(panel);
        Controls.Add(barLine);
        Controls.Add(footerBar);
        MinimumSize = new Size(460, 0);

        RadioButton Option(string text)
        {
            return new RadioButton {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2)
            };
        }
    }

    void Go()
    {
        // New store and connect close with OK. Sub PC closes with Cancel only after LanSetupDialog
        // reports success. If it reports failure, nothing is set and the dialog stays open.
        if (NewStoreButton.Checked)
        {
            Result = Choice.NewStore;
            DialogResult = DialogResult.OK;
        }
        else if (ConnectButton.Checked)
        {
            Result = Choice.Connect;
            DialogResult = DialogResult.OK;
        }
        else if (SubPcLink.Checked && LanSetupDialog.ShowAndHandle(this, null, false, true))
        {
            // 서브 연결이 끝났으면 이 창은 취소로 닫는다.
            Result = Choice.Cancel;
            DialogResult = DialogResult.Cancel;
        }
    }

    /// <summary>
    /// Stays at Choice.Cancel, the first enum member, unless Go sets it.
    /// </summary>
    public Choice Result { get; private set; }

    internal RadioButton NewStoreButton { get; }

    internal RadioButton ConnectButton { get; }

    internal RadioButton SubPcLink { get; }

    /// <returns>false면 취소(앱 종료), true면 진행. 라벨콘솔은 연결 후 라벨 모드로 이어진다.</returns>
    internal static bool Run(AppDb db, string[] args, Action runLabel)
    {
        // Skipped entirely returns true, letting normal startup continue.
        if (!ShouldAsk(db, args)) return true;  // 예약 작업 실행·이미 쓴 장부는 묻지 않음
        // Loops only when pairing is cancelled without a test hook, returning the user to the
        // chooser.
        while (true)
        {
            Choice choice;
            // Copied once so the same null test later decides whether to skip RunSetup.
            Func<Choice> answer = AnswerForTest;
            if (answer != null)
            {
                choice = answer();
            }
            else
            {
                using FirstStartChooser dialog = new FirstStartChooser();
                // Any close other than OK, including the cancel button, the window close box, or
                // Go's Cancel after a sub PC connection, counts as Cancel.
                choice = dialog.ShowDialog() == DialogResult.OK ? dialog.Result : Choice.Cancel;
            }
            if (choice == Choice.Cancel)
            {
                // 서브 선택 완료로 재시작이 예약됐으면 재시작을 진행하고 종료한다.
                LanSetup.StartPendingRestart();
                return false;
            }
            if (choice == Choice.NewStore)
            {
                // When RunSetup returns false, no choice is saved, so the next start asks again.
                if (answer == null && !RunSetup(db)) return false;
                db.SaveSetting(ChosenKey, "new");
                return true;
            }
            // 지점·가맹 자동 연결
            if (!(PairForTest?.Invoke(db) ?? PairDialog.Run(null, db, out _)))
            {
                // Pairing uses PairForTest when set, otherwise PairDialog with no owner.
                if (AnswerForTest != null) return false;
                continue;  // 연결 번호 창에서 취소 → 선택창으로 한 번 더
            }
            // Saved before the label check so the label path also remembers the choice.
            db.SaveSetting(ChosenKey, "connect");
            // An empty argument array leaves the database settings alone to decide whether label
            // mode starts.
            if (LabelMode.ShouldStart(Array.Empty<string>(), db))
            {
                runLabel();
                return false;  // 라벨 콘솔이 띄워졌으므로 본창은 숨김
            }
            return true;
        }
    }

    /// <summary>새 장부의 시작 창(샘플 자료·백업 복원·서브/지점 연결). 복원 재시작·서브 연결·닫기는 false(끝).</summary>
    static bool RunSetup(AppDb db)
    {
        // Restore ignores the form's result, because the setup form checks RestartRequested
        // itself. Sub PC and pairing return whether they finished.
        using var setup = new FirstRunSetupForm
        {
            RestoreAction = owner => { using var f = new RemoteRestoreForm(db); f.ShowDialog(owner); },
            SubPcAction = owner => LanSetupDialog.ShowAndHandle(owner, null, false, true),
            PairMainAction = owner => PairDialog.Run(owner, db, out _),
        };
        // Abort after a restore, Cancel after a sub PC connection, or a plain close start any
        // pending restart and end startup. OK, from the start button or a finished pairing,
        // applies the chosen samples.
        if (setup.ShowDialog() != DialogResult.OK) { LanSetup.StartPendingRestart(); return false; }
        FirstRunSetupForm.ApplySelection(db, setup.Selection);
        return true;
    }
}
