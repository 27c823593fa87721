/*
 * Builds a per-PC editor for logins to several reporting portals, one grid row per entry in the
 * Sites table, each row wired to that entry's load, save and clear delegates. Values read from
 * storage are kept as a baseline, so the status column shows what is stored and Save writes only
 * the rows whose text differs from it. After every save or delete the row is reloaded, which
 * refreshes both the boxes and the baseline. The dialog class just hosts the panel modally.
 */
namespace JalvaTec;

/// <summary>
/// 신고 사이트 한 곳의 표시 정보와 계정 읽기·저장·삭제 동작.
/// </summary>
internal sealed record SiteAccountDef(
    string Key,
    string Title,
    string Hint,
    string Url,
    Func<AppDb, string> LoadId,
    Func<AppDb, string> LoadPw,
    Action<AppDb, string, string> Save,
    Action<AppDb> Clear);

/// <summary>
/// 신고 포털 아이디·비밀번호를 한 화면에서 입력·수정·삭제한다.
/// </summary>
internal sealed class SiteAccountsPanel : UserControl
{
    private readonly AppDb _db;
    /// <summary>
    /// Row controls per site Key: id box, password box and the state label in the last column.
    /// </summary>
    private readonly Dictionary<string, (TextBox Id, TextBox Pw, Label State)> _rows = new();
    /// <summary>
    /// Last id and password read back from storage per Key. It is the baseline both for change
    /// detection in SaveAll and for the state label, so the label reflects stored values, not
    /// unsaved typing.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Pw)> _loaded = new();
    private readonly CheckBox _agree = new CheckBox { AutoSize = true, Text = "로그인 때 '정보동의' 칸 대신 체크" };
    private readonly Label _status = new Label
    {
        AutoSize = true, Padding = new Padding(0, 8, 0, 0),
        ForeColor = UiTheme.TextSecondary,
    };

