/*
 * Shows the work sheet in a print preview beside a printer picker and a print button. Picking a
 * printer writes its name into the sheet's PrintDocument and redraws the preview. Printing sends
 * that same document, stores the chosen name under the sheet's printer key, and closes the form.
 * The sheet, and with it its document, is disposed when the form closes.
 */
namespace JalvaTec;

using System.Drawing;
using System.Windows.Forms;

/// <summary>작업표 인쇄 미리보기와 프린터 선택.</summary>
sealed class LabelWorkSheetForm : Form
{
    /// <summary>테스트에서 창을 띄우지 않고 다루는 훅.</summary>
    public static Func<LabelWorkSheetForm, DialogResult>? ShowForTest;
    readonly AppDb _db;
    readonly LabelWorkSheet _sheet;
    readonly PrintPreviewControl _preview;
    readonly ComboBox _printer;

    internal LabelWorkSheet Sheet => _sheet;
    public bool Printed { get; private set; }

    public LabelWorkSheetForm(AppDb db, DateTime day)
    {
        _db = db;
        _sheet = new LabelWorkSheet(db, day);
        Text = "작업표 인쇄 — " + day.ToString("M월 d일 (ddd)", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 800);
        MinimumSize = new Size(800, 600);
        Font = new Font("맑은 고딕", 11);
        BackColor = Color.White;

        _preview = new PrintPreviewControl
        {
            Dock = DockStyle.Fill,
            AutoZoom = true,
            BackColor = Color.FromArgb(148, 163, 184),
        };
        _printer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 12), Dock = DockStyle.Top };
        var printers = PrintSupport.InstalledPrinterNames();
        _printer.Items.AddRange(printers);
        var current = _sheet.Document.PrinterSettings.PrinterName;
        // A saved printer that is no longer installed falls back to the first installed one, or to
        // no selection when there are none.
        _printer.SelectedItem = printers.Contains(current) ? current : printers.FirstOrDefault();
        // 선택한 프린터를 인쇄에 실제로 쓴다
        if (_printer.SelectedItem is string pick && pick != current) _sheet.Document.PrinterSettings.PrinterName = pick;
        _printer.SelectedIndexChanged += (_, _) =>
        {
            if (_printer.SelectedItem is string pick) { _sheet.Document.PrinterSettings.PrinterName = pick; _preview.InvalidatePreview(); }
        };
        _preview.Document = _sheet.Document;

        var side = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(16), BackColor = Color.FromArgb(248, 250, 252) };
        var print = LabelPreviewForm.BigButton("🖨  인쇄", Color.FromArgb(5, 150, 105), 72);
        print.Dock = DockStyle.Bottom;
        print.Click += (_, _) => DoPrint();
        var close = LabelPreviewForm.BigButton("닫기", Color.FromArgb(100, 116, 139), 48);
        close.Dock = DockStyle.Bottom;
        close.Click += (_, _) => Close();
        side.Controls.Add(new Label
        {
            Text = "A4 한 장에 ① 만들 양 ② 납품처별 나누기가 나옵니다. 작업대에 두고 □ 칸에 체크하세요.",
            Dock = DockStyle.Top, Height = 80, ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("맑은 고딕", 10.5f),
        });
        // Docked controls stack from their edge in reverse of the order they are added, so the
        // print button sits lowest, with the spacer between it and the close button.
        side.Controls.Add(_printer);
        side.Controls.Add(new Label { Text = "프린터", Dock = DockStyle.Top, Height = 30, Font = new Font("맑은 고딕", 12, FontStyle.Bold) });
        side.Controls.Add(close);
        side.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 10 });
        side.Controls.Add(print);

        // The preview is added first so that its fill takes only the space the side panel leaves.
        Controls.Add(_preview);
        Controls.Add(side);
        FormClosed += (_, _) => _sheet.Dispose();
    }

    private void DoPrint()
    {
        try
        {
            _sheet.Document.Print();
            // The printer is saved only after Print returns without one of the caught exceptions.
            if (_printer.SelectedItem is string pick) _db.SaveSetting(LabelWorkSheet.PrinterKey, pick);
            Printed = true;
            Close();
        }
        catch (Exception ex) when (ex is System.Drawing.Printing.InvalidPrinterException or System.ComponentModel.Win32Exception)
        {
            // The form stays open, so another printer can be picked and printing tried again.
            MessageBox.Show(this, "인쇄하지 못했습니다. 프린터가 켜져 있는지 확인해 주세요.\n\n" + ex.Message, "작업표 인쇄");
        }
    }

    public static void Open(IWin32Window owner, AppDb db, DateTime day)
    {
        using var f = new LabelWorkSheetForm(db, day);
        // When a test hook is set, the dialog is never shown and the hook's result is ignored; in
        // both cases the using disposes the form.
        if (ShowForTest is { } hook) { hook(f); return; }
        f.ShowDialog(owner);
    }
}
