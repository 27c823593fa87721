/*
 * Modal settings dialog where the user enters the meatwatch site ID and password, chooses
 * auto-login, and consents to having the site's agreement box ticked for them; these are saved
 * through MeatSiteCredentials and AppDb settings. The constructor builds a two-column grid and
 * wires the buttons, and only then fills the fields from stored values, so the dialog opens
 * showing what is saved. Saving closes the dialog with OK, while clearing wipes the stored
 * credentials but keeps the dialog open.
 */
namespace JalvaTec;

internal sealed class MeatwatchAccountDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly TextBox _id = new() { Dock = DockStyle.Fill };
    private readonly TextBox _pw = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly CheckBox _auto = new() { Text = "창이 열리면 자동으로 로그인", AutoSize = true };
    private readonly CheckBox _agree = new()
    {
        Text = "로그인할 때 사이트 '정보동의' 칸을 프로그램이 대신 체크해도 됩니다.\n"
             + "(사이트 문구: 아이디 로그인을 쓰면 아이디·비밀번호 관리와 제3자 부정사용 등 "
             + "본인 과실로 생기는 불이익을 회원 본인이 책임진다는 사이트 안내에 동의합니다.)",
        AutoSize = false, Dock = DockStyle.Fill
    };

    public MeatwatchAccountDialog(AppDb db)
    {
        _db = db;
        Text = "수입축산물(meatwatch) 사이트 계정";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(600, 400);
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16)
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Six fixed-height rows hold the fields, checkboxes, consent text and notes; the seventh,
        // percentage-sized row below them takes the button strip.
        foreach (var h in new[] { 34, 34, 28, 28, 76, 70 })
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(t);
        t.Controls.Add(new Label { Text = "영업자 아이디", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        t.Controls.Add(_id, 1, 0);
        t.Controls.Add(new Label { Text = "비밀번호", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        t.Controls.Add(_pw, 1, 1);
        var show = new CheckBox { Text = "비밀번호 보기", AutoSize = true };
        // Unchecking restores masking; this box only changes how the password is displayed, not
        // what is saved.
        show.CheckedChanged += (_, _) => _pw.UseSystemPasswordChar = !show.Checked;
        t.Controls.Add(show, 1, 2);
        t.Controls.Add(_auto, 1, 3);
        t.Controls.Add(_agree, 1, 4);
        t.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, Font = new Font("맑은 고딕", 8.5f),
            Text = "· 이 PC의 Windows 계정으로 암호화해 저장합니다(다른 PC로 옮기면 안 풀림)\n"
                 + "· 비밀번호는 기록·서버로 나가지 않습니다\n"
                 + "· 공동인증서 로그인은 자동화하지 않습니다 — 창에서 직접 하세요"
        }, 1, 5);
        var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Click += (_, _) =>
        {
            MeatSiteCredentials.Save(_db, _id.Text, _pw.Text);
            // Auto-login is stored as 1 or 0 and consent as 1 or empty, under separate setting
            // keys.
            _db.SaveSetting("meat.auto_login", _auto.Checked ? "1" : "0");
            _db.SaveSetting("meat.site_agree", _agree.Checked ? "1" : "");
            // Reading the password back right after saving shows whether it could be stored; a
            // typed password that comes back empty means only the ID was kept.
            if (_pw.Text.Length > 0 && MeatSiteCredentials.LoadPassword(_db).Length == 0)
                MessageBox.Show(this, "이 PC에서는 비밀번호를 안전하게 저장할 수 없어 아이디만 저장했습니다.",
                    "계정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.OK;
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var clear = UiHelpers.SoftButton("저장된 계정 삭제");
        // Clearing wipes the stored account and blanks the fields and the consent box, leaves
        // auto-login as it is, and keeps the dialog open.
        clear.Click += (_, _) => { MeatSiteCredentials.Clear(_db); _id.Text = ""; _pw.Text = ""; _agree.Checked = false; };
        btns.Controls.AddRange(new Control[] { ok, cancel, clear });
        t.Controls.Add(btns, 1, 6);
        AcceptButton = ok;
        CancelButton = cancel;
        // Fields are filled from storage only after the layout exists, so a reopened dialog shows
        // the saved ID, password and choices.
        _id.Text = MeatSiteCredentials.LoadId(db);
        _pw.Text = MeatSiteCredentials.LoadPassword(db);
        _auto.Checked = MeatSiteCredentials.AutoLoginEnabled(db);
        _agree.Checked = MeatSiteCredentials.AgreeEnabled(db);
    }
}
