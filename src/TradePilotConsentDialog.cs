/*
 * Shows the notice about sharing sales statements with partner stores and a consent checkbox. The
 * agree button records consent under TradeLink.PilotVersion, logs it, and then asks
 * TradeLink.TurnOnAsync to switch on sending and receiving. Only a successful turn-on sets
 * DialogResult to OK, so Show returns true only in that case. Cancel, or closing the window,
 * returns false.
 */
namespace JalvaTec;

/// <summary>
/// 거래처 명세서 주고받기 안내·동의 — 무엇이 서버를 거쳐 상대 매장에 가는지 알리고, 동의하면 지금 안내 판(TradeLink.PilotVersion)으로
/// 동의를 적은 뒤 보내기·받기를 켠다.
/// </summary>
internal sealed class TradePilotConsentDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly CheckBox _agree = new() { AutoSize = true, Text = "위 내용을 읽었고, 거래처 명세서 주고받기에 동의합니다." };
    private readonly Label _error = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.DangerDark, MaximumSize = new Size(520, 0) };

    private TradePilotConsentDialog(AppDb db)
    {
        _db = db;
        var root = FixedDialogBody("거래처 명세서 주고받기", new Padding(20, 16, 20, 14));
        root.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 0, 0, 10),
            Text = "매출 명세서를 인쇄하면 사업자번호가 같은 거래처(바로장부를 쓰는 매장)에 명세서 자료가 전달되어 그 매장의 매입 검수함에 들어갑니다.\n" +
                   "· 서버를 거치는 것: 명세서 내용(날짜·품목·수량·단가·금액·잔액)과 양쪽 상호·사업자번호.\n" +
                   "· 상대가 받기를 허용한 뒤에만 전달되고, 받지 않기로 한 곳에는 가지 않습니다.\n" +
                   "· 전달되지 않은 명세서는 3일 뒤 보내지 못함으로 끝나고, 끄면 서버에 남은 것은 바로 지웁니다.\n" +
                   "· 시범 기능이라 바뀌거나 멈출 수 있습니다.",
        });
        root.Controls.Add(_agree);
        root.Controls.Add(_error);
        var ok = UiHelpers.PrimaryButton("동의하고 켜기");
        ok.Click += async (_, _) => await AgreeAsync(ok);
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        root.Controls.Add(ButtonRow(ok, cancel));
        CancelButton = cancel;
    }

    /// <summary>창을 띄운다. 동의하고 켰으면 true.</summary>
    public static bool Show(IWin32Window? owner, AppDb db)
    {
        using var dialog = new TradePilotConsentDialog(db);
        return (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == DialogResult.OK;
    }

    private async Task AgreeAsync(Button ok)
    {
        if (!_agree.Checked) { _error.Text = "안내를 읽고 동의에 체크해 주세요."; return; }
        // The button stays disabled while the server call is awaited, so a second click cannot
        // start a second consent-and-turn-on pass.
        ok.Enabled = false;
        UseWaitCursor = true;
        // TurnOnAsync throws unless consent is present, so consent is saved first. If turning on
        // then fails, the consent stays recorded, and the error label tells the user exactly that.
        _db.SaveSetting(TradeLink.ConsentKey, TradeLink.PilotVersion);
        _db.LogActivity("시스템", "거래처 명세서 동의", TradeLink.PilotVersion, "", 0L, null, "");
        try
        {
            await TradeLink.TurnOnAsync(_db);
            // Setting DialogResult on a modal form closes it, which makes Show return true.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // Only server, network and timeout failures are caught here; the message keeps the
            // dialog open so the user can try again.
            _error.Text = "동의는 적었지만 켜지 못했습니다 — " + ex.Message;
        }
        finally
        {
            // Re-enabling in finally lets the user retry after a failure; after a success the form
            // is already closing.
            ok.Enabled = true;
            UseWaitCursor = false;
        }
    }
}
