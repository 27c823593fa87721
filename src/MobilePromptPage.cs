/*
 * Builds a self-contained mobile HTML guide page and the address used to open it. BuildHtml joins
 * the fixed Head, Intro, one card per prompt, Tips and Foot fragments, in that order. Head opens
 * the html and body elements and Foot closes them. UrlFor adds the bot name as a ?bot= query. The
 * script in Foot reads that query back in the browser and reveals the Telegram button that Intro
 * declares hidden. Each card's copy button works only because the Foot script finds the pre text
 * inside the same card.
 */
using System.Net;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 휴대폰에서 여는 안내 페이지를 만든다. 상황에 맞는 문장을 골라 복사하고, 사진과 함께 AI 앱에 붙여넣은 뒤
/// AI가 준 목록을 텔레그램 봇으로 보내도록 안내한다. 이 모듈은 파일을 읽지 않는다.
/// </summary>
internal static class MobilePromptPage
{
    /// <summary>
    /// UrlFor appends "?bot=" directly to this base address, so it must not already carry a query
    /// string.
    /// </summary>
    public const string PublicUrl = "https://ledger-help.example/ai/";

    /// <summary>봇 이름이 있으면 ?bot= 을 붙인 주소를, 없으면 기본 주소를 돌려준다</summary>
    public static string UrlFor(string botUsername)
    {
        // botUsername must be non-null because Trim is called on it; for example, " @shop_bot "
        // becomes "shop_bot".
        var clean = botUsername.Trim().TrimStart('@');
        // An empty or "@"-only name yields the bare address; otherwise EscapeDataString keeps
        // characters such as & or spaces from breaking the query, so "shop_bot" gives PublicUrl +
        // "?bot=shop_bot".
        return clean.Length == 0
            ? PublicUrl
            : PublicUrl + "?bot=" + Uri.EscapeDataString(clean);
    }

    /// <summary>
    /// Leaves html, body and the page flow open for the later fragments; the .tg rule hides the
    /// Telegram link until the Foot script sets display:block, and .copy.done is the green state
    /// copyCard adds for two seconds.
    /// </summary>
    private const string Head =
        """
        <!doctype html>
        <html lang="ko">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
        <meta name="apple-mobile-web-app-capable" content="yes">
        <meta name="theme-color" content="#1D4ED8">
        <title>바로장부 · AI에게 시킬 문장</title>
        <style>
        html { touch-action: manipulation; }
          :root { --bg:#F1F5F9; --card:#FFFFFF; --line:#E2E8F0; --text:#1E293B; --muted:#64748B; --blue:#1D4ED8; --green:#15803D; }
          * { box-sizing:border-box; -webkit-text-size-adjust:100%; }
          body { margin:0; background:var(--bg); color:var(--text);
                 font-family:-apple-system,BlinkMacSystemFont,"Apple SD Gothic Neo","맑은 고딕","Malgun Gothic",sans-serif;
                 font-size:16px; line-height:1.6; padding:0 14px 60px; }
          header { position:sticky; top:0; z-index:5; margin:0 -14px 14px; padding:14px 16px calc(14px + env(safe-area-inset-top,0)) 16px;
                   padding-top:calc(14px + env(safe-area-inset-top,0)); background:var(--blue); color:#fff; }
          header h1 { margin:0; font-size:19px; }
          header p { margin:4px 0 0; font-size:13px; opacity:.9; }
          .steps { background:var(--card); border:1px solid var(--line); border-radius:12px; padding:14px 16px; margin:0 0 14px; }
          .steps ol { margin:0; padding-left:20px; }
          .steps li { margin:6px 0; }
          .card { background:var(--card); border:1px solid var(--line); border-radius:12px; padding:14px 16px; margin:0 0 12px; }
          .card h2 { margin:0 0 2px; font-size:17px; }
          .use { margin:0 0 10px; color:var(--muted); font-size:13px; }
          .copy { width:100%; padding:14px; font-size:17px; font-weight:700; color:#fff; background:var(--blue);
                  border:0; border-radius:10px; cursor:pointer; }
          .copy.done { background:var(--green); }
          details { margin-top:10px; }
          summary { color:var(--muted); font-size:14px; cursor:pointer; }
          pre { white-space:pre-wrap; word-break:break-word; background:#F8FAFC; border:1px solid var(--line);
                border-radius:8px; padding:10px; font-size:13px; line-height:1.5; margin:8px 0 0;
                font-family:ui-monospace,SFMono-Regular,Menlo,"D2Coding",monospace; }
          .tg { display:none; width:100%; padding:14px; margin:0 0 12px; font-size:17px; font-weight:700; text-align:center;
                color:#fff; background:#229ED9; border-radius:10px; text-decoration:none; }
          .tip { background:#FFFBEB; border:1px solid #FDE68A; border-radius:12px; padding:14px 16px; margin:0 0 12px; font-size:14px; }
          .tip h3 { margin:0 0 6px; font-size:15px; }
          .tip ol, .tip ul { margin:6px 0 0; padding-left:20px; }
          footer { color:var(--muted); font-size:12px; text-align:center; padding:18px 0 0; }
        </style>
        </head>
        <body>
        <header>
          <h1>📗 바로장부 · AI에게 시킬 문장</h1>
          <p>영수증·발주서 사진을 AI에게 보낼 때 함께 붙여넣는 문장입니다</p>
        </header>

        """;

