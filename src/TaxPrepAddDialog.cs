/*
 * Modal form that gathers one new checklist item: a category, name, issuer, site address and memo.
 * The Add button runs Confirm, which calls TryBuild. If TryBuild returns a message, it is shown
 * and the form stays open. Otherwise Result is filled and the form closes with OK. Cancel closes
 * it through the button's DialogResult. Result is non-null only after a successful TryBuild, so
 * callers should read it only when ShowDialog returns OK.
 */
namespace JalvaTec;

/// <summary>준비자료 항목 추가 대화상자(모달): 구분·항목 이름·발급처·사이트 주소·받는 방법 메모(비밀번호는 적지 않는다는 안내).
/// 입력한 값은 Result(TaxPrepItem)로 돌려준다.</summary>
internal sealed class TaxPrepAddDialog : Form
{
    internal readonly ComboBox CategoryBox;
    internal readonly TextBox NameBox;
    internal readonly TextBox IssuerBox;
    internal readonly TextBox UrlBox;
    internal readonly TextBox MemoBox;
    internal TaxPrepItem Result { get; private set; } = null!;

    internal TaxPrepAddDialog(string category)
    {
        Label L(string t) => new StandardIconLabel { Text = t, AutoSize = true, Margin = new Padding(0, 8, 0, 2) };
        CategoryBox = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        NameBox = new TextBox { Width = 340 };
        IssuerBox = new TextBox { Width = 340 };
        UrlBox = new TextBox { Width = 340 };
        MemoBox = new TextBox { Width = 340, Height = 64, Multiline = true, ScrollBars = ScrollBars.Vertical };

        Text = "항목 추가";
        Font = new Font("맑은 고딕", 10F);
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

        CategoryBox.Items.AddRange(new object[] { TaxPrep.Vat, TaxPrep.Income });
        CategoryBox.SelectedItem = category;

        var pnl = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18, 12, 18, 14) };
        var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
        var add = UiHelpers.PrimaryButton("추가");
        var cancel = UiHelpers.OutlineButton("취소"); cancel.DialogResult = DialogResult.Cancel;
        // The Add button sets no DialogResult, so only a successful Confirm closes the form. Enter
        // reaches the same handler through AcceptButton.
        add.Click += (_, _) => Confirm();
        btns.Controls.AddRange(new Control[] { add, cancel });
        pnl.Controls.AddRange(new Control[] { L("구분"), CategoryBox, L("항목 이름 (예: 임대료 세금계산서)"), NameBox, L("발급처 (문의처)"), IssuerBox, L("사이트 주소"), UrlBox, L("받는 방법 메모 (비밀번호는 적지 마세요)"), MemoBox, btns });
        Controls.Add(pnl);
        AcceptButton = add; CancelButton = cancel;
        // Focus goes to the name box once the form is visible, because a control on a form that is
        // not yet shown cannot take focus.
        Shown += (_, _) => NameBox.Focus();
    }

    // 입력이 잘못되면 안내문을 돌려주고, 성공하면 값을 Result에 두고 null을 돌려준다.
    internal string? TryBuild()
    {
        if (NameBox.Text.Trim().Length == 0) return "항목 이름을 입력해 주세요.";
        var url = TaxPrep.NormalizeUrl(UrlBox.Text);
        if (UrlBox.Text.Trim().Length > 0 && url.Length == 0)
            return "사이트 주소가 맞는지 확인해 주세요. 예) www.hometax.go.kr";
        // Name and issuer are trimmed but the memo is kept as typed. The first and last arguments
        // are 0 and the page is empty, as for a fresh item.
        Result = new TaxPrepItem(0, Convert.ToString(CategoryBox.SelectedItem) ?? TaxPrep.Vat, NameBox.Text.Trim(), IssuerBox.Text.Trim(), url, MemoBox.Text, "", 0);
        return null;
    }

    private void Confirm()
    {
        if (TryBuild() is { } message) { MessageBox.Show(this, message, Text); return; }
        DialogResult = DialogResult.OK; Close();
    }
}
