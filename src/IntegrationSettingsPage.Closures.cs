/*
 * Helper classes nested in the settings page hold the state that its event handlers need. The
 * side-menu navigator keeps one tuple per section (tab page, section description, menu button,
 * content panel). A section is built the first time it is opened, by calling the Func<TabPage>
 * stored in its tab's Tag and moving that page's controls into the section panel. The navigator
 * also filters the menu by search words. Card and input sizing helpers scale by DeviceDpi/96 and
 * skip the work when the width has not changed. Option helpers either save a change at once or
 * mirror a global setting, and detach their Sync from its Changed event on dispose.
 */
namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    // 사이드 메뉴·검색창·본문을 묶는 상태. 탭 선택이 바뀌면 해당 섹션 본문을 보여준다.
    private sealed partial class cde
    {
        // 선택된 탭의 섹션을 (처음이면 만들어) 앞으로 꺼내고 사이드 메뉴 강조를 옮긴다.
        internal void ShowSelected()
        {
            // Returns early when the selected tab is already on screen, so selecting it again
            // causes no layout pass.
            if (displayedPage == tabs.SelectedTab)
                return;
            // FirstOrDefault on a value tuple yields a default tuple with a null Item1 when
            // nothing matches, which the next check treats as "no section".
            var target = entries.FirstOrDefault(e => e.Item1 == tabs.SelectedTab);
            if (target.Item1 == null)
                return;
            var previous = entries.FirstOrDefault(e => e.Item1 == displayedPage);
            // A Func<TabPage> in Tag marks a section that has not been built yet. Once the handle
            // exists, the highlight, heading and a loading text are painted now with Update,
            // because building runs on the UI thread and nothing else would repaint until it ends.
            if (target.Item1.Tag is Func<TabPage> && aifu.IsHandleCreated)
            {
                target.Item3.BackColor = UiTheme.AccentTint;
                target.Item3.ForeColor = UiTheme.AccentDark;
                target.Item3.Font = itemSelectedFont;
                if (previous.Item1 != null)
                {
                    previous.Item3.BackColor = UiTheme.Surface;
                    previous.Item3.ForeColor = UiTheme.TextStrong;
                    previous.Item3.Font = itemFont;
                }
                heading.Text = target.Item2.Title;
                description.Text = "여는 중입니다…";
                Cursor.Current = Cursors.WaitCursor;
                nav.Update();
                heading.Update();
                description.Update();
            }
            // Layout of the content area is suspended for the whole swap. The finally block
            // resumes it and resets the cursor even if the builder throws.
            content.SuspendLayout();
            try
            {
                if (target.Item1.Tag is Func<TabPage> build)
                {
                    // The builder's page is kept in builtPages so that OnDisposed can dispose it,
                    // even though its controls are moved into the section panel.
                    TabPage built = build();
                    builtPages.Add(built);
                    target.Item4.SuspendLayout();
                    try
                    {
                        // ToArray takes a snapshot first, because adding a control to another
                        // parent removes it from built.Controls, which would otherwise change
                        // while being enumerated.
                        target.Item4.Controls.AddRange(built.Controls.Cast<Control>().ToArray());
                    }
                    finally
                    {
                        target.Item4.ResumeLayout(true);
                    }
                    // Clearing Tag marks the section as built, so later selections only show it.
                    // If build throws, Tag keeps the Func and the next selection tries again.
                    target.Item1.Tag = null;
                    // Printer selections are loaded only here, after the printer section's
                    // controls first exist.
                    if (target.Item1.Text == "프린터")
                        aifu.LoadPrinterSelections();
                }
                target.Item4.BringToFront();
                target.Item4.Visible = true;
                // The highlight is set again here because the earlier block runs only for unbuilt
                // sections once the handle exists.
                target.Item3.BackColor = UiTheme.AccentTint;
                target.Item3.ForeColor = UiTheme.AccentDark;
                target.Item3.Font = itemSelectedFont;
                if (previous.Item1 != null)
                {
                    previous.Item4.Visible = false;
                    previous.Item3.BackColor = UiTheme.Surface;
                    previous.Item3.ForeColor = UiTheme.TextStrong;
                    previous.Item3.Font = itemFont;
                }
                heading.Text = target.Item2.Title;
                description.Text = target.Item2.Description;
                // displayedPage changes last, so a build that throws leaves the previous section
                // recorded as displayed.
                displayedPage = target.Item1;
            }
            finally
            {
                content.ResumeLayout(true);
                Cursor.Current = Cursors.Default;
            }
        }

        internal void OnTabSelected(object? sender, EventArgs e)
        {
            ShowSelected();
        }

        // 숨긴 섹션은 제외하고, 검색어의 모든 단어가 그룹·제목·설명·키워드에 들어 있으면 일치.
        internal bool Matches((TabPage, SettingsSection, Button, Panel) e, string query)
        {
            // A hidden section never matches, even for an empty query, so it stays out of the menu
            // and out of Enter navigation.
            if (aifu._hiddenSections.Contains(e.Item1.Text))
                return false;
            if (query.Length == 0)
                return true;
            // Each word must appear somewhere in the joined text, in any order and ignoring case.
            // For example, query "print label" matches when both "print" and "label" occur in any
            // of these fields.
            string haystack = $"{e.Item2.Group} {e.Item1.Text} {e.Item2.Title} {e.Item2.Description} {e.Item2.Keywords}";
            return query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .All(word => haystack.Contains(word, StringComparison.OrdinalIgnoreCase));
        }

        // 검색어에 맞는 메뉴 항목만 보이고, 보이는 항목이 없는 그룹 헤더는 숨긴다.
        internal void ApplyFilter()
        {
            string query = search.Text.Trim();
            nav.SuspendLayout();
            foreach (var entry in entries)
                entry.Item3.Visible = Matches(entry, query);
            // Only the first visible group gets a top margin of 2. Hidden groups are skipped, so
            // they do not use up the first slot.
            bool first = true;
            foreach (var group in groups)
            {
                // A group stays visible when at least one of its sections matches, using the same
                // rule as the buttons above.
                bool any = entries.Any(e => e.Item2.Group == group.Item1 && Matches(e, query));
                group.Item2.Visible = any;
                if (any)
                {
                    group.Item2.Margin = new Padding(0, first ? 2 : groupGap, 0, compact ? 2 : 4);
                    first = false;
                }
            }
            nav.ResumeLayout(true);
        }

        internal void OnSearchChanged(object? sender, EventArgs e)
        {
            ApplyFilter();
        }

        // Esc는 검색어를 지우고, Enter는 처음 일치하는 섹션을 연다.
        internal void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape clears the search, then falls through to the Enter check and returns.
            if (e.KeyCode == Keys.Escape)
            {
                search.Clear();
                e.SuppressKeyPress = true;
            }
            if (e.KeyCode != Keys.Enter)
                return;
            string query = search.Text.Trim();
            // Enter uses the same Matches as the filter, so it opens the first visible section in
            // entries order. With an empty query, that is the first section that is not hidden.
            var match = entries.FirstOrDefault(x => Matches(x, query));
            if (match.Item1 != null)
                aifu.SelectTab(match.Item1.Text);
            e.SuppressKeyPress = true;
        }

        // 사이드 메뉴 폭이 바뀌면 그룹 헤더와 메뉴 버튼 폭을 맞춘다.
        internal void OnNavResize(object? sender, EventArgs e)
        {
            // Room for a vertical scroll bar is always taken off, whether or not one is showing,
            // and the width never goes below 80.
            int width = Math.Max(80, nav.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            foreach (var group in groups)
            {
                // Width is assigned only when it differs, which avoids needless layout work on
                // each resize.
                if (group.Item2.Width != width)
                    group.Item2.Width = width;
            }
            foreach (var entry in entries)
            {
                if (entry.Item3.Width != width)
                    entry.Item3.Width = width;
            }
        }

        /// <summary>
        /// Disposing a builder page no longer touches the controls that were moved out of it.
        /// </summary>
        internal void OnDisposed(object? sender, EventArgs e)
        {
            tabs.Dispose();
            foreach (TabPage page in builtPages)
                page.Dispose();
            groupFont.Dispose();
            itemSelectedFont.Dispose();
        }
    }

    // 좌측 사이드 메뉴의 그룹 헤더. 좌측 가장자리에 강조색 세로 막대, 아래에 구분선을 긋는다.
    private sealed class GroupHeader
    {
        internal Panel header = null!;
        internal string group = "";
        internal cde navigator = null!;

        internal void PaintHeader(object? sender, PaintEventArgs e)
        {
            using SolidBrush b = new(UiTheme.Accent);
            // A 3-pixel accent bar runs from y=5 to 5 pixels above the bottom, and the divider is
            // drawn on the last pixel row.
            e.Graphics.FillRectangle(b, 0, 5, 3, header.Height - 10);
            using Pen line = new(UiTheme.BorderLight);
            e.Graphics.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
        }

        internal bool Contains(TabPage p)
        {
            // Membership is decided by the group that DescribeSettings gives for the tab's text,
            // not by any stored list.
            return DescribeSettings(p.Text).Group == group;
        }
    }

    private sealed class GroupItem
    {
        internal TabPage page = null!;
        internal GroupHeader groupHeader = null!;

        internal void OnClick(object? sender, EventArgs e)
        {
            // Clicking routes through the page's SelectTab by section text, the same path that
            // Enter in the search box uses.
            groupHeader.navigator.aifu.SelectTab(page.Text);
        }
    }

    // 카드를 폭에 따라 1~2열로 같은 폭으로 배치한다. 같은 폭이면 건너뛴다.
    private sealed class CardGrid
    {
        internal bool arranging;
        internal Panel host = null!;
        internal int lastCardWidth;
        internal FlowLayoutPanel cards = null!;

        internal void Arrange()
        {
            if (arranging) return;
            // The gap is 12 pixels at 96 DPI and scales up, for example to 18 at 144 DPI.
            int gap = Math.Max(12, (int)(12 * host.DeviceDpi / 96f));
            int available = Math.Max(1, host.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - gap);
            // Two columns are used once the available width reaches 960 logical pixels. For
            // example, at 96 DPI with a client width of 1300 and a 17-pixel scroll bar, available
            // = 1271, so there are 2 columns and cardWidth = 1271/2 - 12 = 623.
            int columns = available >= 960 * host.DeviceDpi / 96f ? 2 : 1;
            int cardWidth = Math.Max(280, available / columns - gap);
            // lastCardWidth skips unchanged widths. The arranging flag stops a nested call while
            // cards are being resized.
            if (lastCardWidth == cardWidth) return;
            lastCardWidth = cardWidth;
            arranging = true;
            cards.SuspendLayout();
            try
            {
                foreach (Control card in cards.Controls)
                {
                    // Setting both the minimum and maximum width pins the card width, and a height
                    // of 0 leaves the height free.
                    card.MaximumSize = new Size(cardWidth, 0);
                    card.MinimumSize = new Size(cardWidth, 0);
                    card.Width = cardWidth;
                    card.Margin = new Padding(0, 0, gap, gap);
                }
            }
            finally { cards.ResumeLayout(true); arranging = false; }
        }

        internal void OnResized(object? sender, EventArgs e) => Arrange();

        internal void OnLoaded(object? sender, EventArgs e) => Arrange();
    }

    // 도장 요약과 미리보기. 편집 후 저장되면 다시 읽어 들인다.
    private sealed class StampPreview
    {
        internal StandardIconLabel info = null!;
        internal IntegrationSettingsPage owner = null!;
        internal PictureBox pic = null!;

        internal void Reload()
        {
            info.Text = StampEditorForm.Summary(owner._db);
            StampConfig? current = StampSettings.Load(owner._db, "");
            // With no stamp configured, the picture is cleared.
            pic.Image = current == null ? null : StampSettings.LoadImage(StampSettings.FullPath(owner._db, current.File));
        }

        internal void OnEditClick(object? sender, EventArgs e)
        {
            // The preview is reloaded only when Edit returns true.
            if (StampEditorForm.Edit(owner, owner._db, null))
                Reload();
        }
    }

    // 설정 카드의 테두리·강조 막대·구분선을 그리고, 고정 폭 입력칸을 카드 폭 안에 맞춘다.
    private sealed class FixedWidthLayout
    {
        internal TableLayoutPanel card = null!;
        internal StandardIconLabel help = null!;
        // 입력칸과 96 DPI 기준 폭. 모니터 DPI를 위해 DeviceDpi/96으로 배율한다.
        internal List<(Control Input, int BaseWidth)> fixedInputs = null!;
        internal int lastAvailable;

        internal void PaintCard(object? sender, PaintEventArgs e)
        {
            using Pen line = new(UiTheme.BorderLight);
            // The border is inset by one pixel to stay inside the control, and Max(1) keeps it
            // drawable at tiny sizes.
            e.Graphics.DrawRectangle(line, 0, 0, Math.Max(1, card.Width - 1), Math.Max(1, card.Height - 1));
            using SolidBrush accent = new(UiTheme.Accent);
            e.Graphics.FillRectangle(accent, 18, 19, 3, 18);
            // The divider sits 6 pixels below the help label and follows it when the label wraps.
            int y = help.Bottom + 6;
            e.Graphics.DrawLine(line, 18, y, Math.Max(18, card.Width - 18), y);
        }

        internal void Fit()
        {
            if (fixedInputs.Count == 0) return;
            float scale = card.DeviceDpi / 96f;
            // The first column's style width is taken as a pixel width. Inputs get what is left
            // after padding, with a floor of 80.
            int available = Math.Max(80, card.ClientSize.Width - card.Padding.Horizontal - (int)card.ColumnStyles[0].Width);
            if (available == lastAvailable) return;
            lastAvailable = available;
            foreach (var spec in fixedInputs)
            {
                Control input = spec.Input;
                // Each input gets its base width scaled by DPI but capped by the space available.
                // For example, a base of 240 at 144 DPI gives 360, and with 300 available it gets
                // 300.
                int width = Math.Min((int)(spec.BaseWidth * scale), available);
                input.MinimumSize = new Size(width, 0);
                input.MaximumSize = new Size(width, 0);
                input.Width = width;
            }
        }

        internal void OnResized(object? sender, EventArgs e) => Fit();

        internal void OnLoaded(object? sender, EventArgs e) => Fit();
    }

    // 도우미 모드 선택과 전역 설정을 양방향으로 맞춘다.
    private sealed class PetModeOption
    {
        internal ComboBox mode = null!;
        internal Label help = null!;

        internal void OnModeSelected(object? sender, EventArgs e)
        {
            // The mode is written only when it differs, so an index that Sync just set to match
            // the setting does not call SetMode back.
            if (mode.SelectedIndex >= 0 && mode.SelectedIndex != (int)PetSettings.Mode)
                PetSettings.SetMode((PetMode)mode.SelectedIndex, "환경설정");
        }

        internal void Sync()
        {
            // Sync comes from a global event and can fire after the combo box is disposed, so it
            // stops there.
            if (mode.IsDisposed)
                return;
            if (mode.SelectedIndex != (int)PetSettings.Mode)
                mode.SelectedIndex = (int)PetSettings.Mode;
            help.Text = PetHelpText();
        }

        internal void OnDisposed(object? sender, EventArgs e)
        {
            PetSettings.Changed -= Sync;
        }
    }

    // 입력값 검사 결과를 안내 문구로 보여준다. 문구가 비면 숨긴다.
    private sealed class InputValidation
    {
        internal StandardIconLabel message = null!;
        internal Func<string, string> validate = null!;
        internal TextBox input = null!;

        internal void Validate()
        {
            message.Text = validate(input.Text);
            // An empty result from validate hides the message.
            message.Visible = message.Text.Length > 0;
        }

        internal void OnCheck(object? sender, EventArgs e)
        {
            Validate();
        }

        internal void OnRecheck(object? sender, EventArgs e)
        {
            // Rechecking runs only while a message is shown, so the message clears as the input is
            // fixed but does not appear early.
            if (message.Text.Length > 0)
                Validate();
        }
    }

    // 도착 알림음 켜기/끄기와 소리 선택. 바꾸면 바로 저장한다.
    private sealed class ArrivalSoundOption
    {
        internal ComboBox pick = null!;
        internal IntegrationSettingsPage owner = null!;
        internal CheckBox on = null!;

        internal string SelectedChoice()
        {
            // With no selection (index -1), the first choice is used.
            return ArrivalSound.Choices[Math.Max(0, pick.SelectedIndex)];
        }

        internal void Save()
        {
            ArrivalSound.Set(owner._db, on.Checked, SelectedChoice());
        }

        internal void OnToggle(object? sender, EventArgs e)
        {
            // Turning the sound off disables the picker but still saves the current choice.
            pick.Enabled = on.Checked;
            Save();
        }

        internal void OnPickChanged(object? sender, EventArgs e)
        {
            // A new choice is saved and then played as a preview.
            Save();
            ArrivalSound.Play(SelectedChoice());
        }

        internal void OnPreviewClick(object? sender, EventArgs e)
        {
            ArrivalSound.Play(SelectedChoice());
        }
    }

    // 회사설정 값을 시작 시점 스냅샷과 비교한다. 다시 읽은 키는 새 값을 쓴다.
    private sealed class CompanyReload
    {
        internal Dictionary<string, string> before = null!;
        internal IntegrationSettingsPage owner = null!;
        internal HashSet<string> reloaded = null!;

        internal bool IsUnchanged(string key)
        {
            // The key must exist in before, or the indexer throws. A key missing from the snapshot
            // compares as "".
            return before[key] == owner._companySnapshot.GetValueOrDefault(key, "");
        }

        internal string ValueFor(KeyValuePair<string, string> x)
        {
            // Keys that were read again keep the value given, and all others take the snapshot
            // value, or "" if the snapshot lacks it.
            return reloaded.Contains(x.Key) ? x.Value : owner._companySnapshot.GetValueOrDefault(x.Key, "");
        }
    }

    // 대기 중인 거래처 요청을 허용하거나 차단한다.
    private sealed class PendingSenderActions
    {
        internal TradeLink.PendingSender pending = null!;
        internal IntegrationSettingsPage owner = null!;

        internal async void OnAllowClick(object? sender, EventArgs e)
        {
            // The handler is async void and awaits the page's RunTrade with the allow decision for
            // this peer.
            await owner.RunTrade(AllowAsync);
        }

        internal Task AllowAsync()
        {
            return TradeLink.DecideAsync(owner._db, "allow", pending.Peer, null);
        }

        internal async void OnBlockClick(object? sender, EventArgs e)
        {
            await owner.RunTrade(BlockAsync);
        }

        internal Task BlockAsync()
        {
            return TradeLink.DecideAsync(owner._db, "block", pending.Peer, null);
        }
    }

    private sealed class CompanyChange
    {
        internal Dictionary<string, string> current = null!;
        internal IntegrationSettingsPage owner = null!;

        internal bool Changed(string key)
        {
            // True when the current value differs from the snapshot, where a missing snapshot key
            // counts as "".
            return current[key] != owner._companySnapshot.GetValueOrDefault(key, "");
        }
    }

    private sealed class TitleMatch
    {
        internal string title = "";

        internal bool Matches(TabPage x)
        {
            // The title comparison is exact and case-sensitive.
            return x.Text == title;
        }
    }

    // 튜토리얼 전구 표시 체크박스와 전역 설정을 양방향으로 맞춘다.
    private sealed class TutorialBulbOption
    {
        internal CheckBox showBulb = null!;

        internal void OnCheckedChanged(object? sender, EventArgs e)
        {
            TutorialStore.ShowBulb = showBulb.Checked;
        }

        internal void Sync()
        {
            // Checked is set only when it differs, so Sync does not write back a value that is
            // already stored.
            if (showBulb.Checked != TutorialStore.ShowBulb)
                showBulb.Checked = TutorialStore.ShowBulb;
        }

        internal void OnDisposed(object? sender, EventArgs e)
        {
            // Unsubscribing stops the global event from reaching a disposed check box.
            TutorialStore.Changed -= Sync;
        }
    }
}