    /// <summary>
    /// The anchor with id "tg" is the element the Foot script looks up by id; its href stays "#"
    /// and it stays hidden unless a usable bot name arrives in the query string.
    /// </summary>
    private const string Intro =
        """
        <a id="tg" class="tg" href="#">💬 텔레그램 봇 열기 (결과 보내는 곳)</a>

        <div class="steps">
          <ol>
            <li>아래에서 상황에 맞는 <b>[📋 문장 복사]</b>를 누릅니다.</li>
            <li>AI 앱(제미나이·챗지피티·코파일럿)에 <b>사진을 첨부</b>하고 복사한 문장을 <b>붙여넣어</b> 보냅니다.</li>
            <li>AI가 준 목록을 <b>복사</b>해 <b>텔레그램 봇</b>에 그대로 보냅니다.</li>
            <li>사무실 PC의 <b>매입/매출 입력(자동)</b>에서 확인하고 저장합니다.</li>
          </ol>
        </div>

        """;

    /// <summary>
    /// Plain static markup with no placeholders, appended after every prompt card and before the
    /// footer.
    /// </summary>
    private const string Tips =
        """
        <div class="tip">
          <h3>📷 사진 요령</h3>
          <ul>
            <li>영수증 <b>한 장만</b> 화면에 꽉 차게, 다른 종이는 치우고 찍습니다.</li>
            <li>그림자가 지지 않게 <b>바로 위에서</b> 찍습니다.</li>
            <li>배경에 다른 영수증이 같이 찍혔다면 <b>[📷 배경에 다른 영수증이 같이 찍혔을 때]</b> 문장을 쓰세요.</li>
          </ul>
        </div>

        <div class="tip">
          <h3>🍎 아이폰에서 더 빠르게</h3>
          <ol>
            <li><b>손으로 적은 간단한 목록</b>(품목·수량만)이라면 AI 없이도 됩니다 — 사진 앱에서 글자를 꾹 눌러 [전체 선택 · 복사] 하면 그대로 보낼 수 있습니다(라이브 텍스트).</li>
            <li>⚠ <b>거래명세서·영수증은 글자만 복사하면 안 됩니다</b> — 칸이 여러 개인 표라서, 품명 15줄 뒤에 수량 15줄이 따로 읽혀 수량이 어느 품목 것인지 사라집니다. <b>사진을 AI에 올려</b> 정리된 목록을 받으세요.</li>
            <li>이 페이지를 <b>공유 → 홈 화면에 추가</b> 하면 앱처럼 한 번에 열립니다.</li>
            <li>익숙해지면 <b>단축어</b> 앱으로 [사진 고르기 → 이미지에서 텍스트 추출 → 텔레그램으로 보내기]를 한 번에 묶을 수 있습니다.</li>
          </ol>
        </div>

        <div class="tip">
          <h3>🤖 갤럭시에서 더 빠르게</h3>
          <ol>
            <li><b>손으로 적은 간단한 목록</b>이라면 AI 없이도 됩니다 — 갤러리에서 오른쪽 아래 <b>[텍스트 추출]</b>을 누르면 글자가 바로 복사됩니다.</li>
            <li>⚠ <b>거래명세서·영수증은 글자만 복사하면 안 됩니다</b> — 표의 칸이 흩어져 읽혀 수량과 품목의 짝이 사라집니다. <b>사진을 AI에 올려</b> 정리된 목록을 받으세요.</li>
            <li>이 페이지를 <b>메뉴 → 현재 페이지 추가 → 홈 화면</b> 으로 두면 앱처럼 열립니다.</li>
            <li>화면 아무 곳이나 길게 눌러 <b>circle to search</b>로 영수증 글자만 골라 복사해도 됩니다.</li>
          </ol>
        </div>

        """;

