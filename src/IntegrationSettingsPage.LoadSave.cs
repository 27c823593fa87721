/*
 * Builds the printer tab of the settings page and moves the page's settings between its form
 * controls and the settings store reached through _db. LoadSettings fills the controls from stored
 * values, replacing out-of-range or unparsable numbers with clamps, defaults or the control's
 * current value. SaveSettingsCore validates, gathers values into one dictionary, saves it, then
 * saves per-document printers and logs the keys that changed. Printer combos and secret boxes each
 * keep a snapshot dictionary of the last loaded or saved values, so only edited entries are
 * written and only unedited combos are refreshed after a save. FormPanel and AddRow build the
 * two-column panels that every row is placed into.
 */
using System.Globalization;
using System.Text.Json;
using Control = System.Windows.Forms.Control;

namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    private TabPage MakePrinterTab()
    {
        // Each document type in PrintSupport.DocumentTypes gets one combo, kept in _printerCombos
        // under its display key; item 0 is PrinterUnsetItem so that no printer can be chosen.
        var page = new TabPage("프린터"); var form = FormPanel(); page.Controls.Add(form);
        var printers = PrintSupport.InstalledPrinterNames();
        var row = 0;
        foreach (var (key, settingKey) in PrintSupport.DocumentTypes)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, AccessibleName = key + " 프린터" };
            combo.Items.Add(PrinterUnsetItem);
            combo.Items.AddRange(printers.Cast<object>().ToArray());
            // Index 0 is only a starting selection; LoadPrinterSelections later selects the stored
            // printer.
            combo.SelectedIndex = 0; _printerCombos[key] = combo;
            var hint = PrinterRowHint(settingKey);
            // A type with no hint gets the bare combo as its input; otherwise the combo and a hint
            // label share a non-wrapping flow panel in the input cell. row is incremented on every
            // AddRow so rows stay contiguous.
            if (hint.Length == 0) { AddRow(form, row++, key + " 프린터", combo); continue; }
            var combined = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            combined.Controls.Add(combo);
            combined.Controls.Add(new StandardIconLabel { Text = hint, AutoSize = true, ForeColor = UiTheme.TextSecondary, Padding = new Padding(6, 6, 0, 0) });
            AddRow(form, row++, key + " 프린터", combined);
        }
        // 용지 여백 보정
        var alignRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        alignRow.Controls.Add(new StandardIconLabel { Text = "오른쪽(+)/왼쪽(−)", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        alignRow.Controls.Add(_marginX);
        alignRow.Controls.Add(new StandardIconLabel { Text = "mm    아래(+)/위(−)", AutoSize = true, Padding = new Padding(8, 6, 4, 0) });
        alignRow.Controls.Add(_marginY);
        alignRow.Controls.Add(new StandardIconLabel { Text = "mm", AutoSize = true, Padding = new Padding(2, 6, 0, 0) });
        AddRow(form, row++, "용지 여백 보정", alignRow);
        // 감열지 인쇄 폭
        var thermalRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        thermalRow.Controls.Add(_thermalWidthPct);
        thermalRow.Controls.Add(new StandardIconLabel { Text = "%   (오른쪽이 잘리면 95 → 90으로 조정)", AutoSize = true, Padding = new Padding(6, 6, 0, 0) });
        AddRow(form, row++, "감열 인쇄 폭", thermalRow);
        AddRow(form, row++, "거래명세서 잔액", MakeStatementBalanceRow());
        AddRow(form, row++, "출하자(생산자)", MakeStatementShipperRow());
        var testRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _testPrinter.Items.Add("(기본 프린터)"); _testPrinter.Items.AddRange(printers.Cast<object>().ToArray());
        _testPrinter.SelectedIndex = 0;
        var trial = UiHelpers.SoftButton("🖨 시험 인쇄");
        // The trial button writes both margin offsets at once, so the test page uses the current
        // spinner values without a full save; no other setting is written here.
        trial.Click += (_, _) =>
        {
            _db.SaveSetting("paper.margin.offset_x", _marginX.Value.ToString(CultureInfo.InvariantCulture));
            _db.SaveSetting("paper.margin.offset_y", _marginY.Value.ToString(CultureInfo.InvariantCulture));
            // Item 0 is the default-printer entry and is passed as null; any other index passes
            // the printer name.
            var selectedPrinter = _testPrinter.SelectedIndex <= 0 ? null : Convert.ToString(_testPrinter.SelectedItem);
            PrintSupport.TestPrint(this, _db, selectedPrinter);
        };
        testRow.Controls.Add(_testPrinter); testRow.Controls.Add(trial);
        AddRow(form, row++, "정렬 시험", testRow);
        // The help text goes in column 0 of the row after the last field and is then spanned over
        // both columns; with a span of 2 it is also skipped by the divider drawing in FormPanel.
        form.Controls.Add(HelpLabel(
            "· 거래명세서를 A5 용지나 영수증(감열) 프린터로 쓸 때는 [A4 문서 프린터]를 A4 프린터로 따로 지정하세요.\n" +
            "· 인쇄 위치가 밀리면 [용지 여백 보정]을 조정한 뒤 [시험 인쇄]로 확인하세요.\n" +
            "· 감열지 오른쪽 금액이 잘리면 [감열 인쇄 폭]을 95 → 90%로 낮추세요. (전용 영수증 양식 출력)"),
            0, row); form.SetColumnSpan(form.GetControlFromPosition(0, row), 2);
        return page;
    }

    /// <summary>
    /// An empty result means no hint, which MakePrinterTab takes as the signal to use the plain row
    /// layout.
    /// </summary>
    internal static string PrinterRowHint(string settingKey) => settingKey switch
    {
        "printer_A4문서" => "세금계산서·견적서·집계표 (비우면 매출·매입내역서 프린터)",
        "printer_거래내역서" => "비우면 A4 문서 프린터",
        _ => ""
    };

    /// <summary>선택된 값. 첫 항목(미지정)은 빈 문자열.</summary>
    private static string ComboPrinterValue(ComboBox combo)
        => combo.SelectedIndex > 0 ? Convert.ToString(combo.SelectedItem) ?? "" : "";

    /// <summary>저장값이 설치 목록에 있으면 그 항목, 없으면 미지정(0).</summary>
    private static int PrinterComboIndex(ComboBox combo, string? saved)
    {
        // Blank values map to the unset entry; the loop starts at 1 to skip it and compares the
        // trimmed saved name ignoring case, so a printer that is no longer installed also falls
        // back to 0.
        if (string.IsNullOrWhiteSpace(saved)) return 0;
        for (var i = 1; i < combo.Items.Count; i++)
            if (string.Equals(Convert.ToString(combo.Items[i]), saved.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    private void LoadPrinterSelections()
    {
        // Types whose combo was never created are skipped.
        foreach (var (key, settingKey) in PrintSupport.DocumentTypes)
            if (_printerCombos.TryGetValue(key, out var combo)) LoadPrinterSelection(combo, settingKey);
    }

    private void LoadPrinterSelection(ComboBox combo, string settingKey)
    {
        combo.SelectedIndex = PrinterComboIndex(combo, _db.GetSetting(settingKey, ""));
        // The snapshot holds what the combo shows, not the raw stored value: if the stored printer
        // is not installed the combo shows unset and the snapshot is empty, so a save with no user
        // edit finds no change and leaves the stored name untouched.
        _printerSnapshot[settingKey] = ComboPrinterValue(combo);
    }

    internal List<string> SavePrinterSelections()
    {
        // Returns only the setting keys actually written; a key with no snapshot entry is always
        // written.
        var changed = new List<string>();
        foreach (var (key, settingKey) in PrintSupport.DocumentTypes)
        {
            if (!_printerCombos.TryGetValue(key, out var combo)) continue;
            var value = ComboPrinterValue(combo);
            if (_printerSnapshot.TryGetValue(settingKey, out var previous) && previous == value) continue;
            _db.SaveSetting(settingKey, value);
            _printerSnapshot[settingKey] = value;
            changed.Add(settingKey);
        }
        return changed;
    }

    /// <summary>
    /// Runs after a save to pick up printers added or removed since the tab was built, touching
    /// only combos whose value still equals the snapshot, so a selection the user changed is left
    /// alone.
    /// </summary>
    private void ReloadUneditedPrinterSelections()
    {
        // Nothing to refresh when the printer tab has no combos.
        if (_printerCombos.Count == 0) return;
        var printers = PrintSupport.InstalledPrinterNames();
        foreach (var (key, settingKey) in PrintSupport.DocumentTypes)
        {
            if (!_printerCombos.TryGetValue(key, out var combo)) continue;
            if (_printerSnapshot.TryGetValue(settingKey, out var snapshot) && snapshot != ComboPrinterValue(combo)) continue;
            // Skip(1) drops the unset entry so only printer names are compared, in order and
            // case-sensitively; the items are rebuilt only on a difference, inside
            // BeginUpdate/EndUpdate so the list is not redrawn per item.
            var currentOptions = combo.Items.Cast<object>().Skip(1).Select(x => Convert.ToString(x) ?? "");
            if (!currentOptions.SequenceEqual(printers, StringComparer.Ordinal))
            {
                combo.BeginUpdate();
                try { combo.Items.Clear(); combo.Items.Add(PrinterUnsetItem); combo.Items.AddRange(printers.Cast<object>().ToArray()); }
                finally { combo.EndUpdate(); }
            }
            // Reselects the stored printer in the possibly rebuilt list and resets the snapshot.
            LoadPrinterSelection(combo, settingKey);
        }
    }

    private void LoadSettings()
    {
        _updateUrl.Text = _db.GetSetting("update.url");
        // FindStringExact returns -1 when the stored text is not an item; Math.Max turns that into
        // the first item.
        _ocrEngine.SelectedIndex = Math.Max(0, _ocrEngine.FindStringExact(_db.GetSetting("ocr.engine", "자동 (Gemini 우선)")));
        _geminiKey.Text = _db.GetSetting("gemini.api_key");
        _openAiKey.Text = _db.GetSetting("openai.api_key");
        // Unknown text and "auto" map to 0; SaveSettingsCore uses the inverse switch, so item
        // order and both switches have to agree.
        _aiProvider.SelectedIndex = _db.GetSetting("ai.provider", "auto") switch
        { "offline" => 1, "gemini" => 2, "central" => 3, _ => 0 };
        // A limit is applied only if it parses and lies between 0 and the control's Maximum;
        // otherwise the control keeps the value it already had.
        if (decimal.TryParse(_db.GetSetting("ai.daily_call_limit", "200"), out var daily) && daily >= 0 && daily <= _aiDailyLimit.Maximum)
            _aiDailyLimit.Value = daily;
        if (decimal.TryParse(_db.GetSetting("ai.monthly_call_limit", "3000"), out var monthly) && monthly >= 0 && monthly <= _aiMonthlyLimit.Maximum)
            _aiMonthlyLimit.Value = monthly;
        // Budget units can be fractional and are shown with up to two decimals, e.g. 1.5 as "1.5"
        // and 2 as "2".
        var (usedDaily, usedMonthly) = _db.GetAiBudgetUnits();
        var (calls, monthCalls) = _db.GetAiCallCounts(false);
        // The trial line is appended only while AiUsagePolicy.IsTrial reports true.
        _aiUsage.Text = $"한도 사용: 오늘 {usedDaily:0.##}회분 · 이번 달 {usedMonthly:0.##}회분  (모의 포함 실제 호출: 오늘 {calls} · 월 {monthCalls})" +
            (AiUsagePolicy.IsTrial(_db)
                ? $"\n무료 체험 중 — 적용 한도: 하루 {AiUsagePolicy.Limits(_db).Item1}회분 · 월 {AiUsagePolicy.Limits(_db).Item2}회분(설정의 1/3)"
                : "");
        // The usage text turns blue once any monthly units have been used.
        _aiUsage.ForeColor = usedMonthly > 0 ? Color.FromArgb(30, 64, 175) : UiTheme.TextMuted;
        _telegramToken.Text = _db.GetSetting("telegram.bot_token");
        _telegramChatId.Text = _db.GetSetting("telegram.chat_id");
        // Flags are stored as "1" or "0"; any other stored text reads as unchecked.
        _telegramEnabled.Checked = _db.GetSetting("telegram.enabled") == "1";
        // Each load resets the token box to masked with its show toggle cleared.
        _telegramShowToken.Checked = false;
        _telegramToken.UseSystemPasswordChar = true;
        UpdateTelegramRunState();
        _apiEnabled.Checked = _db.GetSetting("api.enabled") == "1";
        // A port outside 1..65535 or unparsable leaves the control unchanged.
        if (decimal.TryParse(_db.GetSetting("api.port", "8077"), out var apiPort) && apiPort >= 1 && apiPort <= 65535)
            _apiPort.Value = apiPort;
        _ntsKey.Text = _db.GetSetting("nts.api_key");
        var themeKey = _db.GetSetting("ui.theme", "blue");
        // An unknown theme key gives -1, which Math.Max turns into the first preset.
        _theme.SelectedIndex = Math.Max(0, Array.FindIndex(UiTheme.Presets, x => x.Key == themeKey));
        LoadCompanyFields();
        _webOwnerPin.Text = _db.GetSetting("web.owner_pin");
        _centralEnabled.Checked = _db.GetSetting("central.enabled") == "1";
        _centralBase.Text = _db.GetSetting("central.base_url", "https://api.ledger-central.example");
        _centralSecret.Text = _db.GetSetting("central.hmac_secret");
        // Must run after every secret box is filled, since the text now in each box becomes the
        // baseline for ChangedSecretValues.
        RememberSecrets();
        // The consent read at load is kept so a save calls SetConsent only when the checkbox
        // differs from it.
        _improveLoaded = ImproveProgram.Consented(_db);
        _telemetryEnabled.Checked = _improveLoaded;
        _telemetryWebsiteId.Text = _db.GetSetting("telemetry.website_id");
        _telemetryUrl.Text = _db.GetSetting("telemetry.url", "https://stats.ledger-central.example");
        LoadBackupSettings();
        // Stored offsets are clamped to -50..50 mm before they reach the spinners.
        _marginX.Value = ClampMargin(PrintSupport.MarginOffsetMmX(_db));
        _marginY.Value = ClampMargin(PrintSupport.MarginOffsetMmY(_db));
        // Parsed with the invariant culture; a value outside 70..100 or unparsable becomes 100,
        // e.g. "95" gives 95 and "120" gives 100.
        _thermalWidthPct.Value = decimal.TryParse(_db.GetSetting("print.thermal_width_pct", "100"), NumberStyles.Float, CultureInfo.InvariantCulture, out var tw)
            && tw >= 70 && tw <= 100 ? tw : 100;
        LoadPrinterSelections();
        LoadStatementBalanceSetting();
    }

    private static decimal ClampMargin(decimal value) => Math.Clamp(value, -50m, 50m);

    private void SaveSettings()
    {
        // On false nothing is shown and nothing further happens here.
        if (SaveSettingsCore()) MessageBox.Show(this, "설정을 저장했습니다.\n(화면 테마는 프로그램을 다시 시작하면 적용됩니다.)", "저장");
    }

    /// <summary>테스트가 다이얼로그를 세우지 않고 저장 계약(예외 대신 false — 호출부는 조용히 건너뜀)을 확인하도록.</summary>
    internal bool SaveSettingsForTest() => SaveSettingsCore();

    private bool SaveSettingsCore()
    {
        // Validation failure, or a failure of the margin settings panel saving its own values,
        // returns false before any setting in this method is written.
        if (!ValidateCompanyContactSettings()) return false;
        if (_marginSettings is { } ms && !ms.SaveAllFromParent()) return false;
        // Non-secret values are always included; the int cast truncates the limit spinners'
        // decimal values.
        var settings = new Dictionary<string, string>
        {
            ["ocr.engine"] = Convert.ToString(_ocrEngine.SelectedItem) ?? "자동 (Gemini 우선)",
            ["ai.provider"] = _aiProvider.SelectedIndex switch { 1 => "offline", 2 => "gemini", 3 => "central", _ => "auto" },
            ["ai.daily_call_limit"] = ((int)_aiDailyLimit.Value).ToString(),
            ["ai.monthly_call_limit"] = ((int)_aiMonthlyLimit.Value).ToString(),
            ["telegram.chat_id"] = _telegramChatId.Text.Trim(),
            ["telegram.enabled"] = _telegramEnabled.Checked ? "1" : "0",
            ["api.enabled"] = _apiEnabled.Checked ? "1" : "0",
            ["api.port"] = _apiPort.Value.ToString(),
            ["ui.theme"] = SelectedTheme().Key,
            ["update.url"] = _updateUrl.Text.Trim(),
            ["backup.auto"] = _backupAuto.Checked ? "1" : "0",
            ["backup.retention_days"] = _backupRetention.Value.ToString("0", CultureInfo.InvariantCulture),
            ["backup.external_retention_days"] = _backupExternalRetention.Value.ToString("0", CultureInfo.InvariantCulture),
            ["backup.external_receipts"] = _backupExternalReceipts.Checked ? "1" : "0",
            // 서류별 프린터(printer_*)는 SavePrinterSelections에서 따로 저장한다.
            ["paper.margin.offset_x"] = _marginX.Value.ToString(CultureInfo.InvariantCulture),
            ["paper.margin.offset_y"] = _marginY.Value.ToString(CultureInfo.InvariantCulture),
            ["print.thermal_width_pct"] = _thermalWidthPct.Value.ToString("0", CultureInfo.InvariantCulture),
            ["central.enabled"] = _centralEnabled.Checked ? "1" : "0",
            ["central.base_url"] = string.IsNullOrWhiteSpace(_centralBase.Text) ? "https://api.ledger-central.example" : _centralBase.Text.Trim(),
            ["telemetry.website_id"] = _telemetryWebsiteId.Text.Trim(),
            ["telemetry.url"] = _telemetryUrl.Text.Trim(),
        };
        // Company fields and secrets are merged in only when they changed, so unchanged secrets
        // are never rewritten.
        foreach (var (dbKey, val) in ChangedCompanyValues()) settings[dbKey] = val;
        foreach (var (dbKey, val) in ChangedSecretValues()) settings[dbKey] = val;
        // Changed keys are computed before SaveSettings, because afterwards the stored values
        // would already match.
        var changedSettings = _db.ChangedSettingKeys(settings);
        _db.SaveSettings(settings);
        // Consent is stored through ImproveProgram rather than the dictionary and is logged as
        // "improve.consent" only when toggled.
        if (_telemetryEnabled.Checked != _improveLoaded)
        {
            ImproveProgram.SetConsent(_db, _telemetryEnabled.Checked, "환경설정");
            _improveLoaded = _telemetryEnabled.Checked;
            changedSettings.Add("improve.consent");
        }
        // Runs after SaveSettings so the telemetry and backup services see the new values.
        Telemetry.Configure(_db);
        BackupService.NotifyChanged();  // 주기 변경 즉시 반영
        changedSettings.AddRange(SavePrinterSelections());
        // The balance checkbox is compared with its loaded value before
        // SaveStatementBalanceSetting is called.
        if (_statementPrintBalanceLoaded != _statementPrintBalance.Checked) changedSettings.Add("거래명세서 전잔액 인쇄");
        SaveStatementBalanceSetting();
        // One log entry records the combined list of changed keys.
        _db.LogSettingsChanged("환경설정", changedSettings);
        // Reloading shows the stored values and re-baselines the printer and secret snapshots, so
        // the next save compares against what was just written.
        LoadCompanyFields(); ReloadUneditedPrinterSelections();
        ReloadSecrets();
        return true;
    }

    /// <summary>
    /// The single list of the six secret keys and their boxes used for snapshot, change detection
    /// and reload.
    /// </summary>
    private (string Key, TextBox Box)[] SecretBoxes() =>
        new (string, TextBox)[]
        {
            ("gemini.api_key", _geminiKey), ("openai.api_key", _openAiKey), ("telegram.bot_token", _telegramToken),
            ("nts.api_key", _ntsKey), ("web.owner_pin", _webOwnerPin), ("central.hmac_secret", _centralSecret)
        };

    /// <summary>
    /// The central secret goes through CentralPublisher.SanitizeSecret and the others are trimmed;
    /// the same function feeds both the snapshot and the comparison, so edits that only add
    /// surrounding spaces count as no change.
    /// </summary>
    private static string SecretValue(string key, TextBox box)
        => key == "central.hmac_secret" ? CentralPublisher.SanitizeSecret(box.Text) : box.Text.Trim();

    private void RememberSecrets()
    {
        foreach (var (key, box) in SecretBoxes()) _secretSnapshot[key] = SecretValue(key, box);
    }

    private Dictionary<string, string> ChangedSecretValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, box) in SecretBoxes())
        {
            var value = SecretValue(key, box);
            // A key with no snapshot is compared with the empty string, so an empty box is not
            // reported as changed.
            if (value != _secretSnapshot.GetValueOrDefault(key, "")) values[key] = value;
        }
        return values;
    }

    private void ReloadSecrets()
    {
        foreach (var (key, box) in SecretBoxes())
        {
            var current = _db.GetSetting(key, "");
            // Text is assigned only when it differs, so unchanged boxes do not raise TextChanged.
            if (box.Text != current) box.Text = current;
        }
        RememberSecrets();
    }

    /// <summary>
    /// Two columns: labels at a fixed 154 px and inputs taking the rest; MaximumSize caps the width
    /// at 980 while a height of 0 leaves it unbounded.
    /// </summary>
    private static TableLayoutPanel FormPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = UiTheme.Surface,
            // 그리드 셀 안에서 AutoSize=true 양식 패널이 양 옆으로 끝까지 늘어나 겹치던 가로 스크롤을 방지.
            Padding = new Padding(22, 16, 22, 18), Margin = new Padding(0, 0, 0, 12),
            MaximumSize = new Size(980, 0), ColumnCount = 2
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        UiHelpers.EnableDoubleBuffer(panel);
        // Draws the outer border, then collects 2 px below the bottom of each visible single-span
        // control in column 0 (the row labels), sorts them and draws all but the last, so three
        // field rows get two dividers and spanned help labels get none.
        panel.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.BorderLight);
            e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(1, panel.Width - 1), Math.Max(1, panel.Height - 1));
            using var divider = new Pen(Color.FromArgb(241, 245, 249));
            // 각 필드 행(라벨+입력) 아래로 헤어라인. 마지막 행 다음은 없다.
            var ys = new List<int>();
            foreach (Control c in panel.Controls)
                if (c.Visible && panel.GetColumn(c) == 0 && panel.GetColumnSpan(c) <= 1) ys.Add(c.Bottom + 2);
            ys.Sort();
            for (var i = 0; i < ys.Count - 1; i++)
                e.Graphics.DrawLine(divider, 18, ys[i], Math.Max(18, panel.Width - 18), ys[i]);
        };
        return panel;
    }

    private static void AddRow(TableLayoutPanel panel, int row, string label, Control input)
    {
        // Docked left so an input keeps its own width instead of stretching across the column.
        input.Dock = DockStyle.Left;
        if (input is TextBox box) box.BorderStyle = BorderStyle.FixedSingle;
        while (panel.RowStyles.Count < row) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row styles are padded with AutoSize styles up to row, then a fixed 46 px style is
        // appended for this row.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        panel.Controls.Add(new StandardIconLabel
        {
            Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Font = SettingsRowLabelFont, ForeColor = UiTheme.TextSecondary
        }, 0, row);
        panel.Controls.Add(input, 1, row);
    }

    private static TextBox PasswordBox()
    {
        // Created masked so secrets are hidden until a show toggle changes it.
        var box = new TextBox { Width = 420, UseSystemPasswordChar = true };
        box.BorderStyle = BorderStyle.FixedSingle;
        return box;
    }

    private static Label HelpLabel(string text)
    {
        var lbl = new StandardIconLabel
        {
            Text = text, AutoSize = true, MaximumSize = new Size(880, 0),
            BackColor = UiTheme.PanelBg, ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(14, 10, 14, 10), Margin = new Padding(0, 14, 0, 2)
        };
        // 기본 경계선 대신 은은한 테두리.
        lbl.Paint += (_, e) =>
        {
            // The border is drawn on every paint and inset by one pixel, with at least 1 so a tiny
            // label still gets a valid rectangle.
            using var pen = new Pen(UiTheme.BorderLight);
            e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(1, lbl.Width - 1), Math.Max(1, lbl.Height - 1));
        };
        return lbl;
    }
}
