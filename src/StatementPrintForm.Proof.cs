/*
 * Chooses what the printed QR links to and keeps the sign QR up to date. BuildQrPayload prefers
 * the sign link, then the receipt share link, then the cloud link, and any of these is used only
 * if StatementQr accepts it as an external link. SetCloud installs a cloud result directly.
 * StartSignQr chains sign-link requests so they run one after another, and each success clears the
 * print pagination and redraws.
 */
using System.Drawing;

namespace JalvaTec;

internal sealed partial class StatementPrintForm
{
    private string _proofCode = "", _validUntil = "";
    private string? _signQrUrl;
    private Task? _signQrTask;

    internal string ProofCodeForTest => _proofCode;
    internal string? CloudUrlForTest => _cloudUrl;

    internal void SetCloudForTest(string url, string proofCode, string validUntil) => SetCloud(url, proofCode, validUntil);

    /// <summary>
    /// Sets the cloud fields and Ready state without the UI refresh, redraw and PDF upload that
    /// ApplyCloud adds; it still drops cached pagination and re-requests any started sign QR.
    /// </summary>
    internal void SetCloud(string url, string proofCode, string validUntil)
    {
        _cloudUrl = url;
        _proofCode = proofCode;
        _validUntil = validUntil;
        _cloudState = CloudState.Ready;
        _printPages = null;
        if (_signQrTask != null) StartSignQr();
    }

    private bool QrIsLink => BuildQrPayload() != null;

    private string? CloudQrUrl => StatementQr.IsExternalLink(_cloudUrl) ? _cloudUrl : null;

    /// <summary>
    /// A share URL that is not an external link is treated as no link at all.
    /// </summary>
    private string? ReceiptQrUrl()
    {
        var url = ReceiptNetwork.ShareUrl(_db, _draft);
        return url == null || !StatementQr.IsExternalLink(url) ? null : url;
    }

    private string? BuildQrPayload() => _signQrUrl ?? ReceiptQrUrl() ?? CloudQrUrl;

    internal string? SignQrUrlForTest => _signQrUrl;
    internal Task? SignQrTaskForTest => _signQrTask;

    /// <summary>
    /// Starts or queues a sign-link request. It does nothing for trade rendering or when DoorQrLink
    /// says sign QR is not available for this draft.
    /// </summary>
    private void StartSignQr()
    {
        if (_forTrade || !DoorQrLink.SignQrAvailable(_db, _draft)) return;
        var before = _signQrTask;
        // A new request is chained after the previous one, so replies are applied in order and a
        // stale reply cannot overwrite a newer one.
        _signQrTask = before == null ? SignQrAsync() : ChainSignQr(before);
    }

    private async Task ChainSignQr(Task before)
    {
        // A failure of the earlier request is ignored so the chained request still runs.
        try { await before; }
        catch { }
        if (!IsDisposed) await SignQrAsync();
    }

    /// <summary>
    /// Gets the sign link for the current cloud URL. Only an external link is kept; network,
    /// cancellation, state and JSON errors are swallowed and the previous payload stays as it was.
    /// </summary>
    private async Task SignQrAsync()
    {
        try
        {
            var url = await DoorQrLink.StatementQrAsync(_db, _draft, CloudQrUrl);
            if (url == null || IsDisposed || !StatementQr.IsExternalLink(url)) return;
            _signQrUrl = url;
            _printPages = null;
            DocumentSettingsChanged();
            DrawPreviewBitmap();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
        }
    }

    internal string? QrPayloadForTest => BuildQrPayload();
    internal string? CopiedQrForTest { get; private set; } = "";

    internal void CopyImageNowForTest() => CopyImage();

    internal bool BeginOutputForTest(string path) => BeginOutput(path);

    internal void EndOutputForTest() => EndOutput();

    internal void RetryPublishForTest() => StartPublish();

    /// <summary>
    /// Draws the QR for the current payload into `target`; it returns false when there is no
    /// payload or QrRender could not draw it.
    /// </summary>
    private bool TryDrawQr(Graphics g, Rectangle target)
    {
        var text = BuildQrPayload();
        return text != null && QrRender.Draw(g, target, text);
    }

    internal Image? MakeQrImageForTest(int pixels)
    {
        var bmp = new Bitmap(pixels, pixels);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        if (TryDrawQr(g, new Rectangle(0, 0, pixels, pixels))) return bmp;
        bmp.Dispose();
        return null;
    }
}
