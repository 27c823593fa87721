/*
 * Builds a page that opens the label-printer setup dialog from a button. When the stored
 * "sync.has_branch" setting equals "1", it adds a second button for the workshop status dialog.
 * All controls stack top-down in one scrolling column, ending with an explanatory note.
 */
namespace JalvaTec;

/// <summary>분류 '라벨' → 라벨출력기 설정(= 주문장 화면의 [🏷 라벨출력기 설정]과 동일한 창을 연다).</summary>
internal sealed class LabelSetupLauncherPage : UserControl
{
    public LabelSetupLauncherPage(AppDb db)
    {
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(18);
        // Turning wrapping off keeps a single column, and AutoScroll lets a short window scroll.
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Controls.Add(stack);

        stack.Controls.Add(UiHelpers.PageHeader("🏷 라벨출력기 설정", "작업장 라벨출력기에 넘겨줄 납품처·품목·라벨 문구를 정합니다 | 주문장 화면의 [🏷 라벨출력기 설정]과 같은 창"));

        var btnOpen = UiHelpers.PrimaryButton("🏷 라벨출력기 설정 열기");
        btnOpen.AutoSize = true;
        btnOpen.Margin = new Padding(0, 12, 0, 6);
        // Each click builds a new modal dialog owned by the hosting form and disposes it once
        // closed.
        btnOpen.Click += (_, _) => { using var f = new LabelSetupForm(db); f.ShowDialog(FindForm()); };
        stack.Controls.Add(btnOpen);

        // 작업장 현황은 sync.has_branch=1일 때만 제공
        if (db.GetSetting("sync.has_branch", "") == "1")
        {
            var btnShop = UiHelpers.SoftButton("🏭 작업장 현황");
            btnShop.AutoSize = true;
            // DateTime.Today is read at click time, so the status opens on the current day.
            btnShop.Click += (_, _) => { using var f = new WorkshopStatusForm(db, DateTime.Today); f.ShowDialog(FindForm()); };
            stack.Controls.Add(btnShop);
        }

        // A maximum width of 760 with height 0 wraps the note at 760 pixels while its height grows
        // freely.
        stack.Controls.Add(new StandardIconLabel
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 14, 0, 0),
            Text = "· 라벨출력기를 쓰지 않으면 환경설정 › 프로그램 시작에서 '라벨출력기 사용'을 끄세요. 라벨 메뉴·단추만 숨고 자료는 그대로 남습니다.\n· 재고주문판은 라벨출력기 없이도 장부 품목·매출처·주문장으로 쓸 수 있습니다.",
        });
    }
}
