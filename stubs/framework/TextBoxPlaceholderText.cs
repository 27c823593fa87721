// Stand-in for TextBox.PlaceholderText of .NET Core's Windows Forms (net48 and Mono lack it).
// The hint is a grey label inside the box, seen while the box is empty and has no focus, as
// .NET Core draws it.
namespace System.Windows.Forms;

internal static class TextBoxPlaceholderText
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label
                    {
                        AutoSize = false, Location = new System.Drawing.Point(1, 1), ForeColor = System.Drawing.SystemColors.GrayText,
                        BackColor = Color.Transparent, Cursor = Cursors.IBeam, UseMnemonic = false,
                    };
                    hint.Click += (_, _) => box.Focus();
                    void Sync()
                    {
                        hint.Font = box.Font;
                        hint.Size = new System.Drawing.Size(Math.Max(0, box.ClientSize.Width - 2), Math.Max(0, box.ClientSize.Height - 2));
                        hint.TextAlign = box.TextAlign == HorizontalAlignment.Right ? ContentAlignment.MiddleRight
                            : box.TextAlign == HorizontalAlignment.Center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
                        hint.Visible = box.TextLength == 0 && !box.Focused && hint.Text.Length > 0;
                    }
                    box.TextChanged += (_, _) => Sync();
                    box.GotFocus += (_, _) => Sync();
                    box.LostFocus += (_, _) => Sync();
                    box.Resize += (_, _) => Sync();
                    box.FontChanged += (_, _) => Sync();
                    // The hint is a child Label added to box.Controls, so it shows up among the
                    // box's controls; .NET Core adds no control and paints the text instead.
                    box.Controls.Add(hint);
                    Hints.Add(box, hint);
                    hint.Text = value ?? "";
                    Sync();
                    return;
                }
                hint.Text = value ?? "";
                hint.Visible = box.TextLength == 0 && !box.Focused && hint.Text.Length > 0;
            }
        }
    }
}
