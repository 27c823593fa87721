/*
 * Shows domestic meat purchase and sale lines for a date range, tracks each line's report state,
 * and builds upload files for the traceability site. OnActivated reloads _lines from the database
 * and the shop's settings, then Fill redraws the grid from that cached list, so every
 * state-changing action ends by calling OnActivated. Grid rows carry their MtraceLine in Tag, and
 * Selected/NeedSelection read them back for marking, species, copying and file building. Buttons
 * made by MakeButton show any exception in the status line, so user mistakes are reported by
 * throwing InvalidOperationException. Site work is handed to MtraceSiteForm.
 */
namespace JalvaTec;

// 국내산 축산물이력제 신고 — 매입·판매 줄을 모아 사이트 신고를 돕는 화면
internal sealed partial class MtraceReportPanel : UserControl, IPageActivated
{
    public const string HowTo = "국내산(소·돼지·닭·오리)은 사려고 들여온 날과 업체에 판 날부터 5영업일 안에 축산물이력제 사이트에 신고합니다(소비자 판매는 신고 안 함).\n매입: [📄 입고 신고 파일] → 사이트 [입고정보관리 › 입고 파일전송]에 올리기 → 올라간 것을 확인하고 [✅ 신고함 표시].  이 프로그램은 사이트에 아무것도 보내지 않습니다.\n부위코드는 명세서의 이력신고 QR 값(없으면 돼지 품목 이름으로 짐작)입니다. 판매 줄은 로트의 '판매' 기록(메모 = 거래처 이름)에서 옵니다.";

    private readonly AppDb _db;
    private readonly DateTimePicker _from, _to;
    private readonly CheckBox _showDone;
    private readonly DataGridView _grid;
    private readonly Label _mine;
    private readonly Label _status;
    /// <summary>
    /// Cache of the last GetMtraceLines result for the picked range. It includes done lines even
    /// when the grid hides them, and Fill, MakeInFile and EditPartnerLicenses all read it instead
    /// of the grid.
    /// </summary>
    private List<MtraceLine> _lines = new();

    // 테스트가 저장 창 대신 경로를 준다 — null이면 SaveFileDialog.
    internal static Func<string>? SavePathForTest;
    /// <summary>
    /// Holds the main file text from the last MakeInFile (pork form or inbound file), not the
    /// separate cattle file. It is set before the save prompt, so it changes even when the save is
    /// cancelled.
    /// </summary>
    internal string LastFileTextForTest { get; private set; } = "";

    // 창 맨 아래 한 줄 상태 표시.
    private void SetStatus(string text, Color color) { _status.Text = "  " + text; _status.ForeColor = color; }

    /// <summary>
    /// Queries with only the date part of both pickers, then refreshes the shop line and redraws;
    /// an empty license setting turns the shop line into a warning.
    /// </summary>
    public void OnActivated()
    {
        _lines = _db.GetMtraceLines(_from.Value.Date, _to.Value.Date);
        var lic = _db.GetSetting("mtrace.license_no", "");
        var kind = _db.GetSetting("mtrace.biz_kind", "");
        // The business kind is appended only when set, e.g. license 123 with no kind shows just
        // the license.
        _mine.Text = lic.Length == 0
            ? "⚠ 우리 가게 영업허가번호가 비어 있습니다 — [⚙ 내 영업 정보]에 적어 두세요."
            : "우리 가게: 영업허가번호 " + lic + (kind.Length > 0 ? " · " + kind : "");
        _mine.ForeColor = lic.Length == 0 ? UiTheme.WarningDark : UiTheme.TextSecondary;
        Fill();
    }

