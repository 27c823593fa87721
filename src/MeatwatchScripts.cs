/*
 * Holds JavaScript snippets for the pages of a livestock traceability web site, some as constant
 * strings and some built by methods, and each one evaluates to a string. Most snippets first walk
 * the window and its frames recursively into a list of documents, skipping any frame whose
 * document throws on access, and then search those documents in order. Snippets that click by text
 * or by link splice in the shared Prelude, so every candidate element must pass its danger check
 * first. Methods embed text arguments through JSON serialization, so each value becomes a quoted
 * JavaScript string literal, and they embed dates either as numbers or as yyyy-MM-dd text. Results
 * are short markers such as '1'/'0', 'clicked', 'not-found' or 'error:' plus a message, apart from
 * the HTML, JSON and text readers.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>축산물이력 사이트에 밀어 넣을 자바스크립트.</summary>
/// <remarks>
/// 화면이 프레임으로 나뉘어 있으므로 <b>모든 문서를 문서 묶음(<c>docs</c>)으로 모으고</b>, 누르는 스크립트 앞에는
/// <b>금지 묶음(<c>FORBID_TEXT</c>·<c>FORBID_CODE</c>)</b>을 끼워 등록·삭제 단추를 피한다. 로그인 화면이 다시 떴는지는
/// <see cref="IsLoginPage"/> 로 본다.
/// </remarks>
internal static class MeatwatchScripts
{
    /// <summary>
    /// Shared header for generated scripts. collect pushes documents depth-first, so docs[0] is the
    /// top page. A window whose document access throws is dropped together with its subframes.
    /// danger(e, d) returns true when any of these holds: the element's whitespace-stripped text
    /// equals a FORBID_TEXT entry or starts with 추가등록; its id is submit or appendsubmit; it is a
    /// submit input; or it is a submit button on a page that onUploadPage recognises. It also joins
    /// onclick, href and id for the element and up to three ancestors and tests them. For example,
    /// '일괄 등록' strips to '일괄등록' and is refused, and an onclick of fn_delete(3) matches FORBID_CODE.
    /// </summary>
    private const string Prelude = """
        var docs = [];
        (function collect(w){
          try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
          for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} }
        })(window);
        function onUploadPage(d) { return !!(d.getElementById('resultSummary') || d.getElementById('rowCount') || d.querySelector('input[type=file]')); }
        // 0.381 실화면(2026-10-09) 기준 금지: 일괄등록 button#submit · 추가등록 button#appendSubmit · 삭제(fn_delete) · 수동등록(fn_register)
        //   · 자동등록(fn_register_dcsn) · 일괄삭제(fn_register_delAll) · 로그아웃 · 연장(refreshTimer). 프로그램은 이런 단추를 누르지 않는다.
        var FORBID_TEXT = ['일괄등록', '추가등록', '삭제', '일괄삭제', '수동등록', '자동등록', '로그아웃', '연장', '수정'];
        var FORBID_CODE = /[sS]ubmit\s*\(|fn_delete|fn_register|logout|refreshTimer|fn_update|fn_modify/;
        function danger(e, d) {
          var t = (e.innerText || e.textContent || e.value || '').replace(/\s/g, '');
          var id = (e.id || '').toLowerCase();
          if (id === 'submit' || id === 'appendsubmit') { return true; }
          if (t.indexOf('추가등록') === 0) { return true; }
          if (FORBID_TEXT.indexOf(t) >= 0) { return true; }
          if (e.tagName === 'INPUT' && (e.type || '').toLowerCase() === 'submit') { return true; }
          if (e.tagName === 'BUTTON' && (e.type || '').toLowerCase() === 'submit' && onUploadPage(d)) { return true; }
          for (var n = e, k = 0; n && k < 4; n = n.parentElement, k++) {
            var oc = '';
            try { oc = (n.getAttribute('onclick') || '') + ' ' + (n.getAttribute('href') || '') + ' ' + (n.id || ''); } catch (x) {}
            if (FORBID_CODE.test(oc) || /(^|\s)(append)?[sS]ubmit$/.test(oc.trim())) { return true; }
          }
          return false;
        }
        """;

    /// <summary>
    /// Returns '1' as soon as any collected document has an element with id userId and also
    /// contains a password input, and '0' otherwise. It carries its own inline copy of the frame
    /// walk instead of the Prelude.
    /// </summary>
    public const string IsLoginPage = """
        (function(){
          var docs = [];
          (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
            for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
          for (var d = 0; d < docs.length; d++) { if (docs[d].getElementById('userId') && docs[d].querySelector('input[type=password]')) { return '1'; } }
          return '0';
        })();
        """;

    // 확인 창(id_confirm)이 화면에 보이는지.
    public const string AgreeLayerShown = """
        (function(){
          var docs = [];
          (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
            for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
          for (var k = 0; k < docs.length; k++) {
            var l = docs[k].getElementById('id_confirm');
            if (l && l.offsetParent !== null && getComputedStyle(l).display !== 'none') { return '1'; }
          }
          return '0';
        })();
        """;

    // 확인 창 — 동의 상자(agreement)에 체크하고 '예' 단추를 누른다.
    public const string AgreeAndConfirm = """
        (function(){
          var docs = [];
          (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
            for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
          for (var k = 0; k < docs.length; k++) {
            var box = docs[k].getElementById('agreement');
            var yes = docs[k].getElementById('____confirm_yes____');
            if (!box || !yes) { continue; }
            if (!box.checked) { box.click(); }
            if (!box.checked) { box.checked = true; }
            yes.click();
            return 'agreed';
          }
          return 'no-layer';
        })();
        """;

    /// <summary>
    /// Joins the body innerText of every collected document, putting a space before each one. A
    /// document without a body adds only that space, and one whose read throws adds nothing.
    /// Whitespace runs are then collapsed to single spaces and the first 20000 characters are kept.
    /// </summary>
    public const string DashboardText = """
        (function(){
          var docs = [];
          (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
            for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
          var out = '';
          for (var k = 0; k < docs.length; k++) { try { out += ' ' + (docs[k].body ? docs[k].body.innerText : ''); } catch (e) {} }
          return out.replace(/\s+/g, ' ').slice(0, 20000);
        })();
        """;

    // 거래내역 목록 표 — 머리글에 매입번호·매출번호가 있는 첫 표.
    public const string ListTableHtml = """
        (function(){
          var ts = document.querySelectorAll('table');
          for (var i = 0; i < ts.length; i++) {
            var head = (ts[i].tHead ? ts[i].tHead.innerText : (ts[i].rows.length ? ts[i].rows[0].innerText : '')).replace(/\s/g, '');
            if (head.indexOf('매입번호') >= 0 || head.indexOf('매출번호') >= 0) { return ts[i].outerHTML; }
          }
          return '';
        })();
        """;

    // 조회 기간 칸(시작~끝).
    public const string ReadPeriod = """
        (function(){
          var s = document.getElementById('sdate'), e = document.getElementById('edate');
          return (s ? s.value : '') + '~' + (e ? e.value : '');
        })();
        """;

    // 거래내역 목록 총건수 — 제목 '매입내역 목록[ n건 / … ]'의 건수.
    public const string ListTotal = """
        (function(){
          var t = (document.body && document.body.innerText) || '';
          var m = t.match(/(?:매입|매출)내역\s*목록[^0-9\[]*\[\s*([0-9,]+)\s*건/);
          return m ? m[1].replace(/,/g, '') : '';
        })();
        """;

    // 상세 보기 창의 이력번호·중량 표 — 보이는 것만, 목록 표는 뺀다.
    public const string LayerTableHtml = """
        (function(){
          var ts = document.querySelectorAll('table');
          for (var i = ts.length - 1; i >= 0; i--) {
            var t = ts[i];
            if (t.offsetParent === null) { continue; }
            var txt = (t.innerText || '').replace(/\s/g, '');
            if (txt.indexOf('이력번호') >= 0 && txt.indexOf('중량') >= 0 && txt.indexOf('매입번호') < 0 && txt.indexOf('매출번호') < 0) { return t.outerHTML; }
          }
          return '';
        })();
        """;

    // 상세 보기 층 닫기 — '닫기' 글씨 단추를 찾아 누른다(같은 라인의 '수정'은 실수로 누르지 않도록 정확히 일치만).
    public const string CloseLayer = """
        (function(){
          var els = document.querySelectorAll('a, button');
          for (var i = els.length - 1; i >= 0; i--) {
            var t = (els[i].innerText || els[i].textContent || '').replace(/\s/g, '');
            if (t === '닫기' && els[i].offsetParent !== null) { els[i].click(); return 'closed'; }
          }
          return 'none';
        })();
        """;

    // 이력번호가 든 표를 모두(프레임 안까지) — 다른 표를 품은 바깥 표는 뺀다.
    public const string GridTablesHtml = """
        (function(){
          var docs = [];
          (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
            for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
          var out = [];
          for (var d = 0; d < docs.length; d++) {
            var ts = docs[d].querySelectorAll('table');
            for (var i = 0; i < ts.length; i++) {
              var txt = ts[i].innerText || '';
              if (txt.indexOf('이력번호') >= 0 && ts[i].querySelectorAll('table').length === 0) { out.push(ts[i].outerHTML); }
            }
          }
          return out.join('\n').slice(0, 3000000);
        })();
        """;

    // 일괄등록 결과 — 요약 칸과 오류 줄.
    public const string ReadResult = """
        (function(){
          var docs = [];
          (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
            for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
          for (var d = 0; d < docs.length; d++) {
            var doc = docs[d];
            if (!doc.getElementById('resultSummary') && !doc.getElementById('rowCount')) { continue; }
            // 0.381 실측: 숨은 결과 칸이 두 벌(id·name 같음) — 비어 있지 않은 마지막 값을 쓴다
            function v(id) {
              var els = doc.querySelectorAll('[id="' + id + '"], [name="' + id + '"]');
              var out = '';
              for (var k = 0; k < els.length; k++) {
                var x = ((els[k].tagName === 'INPUT') ? els[k].value : (els[k].textContent || '')).trim();
                if (x) { out = x; }
              }
              return out;
            }
            var errors = [];
            // 검증 표(머리글 … 이력번호 … 비고): 비고 칸이 차 있는 줄 = 오류 줄
            var ts = doc.querySelectorAll('table');
            for (var ti = 0; ti < ts.length && errors.length < 40; ti++) {
              var trs = ts[ti].rows;
              if (!trs || trs.length < 2) { continue; }
              var head = [];
              for (var c = 0; c < trs[0].cells.length; c++) { head.push((trs[0].cells[c].innerText || '').replace(/\s/g, '')); }
              var note = head.indexOf('비고');
              if (note < 0 || head.join('').indexOf('이력번호') < 0) { continue; }
              for (var r = 1; r < trs.length && errors.length < 40; r++) {
                var cell = trs[r].cells[note];
                var memo = cell ? (cell.innerText || '').trim() : '';
                if (memo) { errors.push((trs[r].innerText || '').replace(/\s+/g, ' ').trim().slice(0, 400)); }
              }
            }
            if (errors.length === 0) {
              var rows = doc.querySelectorAll('tr');
              for (var i = 0; i < rows.length && errors.length < 40; i++) {
                var t = (rows[i].innerText || '').replace(/\s+/g, ' ').trim();
                var cls = (rows[i].className || '') + ' ' + (rows[i].getAttribute('style') || '');
                if (t && (t.indexOf('오류') >= 0 || t.indexOf('에러') >= 0 || /error|red/i.test(cls)) && t.length < 400 && !/^전체/.test(t)) { errors.push(t); }
              }
            }
            return JSON.stringify({found: true, summary: v('resultSummary').replace(/\s+/g, ' ').slice(0, 300), rowCount: v('rowCount'), successCount: v('successCount'),
              errorCount: v('errorCount'), totalAmount: v('totalAmount'), totalWeight: v('totalWeight'), errors: errors});
          }
          return JSON.stringify({found: false});
        })();
        """;

    // ─────────────────────────── 진단 ───────────────────────────
    // 프레임별로 주소·요소 수·본문 앞부분·클릭 후보·입력칸·'조회' 단추·기간 달력 상태를 글로 돌려준다.
    public const string Diagnosis = """
        (function(){
          try {
            var frames = [];
            (function collect(w, path){
              var d = null;
              try { d = w.document; } catch (e) { frames.push({path: path, url: '(다른 출처 — 접근 불가)', texts: []}); return; }
              if (!d) { return; }
              var q = function(s){ return d.querySelectorAll(s).length; };
              var counts = { all: q('*'), a: q('a'), button: q('button'), input: q('input'), div: q('div'), li: q('li'), span: q('span'), td: q('td'), canvas: q('canvas') };
              var body = '';
              try { body = (d.body && d.body.innerText ? d.body.innerText : '').replace(/\s+/g, ' ').trim().slice(0, 1200); } catch (e) {}
              var shadow = 0;
              try { var every = d.querySelectorAll('*'); for (var s = 0; s < every.length; s++) { if (every[s].shadowRoot) { shadow++; } } } catch (e) {}
              var texts = [];
              var all = d.querySelectorAll('a, button, input[type=button], input[type=submit], li, span, td, div');
              for (var i = 0; i < all.length && texts.length < 90; i++) {
                var e = all[i];
                if (e.children && e.children.length > 0 && e.tagName !== 'A' && e.tagName !== 'BUTTON') { continue; }
                var t = (e.innerText || e.textContent || e.value || '').replace(/\s+/g, ' ').trim();
                if (t && t.length <= 25 && texts.indexOf(t) < 0) { texts.push(t); }
              }
              // 2026-10-23 조회 칸 맞추기용 — 입력 칸(이름·id·종류·값, 비밀번호 칸은 빼고)과 '조회' 단추의 모양
              var inputs = [];
              var ins = d.querySelectorAll('input, select');
              for (var n = 0; n < ins.length && inputs.length < 60; n++) {
                var el = ins[n];
                if ((el.type || '').toLowerCase() === 'password') { continue; }
                var val = String(el.value || '').slice(0, 30);
                inputs.push((el.tagName || '').toLowerCase() + ':' + (el.type || '') + ' name=' + (el.name || '') + ' id=' + (el.id || '') + ' = ' + val + (el.offsetParent === null ? ' (숨김)' : ''));
              }
              var search = [];
              var cands = d.querySelectorAll('a, button, input[type=button], span');
              for (var m = 0; m < cands.length && search.length < 6; m++) {
                var c = cands[m];
                var ct = (c.innerText || c.textContent || c.value || '').replace(/\s+/g, '');
                if (ct === '조회') { search.push(String(c.outerHTML || '').replace(/\s+/g, ' ').slice(0, 220) + (c.offsetParent === null ? ' (숨김)' : '')); }
              }
              // 0.588 기간 달력 맞추기용 — 조회 함수 앞부분, jQuery 달력 여부, 기간 칸 둘레
              var cal = '';
              try {
                var wj = w.jQuery;
                cal = 'jQuery=' + (wj ? (wj.fn && wj.fn.jquery) : '없음') + ' datepicker=' + (wj && wj.datepicker ? '있음' : '없음');
                var sd = d.getElementById('sdate');
                if (sd) { cal += ' sdate달력=' + (wj && wj(sd).hasClass('hasDatepicker') ? '예' : '아니오'); }
              } catch (e) { cal += ' (오류 ' + e.message + ')'; }
              var u = '';
              try { u = d.location ? d.location.href : ''; } catch (e) { u = '(주소 확인 불가)'; }
              frames.push({path: path, url: u, counts: counts, texts: texts, body: body, shadow: shadow, inputs: inputs, search: search, cal: cal});
              for (var k = 0; k < w.frames.length; k++) { try { collect(w.frames[k], path + '>' + k); } catch (e) {} }
            })(window, 'top');
            var lines = ['프레임 ' + frames.length + '개'];
            for (var i = 0; i < frames.length; i++) {
              var f = frames[i];
              lines.push('');
              lines.push('[' + f.path + '] ' + (f.url || '(주소 없음)'));
              if (f.counts) {
                lines.push('  요소: 전체=' + f.counts.all + ' a=' + f.counts.a + ' button=' + f.counts.button + ' input=' + f.counts.input
                  + ' div=' + f.counts.div + ' li=' + f.counts.li + ' span=' + f.counts.span + ' td=' + f.counts.td + ' canvas=' + f.counts.canvas + ' shadow=' + (f.shadow || 0));
              }
              if (f.cal) { lines.push('  기간달력: ' + f.cal); }   // 진단 창이 3500자에서 잘려도 보이게 앞쪽에
              lines.push('  본문글자: ' + (f.body ? f.body : '(없음)'));
              lines.push('  클릭후보: ' + (f.texts && f.texts.length ? f.texts.join(' | ') : '(없음)'));
              if (f.inputs && f.inputs.length) { lines.push('  입력칸: ' + f.inputs.join(' ; ')); }
              if (f.search && f.search.length) { lines.push('  조회단추: ' + f.search.join(' ;; ')); }
            }
            return lines.join('\n');
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    // ─────────────────────────── 값을 넣어 만드는 스크립트 ───────────────────────────

    private static string Json(string s) => JsonSerializer.Serialize(s);

    // 글씨가 같은(엄격하지 않으면 비슷한) 보이는 요소를 누른다 — 금지 단추는 건너뛴다.
    public static string ClickByText(string text, bool strict) => $$"""
        (function(){
          try {
            {{Prelude}}
            var want = {{Json(text)}}.replace(/\s/g, '');
            function fire(e, d) {
              var opts = {bubbles: true, cancelable: true, view: window};
              try { e.dispatchEvent(new MouseEvent('mousedown', opts)); } catch (x) {}
              try { e.dispatchEvent(new MouseEvent('mouseup', opts)); } catch (x) {}
              var p = e.parentElement, reached = false;
              function mark() { reached = true; }
              try { if (p) { p.addEventListener('click', mark); } } catch (x) {}
              try { e.click(); } catch (x) {}
              try { if (p) { p.removeEventListener('click', mark); } } catch (x) {}
              try { if (p && !reached && !danger(p, d)) { p.dispatchEvent(new MouseEvent('click', opts)); } } catch (x) {}
            }
            var loose = null, looseDoc = null;
            for (var d = 0; d < docs.length; d++) {
              var els = docs[d].querySelectorAll('a, button, input[type=button], span, li, td, div');
              for (var i = 0; i < els.length; i++) {
                var e = els[i];
                if (e.children && e.children.length > 0 && e.tagName !== 'BUTTON' && e.tagName !== 'A') { continue; }
                var t = (e.innerText || e.textContent || e.value || '').replace(/\s/g, '');
                if (!t || danger(e, docs[d])) { continue; }
                // 2026-10-23 selreria 실측: 숨은 창(매입처 찾기 등)의 '조회'를 먼저 눌러 목록이 안 나왔다 — 보이는 것만
                if (e.offsetParent === null || !e.getClientRects || e.getClientRects().length === 0) { continue; }
                if (t === want) { fire(e, docs[d]); return 'clicked'; }
                if ({{(strict ? "false" : "true")}} && !loose && t.indexOf(want) >= 0 && t.length <= want.length + 8) { loose = e; looseDoc = docs[d]; }
              }
            }
            if (loose) { fire(loose, looseDoc); return 'clicked'; }
            return 'not-found';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Runs a case-sensitive substring test of the raw text against each document's body innerText
    /// and returns '1' on the first hit. The needle keeps its whitespace, unlike in ClickByText, so
    /// its spacing must match the page exactly. A document whose body read throws is skipped.
    /// </summary>
    public static string PageContains(string text) => $$"""
        (function(){
          {{Prelude}}
          for (var d = 0; d < docs.length; d++) {
            try { if (docs[d].body && (docs[d].body.innerText || '').indexOf({{Json(text)}}) >= 0) { return '1'; } } catch (e) {}
          }
          return '0';
        })();
        """;

    /// <summary>
    /// Returns '1' when any collected document's location.href contains the text, tested with
    /// indexOf anywhere in the address, query string included. A document whose location read
    /// throws is skipped.
    /// </summary>
    public static string FrameUrlContains(string text) => $$"""
        (function(){
          {{Prelude}}
          for (var d = 0; d < docs.length; d++) { try { if ((docs[d].location.href || '').indexOf({{Json(text)}}) >= 0) { return '1'; } } catch (e) {} }
          return '0';
        })();
        """;

    // 아이디·비밀번호를 넣고 동의 상자에 체크한 뒤 로그인 단추를 누른다.
    public static string LoginFill(string id, string password, bool agree) => $$"""
        (function(){
          try {
            var docs = [];
            (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
              for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);
            var d = null;
            for (var k = 0; k < docs.length; k++) { if (docs[k].getElementById('userId') && docs[k].getElementById('password')) { d = docs[k]; break; } }
            if (!d) { return 'no-field'; }
            var id = d.getElementById('userId'), pw = d.getElementById('password');
            function setv(el, v){ el.focus(); el.value = v; el.dispatchEvent(new Event('input', {bubbles:true})); el.dispatchEvent(new Event('change', {bubbles:true})); }
            setv(id, {{Json(id)}});
            setv(pw, {{Json(password)}});
            var box = d.getElementById('agreement');
            if ({{(agree ? "true" : "false")}} && box && !box.checked) { box.click(); if (!box.checked) { box.checked = true; } }
            var btn = d.querySelector('button.login_btn');
            if (!btn) {
              var cands = d.querySelectorAll('button, a, input[type=button]');
              for (var i = 0; i < cands.length; i++) {
                var t = (cands[i].innerText || cands[i].value || '').replace(/\s/g, '');
                if (t === '로그인') { btn = cands[i]; break; }
              }
            }
            if (!btn) { return 'filled-no-button'; }
            btn.click();
            return 'clicked';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Clicks the first link, in document order across all collected documents, whose raw href
    /// attribute (not the resolved URL) contains pathPart and which danger() does not flag. Unlike
    /// ClickByText, it does not check visibility and calls only click(), with no mouse events.
    /// Returns 'clicked', 'not-found', or 'error:' with the message.
    /// </summary>
    public static string ClickByHref(string pathPart) => $$"""
        (function(){
          try {
            {{Prelude}}
            for (var d = 0; d < docs.length; d++) {
              var links = docs[d].querySelectorAll('a[href]');
              for (var i = 0; i < links.length; i++) {
                var h = links[i].getAttribute('href') || '';
                if (h.indexOf({{Json(pathPart)}}) < 0 || danger(links[i], docs[d])) { continue; }
                links[i].click();
                return 'clicked';
              }
            }
            return 'not-found';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Works only on the top document. It sets recordCountPerPage to 100, records the old
    /// sdate/edate values, and then rewrites the other text or hidden inputs before filling the
    /// visible pair. An input named or id'd sdate or edate gets the new date, as 8 digits if it is
    /// hidden. Otherwise, an input that holds an old value (8+ characters) gets the new one with
    /// dashes, and one that holds the old value with separators stripped (exactly 8 digits) gets it
    /// without dashes. When both old values are equal, the first such input takes the start date
    /// and every later one takes the end date. Returns 'set:start~end' only if both visible fields
    /// exist.
    /// </summary>
    public static string SetSearchForm(DateTime from, DateTime to) => $$"""
        (function(){
          try {
            var d = document;
            function fire(el){ el.dispatchEvent(new Event('input', {bubbles:true})); el.dispatchEvent(new Event('change', {bubbles:true})); }
            var per = d.getElementById('recordCountPerPage');
            if (per) { per.value = '100'; fire(per); }
            var pairs = [['sdate', {{Json(from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}}], ['edate', {{Json(to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}}]];
            var n = 0;
            var all = d.querySelectorAll('input');
            var shownEls = pairs.map(function(x){ return d.getElementById(x[0]); });
            // 2026-10-23 selreria 실측: 보이는 칸만 바뀌고 실제 조회는 숨은 칸(기본 기간)으로 돼 0건 —
            //   바꾸기 전 원래 날짜를 먼저 적어 두고, 그 날짜를 가진 칸은 이름과 상관없이 바꾼다(시작·끝 기본값이 같으면 이름으로만)
            var olds = shownEls.map(function(el){ return el ? (el.value || '') : ''; });
            var sameDefault = olds[0] !== '' && olds[0] === olds[1];
            var matched = [];
            var sameSeen = 0;   // 시작·끝 기본값이 같으면 화면 순서대로(앞 = 시작, 뒤 = 끝)
            for (var i = 0; i < all.length; i++) {
              var el = all[i];
              if (shownEls.indexOf(el) >= 0 || (el.type !== 'hidden' && el.type !== 'text')) { continue; }
              var v = el.value || '';
              var nm = (el.name || el.id || '').toLowerCase();
              for (var p = 0; p < pairs.length; p++) {
                var neu = pairs[p][1], neuPlain = neu.replace(/-/g, '');
                var old = olds[p], oldPlain = old.replace(/[-.\/]/g, '');
                // 숨은 칸은 지금 값과 같은 모양으로(2026-10-23 실측: name=sdate 숨은 칸 — '-'가 있으면 그대로, 없으면 숫자만)
                // 0.595 숨은 칸은 늘 사이트 형식(숫자 8자리) — '-'로 보내면 사이트가 '사업장 세션 변경' 오류를 냈다(0.593 실측)
                if (nm === pairs[p][0]) { matched.push([el, el.type === 'hidden' ? neuPlain : neu]); break; }
                var hit = (old.length >= 8 && v === old) ? 'dash' : (oldPlain.length === 8 && v === oldPlain) ? 'plain' : '';
                if (!hit) { continue; }
                var q = sameDefault ? Math.min(sameSeen++, 1) : p;
                var target = pairs[q][1];
                matched.push([el, hit === 'dash' ? target : target.replace(/-/g, '')]);
                break;
              }
            }
            for (var m = 0; m < matched.length; m++) { matched[m][0].value = matched[m][1]; }
            for (var p = 0; p < pairs.length; p++) {
              var shown = shownEls[p];
              if (shown) { shown.removeAttribute('readonly'); shown.value = pairs[p][1]; fire(shown); n++; }
            }
            return n === 2 ? 'set:' + d.getElementById('sdate').value + '~' + d.getElementById('edate').value : 'none';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Returns 'nofield' when the element is missing. It returns 'nojq' unless window.jQuery,
    /// $.datepicker and the field's hasDatepicker class are all present. minDate and maxDate are
    /// cleared before setDate, because setDate clamps a date that falls outside them. The C# month
    /// is lowered by one because JavaScript Date months run 0–11. The internal _selectDate then
    /// runs the picker's select handling, and the field's resulting value is returned after 'jq:'.
    /// </summary>
    public static string PickDate(string id, DateTime date) => $$"""
        (function(){
          try {
            var el = document.getElementById({{Json(id)}});
            if (!el) { return 'nofield'; }
            var $ = window.jQuery;
            if (!$ || !$.datepicker || !$(el).hasClass('hasDatepicker')) { return 'nojq'; }
            // 0.595 selreria 실측(0.594): 처음 연 화면은 달력에 최소 날짜(한 달 전)가 걸려 9/1을 넣어도 9/24로 깎였다 — 막는 날짜를 풀고 넣는다
            try { $(el).datepicker('option', 'minDate', null); $(el).datepicker('option', 'maxDate', null); } catch (e) {}
            $(el).datepicker('setDate', new Date({{date.Year}}, {{date.Month - 1}}, {{date.Day}}));
            try { $.datepicker._selectDate(el); } catch (e) {}
            return 'jq:' + el.value;
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Candidates are up to three following siblings of the field, then every img, button or a
    /// inside the field's parent, so an adjacent trigger is tried first. Hidden candidates and the
    /// field itself are skipped. A candidate that is an img, button or a is used directly,
    /// otherwise its first such descendant is used. mousedown and mouseup are dispatched before
    /// click(). Returns 'none' when there is no field or no usable trigger.
    /// </summary>
    public static string OpenCalendar(string id) => $$"""
        (function(){
          try {
            var el = document.getElementById({{Json(id)}});
            if (!el) { return 'none'; }
            var cands = [];
            for (var s = el.nextElementSibling, k = 0; s && k < 3; s = s.nextElementSibling, k++) { cands.push(s); }
            if (el.parentElement) { cands = cands.concat([].slice.call(el.parentElement.querySelectorAll('img, button, a'))); }
            for (var i = 0; i < cands.length; i++) {
              var c = cands[i];
              if (c === el || c.offsetParent === null) { continue; }
              var t = (c.tagName || '').toUpperCase();
              var target = (t === 'IMG' || t === 'BUTTON' || t === 'A') ? c : c.querySelector('img, button, a');
              if (!target) { continue; }
              ['mousedown', 'mouseup'].forEach(function(n){ target.dispatchEvent(new MouseEvent(n, {bubbles:true, cancelable:true, view:window})); });
              target.click();
              return 'clicked';
            }
            return 'none';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Changes at most one thing per call, so reaching a day can take three calls. The year select
    /// is the first visible select, other than recordCountPerPage, that has an option whose digits
    /// equal the year. num strips non-digits, so an option ending in 년 still matches. The code
    /// climbs from it to the nearest ancestor with 28 or more td cells (a month grid) and takes
    /// another visible 12-option select there as the month select. A year or month select that is
    /// off target is switched, and 'changed' is returned. The month is matched by option text,
    /// falling back to index month−1. Only when both already match is a visible td whose text
    /// equals the day clicked, so day 1 never matches 11 or 21.
    /// </summary>
    public static string ClickCalendarDay(DateTime date) => $$"""
        (function(){
          try {
            var y = {{date.Year}}, m = {{date.Month}}, d = {{date.Day}};
            function vis(e){ return e && e.offsetParent !== null; }
            function num(s){ var n = parseInt(String(s || '').replace(/\D/g, ''), 10); return isNaN(n) ? -1 : n; }
            var sels = [].slice.call(document.querySelectorAll('select')).filter(vis);
            var ys = null;
            for (var i = 0; i < sels.length && !ys; i++) {
              if (sels[i].id === 'recordCountPerPage') { continue; }
              for (var o = 0; o < sels[i].options.length; o++) { if (num(sels[i].options[o].text) === y || num(sels[i].options[o].value) === y) { ys = sels[i]; break; } }
            }
            if (!ys) { return 'nocal'; }
            var box = ys.parentElement;
            while (box && box.querySelectorAll('td').length < 28) { box = box.parentElement; }
            if (!box) { return 'nobox'; }
            var ms = null;
            var inBox = [].slice.call(box.querySelectorAll('select')).filter(vis);
            for (var j = 0; j < inBox.length && !ms; j++) { if (inBox[j] !== ys && inBox[j].options.length === 12) { ms = inBox[j]; } }
            function choose(s, idx){ if (idx >= 0 && s.selectedIndex !== idx) { s.selectedIndex = idx; s.dispatchEvent(new Event('change', {bubbles:true})); return true; } return false; }
            var yi = -1;
            for (var a = 0; a < ys.options.length; a++) { if (num(ys.options[a].text) === y || num(ys.options[a].value) === y) { yi = a; break; } }
            if (choose(ys, yi)) { return 'changed'; }
            if (ms) {
              var mi = -1;
              for (var b = 0; b < ms.options.length; b++) { if (num(ms.options[b].text) === m) { mi = b; break; } }
              if (mi < 0) { mi = m - 1; }
              if (choose(ms, mi)) { return 'changed'; }
            }
            var cells = box.querySelectorAll('td');
            for (var c = 0; c < cells.length; c++) {
              var td = cells[c];
              if (!vis(td) || (td.innerText || td.textContent || '').trim() !== String(d)) { continue; }
              var t = td.querySelector('a, button, span') || td;
              ['mousedown', 'mouseup'].forEach(function(n){ t.dispatchEvent(new MouseEvent(n, {bubbles:true, cancelable:true, view:window})); });
              t.click();
              return 'picked';
            }
            return 'noday';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    // 목록의 index번째 상세 보기 링크(fn_searchDetail)를 누른다.
    public static string ClickDetail(int index) => $$"""
        (function(){
          var links = document.querySelectorAll('a[onclick*="fn_searchDetail"]');
          if ({{index}} >= links.length) { return 'not-found'; }
          links[{{index}}].click();
          return 'clicked';
        })();
        """;

    /// <summary>
    /// Only links whose onclick or href contains 'fn_search(' count. The parenthesis keeps
    /// fn_searchDetail links out, since that name is followed by 'Detail(' instead. The page number
    /// is compared as exact stripped text, so page 2 matches '2' but not '12'. Searches the top
    /// document only.
    /// </summary>
    public static string ClickPage(int page) => $$"""
        (function(){
          var els = document.querySelectorAll('a[onclick*="fn_search("], a[href*="fn_search("]');
          for (var i = 0; i < els.length; i++) {
            if ((els[i].innerText || '').replace(/\s/g, '') === '{{page}}') { els[i].click(); return 'clicked'; }
          }
          return 'none';
        })();
        """;

    /// <summary>
    /// Fills a period without knowing the field names. In each collected document in turn, it
    /// gathers enabled, non-hidden inputs whose trimmed value looks like a date: four digits, two,
    /// and two, with an optional -, . or / between each part. The first document that has two or
    /// more such inputs gets its first as the start and its second as the end. shape() keeps the
    /// current style: eight plain digits give undashed output, dotted or slashed values keep dots
    /// or slashes, and anything else gets yyyy-MM-dd. readonly is removed and input and change
    /// events are fired on each field.
    /// </summary>
    public static string SetPeriod(DateTime from, DateTime to) => $$"""
        (function(){
          try {
            {{Prelude}}
            var f = {{Json(from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}}, t = {{Json(to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))}};
            function shape(v, iso) {
              if (/^\d{8}$/.test(v)) { return iso.replace(/-/g, ''); }
              if (/^\d{4}\.\d{2}\.\d{2}$/.test(v)) { return iso.replace(/-/g, '.'); }
              if (/^\d{4}\/\d{2}\/\d{2}$/.test(v)) { return iso.replace(/-/g, '/'); }
              return iso;
            }
            for (var d = 0; d < docs.length; d++) {
              var ins = docs[d].querySelectorAll('input');
              var hit = [];
              for (var i = 0; i < ins.length; i++) {
                var v = (ins[i].value || '').trim();
                var ty = (ins[i].type || '').toLowerCase();
                if (ty === 'hidden' || ins[i].disabled) { continue; }
                if (/^\d{4}[-.\/]?\d{2}[-.\/]?\d{2}$/.test(v)) { hit.push(ins[i]); }
              }
              if (hit.length >= 2) {
                var pairs = [[hit[0], f], [hit[1], t]];
                for (var p = 0; p < 2; p++) {
                  var el = pairs[p][0];
                  el.removeAttribute('readonly');
                  el.value = shape(el.value.trim(), pairs[p][1]);
                  el.dispatchEvent(new Event('input', {bubbles:true}));
                  el.dispatchEvent(new Event('change', {bubbles:true}));
                }
                return 'set:' + hit[0].value + '~' + hit[1].value;
              }
            }
            return 'none';
          } catch (e) { return 'error:' + e.message; }
        })();
        """;

    /// <summary>
    /// Yields script texts for tests: the Prelude on its own, the constant scripts, and the
    /// generated scripts, each built once with sample arguments.
    /// </summary>
    internal static IEnumerable<string> AllForTest()
    {
        // The Prelude is a bare list of statements. Inside the generated scripts it is spliced
        // into a function, so docs, FORBID_TEXT and danger stay local to each run.
        yield return Prelude;
        // ClickByText only considers leaf elements (a and button may have children) that are
        // visible and that danger() does not flag. FORBID_TEXT is matched by whole-text equality,
        // so '일괄등록(엑셀)' can be clicked while a plain '일괄등록' cannot. fire() sends mousedown and
        // mouseup, then clicks. If a temporary listener shows the click never reached the parent,
        // it also clicks the parent, unless danger() flags the parent.
        yield return ClickByText("일괄등록(엑셀)", strict: true);
        // With strict false and no exact match, the first visible element whose stripped text
        // contains 거래내역 and is at most eight characters longer becomes the fallback. For example,
        // 거래내역조회 has 6 characters against a limit of 4 + 8 = 12. The fallback is clicked only
        // after every document has been scanned, so an exact match found later in any document
        // still wins.
        yield return ClickByText("거래내역", strict: false);
        // Returns '1' if any body text contains 조회 anywhere, including inside a longer word.
        yield return PageContains("조회");
        yield return FrameUrlContains("selectPuchasList");
        yield return IsLoginPage;
        // LoginFill uses the first document that has both the userId and password ids. It writes
        // each value with focus, assignment, and bubbling input and change events. It ticks the
        // agreement box only when agree is true and the box is unchecked, and forces checked if
        // the click left it clear. It then clicks button.login_btn, or else the first button, link
        // or input button whose stripped text is 로그인. Passing the credentials through Json() keeps
        // quotes or backslashes from ending the literal.
        yield return LoginFill("fake-id", "fake-pw", agree: true);
        yield return DashboardText;
        // Returns '1' only if id_confirm has a non-null offsetParent and a computed display other
        // than none in some document. Inside a hidden ancestor, offsetParent is null, so the
        // result is '0'.
        yield return AgreeLayerShown;
        // AgreeAndConfirm acts in the first document that holds both the agreement box and the
        // ____confirm_yes____ element, without checking visibility. It tries click() before
        // forcing checked, clicks yes and returns 'agreed'. If no document has both, it returns
        // 'no-layer'.
        yield return AgreeAndConfirm;
        yield return SetPeriod(new DateTime(2026, 9, 1), new DateTime(2026, 9, 30));
        // Keeps only tables that contain no nested table, from every document. The pieces are
        // joined with newlines and then cut to 3,000,000 characters, so a very long result can end
        // partway through a tag.
        yield return GridTablesHtml;
        // FORBID_CODE tests are case-sensitive apart from [sS]ubmit, so an href segment containing
        // Regist with a capital R does not match fn_register. A link like this is refused only if
        // its text, its id, or an ancestor trips danger().
        yield return ClickByHref("insertSelDelngTrnsmisRegistPage");
        // Unlike SetPeriod, SetSearchForm looks only at the top document and finds the visible
        // fields by their ids.
        yield return SetSearchForm(new DateTime(2026, 9, 1), new DateTime(2026, 9, 30));
        // September is written into the script as month index 8 because of the 0–11 Date months.
        yield return PickDate("sdate", new DateTime(2026, 9, 1));
        yield return OpenCalendar("sdate");
        // Day 1 is picked only from a visible td whose trimmed text is exactly '1'.
        yield return ClickCalendarDay(new DateTime(2026, 9, 1));
        // ListTableHtml checks only the top document, not frames. The header text is the thead's
        // innerText, or the first row's when there is no thead, with whitespace removed. It
        // returns '' when no table qualifies.
        yield return ListTableHtml;
        // Counts fn_searchDetail onclick links in the top document in document order from zero. An
        // index at or past the count returns 'not-found'.
        yield return ClickDetail(0);
        // Searches tables from last to first and skips invisible ones. A wrapper table comes
        // before its nested tables in document order, so the inner detail table is reached before
        // any wrapper. Tables mentioning 매입번호 or 매출번호 are excluded, which keeps the list table and
        // anything wrapping it out.
        yield return LayerTableHtml;
        // CloseLayer also scans backwards in the top document, so the last visible a or button
        // reading exactly 닫기 is the one clicked.
        yield return CloseLayer;
        yield return ClickPage(2);
        // Stops at the first document that has resultSummary or rowCount. Error rows come from any
        // table whose first row has a 비고 cell and mentions 이력번호: each later row with text in that
        // column is taken, with whitespace collapsed and cut to 400 characters. Only if that finds
        // nothing does it fall back to rows containing 오류 or 에러, or whose class or style matches
        // error or red. Those rows must be under 400 characters and must not start with 전체. Both
        // passes stop at 40 errors, and the summary is cut to 300.
        yield return ReadResult;
        // Diagnosis labels frames by path, such as top>0>1. A frame whose document read throws
        // becomes an entry noting that its address is unreadable. For each frame it gathers
        // element and shadow-root counts and the first 1200 body characters. It also collects up
        // to 90 distinct texts of 25 characters or fewer from leaf elements (or a and button), up
        // to 60 input and select descriptions excluding password fields, up to six 조회 controls cut
        // to 220 characters, and the jQuery datepicker state. Any uncaught error returns 'error:'
        // with its message.
        yield return Diagnosis;
    }

    /// <summary>
    /// Completion phrases to look for in page text. Under an exact substring test such as
    /// PageContains, 등록되었습니다 and 등록 되었습니다 are different strings, so each spacing needs its own
    /// entry.
    /// </summary>
    public static readonly string[] SuccessWords =
        { "등록되었습니다", "등록 되었습니다", "정상적으로 등록", "등록이 완료", "저장되었습니다", "처리되었습니다" };
}
