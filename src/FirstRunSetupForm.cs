/*
 * Shows a first-run dialog with three optional sample-data checkboxes and three side links (backup
 * restore, sub PC, pairing), then turns the checked boxes into seeding calls. The caller sets the
 * three delegate fields before showing it. After it closes with OK, the caller reads Selection and
 * passes it with a database to ApplySelection. Each link closes the dialog with a different
 * DialogResult (Abort, Cancel or OK), and only when its action reports success, so the caller must
 * tell these results apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

sealed internal class FirstRunSetupForm : FitDialogForm
{
    public FirstRunSetupForm(string licenseSummary = null)
    {
        Text = "바로장부 시작하기";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = UiTheme.Surface;
        Font = new Font("맑은 고딕", 9.5f);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception)
        {
        }

        TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, BackColor = UiTheme.Surface, Padding = new Padding(24, 22, 26, 16) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Label heading = new Label { Text = "바로장부를 시작합니다", AutoSize = true, Font = new Font("맑은 고딕", 13f, FontStyle.Bold), ForeColor = UiTheme.TitleColor, Margin = new Padding(0, 0, 0, 4) };
        // A null, empty or whitespace-only summary gives the plain empty-ledger message; otherwise
        // the trimmed summary is placed inside the trial message.
        string detail = string.IsNullOrWhiteSpace(licenseSummary)
            ? "깔끔한 빈 장부로 시작해 우리 매장에 맞는 품목과 거래처만 등록할 수 있습니다."
            : $"무료 체험이 준비되었습니다 ({licenseSummary.Trim()}). 바로 시작하실 수 있습니다.";
        // A MaximumSize height of 0 leaves the height unbounded, so the auto-sized label wraps at
        // 510 pixels and grows downward instead of widening the dialog.
        Label detailLabel = new Label { Text = detail, AutoSize = true, MaximumSize = new Size(510, 0), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 14) };
        body.Controls.Add(heading);
        body.Controls.Add(detailLabel);

        Panel guideCard = new Panel { AutoSize = true, Dock = DockStyle.Top, BackColor = UiTheme.PanelBg, Padding = new Padding(14, 12, 14, 12), Margin = new Padding(0, 0, 0, 14) };
        // Draws a one-pixel border and a 3-pixel accent strip down the left edge; Math.Max keeps
        // the rectangle at least 1 by 1 when the panel is still tiny before layout.
        guideCard.Paint += (_, e) =>
        {
            using (Pen border = new Pen(UiTheme.BorderLight))
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(1, guideCard.Width - 1), Math.Max(1, guideCard.Height - 1));
            using (SolidBrush accent = new SolidBrush(UiTheme.Accent))
                e.Graphics.FillRectangle(accent, 0, 0, 3, guideCard.Height);
        };
        TableLayoutPanel guideLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = Padding.Empty };
        guideLayout.Controls.Add(new Label { Text = "품목 · 기존 장부 자료 등록 안내", AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiTheme.TitleColor, Margin = new Padding(2, 0, 0, 5) });
        guideLayout.Controls.Add(new Label { Text = "· 엑셀 파일이나 쓰시던 장부가 있으면 시작 후 [품목 관리 > 엑셀 일괄등록] 또는 [이전 자료 가져오기]로 바로 불러올 수 있습니다.\n· 직접 정리하기 번거로우시면 담당자에게 초기 품목 세팅이나 기존 자료 변환을 편하게 요청해 주세요.", AutoSize = true, MaximumSize = new Size(442, 0), Font = new Font("맑은 고딕", 9f), ForeColor = UiTheme.TextSecondary, Margin = new Padding(2, 0, 0, 0) });
        guideCard.Controls.Add(guideLayout);
        body.Controls.Add(guideCard);

        body.Controls.Add(new Label { Text = "선택 사항 (체크하지 않으면 깨끗한 빈 장부로 시작합니다)", AutoSize = true, Font = new Font("맑은 고딕", 9f, FontStyle.Bold), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 4) });
        _chkProducts = AddOption(body, "연습용 샘플 품목 10종 입력", "라면·대파·삼겹살·달걀 등 기본 10종만 넣어 입력 화면을 먼저 둘러봅니다.", false);
        _chkPartners = AddOption(body, "둘러보기용 예시 거래처 추가", "예시 매출처·매입처 20곳을 함께 넣어 화면 구성을 확인합니다.", false);
        _chkDemo = AddOption(body, "둘러보기용 예시 전표 함께 추가", "예시 매출·매입 거래내역까지 채워 기능을 시험합니다.", false);
        // Checking demo forces partners on to match ApplySelection, where Demo alone also seeds
        // partners; unchecking demo leaves partners checked, and unchecking partners while demo
        // stays checked has no effect on seeding.
        _chkDemo.CheckedChanged += (_, _) => { if (_chkDemo.Checked) _chkPartners.Checked = true; };

        // 기본 버튼 + 옆에 옅은 부가 링크 배치.
        Button startButton = UiHelpers.PrimaryButton("바로장부 시작");
        startButton.Height = 34;
        startButton.MinimumSize = new Size(118, 34);
        // With DialogResult set, clicking closes the modal dialog with OK without a Click handler;
        // AcceptButton makes Enter do the same.
        startButton.DialogResult = DialogResult.OK;
        startButton.Anchor = AnchorStyles.Right;
        FlowLayoutPanel linkPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0), BackColor = Color.Transparent };
        linkPanel.Controls.Add(QuietLink("백업 복원", () =>
        {
            // RestoreAction may be null; the dialog stays open unless the restore flow requested a
            // restart, and then closes with Abort so the caller does not seed.
            RestoreAction?.Invoke(this);
            // 재시작이 예약된 경우에만 창을 닫는다.
            if (RemoteRestoreForm.RestartRequested)
            {
                DialogResult = DialogResult.Abort;
                Close();
            }
        }));
        // A null delegate yields false through ??, so the link does nothing; a finished sub PC
        // connection closes with Cancel (no seeding), while a finished pairing closes with OK so
        // the caller continues as if start had been pressed.
        linkPanel.Controls.Add(QuietLink("서브 PC 연결", () => { if (SubPcAction?.Invoke(this) ?? false) { DialogResult = DialogResult.Cancel; Close(); } }));
        linkPanel.Controls.Add(QuietLink("지점·라벨 연결", () => { if (PairMainAction?.Invoke(this) ?? false) { DialogResult = DialogResult.OK; Close(); } }));
        // Column 0 takes the remaining width for the links, and the auto-sized column 1 keeps the
        // start button pinned at the right.
        TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2, BackColor = UiTheme.HeaderBg, Padding = new Padding(20, 10, 20, 10) };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.Controls.Add(linkPanel, 0, 0);
        bar.Controls.Add(startButton, 1, 0);
        Label barLine = new Label { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.BorderLight };
        // Docking runs from the last-added control, so the bar takes the very bottom, the 1-pixel
        // line sits just above it, and body fills what is left.
        Controls.Add(body);
        Controls.Add(barLine);
        Controls.Add(bar);
        MinimumSize = new Size(520, 0);
        AcceptButton = startButton;
        // Local helper builds a small link whose click runs the given action; the lambdas capture
        // this form, so they can set DialogResult and close it.
        LinkLabel QuietLink(string text, Action onClick)
        {
            LinkLabel link = new LinkLabel { Text = text, AutoSize = true, Font = new Font("맑은 고딕", 8.75f), LinkColor = UiTheme.TextSecondary, ActiveLinkColor = UiTheme.Accent, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 0, 10, 0) };
            link.LinkClicked += (_, _) => onClick();
            return link;
        }
    }

    /// <summary>
    /// Set by the caller before ShowDialog; each receives this form as the owner window for its own
    /// dialog.
    /// </summary>
    internal Action<IWin32Window> RestoreAction;
    internal Func<IWin32Window, bool> SubPcAction;
    internal Func<IWin32Window, bool> PairMainAction;
    readonly CheckBox _chkProducts;
    readonly CheckBox _chkPartners;
    readonly CheckBox _chkDemo;

    /// <summary>
    /// Builds a new snapshot of the three checkboxes on each read; read it after the dialog closes,
    /// before disposal.
    /// </summary>
    internal Choices Selection => new Choices(_chkProducts.Checked, _chkPartners.Checked, _chkDemo.Checked);

    /// <summary>
    /// Adds the checkbox followed by an indented hint label; clicking the hint toggles the box, so
    /// the hint acts as part of the option's click area.
    /// </summary>
    static CheckBox AddOption(TableLayoutPanel body, string title, string desc, bool checkedByDefault)
    {
        CheckBox chk = new CheckBox { Text = title, Checked = checkedByDefault, AutoSize = true, ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 5, 0, 0) };
        Label hint = new Label { Text = desc, AutoSize = true, MaximumSize = new Size(445, 0), ForeColor = UiTheme.TextMuted, Font = new Font("맑은 고딕", 8.75f), Margin = new Padding(20, 0, 0, 2) };
        hint.Click += (_, _) => chk.Checked = !chk.Checked;
        body.Controls.Add(chk);
        body.Controls.Add(hint);
        return chk;
    }

    /// <summary>
    /// Products seeds independently. Demo takes precedence over Partners, so Demo with Partners
    /// runs only the full Seed. Example: Products and Partners give "샘플 품목 10종 + 예시 거래처". Nothing
    /// checked gives an empty string.
    /// </summary>
    internal static string ApplySelection(AppDb db, Choices c)
    {
        List<string> applied = new List<string>();
        if (c.Products) { StarterProductSeeder.SeedSample10(db); applied.Add("샘플 품목 10종"); }
        if (c.Demo)
        {
            SampleDataSeeder.Seed(db, false);
            applied.Add("예시 거래처·거래내역");
        }
        else if (c.Partners)
        {
            SampleDataSeeder.SeedPartnersOnly(db);
            applied.Add("예시 거래처");
        }
        return applied.Count > 0 ? string.Join(" + ", applied) : "";
    }

    /// <summary>신규 PC 선택 시 원하는 초기 데이터를 고른다.</summary>
    internal sealed record Choices(bool Products, bool Partners, bool Demo);
}
