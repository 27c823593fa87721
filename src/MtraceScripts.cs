/*
 * Builds JavaScript expressions for a host to evaluate in a Nexacro page, and reads trace ids from
 * pipe-delimited lines. Each script is an immediately invoked function that returns a string, such
 * as '1'/'0', 'clicked', 'none', JSON or 'error:'-prefixed text, so the caller branches on the
 * text. The login scripts reach their controls through one fixed form path: LoginReady and
 * LoggedIn are polled, and LoginFill acts. The text-clicking scripts pick, among visible
 * div/span/a/button elements whose whitespace-collapsed text matches, the one with the smallest
 * area, and click it through the shared Fire snippet.
 */
namespace JalvaTec;

// MTrace(넥사크로) 화면에 주입하는 스크립트 모음.
internal static class MtraceScripts
{
    /// <summary>
    /// LoginReady and LoginFill both resolve controls through this path, and both wrap the lookup
    /// in try. If any link in the path is missing, the readiness check returns '0' and LoginFill
    /// returns 'error:' plus the message.
    /// </summary>
    private const string Box = "nexacro.getApplication().mainframe.FrameSetMain.loginFrame.form.Login_box.form";

    // 로그인 화면 조립 완료 여부.
    public const string LoginReady =
        "(function(){try{var b=" + Box + ";var el=document.getElementById(b.edtLoginId._unique_id);" +
        "return el&&el.offsetParent!==null?'1':'0';}catch(e){return '0';}})()";

    /// <summary>
    /// A page counts as logged in only when the body text contains the label in the indexOf call.
    /// Any exception also yields '0', so callers can keep polling.
    /// </summary>
    public const string LoggedIn =
        "(function(){try{return (document.body.innerText||'').indexOf('접속연장')>=0?'1':'0';}catch(e){return '0';}})()";

    /// <summary>
    /// This is a JavaScript function declaration spliced into other scripts, not a script of its
    /// own. At the element's centre with button 0, it dispatches pointerdown, mousedown, pointerup,
    /// mouseup and click, in that order. Names starting with 'pointer' use PointerEvent and the
    /// rest use MouseEvent.
    /// </summary>
    private const string Fire =
        "function fire(el){var r=el.getBoundingClientRect();var o={bubbles:true,cancelable:true,clientX:r.left+r.width/2,clientY:r.top+r.height/2,button:0};" +
        "['pointerdown','mousedown','pointerup','mouseup','click'].forEach(function(t){el.dispatchEvent(t.indexOf('pointer')===0?new PointerEvent(t,o):new MouseEvent(t,o));});}";

    /// <summary>
    /// JsonSerializer turns id and pw into quoted JavaScript string literals, so quotes or
    /// backslashes in them cannot break the script. 'clicked' means only that the button's click
    /// was called; success must be checked separately with LoggedIn.
    /// </summary>
    public static string LoginFill(string id, string pw) =>
        "(function(){try{var b=" + Box + ";b.edtLoginId.set_value(" + System.Text.Json.JsonSerializer.Serialize(id) +
        ");b.edtLoginPw.set_value(" + System.Text.Json.JsonSerializer.Serialize(pw) +
        ");b.btnLogin.click();return 'clicked';}catch(e){return 'error:'+e.message;}})()";

    // 비밀번호 변경 안내 전용 — 본문에 "비밀번호"와 "변경" 언급이 없으면 건드리지 않는다.
    public const string SkipPasswordChange =
        "(function(){var body=document.body.innerText||'';if(body.indexOf('비밀번호')<0||body.indexOf('변경')<0)return 'none';" +
        "var re=/^(다음에\\s*(변경(하기)?|하기)?|나중에\\s*(변경(하기)?|하기)?|다음\\s*에\\s*변경하기|\\d+\\s*일\\s*(후|뒤)에?\\s*(변경(하기)?)?)$/;" +
        "var best=null,area=1e12;document.querySelectorAll('div,span,a,button').forEach(function(e){if(e.offsetParent===null)return;" +
        "var s=(e.innerText||'').replace(/\\s+/g,' ').trim();if(!re.test(s))return;var r=e.getBoundingClientRect();var a=r.width*r.height;if(a>0&&a<area){area=a;best=e;}});" +
        "if(!best)return 'none';" + Fire + "fire(best);return 'skipped';})()";

    // 메인프레임과 팝업 프레임의 폼마다 행이 있는 넥사크로 Dataset 을 JSON 으로 덤프한다.
    public const string DatasetDump =
        "(function(){try{var app=nexacro.getApplication();var out=[];var seen=[];" +
        "function rowsOf(ds){var cols=[];for(var c=0;c<ds.getColCount();c++)cols.push(ds.getColID(c));" +
        "var rows=[];var n=Math.min(ds.getRowCount(),2000);for(var r=0;r<n;r++){var o=[];" +
        "for(var k=0;k<cols.length;k++){var v=ds.getColumn(r,cols[k]);o.push(v==null?'':String(v));}rows.push(o);}" +
        "return {name:String(ds.name||ds.id||''),cols:cols,rows:rows};}" +
        "function walkForm(f,depth){if(!f||depth>10||seen.indexOf(f)>=0)return;seen.push(f);" +
        "var took=[];function take(o){if(o&&took.indexOf(o)<0&&typeof o.getRowCount==='function'&&typeof o.getColCount==='function'&&typeof o.getColID==='function'&&o.getRowCount()>0){took.push(o);out.push(rowsOf(o));}}" +
        "try{var objs=f.objects;if(objs){for(var i=0;i<objs.length;i++)take(objs[i]);}}catch(e){}" +
        "try{var fa=f.all;if(fa){for(var q=0;q<fa.length;q++)take(fa[q]);}}catch(e){}" +
        "try{var comps=f.components;if(comps){for(var j=0;j<comps.length;j++){var cp=comps[j];if(cp&&cp.form)walkForm(cp.form,depth+1);}}}catch(e){}}" +
        "function walkFrame(fr,depth){if(!fr||depth>10)return;" +
        "try{if(fr.form)walkForm(fr.form,depth+1);}catch(e){}" +
        "try{var fs=fr.frames;if(fs){for(var k=0;k<fs.length;k++)walkFrame(fs[k],depth+1);}}catch(e){}" +
        "try{var all=fr.all;if(all){for(var m=0;m<all.length;m++){var x=all[m];if(x&&x.form)walkForm(x.form,depth+1);if(x&&x.frames)walkFrame(x,depth+1);}}}catch(e){}}" +
        "walkFrame(app.mainframe,0);" +
        "try{var pops=nexacro.getPopupFrames();if(pops){for(var p=0;p<pops.length;p++)walkFrame(pops[p],0);}}catch(e){}" +
        "return JSON.stringify(out);}catch(e){return 'error:'+e.message;}})()";