    /// <summary>
    /// Holds the only {VER} placeholder, replaced in BuildHtml. copyCard copies the textContent of
    /// the first pre under the button's parent, trying navigator.clipboard first and falling back
    /// to an off-screen readonly textarea with execCommand('copy'). The bot script strips the
    /// decoded name to letters, digits and underscore before building the t.me link, so "my-bot!"
    /// becomes "mybot".
    /// </summary>
    private const string Foot =
        """
        <footer>바로장부 {VER} · 이 페이지에는 장부 자료가 들어 있지 않습니다</footer>
        <script>
          function copyCard(btn) {
            var pre = btn.parentElement.querySelector('pre');
            var text = pre ? pre.textContent : '';
            var done = function () {
              var old = btn.textContent;
              btn.textContent = '✅ 복사됐습니다 — AI 앱에 붙여넣으세요';
              btn.classList.add('done');
              setTimeout(function () { btn.textContent = old; btn.classList.remove('done'); }, 2000);
            };
            if (navigator.clipboard && navigator.clipboard.writeText) {
              navigator.clipboard.writeText(text).then(done, function () { fallback(text, done); });
            } else {
              fallback(text, done);
            }
          }
          function fallback(text, done) {
            var ta = document.createElement('textarea');
            ta.value = text;
            ta.setAttribute('readonly', '');
            ta.style.position = 'absolute';
            ta.style.left = '-9999px';
            document.body.appendChild(ta);
            ta.select();
            ta.setSelectionRange(0, text.length);
            try { document.execCommand('copy'); } catch (e) { }
            document.body.removeChild(ta);
            done();
          }
          // ?bot=봇이름 이 있으면 텔레그램 버튼을 보여 준다 (PC가 만들어 준 QR로 들어오면 자동으로 붙는다)
          (function () {
            var m = /[?&]bot=([^&]+)/.exec(location.search);
            if (!m) { return; }
            var name = decodeURIComponent(m[1]).replace(/[^A-Za-z0-9_]/g, '');
            if (!name) { return; }
            var a = document.getElementById('tg');
            a.href = 'https://t.me/' + name;
            a.style.display = 'block';
          })();
        </script>
        </body>
        </html>
        """;

    /// <summary>HTML에서 글자가 아니라 코드로 읽히는 부분을 막는다 — &amp; &lt; &gt;</summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Convenience overload that renders the full built-in prompt list from AiPromptLibrary.All.
    /// </summary>
    public static string BuildHtml() =>
        BuildHtml(AiPromptLibrary.All);

    /// <summary>
    /// 주어진 문장들로 안내 페이지를 만든다. 문장마다 제목·용도·복사 단추와 펼쳐 보는 본문이 붙는다.
    /// </summary>
    internal static string BuildHtml(IReadOnlyList<AiPromptLibrary.Prompt> prompts)
    {
        // Seeding with Head and then appending Intro, the cards, Tips and Foot in this order
        // produces well-formed markup; an empty prompt list simply yields a page with no cards.
        var sb = new StringBuilder(Head);
        sb.Append(Intro);
        foreach (var p in prompts)
        {
            // The button and the pre must stay inside the same article, because copyCard searches
            // only the button's parent element for the text to copy.
            sb.Append("<article class=\"card\">\n");
            sb.Append("  <h2>").Append(E(p.Title)).Append("</h2>\n");
            sb.Append("  <p class=\"use\">").Append(E(p.Purpose)).Append("</p>\n");
            sb.Append("  <button class=\"copy\" onclick=\"copyCard(this)\">📋 이 문장 복사</button>\n");
            // The prompt is trimmed and HTML-encoded here. Since textContent returns decoded text,
            // the copied string equals the trimmed prompt even while the details element is
            // collapsed.
            sb.Append("  <details><summary>문장 보기</summary><pre>").Append(E(p.Text.Trim())).Append("</pre></details>\n");
            sb.Append("</article>\n");
        }
        sb.Append(Tips);
        // The version text is encoded before substitution so it cannot inject markup into the
        // footer.
        sb.Append(Foot.Replace("{VER}", E("1.37.0")));
        return sb.ToString();
    }
}
