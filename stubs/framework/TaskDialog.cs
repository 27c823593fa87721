// Stand-in for the TaskDialog types of .NET Core's Windows Forms (TaskDialog, TaskDialogPage,
// TaskDialogButton, TaskDialogIcon, TaskDialogStartupLocation), which net48 and Mono lack:
// a plain modal form with the caption, heading, text, icon and buttons of the page.
namespace System.Windows.Forms;

internal enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

internal sealed class TaskDialogIcon
{
    public static readonly TaskDialogIcon None = new(null);
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);
    public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);
    public static readonly TaskDialogIcon Error = new(SystemIcons.Error);
    public static readonly TaskDialogIcon ShieldBlueBar = new(SystemIcons.Shield);
    internal Icon? Image { get; }
    private TaskDialogIcon(Icon? image) => Image = image;
}

internal sealed class TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
{
    /// <summary>
    /// Each access makes a new button with fixed Korean text, and buttons compare by reference
    /// here, while in WinForms standard buttons with the same result are equal.
    /// </summary>
    public static TaskDialogButton OK => new("확인");
    public static TaskDialogButton Cancel => new("취소") { IsCancel = true };
    public static TaskDialogButton Yes => new("예");
    public static TaskDialogButton No => new("아니요");
    public string? Text { get; set; } = text;
    public bool Enabled { get; set; } = enabled;
    public bool AllowCloseDialog { get; set; } = allowCloseDialog;
    internal bool IsCancel { get; private init; }
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public bool AllowCancel { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
}

internal static class TaskDialog
{
    // Returns the button that closed the dialog; closing it otherwise (Esc, the window's X) gives
    // the page's cancel button, or a new Cancel button when the page has none.
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        var cancel = page.Buttons.FirstOrDefault(b => b.IsCancel) ?? TaskDialogButton.Cancel;
        TaskDialogButton result = cancel;
        using var form = new Form
        {
            Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16),
            StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            ControlBox = page.AllowCancel,
        };
        var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 3, Dock = DockStyle.Fill };
        if (page.Icon?.Image is { } icon)
            body.Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, 12, 0) }, 0, 0);
        if (!string.IsNullOrEmpty(page.Heading))
            body.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0),
                Font = new Font(form.Font.FontFamily, form.Font.Size + 2, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) }, 1, 0);
        if (!string.IsNullOrEmpty(page.Text))
            body.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0) }, 1, 1);
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        // A page with no buttons gets none here; WinForms shows an OK button then.
        foreach (var b in Enumerable.Reverse(page.Buttons))
        {
            var button = new Button { Text = b.Text ?? "", Enabled = b.Enabled, AutoSize = true, MinimumSize = new System.Drawing.Size(88, 30) };
            // The result is taken even when AllowCloseDialog is false, and this stub offers
            // callers no Click event, unlike WinForms.
            button.Click += (_, _) => { result = b; if (b.AllowCloseDialog) form.Close(); };
            row.Controls.Add(button);
            if (b == page.DefaultButton) form.AcceptButton = button;
            if (b == cancel) form.CancelButton = button;
        }
        body.Controls.Add(row, 0, 2);
        body.SetColumnSpan(row, 2);
        form.Controls.Add(body);
        form.ShowDialog(owner);
        return result;
    }
}
