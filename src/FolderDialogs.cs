/*
 * Two modal dialogs for the document cabinet: one edits a folder's name, icon and colour, the
 * other picks a destination folder from a list. Callers show a dialog and check its DialogResult.
 * On OK they read the result properties: FolderName, IconText and ColorHex, or FolderKey. Icon and
 * colour choices come from the DocCabinet.Icons and DocCabinet.Colors palettes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>서류 캐비넷 — 철 추가/편집 다이얼로그(이름+아이콘+색).</summary>
internal sealed class FolderEditDialog : FitDialogForm
{
    /// <summary>
    /// The 30-character cap applies to typed input, so FolderName is never longer than 30.
    /// </summary>
    private readonly TextBox _name = new() { Width = 360, Font = new Font("맑은 고딕", 13), MaxLength = 30 };
    private readonly Label _preview = new() { AutoSize = true, Font = new Font("맑은 고딕", 14, FontStyle.Bold), Padding = new(0, 8, 0, 8) };
    /// <summary>
    /// Trimming means a name of only spaces counts as empty, so Save rejects it.
    /// </summary>
    public string FolderName => _name.Text.Trim();
    public string IconText { get; private set; }
    public string ColorHex { get; private set; }

    public FolderEditDialog(string title, string name, string icon, string color)
    {
        Text = title;
        Font = new Font("맑은 고딕", 11.5f);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(620, 470);
        MinimizeBox = MaximizeBox = false;
        // Empty arguments fall back to defaults. Arguments must not be null, because Length is
        // read directly.
        IconText = icon.Length > 0 ? icon : "📁";
        ColorHex = color.Length > 0 ? color : DocCabinet.Colors[0];
        _name.Text = name;
        _name.PlaceholderText = "예: 기타식품판매업 등록증";

        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(16), AutoScroll = true };
        Controls.Add(root);
        root.Controls.Add(new Label { Text = "철 이름", AutoSize = true, Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold) });
        root.Controls.Add(_name);
        root.Controls.Add(new Label { Text = "아이콘", AutoSize = true, Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold), Padding = new(0, 8, 0, 0) });
        var iconFlow = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(560, 0), WrapContents = true };
        foreach (var ic in DocCabinet.Icons)
        {
            var b = new Button { Text = ic, Size = new Size(46, 40), Font = new Font("Segoe UI Emoji", 14f), FlatStyle = FlatStyle.Flat, Margin = new(2) };
            // The foreach variable is a fresh copy on each pass, so each button's handler keeps
            // its own icon.
            b.Click += (_, _) => { IconText = ic; UpdatePreview(); };
            iconFlow.Controls.Add(b);
        }
        root.Controls.Add(iconFlow);
        root.Controls.Add(new Label { Text = "색", AutoSize = true, Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold), Padding = new(0, 8, 0, 0) });
        var colorFlow = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(560, 0), WrapContents = true };
        foreach (var c in DocCabinet.Colors)
        {
            // FromHtml must be able to parse every palette entry, or building the dialog fails
            // here.
            var b = new Button { Size = new Size(40, 32), BackColor = ColorTranslator.FromHtml(c), FlatStyle = FlatStyle.Flat, Margin = new(3) };
            b.Click += (_, _) => { ColorHex = c; UpdatePreview(); };
            colorFlow.Controls.Add(b);
        }
        root.Controls.Add(colorFlow);
        root.Controls.Add(_preview);

        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var ok = UiHelpers.PrimaryButton("저장");
        // Setting DialogResult closes the modal dialog, so the early return keeps it open until a
        // non-blank name is entered.
        ok.Click += (_, _) => { if (FolderName.Length == 0) { MessageBox.Show(this, "철 이름을 입력해 주세요.", Text); return; } DialogResult = DialogResult.OK; };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange(new Control[] { ok, cancel });
        root.Controls.Add(actions);
        // Enter and Esc go through these buttons' Click handlers, so the empty-name check also
        // applies to Enter.
        AcceptButton = ok; CancelButton = cancel;
        _name.TextChanged += (_, _) => UpdatePreview();
        // Shows the preview for the initial icon, colour and name before the user edits anything.
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // For example, icon "📁" with name "   " shows "📁 (이름)".
        _preview.Text = IconText + " " + (FolderName.Length > 0 ? FolderName : "(이름)");
        _preview.ForeColor = ColorTranslator.FromHtml(ColorHex);
    }
}

/// <summary>철 변경/삭제 시 옮길 철을 고르는 콤보박스 다이얼로그.</summary>
internal sealed class FolderPickDialog : FitDialogForm
{
    private readonly ComboBox _combo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Font = new Font("맑은 고딕", 12) };
    private readonly List<DocFolder> _folders;
    /// <summary>
    /// Combo items are added in the same order as _folders, so the selected index maps straight
    /// back to the folder.
    /// </summary>
    public string FolderKey => _folders[_combo.SelectedIndex].Key;

    public FolderPickDialog(List<DocFolder> folders, string message, string okText = "옮기고 철 삭제")
    {
        _folders = folders;
        Text = "옮길 철 선택";
        Font = new Font("맑은 고딕", 11.5f);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 260);
        MinimizeBox = MaximizeBox = false;
        // Items show as icon plus name, one per folder, keeping indices aligned with _folders.
        foreach (var f in folders) _combo.Items.Add(f.Icon + " " + f.Name);
        // Preselects the folder keyed "other". If none exists, FindIndex gives -1 and Max turns it
        // into 0, the first folder.
        _combo.SelectedIndex = Math.Max(0, folders.FindIndex(f => f.Key == "other"));
        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new(16) };
        root.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(470, 0) });
        root.Controls.Add(_combo);
        var actions = new FlowLayoutPanel { AutoSize = true };
        var ok = UiHelpers.PrimaryButton(okText);
        // No validation is needed: a DropDownList with a selected index always has a choice.
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange(new Control[] { ok, cancel });
        root.Controls.Add(actions);
        Controls.Add(root);
        AcceptButton = ok; CancelButton = cancel;
    }
}
