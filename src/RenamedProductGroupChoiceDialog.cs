/*
 * Asks, after an existing product was loaded and renamed, whether the new item becomes its own
 * product group or joins the base product's group, and returns the RenamedGroupMode. Static test
 * fields count prompts, record the computed default and can force an answer without showing any
 * window. A forced answer wins over the interactive flag. When not interactive, the default is
 * returned directly. Otherwise a modal window lists the default choice first, styled filled, bound
 * to Enter and focused. Any close other than a choice button yields Cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal static class RenamedProductGroupChoiceDialog
{
    /// <summary>
    /// When set, Ask returns this value right after counting the call and recording the default.
    /// </summary>
    internal static RenamedGroupMode? ChoiceForTest;
    internal static RenamedGroupMode? LastDefaultModeForTest;
    /// <summary>
    /// Static and shared by all callers, and incremented on every Ask call, including forced and
    /// non-interactive ones.
    /// </summary>
    internal static int PromptCountForTest;

    public static RenamedGroupMode Ask(
        IWin32Window? owner,
        Product baseProduct,
        string newName,
        bool preferSameGroup,
        bool interactive)
    {
        PromptCountForTest++;
        var defaultMode = preferSameGroup ? RenamedGroupMode.SameGroup : RenamedGroupMode.SeparateGroup;
        LastDefaultModeForTest = defaultMode;
        // This is checked before interactive, so a forced choice applies even when interactive is
        // true.
        if (ChoiceForTest is { } forced)
        {
            return forced;
        }
        if (!interactive)
        {
            return defaultMode;
        }

        // A blank StandardName falls back to the trimmed product name for the group label.
        var groupName = baseProduct.StandardName.Trim().Length > 0 ? baseProduct.StandardName.Trim()
            : baseProduct.Name.Trim();
        var baseCode = baseProduct.Code.Trim();
        var baseCategory = baseProduct.Category.Trim();
        string clsLabel;
        // The categories "신규" and "신규품목" count as unassigned, just like a blank one.
        if (baseCategory.Length > 0 && baseCategory != "신규" && baseCategory != "신규품목")
        {
            clsLabel = baseCategory;
        }
        else
        {
            clsLabel = "미지정(신규)";
        }

        // Starts as Cancel, and only a choice button's click changes it.
        var chosen = RenamedGroupMode.Cancel;
        using var dlg = new FitDialogForm
        {
            Text = $"품목그룹 선택 — '{newName}' 신규 등록",
            ClientSize = new Size(540, 290),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            Font = UiHelpers.BaseFont,
            BackColor = Color.White
        };
        ModalWindowGuard.Attach(dlg);

        var host = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18, 16, 18, 14),
            ColumnCount = 1,
            RowCount = 4
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Two fixed 66-pixel rows hold the two-line choice buttons, and the last row takes the
        // remaining height for the cancel button.
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var headline = preferSameGroup
            ? $"규격·단위도 함께 수정하셨으므로 '{groupName}' 그룹 묶기를 기본(Enter)으로 두었습니다."
            : $"상품명을 '{newName}'(으)로 수정하셨으므로 별도 품목그룹 생성을 기본(Enter)으로 두었습니다.";
        host.Controls.Add(new StandardIconLabel
        {
            AutoSize = true,
            MaximumSize = new Size(500, 0),
            Text = $"기존 품목 [{(baseCode.Length > 0 ? baseCode + " " : "")}{baseProduct.Name}]을(를) 불러와 수정하셨습니다.\n" +
                   headline,
            ForeColor = UiTheme.TextStrong,
            Margin = new Padding(0, 0, 0, 12)
        }, 0, 0);

        // This local function captures chosen and dlg. A click records its mode and sets
        // DialogResult OK, which closes the modal window. The default button gets a solid fill
        // with white text and no border, and the other gets a soft fill with a 1-pixel border.
        Button MakeChoice(bool isDefault, Color primaryFill, Color softFill, Color softBorder, Color softFore, string title, string sub, RenamedGroupMode mode)
        {
            var btn = new Button
            {
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = isDefault ? primaryFill : softFill,
                ForeColor = isDefault ? Color.White : softFore,
                Font = new Font("맑은 고딕", isDefault ? 9.8f : 9.4f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 14, 0),
                Margin = new Padding(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Text = title + (isDefault ? "   [기본 선택 · Enter]" : "") + "\n    " + sub
            };
            if (isDefault)
            {
                btn.FlatAppearance.BorderSize = 0;
            }
            else
            {
                btn.FlatAppearance.BorderColor = softBorder;
                btn.FlatAppearance.BorderSize = 1;
            }
            btn.Click += (_, _) => { chosen = mode; dlg.DialogResult = DialogResult.OK; };
            return btn;
        }

        var btnA = MakeChoice(
            isDefault: !preferSameGroup,
            primaryFill: Color.FromArgb(29, 78, 216), softFill: Color.FromArgb(248, 250, 252),
            softBorder: Color.FromArgb(148, 163, 184), softFore: Color.FromArgb(30, 41, 59),
            title: "🌱 별도 품목그룹으로 생성  ('" + newName + "' 재고·단가 따로 관리)",
            sub: $"분류 '{clsLabel}' 이어받음 · 새 대표품목 코드(XX00) 독립 부여",
            mode: RenamedGroupMode.SeparateGroup);
        // The subtitle shows the base code followed by "+1" when a code exists, otherwise "연번".
        var btnB = MakeChoice(
            isDefault: preferSameGroup,
            primaryFill: Color.FromArgb(15, 118, 110), softFill: Color.FromArgb(240, 253, 250),
            softBorder: Color.FromArgb(15, 118, 110), softFore: Color.FromArgb(17, 94, 89),
            title: $"🔗 '{groupName}' 품목그룹에 묶기  (합산 재고·원가 연동)",
            sub: $"'{groupName}' 그룹 하위 파생코드({(baseCode.Length > 0 ? baseCode + "+1" : "연번")})로 등록",
            mode: RenamedGroupMode.SameGroup);

        // The default button goes in row 1 and is also the AcceptButton, so its screen position
        // and its Enter binding always match.
        var firstBtn = preferSameGroup ? btnB : btnA;
        var secondBtn = preferSameGroup ? btnA : btnB;
        host.Controls.Add(firstBtn, 0, 1);
        host.Controls.Add(secondBtn, 0, 2);

        var btnFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var btnCancel = UiHelpers.SoftButton("취소(Esc)");
        btnCancel.Click += (_, _) => { chosen = RenamedGroupMode.Cancel; dlg.DialogResult = DialogResult.Cancel; };
        btnFlow.Controls.Add(btnCancel);
        host.Controls.Add(btnFlow, 0, 3);

        dlg.Controls.Add(host);
        // Enter runs firstBtn's Click handler, so chosen is set before the window closes. Esc runs
        // the cancel handler.
        dlg.AcceptButton = firstBtn;
        dlg.CancelButton = btnCancel;
        // Focus is deferred to Shown because controls cannot take focus before the form is
        // visible.
        dlg.Shown += (_, _) => { firstBtn.Focus(); };
        // Closing from the title bar returns Cancel as the DialogResult, so the result is Cancel
        // even though chosen was never set.
        return dlg.ShowDialog(owner) == DialogResult.OK ? chosen : RenamedGroupMode.Cancel;
    }
}