    private void Fill()
    {
        // Clearing first lets Fill run again on a checkbox toggle without duplicating rows.
        _grid.Rows.Clear();
        var kr = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        // 미신고 + 기한 순(지난 것이 위로)
        foreach (var l in _lines.OrderBy(l => l.Open ? 0 : 1).ThenBy(l => l.Deadline).ThenBy(l => l.Kind))
        {
            // Only the grid is filtered here; the summary below counts _lines, so it is the same
            // whether done lines are shown or hidden.
            if (!_showDone.Checked && !l.Open) continue;
            // Non-business lines get an empty deadline cell and "대상 아님" as state. For business
            // lines the due text is added only while open, and Trim drops the trailing space left
            // when it is empty.
            var i = _grid.Rows.Add(l.Kind, l.Date.ToString("yyyy-MM-dd"),
                l.Business ? (l.Deadline.ToString("MM-dd (ddd)", kr) + " " + (l.Open ? Mtrace.DueText(l.Deadline, DateTime.Today) : "")).Trim() : "",
                l.PartnerName,
                l.Business ? l.BizNo : "(소비자·미확인 — 신고 안 함)",
                l.License, l.Species + (l.SpeciesGuessed ? "?" : ""), l.ItemName, l.TraceNo,
                l.PartCode, l.Kg.ToString("0.##"), l.Business ? l.State : "대상 아님",
                l.DoneAt, l.Note);
            var row = _grid.Rows[i];
            // The line object is kept on the row so a selection maps back to data whatever the
            // sort order.
            row.Tag = l;
            // Done lines stay muted even if past deadline; only open lines whose deadline is
            // before today turn red.
            if (!l.Open) row.DefaultCellStyle.ForeColor = UiTheme.TextMuted;
            else if (l.Deadline < DateTime.Today) row.DefaultCellStyle.ForeColor = UiTheme.DangerDark;
            // These cell lookups need grid columns named "축종" and "영업허가번호"; they highlight open
            // lines that lack a species or, for business lines, a partner license.
            if (l.Open && l.Species.Length == 0) row.Cells["축종"].Style.BackColor = UiTheme.WarningTint;
            if (l.Open && l.Business && l.License.Length == 0) row.Cells["영업허가번호"].Style.BackColor = UiTheme.WarningTint;
        }
        var open = _lines.Where(l => l.Open).ToList();
        var overdue = open.Count(l => l.Deadline < DateTime.Today);
        var poultry = open.Count(l => Mtrace.Poultry(l.Species));
        // Returning here also keeps Min below from running on an empty sequence, where it would
        // throw.
        if (open.Count == 0) { SetStatus("신고할 국내산 행이 없습니다.", UiTheme.Success); return; }
        // E.g. 4 open lines with 1 past due gives "기한 지남 1건" in red; with none past due the
        // earliest deadline is shown in the warning color instead.
        SetStatus($"신고할 줄 {open.Count}건(매입 {open.Count(l => l.Kind == "매입")} · 판매 {open.Count(l => l.Kind == "판매")})"
            + (overdue > 0 ? $" · 기한 지남 {overdue}건" : $" · 가장 빠른 기한 {open.Min(l => l.Deadline):MM-dd}")
            + (poultry > 0 ? $" · 닭·오리 {poultry}건은 가금 신고 화면에서" : ""),
            overdue > 0 ? UiTheme.DangerDark : UiTheme.Warning);
    }

    /// <summary>
    /// Rows without an MtraceLine tag are dropped, and the result is ordered by date, not grid
    /// order; it is empty when nothing is selected.
    /// </summary>
    private List<MtraceLine> Selected() =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<MtraceLine>().OrderBy(l => l.Date).ToList();

    /// <summary>
    /// The throw is caught by MakeButton and shown as the status message.
    /// </summary>
    private List<MtraceLine> NeedSelection()
    {
        var s = Selected();
        if (s.Count == 0) throw new InvalidOperationException("표에서 행을 먼저 선택하세요(Ctrl·Shift로 여러 줄).");
        return s;
    }

