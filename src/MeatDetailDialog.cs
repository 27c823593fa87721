/*
 * Edit dialog for one set of livestock details. It copies the given MeatDetail into the form. On
 * save it parses the weight and builds a new record from the original with the edited fields. It
 * then runs MeatDetail.Clean and exposes the result through Value with an OK result. Problems from
 * either step are shown as warnings and the dialog stays open.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 축산물 정보 검수 — 축종·부위·등급·도축장·포장처리업소와 확인 근거를 적는다. canReview면 '원본과 대조해 확인함'을
/// 체크할 수 있다(보류 사유가 있으면 확인으로 치지 않는다). 저장은 부르는 쪽이 Value로 한다(읽을 때의 판을 그대로 넘긴다).
/// </summary>
internal sealed class MeatDetailDialog : FitDialogForm
{
    /// <summary>
    /// Kept so fields the form does not edit, such as Revision, carry over through the with copy.
    /// </summary>
    private readonly MeatDetail _original;
    private readonly ComboBox _species = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly TextBox _part = new() { Dock = DockStyle.Fill, MaxLength = 40 };
    private readonly TextBox _grade = new() { Dock = DockStyle.Fill, MaxLength = 20 };
    private readonly TextBox _slaughter = new() { Dock = DockStyle.Fill, MaxLength = 60 };
    private readonly TextBox _packer = new() { Dock = DockStyle.Fill, MaxLength = 60 };
    private readonly TextBox _packerPhone = new() { Dock = DockStyle.Fill, MaxLength = 30 };
    private readonly TextBox _kg = new() { Width = 120 };
    private readonly TextBox _evidence = new() { Dock = DockStyle.Fill, MaxLength = 400 };
    private readonly TextBox _hold = new() { Dock = DockStyle.Fill, MaxLength = 200 };
    private readonly CheckBox _confirmed = new() { Text = "원본(명세서·라벨)과 대조해 확인함", AutoSize = true };

    public MeatDetail? Value { get; private set; }

    public MeatDetailDialog(MeatDetail detail, string name, string traceNo, string note, bool canReview)
    {
        _original = detail;
        Text = $"축산물 정보 — {name} {traceNo}".Trim();
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 600);
        Font = UiHelpers.BaseFont;

        // The empty first entry lets species be left blank; a stored species that is not in the
        // list shows as blank.
        _species.Items.Add("");
        _species.Items.AddRange(MeatDetail.SpeciesList);
        _species.SelectedItem = MeatDetail.SpeciesList.Contains(detail.Species) ? detail.Species : "";
        _part.Text = detail.Part; _grade.Text = detail.Grade; _slaughter.Text = detail.Slaughterhouse;
        _packer.Text = detail.Packer; _packerPhone.Text = detail.PackerPhone;
        _kg.Text = detail.VerifiedKg?.ToString(CultureInfo.InvariantCulture) ?? "";
        _evidence.Text = detail.Evidence; _hold.Text = detail.Hold;
        _confirmed.Checked = detail.Confirmed;
        // Without review rights the box is disabled but keeps the stored state, which Save passes
        // through unchanged.
        _confirmed.Enabled = canReview;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16), AutoScroll = true };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var row = 0;
        // Adds an auto-sized row with the label in column 0 and the control in column 1, then
        // moves to the next row.
        void Put(string label, Control c)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 0, 0) }, 0, row);
            root.Controls.Add(c, 1, row++);
        }
        // The note row appears only when the note has non-blank text.
        if (note.Trim().Length > 0)
            Put("메모", new Label { Text = note.Trim(), AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = UiTheme.TextMuted, Padding = new Padding(0, 7, 0, 0) });
        Put("축종", _species);
        Put("부위", _part);
        Put("등급", _grade);
        Put("도축장", _slaughter);
        Put("포장처리업소", _packer);
        Put("포장처리 전화", _packerPhone);
        Put("확인 실중량 kg", _kg);
        Put("확인 근거", _evidence);
        Put("보류 사유", _hold);
        Put("", _confirmed);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = UiHelpers.SoftButton("취소");
        // Cancel closes the dialog through its DialogResult and leaves Value null.
        cancel.DialogResult = DialogResult.Cancel;
        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => Save();
        buttons.Controls.AddRange(new Control[] { cancel, save });
        Controls.Add(root);
        Controls.Add(buttons);
        AcceptButton = save;
        CancelButton = cancel;
    }

    private void Save()
    {
        decimal? kg = null;
        // A blank weight stays null, meaning unknown; anything else must parse as a number in the
        // current culture.
        if (_kg.Text.Trim().Length > 0)
        {
            if (!decimal.TryParse(_kg.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var v))
            {
                MessageBox.Show(this, "확인 실중량은 숫자로 적거나 비워 두세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            kg = v;
        }
        try
        {
            // lot is false, so Clean keeps the weight. It trims every text field and rejects a
            // zero or negative weight or an unlisted species.
            Value = MeatDetail.Clean(_original with
            {
                Species = (_species.SelectedItem as string) ?? "", Part = _part.Text, Grade = _grade.Text, Slaughterhouse = _slaughter.Text,
                Packer = _packer.Text, PackerPhone = _packerPhone.Text, VerifiedKg = kg, Evidence = _evidence.Text, Hold = _hold.Text,
                Confirmed = _confirmed.Checked
            }, false);
            // Set only after Clean succeeds, so an OK result always comes with a cleaned Value.
            DialogResult = DialogResult.OK;
        }
        catch (ArgumentException ex)
        {
            // Clean's message is shown and the dialog stays open for correction.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
