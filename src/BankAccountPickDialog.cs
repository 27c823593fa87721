/*
 * Asks which bank account an imported statement belongs to when the file had no account number,
 * and returns the chosen or newly created account's id in AccountId. The combo box holds a
 * new-account entry at index 0, followed by the stored accounts in the same order as _accounts.
 * The bank, number and alias boxes are enabled only while that new-account entry is selected.
 * Confirm either takes an existing id or saves a new account through AppDb, then closes with OK.
 */
namespace JalvaTec;

/// 거래내역 파일에서 계좌번호를 찾지 못했을 때 묻는 창입니다.
/// 등록된 계좌를 고르거나, 맞는 게 없으면 새 계좌를 만듭니다.
internal sealed class BankAccountPickDialog : FitDialogForm
{
    private readonly ComboBox _pick = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly TextBox _bank = new() { Width = 120, PlaceholderText = "예: 하나은행" };
    private readonly TextBox _no = new() { Width = 180, PlaceholderText = "계좌번호" };
    private readonly TextBox _alias = new() { Width = 140, PlaceholderText = "별명(선택)" };
    private readonly List<BankAccount> _accounts;
    private readonly AppDb _db;

    public long AccountId { get; private set; }

    public BankAccountPickDialog(AppDb db, BankStatementFile file, string fileName)
    {
        _db = db;
        _accounts = db.GetBankAccounts();
        Text = "어느 계좌의 거래내역인가요?";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 230);
        Font = UiHelpers.BaseFont;

        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(14), WrapContents = false };
        root.Controls.Add(new Label { AutoSize = true, Text = $"{fileName}\n파일에서 계좌번호를 찾지 못했습니다. 계좌를 선택해 주세요(거래 {file.Rows.Count:N0}줄)." });

        _pick.Items.Add("(새 계좌 만들기)");
        foreach (var account in _accounts) _pick.Items.Add($"{account.Display} · {account.Bank} {account.AccountNo}");
        // Preselects the first stored account when any exist; with no stored accounts the
        // new-account entry is the only choice.
        _pick.SelectedIndex = _accounts.Count > 0 ? 1 : 0;
        root.Controls.Add(_pick);

        var fresh = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // Prefills the bank name read from the statement file.
        _bank.Text = file.Bank;
        fresh.Controls.AddRange(new Control[] { _bank, _no, _alias });
        root.Controls.Add(fresh);
        _pick.SelectedIndexChanged += (_, _) => fresh.Enabled = _pick.SelectedIndex == 0;
        // Sets the initial enabled state here, because the handler only runs on later selection
        // changes.
        fresh.Enabled = _pick.SelectedIndex == 0;

        var ok = UiHelpers.PrimaryButton("확인");
        // The OK button has no DialogResult of its own, so the dialog stays open when Confirm
        // rejects the input.
        ok.Click += (_, _) => Confirm();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        row.Controls.AddRange(new Control[] { ok, cancel });
        root.Controls.Add(row);

        Controls.Add(root);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void Confirm()
    {
        if (_pick.SelectedIndex > 0)
        {
            // Subtracts one because combo index 1 maps to _accounts[0].
            AccountId = _accounts[_pick.SelectedIndex - 1].Id;
            DialogResult = DialogResult.OK;
            return;
        }
        // A new account needs at least a number or an alias; a bank name alone is rejected.
        if (_no.Text.Trim().Length == 0 && _alias.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "새 계좌의 계좌번호나 별명을 넣어 주세요.", "계좌");
            return;
        }
        // Passes 0 as the id and keeps whatever id SaveBankAccount returns.
        AccountId = _db.SaveBankAccount(new BankAccount(0, _bank.Text.Trim(), _no.Text.Trim(), _alias.Text.Trim(), "", true, ""));
        DialogResult = DialogResult.OK;
    }
}