    // 신고함 표시 — 사용자가 사이트에 직접 올린 것을 확인한 뒤에만 누른다.
    private void MarkDone()
    {
        // Consumer-sale lines are silently dropped from a mixed selection, so the count in the
        // question is the business lines only.
        var s = NeedSelection().Where(l => l.Business).ToList();
        if (s.Count == 0) throw new InvalidOperationException("선택한 줄은 신고 대상이 아닙니다(소비자 판매).");
        if (MessageBox.Show(this, $"{s.Count}행을 '신고함'으로 표시합니다.\n사이트 신고 목록에서 등록된 것을 확인하셨나요?",
            "국내산 이력신고", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // State is keyed by (Kind, RefId) and records the current Windows user name.
        _db.SetMtraceState(s.Select(l => (l.Kind, l.RefId)), "신고함", Environment.UserName, "");
        // Reload comes first because Fill overwrites the status line; the success message is set
        // after it so it stays visible.
        OnActivated();
        SetStatus($"{s.Count}건 신고함 표시.", UiTheme.Success);
    }

    private void MarkSkip()
    {
        var s = NeedSelection();
        // Unlike MarkDone this keeps non-business lines, and an empty reason is accepted and
        // stored as the note.
        using var dialog = new MeatFieldsDialog("신고 제외", new[] { "이유(예: 사이트에 이미 있음, 반품 처리)" }, new[] { "" });
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _db.SetMtraceState(s.Select(l => (l.Kind, l.RefId)), "신고 제외", Environment.UserName, dialog.Values[0]);
        OnActivated();
    }

    private void MarkTodo()
    {
        var s = NeedSelection();
        // Passing empty strings clears who set the state and the note along with it.
        _db.SetMtraceState(s.Select(l => (l.Kind, l.RefId)), "미신고", "", "");
        OnActivated();
    }

    // 선택한 줄의 축종을 손으로 고른다('(다시 짐작)'이면 비운다).
    private void PickSpecies()
    {
        var s = NeedSelection();
        // The dialog starts on the earliest selected line's species; a species not in the list
        // starts on "(다시 짐작)".
        var current = s[0].Species;
        using var dialog = new Form { Text = "축종 선택", StartPosition = FormStartPosition.CenterParent,
            Width = 360, Height = 170, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false };
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 16, Top = 18, Width = 300 };
        combo.Items.Add("(다시 짐작)");
        combo.Items.AddRange(Mtrace.SpeciesList);
        combo.SelectedItem = Mtrace.SpeciesList.Contains(current) ? current : "(다시 짐작)";
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Left = 136, Top = 70, Width = 85 };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Left = 231, Top = 70, Width = 85 };
        dialog.Controls.AddRange(new Control[] { combo, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var picked = (combo.SelectedItem as string) ?? "";
        // Any item starting with '(' is the re-guess choice and is stored as an empty species.
        if (picked.StartsWith('(')) picked = "";
        // Saved one line at a time, all with the same picked value.
        foreach (var l in s) _db.SetMtraceSpecies(l.Kind, l.RefId, picked);
        OnActivated();
    }

    internal void MakeInFile()
    {
        var picked = Selected();
        // All open purchase lines in the loaded range, independent of the done-lines checkbox.
        var open = _lines.Where(l => l.Open && l.Kind == "매입").ToList();
        var useSelection = picked.Count > 0;
        // Asks only when fewer lines are selected than open purchases and no test path is set.
        // E.g. 2 selected of 5 open: Yes uses 2, No uses all 5. With no selection, or at least as
        // many selected as open, it does not ask.
        if (useSelection && picked.Count < open.Count && SavePathForTest == null)
        {
            var answer = MessageBox.Show(this,
                $"선택한 {picked.Count}줄만 넣을까요?\n\n[예] 선택한 {picked.Count}줄만   [아니오] 표의 미신고 매입 {open.Count}줄 전부",
                "입고 신고 파일", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            useSelection = answer == DialogResult.Yes;
        }
        // Prepare splits usable rows from skip messages; at most three messages go into the error
        // text.
        var (rows, skipped) = MtraceFile.Prepare(useSelection ? picked : open);
        if (rows.Count == 0)
            throw new InvalidOperationException("파일에 넣을 매입 행이 없습니다."
                + (skipped.Count > 0 ? " — " + string.Join(" / ", skipped.Take(3)) : ""));
        // 돼지 매입이 있으면 돼지 매입 양식으로, 없으면 입고 파일로 만든다.
        var pigRows = rows.Where(MtraceFile.IsPork).ToList();
        // Other rows are the main file only when there is no pork; otherwise they are saved as a
        // second file below.
        var otherRows = rows.Where(r => !MtraceFile.IsPork(r)).ToList();
        // An empty supplier-type setting falls back to "가공장".
        var supplier = _db.GetSetting("mtrace.pork_supplier_type", "");
        var text = pigRows.Count > 0
            ? MtraceFile.BuildPork(pigRows, supplier.Length > 0 ? supplier : "가공장")
            : MtraceFile.Build(otherRows);
        LastFileTextForTest = text;
        string? path;
        // A test path function replaces the dialog; returning null cancels the same way a
        // cancelled dialog does.
        var pick = SavePathForTest;
        if (pick != null)
        {
            path = pick();
        }
        else
        {
            // The default name carries the file type and the current time to the minute, in the
            // Documents folder.
            using var dialog = new SaveFileDialog
            {
                Title = "입고 신고 파일 저장",
                Filter = "글자 파일 (*.txt)|*.txt",
                FileName = $"이력제_{(pigRows.Count > 0 ? "돼지매입신고" : "입고신고")}_{DateTime.Now:yyyyMMdd_HHmm}.txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            path = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }
        // On cancel nothing is saved and the status line is left as it was.
        if (path == null) return;
        MtraceFile.Save(path, text);
        // 돼지와 나머지가 섞여 있으면 나머지는 입고 파일로 따로 저장한다.
        var otherPath = "";
        if (pigRows.Count > 0 && otherRows.Count > 0)
        {
            // The second file sits beside the first, e.g. "a.txt" also gets "a_소입고.txt".
            otherPath = Path.Combine(Path.GetDirectoryName(path) ?? "",
                Path.GetFileNameWithoutExtension(path) + "_소입고.txt");
            MtraceFile.Save(otherPath, MtraceFile.Build(otherRows));
        }
        var uploadAt = pigRows.Count > 0 ? "[돼지] 탭 › 매입실적신고 › 매입실적신고 파일처리" : "[입고정보관리 › 입고 파일전송]";
        // Counts guessed part codes over all rows, pork and others.
        var guessed = rows.Count(r => r.CodeGuessed);
        SetStatus($"{(pigRows.Count > 0 ? "돼지 매입" : "입고")} {rows.Count}줄 파일 저장 — 사이트 {uploadAt}에 올린 뒤, 올라간 것을 확인하고 [✅ 신고함 표시]"
            + (otherPath.Length > 0 ? $" · 소 {otherRows.Count}줄은 따로({Path.GetFileName(otherPath)})" : "")
            + (guessed > 0 ? $" · 부위코드 짐작 {guessed}줄(품목 이름으로)" : "")
            + (skipped.Count > 0 ? $" · 누락 행 {skipped.Count}" : ""),
            UiTheme.Success);
        // The prompt and Explorer are skipped in tests.
        if (SavePathForTest == null)
        {
            // The count shown is pork rows when pork exists, else all rows.
            var ask = $"{(pigRows.Count > 0 ? "돼지 매입" : "입고")} {(pigRows.Count > 0 ? pigRows.Count : rows.Count)}행을 파일로 저장했습니다.\n{path}\n\n지금 사이트를 열어 {uploadAt}에 이 파일을 넣어 둘까요?\n(자동 로그인 → 파일 화면 → 파일 넣기까지. 마지막 [저장·등록]은 직접 누르세요)"
                + (otherPath.Length > 0 ? $"\n\n소 {otherRows.Count}줄은 따로 저장했습니다(입고정보관리 › 입고 파일전송용):\n{otherPath}" : "")
                + (guessed > 0 ? $"\n\n※ {guessed}줄은 부위코드를 품목 이름으로 짐작했습니다. 사이트에서 부위가 맞는지 보세요." : "")
                + (skipped.Count > 0 ? "\n\n누락 행:\n" + string.Join("\n", skipped.Take(10)) : "");
            // Yes opens the site form with the main file; No opens Explorer with the file
            // selected, and a Win32Exception from starting it is ignored.
            if (MessageBox.Show(this, ask, "입고 신고 파일", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                OpenSite(path);
            else
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { }
        }
    }

    private void CheckSite()
    {
        using var form = new MtraceSiteForm(_db, registerMode: true);
        form.ShowDialog(this.FindForm());
        // Null results mean the check did not finish; the grid is still reloaded before the
        // warning is shown.
        if (form.Registered == null || form.Waiting == null) { OnActivated(); SetStatus("사이트 확인을 끝내지 못했습니다 — 창을 닫기 전에 끝날 때까지 기다려 주세요. 막히면 사이트 창의 [🔎 화면 진단].", UiTheme.Warning); return; }
        ApplySiteCheck(form.Registered, form.Waiting, form.CheckLog);
    }

    // 사이트 확인 결과를 신고 상태에 반영 — 기간은 시작일 두 달 전부터 본다.
    internal MtraceSiteCheck.Outcome ApplySiteCheck(List<MtraceSiteRow> registered, List<MtraceSiteRow> waiting, string log)
    {
        // Lines are queried from two months before From, so a From on the 15th of a month starts
        // the query on the 15th two months earlier, catching earlier purchases that appear on the
        // site now.
        var outcome = MtraceSiteCheck.Apply(_db,
            _db.GetMtraceLines(_from.Value.Date.AddMonths(-2), _to.Value.Date), registered, waiting,
            by: "사이트 확인");
        // Reloaded before the status is set so Fill does not overwrite the result message.
        OnActivated();
        SetStatus($"✅ 사이트 확인({log}): 신고함으로 {outcome.Done}줄 · 입고대기 {outcome.Waiting}줄(메모 확인 — 사이트에서 [입고등록]) · 사이트에 없음 {outcome.Missing}줄"
            + (outcome.WaitingNotInLedger > 0 ? $" · 입고대기 중 장부에 없는 이력번호 {outcome.WaitingNotInLedger}개(바로장부 매입 확인)" : ""),
            UiTheme.Success);
        return outcome;
    }

    private void OpenSite(string uploadFile)
    {
        // An empty path opens the site without a file, as OpenSiteOnly does; the closing status
        // depends on which case it was.
        using var form = new MtraceSiteForm(_db, uploadFile);
        form.ShowDialog(this.FindForm());
        OnActivated();
        SetStatus(uploadFile.Length > 0
            ? "사이트에서 입고 내역에 올라간 것을 확인했으면, 그 줄들을 선택해 [✅ 신고함 표시]를 누르세요."
            : "사이트 창을 닫았습니다.", UiTheme.TextSecondary);
    }

    // 선택한 줄을 탭으로 나눠 복사합니다.
    private void CopySelected()
    {
        var s = NeedSelection();
        // Rows are tab-separated with CRLF between lines; species is raw without the grid's "?",
        // and kg uses invariant culture so the decimal point is always '.'.
        var text = string.Join("\r\n", s.Select(l => string.Join("\t",
            l.Kind, l.Date.ToString("yyyy-MM-dd"), l.PartnerName, l.BizNo, l.License,
            l.Species, l.ItemName, l.TraceNo, l.PartCode, l.Kg.ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture))));
        // True keeps the data after the program exits; the call retries up to 10 times, 100 ms
        // apart, if the clipboard is busy.
        Clipboard.SetDataObject(text, true, 10, 100);
        SetStatus($"{s.Count}줄 복사함 — 사이트 입력 칸이나 엑셀에 붙여넣으세요.", UiTheme.Success);
    }

    private void EditMine()
    {
        using var dialog = new Form { Text = "내 영업 정보(국내산 이력신고)", StartPosition = FormStartPosition.CenterParent,
            Width = 470, Height = 230, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var licLabel = new Label { Text = "영업허가(신고)번호", Left = 16, Top = 22, AutoSize = true };
        var lic = new TextBox { Left = 160, Top = 18, Width = 270, Text = _db.GetSetting("mtrace.license_no", "") };
        var kindLabel = new Label { Text = "영업 종류", Left = 16, Top = 64, AutoSize = true };
        var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 160, Top = 60, Width = 270 };
        kind.Items.Add("");
        kind.Items.AddRange(Mtrace.BizKinds);
        // A stored kind not in Mtrace.BizKinds shows as the blank item.
        kind.SelectedItem = Mtrace.BizKinds.Contains(_db.GetSetting("mtrace.biz_kind", "")) ? _db.GetSetting("mtrace.biz_kind", "") : "";
        var suppLabel = new Label { Text = "돼지 매입처 유형", Left = 16, Top = 106, AutoSize = true };
        var supp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 160, Top = 102, Width = 270 };
        supp.Items.AddRange(MtraceFile.SupplierTypes);
        // A stored supplier type not in the list shows as "가공장".
        supp.SelectedItem = MtraceFile.SupplierTypes.Contains(_db.GetSetting("mtrace.pork_supplier_type", ""))
            ? _db.GetSetting("mtrace.pork_supplier_type", "") : "가공장";
        dialog.Height = 270;
        var ok = new Button { Text = "저장", DialogResult = DialogResult.OK, Left = 250, Top = 170, Width = 85 };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Left = 345, Top = 170, Width = 85 };
        dialog.Controls.AddRange(new Control[] { licLabel, lic, kindLabel, kind, suppLabel, supp, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Settings are written only on Save, and the license is passed through Mtrace.CleanLicense
        // first.
        _db.SaveSetting("mtrace.license_no", Mtrace.CleanLicense(lic.Text));
        _db.SaveSetting("mtrace.biz_kind", (kind.SelectedItem as string) ?? "");
        _db.SaveSetting("mtrace.pork_supplier_type", (supp.SelectedItem as string) ?? "가공장");
        OnActivated();
    }

    private void EditPartnerLicenses()
    {
        var saved = _db.GetPartnerLicenses();
        // Partners in the current lines plus any with a saved license, so saved entries stay
        // editable outside the date range.
        var ids = _lines.Where(l => l.PartnerId > 0).Select(l => l.PartnerId).Concat(saved.Keys).ToHashSet();
        var partners = _db.GetPartners().Where(p => ids.Contains(p.Id)).OrderBy(p => p.Name).ToList();
        if (partners.Count == 0)
            throw new InvalidOperationException("표에 거래처가 아직 없습니다. 국내산 로트를 먼저 등록하세요.");
        using var dialog = new Form { Text = "거래처 영업허가번호", StartPosition = FormStartPosition.CenterParent,
            Width = 640, Height = 460, MinimizeBox = false };
        var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            BackgroundColor = Color.White };
        grid.Columns.Add("Name", "거래처");
        grid.Columns.Add("Biz", "사업자번호");
        grid.Columns.Add("Lic", "영업허가번호");
        grid.Columns["Name"].ReadOnly = true;
        grid.Columns["Biz"].ReadOnly = true;
        grid.Columns["Name"].Width = 220;
        grid.Columns["Biz"].Width = 130;
        grid.Columns["Lic"].Width = 200;
        foreach (var p in partners)
        {
            // Each row is prefilled with the saved license, or blank.
            var i = grid.Rows.Add(p.Name, p.BusinessNumber, saved.TryGetValue(p.Id, out var lic) ? lic : "");
            grid.Rows[i].Tag = p.Id;
        }
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = new Button { Text = "저장", DialogResult = DialogResult.OK, Width = 90 };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Width = 90 };
        bottom.Controls.AddRange(new Control[] { cancel, ok });
        dialog.Controls.Add(grid);
        dialog.Controls.Add(bottom);
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Commits a cell still being edited when Save is pressed; without it the last typed value
        // would be lost.
        grid.EndEdit();
        foreach (DataGridViewRow row in grid.Rows)
            if (row.Tag is long id)
                _db.SavePartnerLicense(id, (row.Cells["Lic"].Value as string) ?? "");
        OnActivated();
    }

    // 표 머리글.
    internal static readonly string[] Headers = { "구분", "날짜", "기한", "거래처", "사업자번호", "영업허가번호", "축종", "품목", "이력번호", "부위코드", "kg", "상태", "신고일시", "메모" };

    private Button MakeButton(string text, Action click, bool primary = false, string tip = "")
    {
        var button = primary ? UiHelpers.PrimaryButton(text) : UiHelpers.SoftButton(text);
        button.AutoSize = true;
        // Each button gets its own HelpTip, and only when a tip is given.
        if (tip.Length > 0) new HelpTip().SetToolTip(button, tip);
        button.Click += (_, _) =>
        {
            // Any exception from the action ends here as a red status message instead of leaving
            // the handler.
            try { click(); }
            catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
        };
        return button;
    }

    private void OpenSiteOnly() => OpenSite("");

    private void OpenAccounts() => SiteAccountsDialog.Open(FindForm(), _db, "mtrace");

    /// <summary>
    /// A date change reloads from the database.
    /// </summary>
    private void OnFromChanged(object? sender, EventArgs e) => OnActivated();

    private void OnToChanged(object? sender, EventArgs e) => OnActivated();

    /// <summary>
    /// The checkbox only redraws from the cached lines, with no new query.
    /// </summary>
    private void OnShowDoneChanged(object? sender, EventArgs e) => Fill();
}
