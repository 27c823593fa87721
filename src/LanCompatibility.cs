/*
 * Decides whether this PC and a LAN main PC can work together, or which side must update, from the
 * main's version and its optional protocol and minimum-sub fields. A failed check can travel as
 * LanCompatibilityException, whose UpdateThisPc flag decides whether LanUpdateRecoveryForm offers
 * an update check for this PC beside closing and retrying the kept connection.
 */
namespace JalvaTec;

// 메인컴이 알려 준 LAN 프로토콜·최저 서브 판과 이 PC의 판을 비교해
// 어느 쪽을 업데이트해야 하는지 정한다.
internal static class LanCompatibility
{
    internal const string Protocol = "1";
    internal const string MinimumSubVersion = "0.973.0";
    internal const string LegacyMainFloor = "0.428.0";
    internal enum Result { Compatible, UpdateMain, UpdateSub }

    /// <summary>
    /// Checks run in order: an unparsable main version blames the main. When both fields are empty
    /// (a legacy main), the literal own version 1.37.0 is the ceiling, so main 0.500.0 is
    /// Compatible, 2.0.0 gives UpdateSub and 0.400.0 gives UpdateMain.
    /// </summary>
    internal static Result Evaluate(string mainVersion, string protocol = "", string minimumSub = "")
    {
        if (!Version.TryParse(mainVersion, out var main)
            || !Version.TryParse("1.37.0", out var own))
            return Result.UpdateMain;
        // 호환 필드가 없는 옛 메인은 최저 판 이상이고 이 PC 판 이하일 때만 호환된다.
        if (protocol.Length == 0 && minimumSub.Length == 0)
            return main >= Version.Parse(LegacyMainFloor) && main <= own
                ? Result.Compatible : (main > own ? Result.UpdateSub : Result.UpdateMain);
        // Also reached when only the protocol is empty, since the legacy branch needs both fields
        // empty.
        if (protocol != Protocol) return Result.UpdateSub;
        // A missing minimum, one below 0.973.0, or one above the main's own version is treated as
        // a fault of the main.
        if (!Version.TryParse(minimumSub, out var need) || need < Version.Parse(MinimumSubVersion)
            || need > main)
            return Result.UpdateMain;
        // With need 0.980.0 and own 1.37.0 the result is Compatible.
        return own < need ? Result.UpdateSub : Result.Compatible;
    }
}

internal sealed class LanCompatibilityException(string message, bool updateThisPc)
    : InvalidOperationException(message)
{
    internal bool UpdateThisPc { get; } = updateThisPc;
}

internal sealed class LanUpdateRecoveryForm : FitDialogForm
{
    internal LanUpdateRecoveryForm(LanCompatibilityException error,
        Func<Form, Task>? check = null)
    {
        Text = "바로장부 · 업데이트 확인";
        ClientSize = new Size(640, 230);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        var body = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            Text = error.Message + "\n\n기존 메인컴 연결 정보는 그대로 보관하고 있습니다. " +
                   "업데이트 후 [다시 시도]하면 됩니다.",
            AutoSize = false
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 55,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft
        };
        var cancel = UiHelpers.SoftButton("닫기");
        cancel.Name = "Close";
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var retry = UiHelpers.PrimaryButton("기존 연결로 다시 시도");
        retry.Name = "Retry";
        retry.AutoSize = true;
        retry.Click += (_, _) => { DialogResult = DialogResult.Retry; Close(); };
        var update = UiHelpers.SoftButton("서브컴 업데이트 확인");
        update.Name = "Update";
        update.AutoSize = true;
        update.Enabled = error.UpdateThisPc;
        // The button stays disabled while the check runs; the finally block restores it only if
        // the form still exists.
        update.Click += async (_, _) =>
        {
            update.Enabled = false;
            try
            {
                await (check?.Invoke(this) ?? UpdateService.CheckAsync(this));
            }
            finally
            {
                if (!IsDisposed) update.Enabled = error.UpdateThisPc;
            }
        };
        buttons.Controls.AddRange([cancel, retry, update]);
        Controls.Add(body);
        Controls.Add(buttons);
        // The bottom panel must dock first so the filling label takes only the space left above
        // it; raising the label to the front of the z-order gives that order.
        body.BringToFront();
    }
}
