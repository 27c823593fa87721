using System.Diagnostics;

namespace JalvaTec;

/// <summary>앱 비밀번호 만드는 법 — 제공사별 단계(<see cref="CardMailAccount.HowToOf"/>)와 여는 단추.</summary>
internal sealed class CardMailHowToDialog : FitDialogForm
{
    public CardMailHowToDialog(string provider)
    {
        var (steps, buttons, note) = CardMailAccount.HowToOf(provider);
        Text = provider + " — 앱 비밀번호 만드는 법";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 480);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        Controls.Add(col);
        if (steps.Length == 0)
            col.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(590, 0), Text = CardMailAccount.GuideOf(provider) });
        for (int i = 0; i < steps.Length; i++)
            col.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(590, 0), Margin = new Padding(0, 0, 0, 8), Text = $"{i + 1}. {steps[i]}" });
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 8) };
        foreach (var (title, url) in buttons)
        {
            var b = UiHelpers.OutlineButton(title);
            b.AutoSize = true;
            b.Click += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(this, url, title); }
            };
            row.Controls.Add(b);
        }
        col.Controls.Add(row);
        if (note.Length > 0)
            col.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(590, 0), ForeColor = UiTheme.TextMuted, Text = note });
        var close = UiHelpers.PrimaryButton("닫기");
        close.Click += (_, _) => Close();
        col.Controls.Add(close);
        CancelButton = close;
    }
}
