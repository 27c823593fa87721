/*
 * Builds one block of controls per entry in Sites and stores, for each site key, its id box,
 * password box and state label. It reads saved values through each entry's delegates and keeps a
 * copy of them as a snapshot. SaveAll writes back only the rows that differ from that snapshot,
 * then reads them again so the snapshot and the state labels follow what storage actually kept. A
 * consent checkbox, shown only in the meatwatch block, is saved as a separate setting. The dialog
 * fills a form with the panel and shows it modally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>신고 사이트 계정 — 사이트마다 불러오기·저장·비우기 방식을 묶음으로 다룬다.</summary>
internal sealed record SiteAccountDef(
    string Key, string Title, string Hint, string Url,
    Func<AppDb, string> LoadId, Func<AppDb, string> LoadPw,
    Action<AppDb, string, string> Save, Action<AppDb> Clear);

/// <summary>
/// 신고 화면이 쓰는 사이트 계정을 <b>한곳에서</b> 넣고 고치는 화면.
/// </summary>
internal sealed class SiteAccountsPanel : UserControl
{
    /// <summary>
    /// The order here is the order of the blocks on screen. Key is the dictionary key and the
    /// control-name prefix, and the literal "meatwatch" is matched to place the consent checkbox.
    /// </summary>
    public static readonly SiteAccountDef[] Sites =
    [
        new("mtrace", "🐄 국내 축산물이력제", "국내산 소·돼지·닭·오리 매입·판매 신고(mtrace.go.kr)",
            "https://www.mtrace.go.kr/", MtraceCredentials.LoadId, MtraceCredentials.LoadPassword, MtraceCredentials.Save, MtraceCredentials.Clear),
        new("meatwatch", "🥩 수입축산물 이력(meatwatch)", "수입 쇠고기·돼지고기 매입·판매 신고",
            "https://www.meatwatch.go.kr/biz/cs/mbr/CnsmrIdLoginPage.do",
            MeatSiteCredentials.LoadId, MeatSiteCredentials.LoadPassword, MeatSiteCredentials.Save, MeatSiteCredentials.Clear),
        new("pass", "🥕 수입농산물 유통이력(PASS)", "수입 농산물 양수·양도 신고(naqs.go.kr) — 신고 PIN은 유통이력 화면 ⚙에서",
            "https://www.naqs.go.kr/pass/frmprd/member/Login.do",
            PassSiteCredentials.LoadId, PassSiteCredentials.LoadPassword, PassSiteCredentials.Save, PassSiteCredentials.Clear),
    ];

    private readonly AppDb _db;
    /// <summary>
    /// Filled in the constructor before any LoadOne call. Indexing with a key that is not in Sites
    /// throws KeyNotFoundException, and this includes the test helpers.
    /// </summary>
    private readonly Dictionary<string, (TextBox Id, TextBox Pw, Label State)> _rows = new();
    /// <summary>
    /// Values as last read from storage. ShowState reads these rather than the text boxes, so
    /// typing does not change a state label until the values are saved and reloaded.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Pw)> _loaded = new();
    /// <summary>
    /// A single instance that is added only to the meatwatch block. Its checked value is set from
    /// MeatSiteCredentials.AgreeEnabled once every row has been loaded.
    /// </summary>
    private readonly CheckBox _agree = new()
    {
        AutoSize = true,
        Text = "meatwatch 로그인 때 사이트 '정보동의' 칸을 프로그램이 대신 체크해도 됩니다",
    };
    private readonly Label _status = new()
    {
        AutoSize = true,
        Padding = new Padding(0, 8, 0, 0),
        ForeColor = UiTheme.TextSecondary,
    };

    /// <summary>
    /// focusKey is a key from Sites. Its block is tinted, and focus goes to the id box if that box
    /// is empty, otherwise to the password box. A null or unknown key leaves both the tint and the
    /// focus unchanged.
    /// </summary>
    public SiteAccountsPanel(AppDb db, string? focusKey = null)
    {
        _db = db;
        BackColor = Color.White;
        AutoScroll = true;

        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12),
        };
        Controls.Add(body);
        body.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(0, 0, 0, 8),
            Text = "축산물·유통이력 신고 화면에서 사용할 사이트 계정입니다.\n" +
                   "· 이 PC에 암호화 저장되며 외부로 전송되지 않습니다. (PC마다 별도 입력 · 공동인증서 제외)",
        });

        foreach (var s in Sites)
        {
            // Four columns: label, input, button and state. Row 0 holds the title and state, row 1
            // the hint, row 2 the id, row 3 the password, and row 4 the consent checkbox for
            // meatwatch only.
            var box = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 4,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 0, 0, 10),
                BackColor = Color.FromArgb(248, 250, 252),
            };
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));

            var title = new Label
            {
                Text = s.Title,
                AutoSize = true,
                Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
                Padding = new Padding(0, 2, 0, 2),
            };
            box.Controls.Add(title, 0, 0);
            box.SetColumnSpan(title, 3);
            var state = new Label
            {
                AutoSize = true,
                Padding = new Padding(0, 5, 0, 0),
                Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
            };
            box.Controls.Add(state, 3, 0);

            var hint = new Label
            {
                Text = s.Hint,
                AutoSize = true,
                ForeColor = UiTheme.TextMuted,
                Padding = new Padding(0, 0, 0, 4),
            };
            box.Controls.Add(hint, 0, 1);
            box.SetColumnSpan(hint, 4);

            // Names carry the key prefix so that the show-all checkbox can find each row's eye
            // button with Controls.Find.
            var id = new TextBox { Width = 220, Name = s.Key + "_id" };
            var pw = new TextBox { Width = 220, UseSystemPasswordChar = true, Name = s.Key + "_pw" };
            box.Controls.Add(new Label { Text = "아이디", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            box.Controls.Add(id, 1, 2);
            box.Controls.Add(new Label { Text = "비밀번호", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            var eye = new Button
            {
                Text = "👁 보기",
                Width = 66,
                Height = pw.Height + 2,
                Margin = new Padding(4, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                Name = s.Key + "_eye",
            };
            // Toggles masking and the button caption for this row only.
            eye.Click += (_, _) =>
            {
                pw.UseSystemPasswordChar = !pw.UseSystemPasswordChar;
                eye.Text = pw.UseSystemPasswordChar ? "👁 보기" : "🙈 가리기";
            };
            var pwRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            pwRow.Controls.AddRange(new Control[] { pw, eye });
            box.Controls.Add(pwRow, 1, 3);

            var openBtn = UiHelpers.SoftButton("🌐 사이트 열기");
            openBtn.AutoSize = true;
            openBtn.Click += (_, _) =>
            {
                // UseShellExecute lets the URL open in the default browser. A failure is shown on
                // the status line instead of leaving the handler as an exception.
                try { Process.Start(new ProcessStartInfo(s.Url) { UseShellExecute = true }); }
                catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
            };
            var clearBtn = UiHelpers.SoftButton("삭제");
            clearBtn.AutoSize = true;
            clearBtn.Click += (_, _) =>
            {
                // Asks for confirmation first. On Yes the stored account is cleared, then LoadOne
                // reads storage again so the boxes, snapshot and state show what is left.
                if (MessageBox.Show(FindForm(), $"{s.Title} 계정을 이 PC에서 삭제할까요?", "신고 사이트 계정",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                s.Clear(_db);
                LoadOne(s);
                SetStatus($"{s.Title} 계정을 삭제했습니다.", UiTheme.TextSecondary);
            };
            box.Controls.Add(openBtn, 2, 2);
            box.Controls.Add(clearBtn, 2, 3);

            // '정보동의' 체크는 수입고기 사이트에만 있는 칸이라 그 줄에만 둔다.
            if (s.Key == "meatwatch")
            {
                box.Controls.Add(_agree, 1, 4);
                box.SetColumnSpan(_agree, 3);
            }

            _rows[s.Key] = (id, pw, state);
            body.Controls.Add(box);

            // 열 때 지정한 칸은 보이게 색으로 표시한다.
            if (s.Key == focusKey)
            {
                box.BackColor = Color.FromArgb(238, 246, 255);
            }
        }

        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var show = new CheckBox { Text = "비밀번호 모두 보기", AutoSize = true, Padding = new Padding(0, 6, 12, 0) };
        // Sets every row to the same masking state, which overrides any eye toggles made earlier,
        // and keeps each eye caption in step with it.
        show.CheckedChanged += (_, _) =>
        {
            foreach (var (key, row) in _rows)
            {
                row.Pw.UseSystemPasswordChar = !show.Checked;
                if (Controls.Find(key + "_eye", true).FirstOrDefault() is Button b)
                {
                    b.Text = show.Checked ? "🙈 가리기" : "👁 보기";
                }
            }
        };
        var saveBtn = UiHelpers.PrimaryButton("💾 전체 저장");
        saveBtn.AutoSize = true;
        saveBtn.Click += (_, _) =>
        {
            // Any exception from SaveAll, including the writability check, ends up as a red status
            // message.
            try { SaveAll(); }
            catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
        };
        actions.Controls.AddRange(new Control[] { show, saveBtn, _status });
        body.Controls.Add(actions);

        // Loading waits until every block exists, because LoadOne and ShowState index _rows by
        // key.
        foreach (var s in Sites)
        {
            LoadOne(s);
        }
        _agree.Checked = MeatSiteCredentials.AgreeEnabled(db);

        if (focusKey != null && _rows.TryGetValue(focusKey, out var focusRow))
        {
            ActiveControl = focusRow.Id.Text.Length == 0 ? focusRow.Id : focusRow.Pw;
        }
    }

    /// <summary>
    /// The snapshot is taken from the boxes right after they are filled, so it holds exactly what
    /// the delegates returned.
    /// </summary>
    private void LoadOne(SiteAccountDef s)
    {
        var row = _rows[s.Key];
        row.Id.Text = s.LoadId(_db);
        row.Pw.Text = s.LoadPw(_db);
        _loaded[s.Key] = (row.Id.Text, row.Pw.Text);
        ShowState(s.Key);
    }

    private void ShowState(string key)
    {
        var row = _rows[key];
        var (id, pw) = _loaded[key];
        // For example, id "abc" with an empty password shows the no-password text in the warning
        // colour. An empty id shows the not-entered text even when a password is present, because
        // only the id length is checked after the both-filled case.
        row.State.Text = id.Length > 0 && pw.Length > 0 ? "✔ 저장됨"
            : id.Length > 0 ? "비밀번호 없음" : "아직 안 넣음";
        row.State.ForeColor = id.Length > 0 && pw.Length > 0 ? UiTheme.Success
            : id.Length > 0 ? UiTheme.WarningDark : UiTheme.TextMuted;
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>바뀐 칸만 저장하고 저장한 개수를 돌려준다.</summary>
    internal int SaveAll()
    {
        // Runs before any comparison, so a non-writable mode stops the save before anything is
        // written.
        AppMode.EnsureWritable();
        var changed = 0;
        var weak = new List<string>();
        foreach (var s in Sites)
        {
            var row = _rows[s.Key];
            // Only the id is trimmed for the comparison, so an id that differs from the stored one
            // only by surrounding spaces counts as unchanged. When a row does change, the
            // untrimmed box text is passed to Save.
            var id = row.Id.Text.Trim();
            var pw = row.Pw.Text;
            var (lastId, lastPw) = _loaded[s.Key];
            if (id == lastId && pw == lastPw)
            {
                continue;
            }
            s.Save(_db, row.Id.Text, row.Pw.Text);
            // If a non-empty password reads back empty after saving, storage kept only the id. The
            // site is listed in the warning but still counted as changed.
            if (row.Pw.Text.Length > 0 && s.LoadPw(_db).Length == 0)
            {
                weak.Add(s.Title);
            }
            changed++;
            // Re-reads the row so the next SaveAll compares against what was stored, not against
            // what was typed.
            LoadOne(s);
        }
        // Compares with the stored setting directly, since the consent value is not part of
        // _loaded. It adds one to the returned count when it differs.
        if (_agree.Checked != MeatSiteCredentials.AgreeEnabled(_db))
        {
            _db.SaveSetting("meat.site_agree", _agree.Checked ? "1" : "");
            changed++;
        }
        // The partial-save warning takes priority over the plain success or nothing-changed
        // message.
        if (weak.Count > 0)
        {
            SetStatus("이 PC에서는 비밀번호를 안전하게 저장할 수 없어 아이디만 저장했습니다: " + string.Join(", ", weak),
                UiTheme.WarningDark);
        }
        else
        {
            SetStatus(changed == 0 ? "바뀐 것이 없습니다." : "저장했습니다.",
                changed == 0 ? UiTheme.TextSecondary : UiTheme.Success);
        }
        return changed;
    }

    // 테스트용 — 입력/상태를 노출(화면에는 없는 경로).
    internal void SetForTest(string key, string id, string pw)
    {
        // Writes only the boxes and leaves the snapshot as it was, so a following SaveAll sees the
        // row as changed.
        _rows[key].Id.Text = id;
        _rows[key].Pw.Text = pw;
    }

    /// <summary>
    /// Returns the label text, which follows the last loaded values rather than the current box
    /// contents.
    /// </summary>
    internal string StateForTest(string key) => _rows[key].State.Text;

    /// <summary>
    /// True means the password is currently masked.
    /// </summary>
    internal bool PasswordHiddenForTest(string key) => _rows[key].Pw.UseSystemPasswordChar;
}

/// <summary>신고 사이트 계정을 한 화면에서 넣는 대화상자.</summary>
internal sealed class SiteAccountsDialog : Form
{
    public SiteAccountsDialog(AppDb db, string? focusKey = null)
    {
        Text = "🔐 신고 사이트 계정 (한곳에서)";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 640);
        MinimizeBox = false;
        BackColor = Color.White;
        // The panel fills the client area, and its AutoScroll handles blocks taller than 640
        // pixels.
        Controls.Add(new SiteAccountsPanel(db, focusKey) { Dock = DockStyle.Fill });
    }

    public static void Open(IWin32Window owner, AppDb db, string? focusKey = null)
    {
        // Disposed when the modal call returns. Edits reach storage only through the panel's save
        // button, so closing the dialog without saving drops them.
        using var dialog = new SiteAccountsDialog(db, focusKey);
        dialog.ShowDialog(owner);
    }
}
