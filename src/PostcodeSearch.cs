/*
 * Finds a Korean postal address by serving a Kakao Postcode search page from a short-lived
 * HttpListener on a loopback port and waiting for the page to call back with the chosen address.
 * SearchDialogAsync shows that page in a WebView2 inside a modal dialog, and SearchAsync opens it
 * in the default browser. Both run the same listener loop, which completes a TaskCompletionSource
 * once /result arrives. The dialog path falls back to the browser path when WebView2 cannot
 * initialise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace JalvaTec;

/// <summary>
/// 국가기초구역(우편번호) 주소 검색 — Kakao Postcode v2.
///
/// 1) <see cref="SearchDialogAsync"/> — WebView2로 바로장부 창 안에서 바로 검색(권장).
///    WebView2 런타임이 없으면 아래 2) 방식으로 자동 대체.
/// 2) <see cref="SearchAsync"/> — 로컬호스트 서버가 검색 페이지를 http://localhost로 서빙하고
///    기본 브라우저로 연다. 결과는 /result 엔드포인트의 쿼리 문자열로 돌려받는다.
/// </summary>
internal static class PostcodeSearch
{
    /// <summary>
    /// Page served for every path except /result. When the widget reports a selection, its script
    /// sends zonecode, road, jibun and building name as the query keys zip, road, jibun and bld,
    /// which ParseQuery and the listener loops read back.
    /// </summary>
    const string SearchPage = @"<!doctype html><html lang=""ko""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>주소 검색 — 바로장부</title>
<script src=""https://t1.kakaocdn.net/mapjsapi/bundle/postcode/prod/postcode.v2.js""></script>
</head><body style=""margin:0;font-family:'맑은 고딕',sans-serif"">
<div id=""wrap"" style=""width:100%;height:100vh""></div>
<script>
  function done(){
    document.getElementById('wrap').innerHTML=
      '<div style=""display:flex;align-items:center;justify-content:center;height:100vh;background:#f8fafc"">'
      +'<div style=""text-align:center;color:#1e293b"">'
      +'<div style=""font-size:22px;font-weight:bold;color:#2563eb"">✔ 주소가 입력되었습니다</div>'
      +'<div style=""margin-top:10px;color:#64748b"">이 탭은 곧 자동으로 닫힙니다.</div></div></div>';
    setTimeout(function(){ window.close(); }, 300);
    setTimeout(function(){ // 브라우저가 닫기를 거부한 경우 안내 문구로 교체
      var el=document.querySelector('#wrap div div div:last-child');
      if(el){ el.textContent='바로장부 창으로 돌아가세요. 이 탭은 닫으셔도 됩니다.'; }
    }, 1500);
  }
  new kakao.Postcode({
    oncomplete:function(d){
      var u='/result?zip='+encodeURIComponent(d.zonecode||'')
           +'&road='+encodeURIComponent(d.roadAddress||'')
           +'&jibun='+encodeURIComponent(d.jibunAddress||'')
           +'&bld='+encodeURIComponent(d.buildingName||'');
      fetch(u).then(done, done); // 이동 대신 fetch → 탭이 문서 1개로 남아 window.close() 허용
    },
    width:'100%',height:'100%'
  }).embed(document.getElementById('wrap'));
</script></body></html>";

    /// <summary>
    /// Reply to the /result fetch. The page script ignores the body and runs done() whether the
    /// fetch succeeds or fails.
    /// </summary>
    const string DonePage = @"<!doctype html><html lang=""ko""><head><meta charset=""utf-8""><title>완료</title></head>
<body>OK</body></html>";

    /// <summary>내장 WebView2 창으로 우편번호 검색 — 팝업·콜백 문제 없이 바로장부 안에서 완결.
    /// WebView2 런타임이 없으면 null 대신 <see cref="SearchAsync"/> 방식으로 자동 대체.</summary>
    public static async Task<PostcodeResult?> SearchDialogAsync(IWin32Window? owner)
    {
        // The port is picked by FreeLoopbackPort before the listener binds it, and prefix is both
        // the listener prefix and the URL the WebView2 navigates to.
        var port = FreeLoopbackPort();
        var prefix = $"http://localhost:{port}/";
        HttpListener listener;
        // If the prefix cannot be registered or the listener cannot start, no dialog is shown and
        // the caller gets null.
        try
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
        }
        catch (Exception) { return null; }

        // RunContinuationsAsynchronously keeps the dialog-closing continuation from running inline
        // on the listener thread inside TrySetResult.
        var tcs = new TaskCompletionSource<PostcodeResult?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync().ConfigureAwait(false);
                    // Any path other than /result, including the root and stray requests such as a
                    // favicon, gets the search page again.
                    if ((ctx.Request.Url?.AbsolutePath ?? "/") == "/result")
                    {
                        var q = ParseQuery(ctx.Request.Url?.Query ?? "");
                        Respond(ctx, DonePage);
                        // TrySetResult is used because the catch below may also try to complete
                        // tcs; whichever comes first wins. Missing keys become empty strings.
                        tcs.TrySetResult(new PostcodeResult(
                            q.GetValueOrDefault("zip", ""), q.GetValueOrDefault("road", ""),
                            q.GetValueOrDefault("jibun", ""), q.GetValueOrDefault("bld", "")));
                        return;
                    }
                    Respond(ctx, SearchPage);
                }
            }
            catch (Exception) { tcs.TrySetResult(null); }
        });

        using var form = new FitDialogForm
        {
            Text = "주소 검색 — 도로명·건물명·지번으로 찾으세요",
            ClientSize = new Size(480, 600),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont,
        };
        var web = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(web);

        bool webViewFailed = false;
        // WebView2 initialisation starts only once the dialog is on screen; failure is recorded
        // and the modal dialog is closed by setting DialogResult.
        form.Shown += async (_, _) =>
        {
            try
            {
                await web.EnsureCoreWebView2Async();
                web.Source = new Uri(prefix);
            }
            catch (Exception)
            {
                webViewFailed = true;
                form.DialogResult = DialogResult.Abort; // WebView2 런타임 없음 → 브라우저 방식으로 자동 대체
            }
        };

        // 결과가 오면 창을 닫는다(UI 스레드에서)
        _ = tcs.Task.ContinueWith(t =>
        {
            try
            {
                // The continuation runs on the thread pool, so closing is posted to the UI thread.
                // It also fires when tcs completes with null, closing the dialog.
                if (!form.IsDisposed)
                    form.BeginInvoke(new Action(() =>
                    {
                        // Checked again because the form can be disposed between posting and
                        // running.
                        if (!form.IsDisposed) form.DialogResult = DialogResult.OK;
                    }));
            }
            catch (Exception) { }
        }, TaskScheduler.Default);

        // Blocks until the result closes the dialog, WebView2 fails, or the user closes the
        // window.
        form.ShowDialog(owner);
        try
        {
            // Stopping the listener makes any pending GetContextAsync fail, so the loop's catch
            // completes tcs with null if no result came.
            listener.Stop();
            listener.Close();
        }
        catch { }
        if (webViewFailed)
            return await SearchAsync(); // 런타임이 없으면 브라우저 방식으로 폴백
        // If the user closed the dialog first, tcs may still be incomplete and null is returned.
        return tcs.Task.IsCompletedSuccessfully ? tcs.Task.Result : null;
    }

    /// <summary>브라우저 방식(폴백): 검색 완료 시 결과, 취소/실패·타임아웃 시 null.</summary>
    public static async Task<PostcodeResult?> SearchAsync(int timeoutSeconds = 180)
    {
        var port = FreeLoopbackPort();
        var prefix = $"http://localhost:{port}/";

        HttpListener listener;
        try
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
        }
        catch (Exception) { return null; }

        var tcs = new TaskCompletionSource<PostcodeResult?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync().ConfigureAwait(false);
                    var path = ctx.Request.Url?.AbsolutePath ?? "/";
                    if (path == "/result")
                    {
                        var q = ParseQuery(ctx.Request.Url?.Query ?? "");
                        Respond(ctx, DonePage);
                        tcs.TrySetResult(new PostcodeResult(
                            q.GetValueOrDefault("zip", ""),
                            q.GetValueOrDefault("road", ""),
                            q.GetValueOrDefault("jibun", ""),
                            q.GetValueOrDefault("bld", "")));
                        return;
                    }
                    Respond(ctx, SearchPage);
                }
            }
            catch (Exception) { tcs.TrySetResult(null); }
        });

        try
        {
            // UseShellExecute makes the shell open the http URL in the default browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(prefix) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Without a browser nobody can reach the page, so the listener is stopped and null
            // returned.
            try { listener.Stop(); } catch { }
            return null;
        }

        // For the default 180 seconds the delay is 180000 ms; if it finishes first the search
        // counts as timed out.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutSeconds * 1000))
                             .ConfigureAwait(false);
        try { listener.Stop(); listener.Close(); } catch { }
        return done == tcs.Task ? tcs.Task.Result : null;
    }

    /// <summary>
    /// Binding port 0 lets the OS assign a free loopback port; the port number is read and the
    /// socket released so HttpListener can use it.
    /// </summary>
    static int FreeLoopbackPort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// ContentLength64 is the UTF-8 byte count, not the string length, since each Hangul character
    /// takes three bytes. Closing the output stream completes the response.
    /// </summary>
    static void Respond(HttpListenerContext ctx, string html)
    {
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentEncoding = Encoding.UTF8;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    static Dictionary<string, string> ParseQuery(string query)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Example: "?zip=06236&road=A+B&x" yields zip="06236" and road="A B"; "x" has no '=' and
        // is skipped, as is any pair starting with '='.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0)
            {
                string k = pair[..eq];
                // '+' becomes a space before unescaping, so an encoded %2B still decodes to '+'. A
                // repeated key keeps its last value.
                string v = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                d[k] = v;
            }
        }
        return d;
    }
}
