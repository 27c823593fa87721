/*
 * Builds a modal form for adding or editing one card-payment mailbox account, prefilled from the
 * given account or from defaults. Changing the provider shows or hides the IMAP host and port row
 * and swaps the guide text. Current() copies the fields into a new CardMailAccount each time it is
 * called, so the connection test and the save each work on their own snapshot. Saving fills Saved
 * and closes the form only when that snapshot is Ready; otherwise the reason appears in the status
 * label.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>카드결제메일 계정 추가·수정 창.</summary>
internal sealed class CardMailAccountDialog : FitDialogForm
{
    private readonly ComboBox _provider;
    private readonly TextBox _address, _password, _host;
    private readonly NumericUpDown _port;
    private readonly Label _hostLabel, _portLabel, _guide, _status;
    /// <summary>
    /// No control edits the Id or the Use flag, so they are kept from the edited account (0 and
    /// true for a new one) and copied unchanged into every snapshot.
    /// </summary>
    private readonly int _id;
    private readonly bool _use;

    /// <summary>저장을 누르면 채워진다.</summary>
    public CardMailAccount? Saved { get; private set; }

    public CardMailAccountDialog(CardMailAccount? account)
    {
        Text = account == null ? "결제 메일함 추가" : "결제 메일함 수정";
        Size = new Size(640, 420);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        _id = account?.Id ?? 0;
        _use = account?.Use ?? true;

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 7,
            Padding = new Padding(18, 14, 18, 12),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(table);

        _provider = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 140,
            Font = new Font("맑은 고딕", 10.5F),
        };
        _provider.Items.AddRange(CardMailAccount.Providers);
        // Falls back to "Gmail" when adding, or when the stored provider is not in the list, so
        // the combo always has a selection.
        _provider.SelectedItem = account != null && CardMailAccount.Providers.Contains(account.Provider) ? account.Provider : "Gmail";
        _address = new TextBox { Width = 300, Font = new Font("맑은 고딕", 10.5F), PlaceholderText = "메일 주소" };
        _password = new TextBox { Width = 220, Font = new Font("맑은 고딕", 10.5F), UseSystemPasswordChar = true, PlaceholderText = "앱 비밀번호" };
        _host = new TextBox { Width = 220, Font = new Font("맑은 고딕", 10.5F), PlaceholderText = "예: imap.회사도메인.com" };
        _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 993, Width = 90, Font = new Font("맑은 고딕", 10.5F) };
        _address.Text = account?.Address ?? "";
        _password.Text = account?.AppPassword ?? "";
        _host.Text = account?.CustomHost ?? "";
        // NumericUpDown.Value throws outside Minimum..Maximum, so the stored port is clamped
        // first; a stored 0 shows as 1.
        _port.Value = Math.Clamp(account?.Port ?? 993, 1, 65535);

        var howTo = UiHelpers.OutlineButton("ⓘ 만드는 법");
        howTo.AutoSize = true;
        howTo.Margin = new Padding(8, 0, 0, 0);
        howTo.Click += (_, _) =>
        {
            // The provider is read when the button is clicked, so the guide matches the current
            // selection.
            using var guide = new CardMailHowToDialog(ProviderText);
            guide.ShowDialog(this);
        };
        var providerRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        providerRow.Controls.AddRange([_provider, howTo]);

        AddRow(table, 0, "메일 종류", providerRow);
        AddRow(table, 1, "메일 주소", _address);
        AddRow(table, 2, "앱 비밀번호", _password);

        _hostLabel = new Label { Text = "IMAP 서버", AutoSize = true, Margin = new Padding(0, 8, 8, 0) };
        _portLabel = new Label { Text = "포트", AutoSize = true, Margin = new Padding(12, 8, 8, 0) };
        var hostRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        hostRow.Controls.AddRange([_host, _portLabel, _port]);
        table.Controls.Add(_hostLabel, 0, 3);
        table.Controls.Add(hostRow, 1, 3);

        _guide = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = UiTheme.TextMuted,
            Font = new Font("맑은 고딕", 9.5F),
            Margin = new Padding(0, 6, 0, 6),
        };
        table.Controls.Add(_guide, 0, 4);
        table.SetColumnSpan(_guide, 2);

        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Font = new Font("맑은 고딕", 10F),
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 6, 0, 0),
        };
        table.Controls.Add(_status, 0, 5);
        table.SetColumnSpan(_status, 2);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 10, 0, 0),
        };
        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => SaveAndClose();
        var cancel = UiHelpers.OutlineButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var test = UiHelpers.OutlineButton("연결 확인");
        // The test only updates the status label and leaves the dialog open.
        test.Click += async (_, _) => await TestAsync();
        buttons.Controls.AddRange([save, cancel, test]);
        table.Controls.Add(buttons, 0, 6);
        table.SetColumnSpan(buttons, 2);

        CancelButton = cancel;
        // The selection made earlier happened before this handler was attached, so ShowProvider is
        // called once by hand to set the initial visibility and guide.
        _provider.SelectedIndexChanged += (_, _) => ShowProvider();
        ShowProvider();
    }

    private string ProviderText => Convert.ToString(_provider.SelectedItem) ?? "Gmail";

    private static void AddRow(TableLayoutPanel root, int row, string label, Control input)
    {
        root.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 8, 0) }, 0, row);
        root.Controls.Add(input, 1, row);
    }

    private void ShowProvider()
    {
        // Only the "직접 입력" choice needs a user-supplied host and port.
        var direct = ProviderText == "직접 입력";
        _hostLabel.Visible = direct;
        _host.Visible = direct;
        _portLabel.Visible = direct;
        _port.Visible = direct;
        if (!direct)
        {
            // Preset providers always use 993, so a port left over from the custom choice is not
            // saved with them. When an account with a preset provider is edited, its stored port
            // is also reset to 993 here.
            _port.Value = 993;
        }
        _guide.Text = CardMailAccount.GuideOf(ProviderText);
    }

    /// <summary>
    /// The address is trimmed but the password is kept exactly as typed. The host is blanked unless
    /// the custom provider is selected.
    /// </summary>
    private CardMailAccount Current() => new(ProviderText, _address.Text.Trim(), _password.Text)
    {
        Id = _id,
        CustomHost = ProviderText == "직접 입력" ? _host.Text.Trim() : "",
        Port = (int)_port.Value,
        Use = _use,
    };

    private async Task TestAsync()
    {
        var account = Current();
        _status.ForeColor = UiTheme.TextSecondary;
        _status.Text = "연결하는 중…";
        // The fetch runs on a worker thread so the window stays responsive. The await resumes on
        // the UI thread, so the labels can be set afterwards.
        var (ok, message) = await Task.Run(() => CardMailFetcher.Test(account));
        // If the form was closed while the test was running, its controls are disposed and must
        // not be touched.
        if (IsDisposed)
        {
            return;
        }
        _status.ForeColor = ok ? Color.FromArgb(21, 128, 61) : UiTheme.Danger;
        _status.Text = (ok ? "✔ " : "⚠ ") + message;
    }

    private void SaveAndClose()
    {
        var account = Current();
        if (!account.Ready)
        {
            _status.ForeColor = UiTheme.Danger;
            // A custom provider with an empty host gets the host message; every other not-Ready
            // case gets the address-and-password message.
            _status.Text = account.Provider == "직접 입력" && account.Host.Length == 0
                ? "⚠ 직접 입력은 IMAP 서버 주소를 입력해 주세요."
                : "⚠ 메일 주소와 앱 비밀번호를 모두 넣어 주세요.";
            return;
        }
        Saved = account;
        // Setting DialogResult on a modal form closes it; Saved is set first so the caller can
        // read it afterwards.
        DialogResult = DialogResult.OK;
    }

    internal void SetForTest(string provider, string address, string password, string host = "", int port = 993)
    {
        // Changing the provider fires ShowProvider, which can reset the port to 993. The port is
        // assigned after it so the passed value wins; a value outside 1..65535 throws.
        _provider.SelectedItem = provider;
        _address.Text = address;
        _password.Text = password;
        _host.Text = host;
        _port.Value = port;
    }
    internal void SaveForTest() => SaveAndClose();
    internal bool HostVisibleForTest => _host.Visible;
    internal string StatusForTest => _status.Text;
}
