using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 시범 기능 신청 창 — 기능마다 무엇을 하고 무엇을 주고받는지 알리고, 고른 기능을 동의와 함께 신청한다.
/// 판매처가 승인하면 재시작 없이 반영된다.
/// </summary>
internal sealed class PilotConsentDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly List<(string Feature, CheckBox Box)> _choices = new();
    private readonly CheckBox _agree = new() { AutoSize = true, Text = "위 내용을 읽었고, 시범 기능 이용에 동의합니다." };
    private readonly StandardIconLabel _error = new() { AutoSize = true, ForeColor = UiTheme.DangerDark, MaximumSize = new Size(520, 0) };

    private PilotConsentDialog(AppDb db)
    {
        _db = db;
        var root = FixedDialogBody("시범 기능 신청", new Padding(20, 16, 20, 14));
        root.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 10),
            Text = "정식 출시 전 기능입니다. 쓰는 동안 바뀌거나 멈출 수 있고, 언제든 [사용 중지]로 끌 수 있습니다.\n" +
                   "· 거래처 명세서·공동구매: 명세서 내용(품목·수량·금액)이 상대 매장에 전달되도록 서버를 거칩니다.\n" +
                   "· 밖에서 장부 보기: 폰에서 요약·미수·거래 내역을 열어 볼 때 서버가 이 PC와 폰 사이를 이어 줍니다(서버에 장부를 두지 않음).",
        });
        foreach (var f in PilotLink.Features)
        {
            var s = PilotLink.Status(db, f);
            var box = new CheckBox
            {
                AutoSize = true, Text = PilotLink.FeatureTitle(f) + (s is "requested" or "approved" ? $" ({PilotLink.StatusText(s)})" : ""),
                Enabled = s is not ("requested" or "approved"),
            };
            _choices.Add((f, box));
            root.Controls.Add(box);
        }
        _agree.Margin = new Padding(0, 10, 0, 0);
        root.Controls.Add(_agree);
        root.Controls.Add(_error);
        var ok = UiHelpers.PrimaryButton("신청");
        ok.Click += async (_, _) => await ApplyAsync(ok);
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        root.Controls.Add(ButtonRow(ok, cancel));
        CancelButton = cancel;
    }

    /// <summary>창을 띄운다. 신청이 서버에 들어갔으면 true.</summary>
    public static bool Show(IWin32Window? owner, AppDb db)
    {
        using var dialog = new PilotConsentDialog(db);
        return (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == DialogResult.OK;
    }

    private async Task ApplyAsync(Button ok)
    {
        var features = _choices.Where(c => c.Box.Enabled && c.Box.Checked).Select(c => c.Feature).ToList();
        if (features.Count == 0) { _error.Text = "신청할 기능을 골라 주세요."; return; }
        if (!_agree.Checked) { _error.Text = "안내를 읽고 동의에 체크해 주세요."; return; }
        ok.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await PilotLink.RequestAsync(_db, features);
            _db.LogActivity("시스템", "시범 기능 신청", string.Join(", ", features.Select(PilotLink.FeatureTitle)), "", 0L, null, "");
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            _error.Text = ex.Message;
        }
        finally
        {
            if (!IsDisposed) { ok.Enabled = true; UseWaitCursor = false; }
        }
    }
}