    public SiteAccountsPanel(AppDb db, string? focusKey = null)
    {
        _db = db;
        BackColor = Color.White;
        AutoScroll = true;
        var root = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(12),
        };
        Controls.Add(root);
        root.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(640, 0),
            ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 0, 0, 8),
            Text = "이 PC에만 암호화해 저장합니다."
        });

        var grid = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 6, Margin = new Padding(0, 0, 0, 8),
        };
        // Six columns: site, id, password with its show button, open, delete, state. Only the
        // first three get headers.
        foreach (int w in new[] { 210, 170, 250, 70, 64, 110 })
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w));
        grid.Controls.Add(Head("사이트"), 0, 0);
        grid.Controls.Add(Head("아이디"), 1, 0);
        grid.Controls.Add(Head("비밀번호"), 2, 0);
        int line = 1;
        var tip = new HelpTip();
        foreach (var s in Sites)
        {
            var title = new Label
            {
                Text = s.Title, AutoSize = true, Padding = new Padding(0, 7, 0, 0),
                Font = new Font("맑은 고딕", 10, FontStyle.Bold),
            };
            tip.SetToolTip(title, s.Hint);
            var state = new Label
            {
                AutoSize = true, Padding = new Padding(0, 8, 0, 0),
                Font = new Font("맑은 고딕", 9, FontStyle.Bold),
            };
            var id = new TextBox { Width = 160, Name = s.Key + "_id", Margin = new Padding(0, 4, 6, 4) };
            var pw = new TextBox { Width = 160, UseSystemPasswordChar = true, Name = s.Key + "_pw", Margin = new Padding(0, 4, 0, 4) };
            // The Name lets the show-all checkbox find this button later and keep its caption in
            // step.
            var eye = new Button
            {
                Text = "👁 보기", Width = 66, Height = pw.Height + 2,
                Margin = new Padding(4, 3, 0, 0), FlatStyle = FlatStyle.System,
                Name = s.Key + "_eye",
            };
            // Flips masking for this row only. The caption names the action the next click will
            // take.
            eye.Click += (_, _) => {
                pw.UseSystemPasswordChar = !pw.UseSystemPasswordChar;
                eye.Text = pw.UseSystemPasswordChar ? "👁 보기" : "🙈 가리기";
            };
            var pwWrap = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            pwWrap.Controls.AddRange(new Control[] { pw, eye });
            var open = UiHelpers.SoftButton("사이트");
            open.AutoSize = true;
            tip.SetToolTip(open, s.Url);
            open.Click += (_, _) => {
                // UseShellExecute hands the URL to the shell so it opens in the default browser. A
                // failure is shown in the status line instead of propagating.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(s.Url) { UseShellExecute = true }); }
                catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
            };
            var clear = UiHelpers.SoftButton("삭제");
            clear.AutoSize = true;
            clear.Click += (_, _) => {
                // Nothing is cleared unless the user answers Yes.
                if (MessageBox.Show(FindForm(), s.Title + " 계정을 이 PC에서 삭제할까요?",
                    "신고 사이트 계정", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                s.Clear(_db);
                // Reloading after the clear puts the boxes, the baseline and the state label in
                // line with what is now stored.
                LoadOne(s);
                SetStatus(s.Title + " 계정을 삭제했습니다.", UiTheme.TextSecondary);
            };
            grid.Controls.Add(title, 0, line);
            grid.Controls.Add(id, 1, line);
            grid.Controls.Add(pwWrap, 2, line);
            grid.Controls.Add(open, 3, line);
            grid.Controls.Add(clear, 4, line);
            grid.Controls.Add(state, 5, line);
            // Highlights the row the caller asked to focus.
            if (s.Key == focusKey) title.ForeColor = UiTheme.AccentDark;
            line++;
            // The consent checkbox sits on an extra row under this site, spanning columns 1 to 5.
            // That is why line advances twice for it.
            if (s.Key == "meatwatch")
            {
                _agree.Margin = new Padding(0, 0, 0, 6);
                grid.Controls.Add(_agree, 1, line);
                grid.SetColumnSpan(_agree, 5);
                line++;
            }
            _rows[s.Key] = (id, pw, state);
        }
        root.Controls.Add(grid);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var show = new CheckBox
        {
            Text = "비밀번호 모두 보기", AutoSize = true,
            Padding = new Padding(0, 6, 12, 0),
        };
        // Overrides every row's masking at once and updates each row's button caption to match.
        show.CheckedChanged += (_, _) => {
            foreach (var (key, row) in _rows)
            {
                row.Pw.UseSystemPasswordChar = !show.Checked;
                if (Controls.Find(key + "_eye", true).FirstOrDefault() is Button b)
                    b.Text = show.Checked ? "🙈 가리기" : "👁 보기";
            }
        };
        var save = UiHelpers.PrimaryButton("저장");
        save.AutoSize = true;
        save.Click += (_, _) => {
            // Exceptions from SaveAll, including any raised by the writable check, end up as red
            // status text rather than escaping the click.
            try { SaveAll(); } catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
        };
        buttons.Controls.AddRange(new Control[] { show, save, _status });
        root.Controls.Add(buttons);

        // Runs only after all rows exist, because LoadOne reads _rows.
        foreach (var s in Sites) LoadOne(s);
        _agree.Checked = MeatSiteCredentials.AgreeEnabled(db);
        // Focus goes to the id box when the stored id is empty, otherwise to the password box.
        if (focusKey != null && _rows.TryGetValue(focusKey, out var first))
            ActiveControl = first.Id.Text.Length == 0 ? first.Id : first.Pw;
    }

    /// <summary>
    /// Array order is row order. Key indexes _rows and _loaded, so each Key needs to be distinct to
    /// get a row of its own.
    /// </summary>
    public static readonly SiteAccountDef[] Sites =
    {
        new("mtrace", "🐄 국내 축산물이력제", "국내산 소·돼지·닭·오리 매입·판매 신고(mtrace.go.kr)",
            "https://www.mtrace.go.kr/", MtraceCredentials.LoadId, MtraceCredentials.LoadPassword,
            MtraceCredentials.Save, MtraceCredentials.Clear),
        new("meatwatch", "🥩 수입축산물 이력(meatwatch)", "수입 쇠고기·돼지고기 매입·판매 신고",
            "https://www.meatwatch.go.kr/biz/cs/mbr/CnsmrIdLoginPage.do", MeatSiteCredentials.LoadId,
            MeatSiteCredentials.LoadPassword, MeatSiteCredentials.Save,
            MeatSiteCredentials.Clear),
        new("pass", "🥕 수입농산물 유통이력(PASS)", "수입 농산물 양수·양도 신고(naqs.go.kr) — 신고 PIN은 유통이력 화면 ⚙에서",
            "https://www.naqs.go.kr/pass/frmprd/member/Login.do", PassSiteCredentials.LoadId,
            PassSiteCredentials.LoadPassword, PassSiteCredentials.Save,
            PassSiteCredentials.Clear),
        new("fish", "🐟 수입수산물 유통이력", "nfqs.go.kr",
            "https://www.nfqs.go.kr/imst/", SiteCredentials.Fish.LoadId,
            SiteCredentials.Fish.LoadPassword, SiteCredentials.Fish.Save,
            SiteCredentials.Fish.Clear),
        new("food", "🧾 식품이력추적", "tfood.go.kr",
            "https://app.tfood.go.kr/", SiteCredentials.Food.LoadId,
            SiteCredentials.Food.LoadPassword, SiteCredentials.Food.Save,
            SiteCredentials.Food.Clear),
    };

    private static Label Head(string bf) => new()
    {
        Text = bf, AutoSize = true, Font = new Font("맑은 고딕", 9, FontStyle.Bold),
        ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 0, 0, 4),
    };

    private void LoadOne(SiteAccountDef s)
    {
        // Requires the row for s.Key to have been created in the constructor.
        var (id, pw, _) = _rows[s.Key];
        id.Text = s.LoadId(_db);
        pw.Text = s.LoadPw(_db);
        _loaded[s.Key] = (id.Text, pw.Text);
        ShowState(s.Key);
    }
    private void ShowState(string key)
    {
        var state = _rows[key].State;
        var (id, pw) = _loaded[key];
        // Example: stored id "abc" with an empty password gives the warning text. An empty id
        // gives the not-entered text whatever the password holds.
        if (id.Length > 0 && pw.Length > 0) { state.Text = "✔ 저장됨"; state.ForeColor = UiTheme.Success; }
        else if (id.Length <= 0) { state.Text = "아직 안 넣음"; state.ForeColor = UiTheme.TextMuted; }
        else { state.Text = "비밀번호 없음"; state.ForeColor = UiTheme.WarningDark; }
    }
    /// <summary>
    /// One status line is shared by open, delete and save results.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        _status.Text = text; _status.ForeColor = color;
    }

    /// <summary>바뀐 계정과 정보동의 설정만 저장하고 저장한 항목 수를 돌려준다.</summary>
    internal int SaveAll()
    {
        // Called before any write, so if it throws nothing below runs.
        AppMode.EnsureWritable();
        int saved = 0;
        var noPw = new List<string>();
        foreach (var s in Sites)
        {
            var row = _rows[s.Key];
            string id = row.Id.Text.Trim(), pw = row.Pw.Text;
            var (oldId, oldPw) = _loaded[s.Key];
            // The id is compared after trimming. A box holding " kim " against a stored "kim" with
            // the same password counts as unchanged and is skipped.
            if (id == oldId && pw == oldPw) continue;
            s.Save(_db, row.Id.Text, row.Pw.Text);
            // If a password was typed but reads back empty after the save, the site is listed so
            // the status can say only the id was kept.
            if (row.Pw.Text.Length > 0 && s.LoadPw(_db).Length == 0) noPw.Add(s.Title);
            saved++;
            // Refreshes the baseline, so a second Save with no edits returns 0.
            LoadOne(s);
        }
        // The consent setting is written only when the checkbox differs from the currently stored
        // state. Writing it counts as one more saved item.
        if (_agree.Checked != MeatSiteCredentials.AgreeEnabled(_db))
        {
            _db.SaveSetting("meat.site_agree", _agree.Checked ? "1" : "");
            saved++;
        }
        // The password warning takes precedence over the plain success or no-change message.
        if (noPw.Count > 0)
        {
            SetStatus("이 PC에서는 비밀번호를 안전하게 저장할 수 없어 아이디만 저장했습니다: "
                + string.Join(", ", noPw), UiTheme.WarningDark);
        }
        else
        {
            SetStatus(saved == 0 ? "바뀐 것이 없습니다." : "저장했습니다.",
                saved == 0 ? UiTheme.TextSecondary : UiTheme.Success);
        }
        // Number of sites rewritten plus one if consent changed. For example, two edited rows and
        // a toggled checkbox return 3.
        return saved;
    }

    /// <summary>테스트용: 입력칸의 아이디·비밀번호를 지정한다.</summary>
    internal void SetForTest(string key, string id, string pw)
        => (_rows[key].Id.Text, _rows[key].Pw.Text) = (id, pw);
    /// <summary>테스트가 비밀값을 캡처하지 않는 상태 문자열만 확인한다.</summary>
    internal string StateForTest(string key) => _rows[key].State.Text;
    /// <summary>
    /// True while the row's password is masked.
    /// </summary>
    internal bool PasswordHiddenForTest(string key) => _rows[key].Pw.UseSystemPasswordChar;
}

/// <summary>
/// 신고 사이트 계정 패널을 감싼 대화상자.
/// </summary>
internal sealed class SiteAccountsDialog : Form
{
    public SiteAccountsDialog(AppDb db, string? focusKey = null)
    {
        Text = "🔐 신고 사이트 계정 (한곳에서)";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 640);
        MinimizeBox = false;
        BackColor = Color.White;
        // The panel does all loading and saving itself; the form only provides the window.
        Controls.Add(new SiteAccountsPanel(db, focusKey) { Dock = DockStyle.Fill });
    }

    /// <summary>계정 창을 모달로 연다.</summary>
    public static void Open(IWin32Window owner, AppDb db, string? focusKey = null)
    {
        // The using statement disposes the form and its controls once the modal loop ends.
        using var dialog = new SiteAccountsDialog(db, focusKey);
        // The result is discarded because any changes were already saved from inside the panel.
        _ = dialog.ShowDialog(owner);
    }
}
