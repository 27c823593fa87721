/*
 * Handles the partner statement-exchange part of the settings page: turning exchange on and off,
 * adding share partners, and allowing, blocking or removing the selected partner row. Each server
 * call goes through RunTrade, which shows the wait cursor, turns any exception into a warning box
 * and reloads the tab with LoadTradeLinkState whether the call succeeds or fails. The test hooks
 * read the same controls and drive these handlers, so they follow the same paths as the buttons.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using WinPalette = System.Drawing.Color;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    // Row titles and the 회사 정보 field grid captions use the same face.
    private static readonly string[] CompanyAddressKeys =
        ["company.address", "company.address_base", "company.address_detail", "company.zip_code"];

    private static readonly System.Drawing.Font SettingsRowLabelFont =
        new("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
    private static readonly System.Drawing.Font CompanyFieldLabelFont =
        new("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);

    /// <summary>
    /// Parallel to TradeModeValues by index: item 0 maps to "approve" and item 1 to "allowlist", so
    /// both arrays must keep the same order and length.
    /// </summary>
    private static readonly string[] TradeModeItems =
        ["처음 보내는 곳은 승인 뒤 받기 (기본)", "허용한 곳만 받기"];
    private static readonly string[] TradeModeValues = ["approve", "allowlist"];
    private static readonly System.Drawing.Color PendingCardBack = WinPalette.FromArgb(254, 249, 195);

    private async Task AddTradeShareAsync()
    {
        var picked = TradeShareAddDialog.ShowHook(FindForm(), _db, TradeLink.ShareBizSet(_db));
        // A null or empty pick returns before RunTrade, so nothing is sent and the tab is not
        // reloaded.
        if (picked == null || picked.Count <= 0) return;
        // The result of the add becomes the note; if the call throws, RunTrade clears the note
        // instead.
        await RunTrade(async () => _tradeNote =
            await TradeLink.AddSharePartnersAsync(_db, picked));
    }

    private async Task DecideSelectedShareAsync(string action)
    {
        var row = SelectedShare();
        if (row == null)
        {
            MessageBox.Show(FindForm(), "목록에서 거래처를 먼저 선택하세요.", TradeLinkTabTitle);
            return;
        }
        // Clears any note left by an earlier add before the reload that RunTrade performs after
        // the decision.
        _tradeNote = "";
        await RunTrade(() => TradeLink.DecideShareAsync(_db, row, action));
    }

    // The busy cursor is on for the whole call and every path leaves it.
    private async Task RunTrade(Func<Task> action)
    {
        UseWaitCursor = true;
        try { await action(); }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the caller's awaited task completes normally after
            // the warning box.
            _tradeNote = "";
            MessageBox.Show(FindForm(), ex.Message, TradeLinkTabTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; LoadTradeLinkState(); }
    }
    /// <summary>
    /// Lets calls that return a JsonElement use the same wrapper; the returned element is
    /// discarded.
    /// </summary>
    private Task RunTrade(Func<Task<JsonElement>> action) => RunTrade(async () => { await action(); });

    private Task TurnOnTradeAsync()
    {
        // Without consent, only the consent dialog is shown and TurnOnAsync is not called. It
        // still runs through RunTrade, so the tab reloads after the dialog closes.
        if (!TradeLink.HasConsent(_db))
            return RunTrade(() =>
            {
                TradePilotConsentDialog.Show(FindForm(), _db);
                return Task.CompletedTask;
            });
        return RunTrade(() => TradeLink.TurnOnAsync(_db));
    }

    private async Task TurnOffTradeAsync()
    {
        // The test flag skips the confirmation. Button2 (No) is the default, so any answer but Yes
        // returns without withdrawing.
        if (!SuppressTradePromptsForTest
            && MessageBox.Show(FindForm(),
                "거래처 명세서 주고받기를 끌까요?\n보내기·받기가 모두 꺼지고, 아직 전달되지 않은 명세서는 서버에서 바로 삭제합니다. 나중에 다시 켤 수 있습니다.",
                TradeLinkTabTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        await RunTrade(() => TradeLink.WithdrawAsync(_db));
    }

    /// <summary>
    /// False when the section is hidden, when no tab page carries the title, or when _tabs is null.
    /// </summary>
    internal bool TradeLinkTabPresentForTest =>
        !_hiddenSections.Contains(TradeLinkTabTitle) &&
        (_tabs?.TabPages.Cast<TabPage>().Any(x => x.Text == TradeLinkTabTitle) == true);
    internal string TradeStatusForTest => _tradeStatus.Text;
    /// <summary>
    /// Only rows tagged with a ShareRow count; each row's subitem texts are joined with "|".
    /// </summary>
    internal List<string> TradeShareRowsForTest =>
        _tradeShare.Items.Cast<ListViewItem>().Where(x => x.Tag is TradeLink.ShareRow).Select(x => string.Join("|", x.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
    /// <summary>
    /// For each card, reads the first child tagged "text", or an empty string when the card has
    /// none.
    /// </summary>
    internal List<string> TradePendingCardsForTest =>
        _tradePending.Controls.Cast<Control>().Select(c =>
            c.Controls.Cast<Control>().FirstOrDefault(x => Equals(x.Tag, "text"))?.Text ?? "").ToList();
    /// <summary>
    /// The index refers to the pending list as fetched at click time. An index out of range throws
    /// inside RunTrade and ends as a warning box.
    /// </summary>
    internal Task ClickPendingForTest(int index, bool accept) =>
        RunTrade(() =>
        {
            var pending = TradeLink.PendingSenders(_db);
            return TradeLink.DecideAsync(_db, accept ? "allow" : "block",
                pending[index].Peer);
        });
    internal bool TradeReceiveCheckedForTest => _tradeReceive.Checked;

    internal bool TradeTurnOnVisibleForTest => _tradeTurnOn.Visible;
    // The bar is gone — not merely hidden — when there is nothing in it, so
    // "not in the tree" and "hidden" must both read as off.
    internal string TradeOnLineForTest => _tradeOnBar.Visible ? _tradeOnLine.Text : "";
    internal bool TradeRecvHereShownForTest => _tradeOnBar.Visible && _tradeRecvHere.Visible;
    internal bool TradeAdvancedVisibleForTest => _tradeAdvanced?.Visible ?? false;
    internal bool TradeModeInMainForTest => _tradeMode.Parent == _tradeAdvanced;
    internal Task TurnOnTradeForTest() => TurnOnTradeAsync();
    internal Task TurnOffTradeForTest() => TurnOffTradeAsync();
    internal void ToggleTradeMoreForTest() => _tradeMore.PerformClick();
    internal Task AddTradeShareForTest() => AddTradeShareAsync();
    internal void SelectTradeShareForTest(int index)
    {
        // Clearing first leaves exactly one row selected; the button state is then refreshed
        // explicitly.
        _tradeShare.SelectedItems.Clear();
        _tradeShare.Items[index].Selected = true;
        UpdateTradeShareButtons();
    }
    internal string TradeBlockTextForTest => _tradeBlock.Text;
    internal Task BlockToggleForTest()
    {
        var row = SelectedShare();
        // A blocked row toggles to "allow"; any other row gets "block". With no row, the
        // select-first message is shown.
        return DecideSelectedShareAsync(row is { State: "blocked" } ? "allow" : "block");
    }
    internal Task RemoveShareForTest() => DecideSelectedShareAsync("reset");
    internal Task RefreshTradeForTest() => RunTrade(() => TradeLink.RefreshStateAsync(_db));
    internal Task SwitchRecvHereForTest() =>
        RunTrade(() => TradeLink.SetAsync(_db, null, null, null, true));
    internal Control? TradeSectionForTest => _tradeOnBar.Parent;

    // Side-list order is part of the navigation contract, not an implementation
    // accident.
    private sealed record SettingsSection(string Group, int Order, string Title, string Description, string Keywords);
}
