/*
 * Builds the settings page as a two-row layout: a header with the title, the subtitle and a save
 * button, above a tabbed workspace. Each tab page keeps its builder delegate in Tag instead of
 * content built up front. Sections the user's feature access does not allow are recorded in
 * _hiddenSections by tab name. After the tabs are set up, the constructor loads saved settings and
 * selects the company tab. OnActivated runs on each activation to re-check section visibility and
 * reload values the user has not edited.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    public IntegrationSettingsPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(18);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
        // The header row is fixed at 84 pixels, and the workspace row takes all remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The fixed 142-pixel second column holds the save button, which spans both header rows.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = new StandardIconLabel { Text = "환경설정", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 5, 18, 0), ForeColor = UiTheme.TitleColor };
        var subtitle = new StandardIconLabel { Text = "원하는 항목을 왼쪽에서 선택하거나 검색해 설정하세요.", AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 3, 0, 0) };
        var save = UiHelpers.PrimaryButton("설정 저장");
        save.Click += (_, _) => SaveSettings();
        header.Controls.Add(title, 0, 0);
        header.Controls.Add(subtitle, 0, 1);
        save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        header.Controls.Add(save, 1, 0);
        header.SetRowSpan(save, 2);
        root.Controls.Add(header, 0, 0);
        // Compact mode shrinks the header row to 42 pixels. It moves the title and subtitle into
        // one horizontal flow panel, followed by an info mark showing SaveHint on a single line,
        // and collapses header row 1 to zero height.
        if (ScreenMode.IsCompact)
        {
            Padding = new Padding(18, 8, 18, 10);
            root.RowStyles[0] = new RowStyle(SizeType.Absolute, 42);
            // These lookups rely on the title being added at (0,0) and the subtitle at (0,1)
            // above. Changing those positions would move the wrong controls.
            var titleLabel = header.GetControlFromPosition(0, 0);
            var subtitleLabel = header.GetControlFromPosition(0, 1);
            header.Controls.Remove(titleLabel); header.Controls.Remove(subtitleLabel);
            subtitleLabel.Margin = new Padding(0, 8, 0, 0);
            var heading = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            heading.Controls.Add(titleLabel); heading.Controls.Add(subtitleLabel);
            var hintBubble = UiHelpers.InfoMark(SaveHint.Replace("\n", " "));
            hintBubble.Margin = new Padding(4, 7, 0, 0);
            heading.Controls.Add(hintBubble);
            header.Controls.Add(heading, 0, 0); header.RowStyles[1] = new RowStyle(SizeType.Absolute, 0);
        }

        var tabs = _tabs = UiHelpers.Tabs();
        foreach (var t in UiTheme.Presets) _theme.Items.Add(t.Name);
        _ocrEngine.Items.AddRange(new object[] { "자동 (Gemini 우선)", "Google Gemini만 사용", "수동 입력" });
        _aiProvider.Items.AddRange(new object[] { "자동 (키 있으면 Gemini)", "오프라인 모의 (비용 0)", "Gemini", "바로장부 AI (중앙서버)" });
        // The order of this array sets the tab order, so the theme tab is index 0 and the company
        // tab is index 1.
        foreach (var (name, builder) in new (string, Func<TabPage>)[]
        {
            ("화면 테마", MakeThemeTab), ("사업자 정보", MakeCompanyTab), ("추천 매출단가", MakeMarginTab), ("AI / OCR", MakeAiTab), ("텔레그램 봇", MakeTelegramTab),
            ("프린터", MakePrinterTab), (SecurityTabTitle, MakeSecurityTab), ("백업/복구", MakeBackupTab), (LanTabTitle, MakeLanTab), ("모바일 공유", MakeApiTab),
            (HhtTabTitle, MakeHhtTab), (PilotTabTitle, MakePilotTab), ("공공데이터 API", MakePublicDataTab), (SiteAccountsTabTitle, MakeSiteAccountsTab),
            ("국세청 / 팝빌", MakeExternalTab), ("사용통계", MakeTelemetryTab), ("원격지원", MakeRemoteTab), (StartupTabTitle, MakeStartupTab), ("업데이트", MakeUpdateTab)
        })
        {
            // Tab names also serve as the keys for the feature-access checks and for
            // _hiddenSections.
            tabs.TabPages.Add(new TabPage(name) { Tag = builder });
            if (!FeatureAccess.SettingsSectionVisible(_db, name)) _hiddenSections.Add(name);
            if (name == "모바일 공유")
            {
                // The trade-link tab is inserted directly after the 모바일 공유 tab and follows its own
                // visibility rule, TradeLinkTabVisible.
                tabs.TabPages.Add(new TabPage(TradeLinkTabTitle) { Tag = (Func<TabPage>)MakeTradeLinkTab });
                if (!TradeLinkTabVisible) _hiddenSections.Add(TradeLinkTabTitle);
            }
        }
        HookPilot();
        // Index 1 is the company tab, matching the SelectTab call below.
        tabs.SelectedIndex = 1;
        root.Controls.Add(BuildSettingsWorkspace(tabs), 0, 1);
        LoadSettings();
        SelectTab("사업자 정보");
    }

    public void OnActivated()
    {
        SetSectionVisible(TradeLinkTabTitle, TradeLinkTabVisible);
        // The pages are copied to an array first, so the loop does not enumerate the live
        // collection while sections are shown or hidden. A null _tabs gives an empty loop.
        foreach (TabPage page in _tabs?.TabPages.Cast<TabPage>().ToArray() ?? Array.Empty<TabPage>())
            if (FeatureAccess.FeatureOfSettingsSection(page.Text) != null)
                SetSectionVisible(page.Text, FeatureAccess.SettingsSectionVisible(_db, page.Text));
        // Trade-link state is reloaded only once that tab has been built.
        if (_tradeBuilt) LoadTradeLinkState();
        ReloadUneditedCompanyFields();
        // 프린터 콤보도 동일하게 갱신합니다.
        ReloadUneditedPrinterSelections();
        ReloadUneditedStatementBalance();
    }
}