    /// <summary>
    /// Returns the URL, a newline, then body text with runs of blank lines collapsed and cut to
    /// 3000 characters. Unlike the other scripts it has no try, so a failure surfaces to the host.
    /// </summary>
    public const string Diagnosis =
        "(function(){return location.href+'\\n'+(document.body.innerText||'').replace(/\\n{2,}/g,'\\n').slice(0,3000);})()";

    // 첫 trace_id: P1 파일은 5번째 칸(비었으면 4번째 칸), 그 밖의 파일은 2번째 칸.
    public static bool IsPorkFile(string firstLine) => firstLine.StartsWith("P1|", System.StringComparison.Ordinal);

    /// <summary>
    /// This is the rule stated above in code: the column depends on whether the line starts with
    /// "P1|".
    /// </summary>
    public static string FirstTraceOf(string firstLine)
    {
        // Split keeps empty fields, so columns stay at fixed positions even when values are blank.
        var c = firstLine.Split('|');
        // For "P1|a|b|c||", c[4] is empty, so the result falls back to "c". For "P1|a|b|c| 456 "
        // it returns "456". With fewer than four columns it returns "".
        if (IsPorkFile(firstLine)) return c.Length > 4 && c[4].Trim().Length > 0 ? c[4].Trim() : (c.Length > 3 ? c[3].Trim() : "");
        // "X| ABC |y" gives "ABC", and a line with no '|' gives "".
        return c.Length > 1 ? c[1].Trim() : "";
    }

    /// <summary>
    /// Needs an exact match after whitespace collapsing. Picking the smallest positive area favours
    /// the innermost element, since its wrappers often share the same innerText. The 1e12 start
    /// value lets any real element win. Unlike ClickTopText, it does not check whether another
    /// element covers the target.
    /// </summary>
    public static string ClickText(string text) =>
        "(function(t){var best=null,area=1e12;document.querySelectorAll('div,span,a,button').forEach(function(e){if(e.offsetParent===null)return;" +
        "var s=(e.innerText||'').replace(/\\s+/g,' ').trim();if(s!==t)return;var r=e.getBoundingClientRect();var a=r.width*r.height;if(a>0&&a<area){area=a;best=e;}});" +
        "if(!best)return 'none';" + Fire + "fire(best);return 'clicked';})(" + System.Text.Json.JsonSerializer.Serialize(text) + ")";

    // 텍스트가 일치하는 가장 좁은 요소의 중심 좌표("x,y")를 돌려준다 — 셸이 진짜 좌클릭을 보낼 때 쓴다.
    public static string CenterOfText(string text) =>
        "(function(t){var best=null,area=1e12;document.querySelectorAll('div,span,a,button').forEach(function(e){if(e.offsetParent===null)return;" +
        "var s=(e.innerText||'').replace(/\\s+/g,' ').trim();if(s!==t)return;var r=e.getBoundingClientRect();var a=r.width*r.height;if(a>0&&a<area){area=a;best=e;}});" +
        "if(!best)return '';var r=best.getBoundingClientRect();return (r.left+r.width/2)+','+(r.top+r.height/2);})(" + System.Text.Json.JsonSerializer.Serialize(text) + ")";

    // 텍스트(또는 /정규식/)가 일치하고 중심점에서 다른 요소에 가려지지 않은 요소 중
    // 가장 좁은 것을 골라 포인터·마우스 이벤트로 클릭한다.
    public static string ClickTopText(string textOrRegex) =>
        "(function(t){var re=null;if(t.length>2&&t[0]==='/'&&t[t.length-1]==='/'){re=new RegExp(t.slice(1,-1));}" +
        "var best=null,area=1e12;document.querySelectorAll('div,span,a,button').forEach(function(e){if(e.offsetParent===null)return;" +
        "var s=(e.innerText||'').replace(/\\s+/g,' ').trim();if(re?!re.test(s):s!==t)return;var r=e.getBoundingClientRect();if(r.width<=0||r.height<=0)return;" +
        "var top=document.elementFromPoint(r.left+r.width/2,r.top+r.height/2);if(!top||!(top===e||e.contains(top)||top.contains(e)))return;" +
        "var a=r.width*r.height;if(a<area){area=a;best=e;}});" +
        "if(!best)return 'none';" + Fire + "fire(best);return 'clicked';})(" + System.Text.Json.JsonSerializer.Serialize(textOrRegex) + ")";
}
