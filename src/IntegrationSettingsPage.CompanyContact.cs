/*
 * Keeps the company contact fields on the settings page in step with stored settings. A snapshot
 * of loaded values separates user edits from reloadable fields. The address keys are handled as
 * one group, and a stored address is split back into base and detail parts when it matches the
 * stored pair. The rest covers validation, the web share server status line and tab selection.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    private void ReloadUneditedCompanyFields()
    {
        // Captured first so that keys the reload skips keep the values the controls held before
        // it.
        var before = CompanyValuesFromControls();
        var reloaded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, box) in CompanySimpleFields())
        {
            if (ChangedFromSnapshot(key)) continue;
            box.Text = _db.GetSetting(key);
            reloaded.Add(key);
        }
        // Address keys reload only as a group, because LoadCompanyContactSettings rewrites every
        // address box at once.
        if (CompanyAddressKeys.All(key => !ChangedFromSnapshot(key)))
        {
            LoadCompanyContactSettings();
            reloaded.UnionWith(CompanyAddressKeys);
        }

        var after = CompanyValuesFromControls();
        // Reloaded keys take their freshly loaded value and the other keys keep their pre-reload
        // value, so the snapshot matches what was read from the store.
        _companySnapshot = after.ToDictionary(x => x.Key, x => reloaded.Contains(x.Key) ? x.Value : before[x.Key], StringComparer.Ordinal);
    }

    private Dictionary<string, string> ChangedCompanyValues()
    {
        var current = CompanyValuesFromControls();
        var out_ = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, _) in CompanySimpleFields())
            if (ChangedFromSnapshot(key)) out_[key] = current[key];
        // One edited address key sends every address key, so the saved parts stay consistent.
        if (CompanyAddressKeys.Any(ChangedFromSnapshot))
            foreach (var key in CompanyAddressKeys) out_[key] = current[key];
        return out_;
    }

    private void LoadCompanyContactSettings()
    {
        _companyAddress.Text = _db.GetSetting("company.address");
        // Cleared because the stored address is read as one combined string unless the split below
        // applies.
        _companyAddressDetail.Text = "";
        _companyZipCode.Text = _db.GetSetting("company.zip_code");
        var motherAddress = _db.GetSetting("company.address_base").Trim();
        var motherDetail = _db.GetSetting("company.address_detail").Trim();
        var motherCombined = string.Join(" ", new[] { motherAddress, motherDetail }.Where(s => s.Length > 0));
        // With base "Main St 1" and detail "Unit 2", a stored address of "Main St 1 Unit 2" is
        // split into both boxes. Any other value stays whole in the first box.
        if (motherAddress.Length > 0 && motherCombined == _companyAddress.Text.Trim())
        {
            _companyAddress.Text = motherAddress;
            _companyAddressDetail.Text = motherDetail;
        }
    }

    private string CombinedCompanyAddress()
        => string.Join(" ", new[] { _companyAddress.Text.Trim(), _companyAddressDetail.Text.Trim() }
            .Where(s => s.Length > 0));

    private bool ValidateCompanyContactSettings()
    {
        TextBox? firstInvalid = null;
        // Every check runs so each error label is updated, and only the first failing box gets
        // focus.
        foreach (var (box, label, validate) in _companyContactChecks)
        {
            var message = validate(box.Text);
            label.Text = message;
            label.Visible = message.Length > 0;
            if (message.Length > 0 && firstInvalid == null) firstInvalid = box;
        }
        if (firstInvalid == null) return true;
        SelectTab("사업자 정보");
        firstInvalid.Focus();
        firstInvalid.SelectAll();
        return false;
    }

    private void UpdateServerState()
    {
        _serverState.Text = !WebShareService.IsRunning
            ? "중지됨"
            : WebShareService.PhoneReachable
                ? "실행 중 — " + WebShareService.BaseUrl() + " (폰 접속 가능)"
                : "실행 중 — " + WebShareService.BaseUrl() + " (이 PC 전용 — 폰 접속 불가)";
        _serverState.ForeColor = !WebShareService.IsRunning ? UiTheme.Danger
                                : WebShareService.PhoneReachable ? UiTheme.Success
                                : UiTheme.Warning;
    }

    internal IReadOnlyList<string> VisibleSectionsForTest =>
        _tabs?.TabPages.Cast<TabPage>().Select(x => x.Text).Where(x => !_hiddenSections.Contains(x)).ToList() ?? new();

    internal void SelectTab(string title)
    {
        // Hidden or unknown titles return without changing the selection.
        if (_hiddenSections.Contains(title)) return;
        var page = _tabs?.TabPages.Cast<TabPage>().FirstOrDefault(x => x.Text == title);
        if (page == null) return;
        _tabs!.SelectedTab = page;
        _showSettingsSelection?.Invoke();
        if (title == "추천 매출단가") _marginSettings?.RefreshLookups();
    }
}
