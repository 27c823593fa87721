/*
 * Runs a small HTTP server inside the desktop program. It lets phones on the same network keep the
 * ledger, look up records, send receipt photos and scans, and open per-partner links, all backed
 * by AppDb. TryStart binds an HttpListener and starts one background thread running Loop. Loop
 * passes each request, one at a time, to Handle, which routes on the first path segment. The
 * routes are static phone pages, PIN-guarded JSON under /api, token pages under /s, /o and /c,
 * form pages /u and /m, and the HHT channel. The static fields _listener, _db, Port and
 * ListenScope are shared by every handler and by the URL builders. TryStart must succeed before
 * BaseUrl and the link methods return addresses a phone can open.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace JalvaTec;

internal static class WebShareService
{
    // 사장님 폰 웹 장부(매출·매입·수금·지급 입력과 조회). 같은 PIN 인증으로 /api/* 를 호출한다.
    private const string OwnerAppHtml = """
<!doctype html><html lang='ko'><head><meta charset='utf-8'>
<meta name='viewport' content='width=device-width, initial-scale=1'>
<title>바로장부</title>
<style>
html { touch-action: manipulation; }
:root{--blue:#2563EB;--blueD:#1D4ED8;--red:#DC2626;--green:#059669;--purple:#7C3AED;--ink:#0F172A;--sub:#64748B;--bg:#F1F5F9;--line:#E2E8F0;--card:#fff}
*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}
body{margin:0;font-family:-apple-system,'Malgun Gothic','맑은 고딕',sans-serif;background:var(--bg);color:var(--ink)}
#wrap{max-width:480px;margin:0 auto;min-height:100vh;display:flex;flex-direction:column}
header{position:sticky;top:0;z-index:10;background:var(--card);border-bottom:1px solid var(--line);display:flex;align-items:center;height:52px;padding:0 6px}
header .hbtn{width:44px;height:44px;border:0;background:none;font-size:20px;color:var(--ink)}
header .htitle{flex:1;text-align:center;font-size:17px;font-weight:700}
#view{flex:1;padding:14px 14px 90px}
.card{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:14px;margin-bottom:12px}
.tiles{display:grid;grid-template-columns:1fr 1fr;gap:10px}
.tile{border:0;border-radius:14px;padding:18px 6px;font-size:16.5px;font-weight:700;color:#fff;display:flex;flex-direction:column;align-items:center;gap:6px}
.tile .ti{font-size:26px}
.tiles3{display:grid;grid-template-columns:1fr 1fr 1fr;gap:10px;margin-top:10px}
.tile2{border:1px solid var(--line);border-radius:14px;background:var(--card);padding:14px 4px;font-size:14px;font-weight:700;color:var(--ink);display:flex;flex-direction:column;align-items:center;gap:5px}
.tile2 .ti{font-size:22px}
.sumBig{font-size:26px;font-weight:800;color:var(--blueD)}
.sumRow{display:flex;justify-content:space-between;color:var(--sub);font-size:13.5px;margin-top:6px}
.sumRow b{color:var(--ink)}
input,textarea{width:100%;padding:13px 12px;border:1.5px solid #CBD5E1;border-radius:10px;font-size:16px;background:#fff;color:var(--ink)}
input:focus,textarea:focus{outline:none;border-color:var(--blue)}
label{display:block;font-size:13px;font-weight:700;color:var(--sub);margin:12px 0 5px}
.btn{width:100%;border:0;border-radius:12px;padding:15px;font-size:17px;font-weight:700;color:#fff;background:var(--blue)}
.btn.green{background:var(--green)} .btn.red{background:var(--red)} .btn.purple{background:var(--purple)}
.btn.ghost{background:#fff;color:var(--ink);border:1.5px solid #CBD5E1}
.btn:disabled{opacity:.45}
.list{background:var(--card);border:1px solid var(--line);border-radius:14px;overflow:hidden}
.row{display:flex;align-items:center;gap:10px;padding:13px 14px;border-bottom:1px solid var(--line);background:none;width:100%;border-left:0;border-right:0;border-top:0;font-size:15.5px;text-align:left;color:var(--ink)}
.row:last-child{border-bottom:0}
.row .grow{flex:1;min-width:0}
.row .nm{font-weight:700;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.row .sb{color:var(--sub);font-size:12.5px;margin-top:2px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.row .amt{font-weight:800;white-space:nowrap}
.chipbar{display:flex;gap:7px;overflow-x:auto;padding:4px 0 6px;-webkit-overflow-scrolling:touch}
.chip{flex:0 0 auto;border:1px solid #BFDBFE;background:#EFF6FF;color:var(--blueD);border-radius:18px;padding:9px 13px;font-size:14px;font-weight:600}
.chip.on,.chip:active{background:var(--blue);color:#fff}
.tabs{display:flex;background:#E2E8F0;border-radius:11px;padding:3px;margin-bottom:12px}
.tabs button{flex:1;border:0;border-radius:9px;padding:9px 0;font-size:14.5px;font-weight:700;background:none;color:var(--sub)}
.tabs button.on{background:#fff;color:var(--ink);box-shadow:0 1px 3px rgba(0,0,0,.12)}
.selP{display:flex;align-items:center;gap:10px;background:#EFF6FF;border:1.5px solid #BFDBFE;border-radius:12px;padding:12px 14px}
.selP .nm{flex:1;font-weight:800;font-size:16.5px;color:var(--blueD)}
.selP button{border:0;background:none;color:var(--sub);font-size:13.5px;font-weight:700;text-decoration:underline}
.line{background:var(--card);border:1px solid var(--line);border-radius:12px;padding:11px 12px;margin-bottom:8px}
.line .top{display:flex;align-items:center;gap:8px}
.line .top .nm{flex:1;font-weight:700;font-size:15.5px;min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.line .top .del{border:0;background:none;color:#94A3B8;font-size:17px;padding:2px 4px}
.line .bot{display:flex;align-items:center;gap:8px;margin-top:9px}
.step{display:flex;align-items:center;border:1.5px solid #CBD5E1;border-radius:10px;overflow:hidden}
.step button{width:38px;height:38px;border:0;background:#F8FAFC;font-size:19px;font-weight:700;color:var(--ink)}
.step .q{width:52px;text-align:center;font-size:16px;font-weight:700;border:0;padding:0}
.line .unit{color:var(--sub);font-size:13.5px;width:34px}
.line .pr{flex:1;text-align:right;font-size:15.5px;font-weight:600;padding:8px 10px}
.line .am{width:86px;text-align:right;font-weight:800;font-size:15px}
#bottom{position:fixed;bottom:0;left:0;right:0;z-index:20;background:var(--card);border-top:1px solid var(--line);padding:10px 14px calc(10px + env(safe-area-inset-bottom))}
#bottom .in{max-width:452px;margin:0 auto;display:flex;align-items:center;gap:12px}
#bottom .tot{flex:1;font-size:15px;color:var(--sub)} #bottom .tot b{display:block;font-size:20px;color:var(--ink)}
#bottom .btn{width:150px;padding:13px}
.ovl{position:fixed;inset:0;background:rgba(15,23,42,.5);z-index:50;display:flex;align-items:center;justify-content:center;padding:24px}
.ovl .card{width:100%;max-width:360px;text-align:center;margin:0}
.big{font-size:44px;margin:6px 0}
.muted{color:var(--sub);font-size:13px}
.badge{display:inline-block;border-radius:8px;padding:2px 8px;font-size:12px;font-weight:700}
.badge.sale{background:#DBEAFE;color:var(--blueD)} .badge.buy{background:#FEE2E2;color:var(--red)}
.due{color:var(--red);font-weight:800} .clear{color:var(--green);font-weight:800}
.empty{text-align:center;color:var(--sub);padding:26px 8px;font-size:14px}
.metaRow{display:flex;gap:8px} .metaRow>div{flex:1}
a.tel{color:var(--blueD);text-decoration:none;font-weight:700}
</style></head><body><div id='wrap'>
<header id='hdr' style='display:none'>
<button class='hbtn' id='btnBack'>←</button>
<div class='htitle' id='hTitle'></div>
<button class='hbtn' id='btnHome'>🏠</button>
</header>
<div id='view'></div>
<div id='bottom' style='display:none'></div>
</div>
<script>
'use strict';
var S = { pin: sessionStorage.getItem('bjb_pin') || '', stack: [], company: '' };
var V = document.getElementById('view'), HDR = document.getElementById('hdr'),
    HT = document.getElementById('hTitle'), BOT = document.getElementById('bottom');
function esc(s){ return (s==null?'':String(s)).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/\"/g,'&quot;').replace(/'/g,'&#39;'); }
function fmt(n){ return (Math.round(Number(n)||0)).toString().replace(/\B(?=(\d{3})+(?!\d))/g, ','); }
function num(s){ return Number(String(s).replace(/[^\d.-]/g, '')) || 0; }
function today(){ var d=new Date(); return d.getFullYear()+'-'+('0'+(d.getMonth()+1)).slice(-2)+'-'+('0'+d.getDate()).slice(-2); }
function api(path, opts){
  opts = opts || {};
  opts.headers = Object.assign({'X-Pin': S.pin}, opts.headers||{});
  return fetch('/api/'+path, opts).then(function(r){
    if(r.status===401){ S.pin=''; sessionStorage.removeItem('bjb_pin'); go(vLogin, true); throw new Error('pin'); }
    return r.json().then(function(j){ if(!r.ok){ throw new Error(j.message||'오류'); } return j; });
  });
}
function debounce(fn, ms){ var t; return function(){ var a=arguments,c=this; clearTimeout(t); t=setTimeout(function(){ fn.apply(c,a); }, ms||250); }; }
function go(fn, reset){ if(reset){ S.stack=[]; } S.stack.push(fn); fn(); window.scrollTo(0,0); }
function back(){ if(S.stack.length>1){ S.stack.pop(); S.stack[S.stack.length-1](); } else { go(vHome, true); } }
document.getElementById('btnBack').onclick = back;
document.getElementById('btnHome').onclick = function(){ go(vHome, true); };
function setChrome(title, showHdr){ HDR.style.display = showHdr===false?'none':'flex'; HT.textContent = title||''; BOT.style.display='none'; BOT.innerHTML=''; }
function toast(html){ var d=document.createElement('div'); d.className='ovl'; d.innerHTML="<div class='card'>"+html+"</div>"; d.addEventListener('click',function(e){ if(e.target===d){ d.remove(); } }); document.body.appendChild(d); return d; }

/* ── 로그인 ── */
function vLogin(){
  setChrome('', false);
  V.innerHTML = "<div style='padding:56px 10px 0;text-align:center'>"+
    "<div class='big'>📒</div><h2 style='margin:4px 0 2px'>바로장부</h2><div class='muted'>사장님 웹 장부</div>"+
    "<div class='card' style='margin-top:22px;text-align:left'><label>관리자 PIN</label>"+
    "<input id='pin' type='password' inputmode='numeric' placeholder='PC 환경설정의 관리자 PIN'>"+
    "<div id='pinMsg' style='color:var(--red);font-size:13px;font-weight:700;min-height:18px;margin-top:6px'></div>"+
    "<button class='btn' id='btnLogin'>들어가기</button></div></div>";
  var input = document.getElementById('pin');
  function tryLogin(){
    S.pin = input.value.trim();
    api('ping').then(function(j){ sessionStorage.setItem('bjb_pin', S.pin); S.company=j.company||''; S.phone=j.phone||''; go(vHome, true); })
      .catch(function(e){ if(e.message!=='pin'){ document.getElementById('pinMsg').textContent = e.message; } else { document.getElementById('pinMsg').textContent='PIN이 올바르지 않습니다.'; } });
  }
  document.getElementById('btnLogin').onclick = tryLogin;
  input.addEventListener('keydown', function(e){ if(e.key==='Enter'){ tryLogin(); } });
  input.focus();
}

/* ── 홈 ── */
function vHome(){
  setChrome(S.company || '바로장부');
  V.innerHTML = "<div class='card' id='sum'><div class='muted'>불러오는 중…</div></div>"+
    "<div class='tiles'>"+
    "<button class='tile' style='background:var(--blue)' onclick='go(function(){vTx(\"sale\")})'><span class='ti'>🧾</span>매출 입력</button>"+
    "<button class='tile' style='background:var(--red)' onclick='go(function(){vTx(\"purchase\")})'><span class='ti'>📦</span>매입 입력</button>"+
    "<button class='tile' style='background:var(--green)' onclick='go(function(){vPay(\"수금\")})'><span class='ti'>💰</span>수금</button>"+
    "<button class='tile' style='background:var(--purple)' onclick='go(function(){vPay(\"지급\")})'><span class='ti'>💸</span>지급</button>"+
    "</div><div class='tiles3'>"+
    "<button class='tile2' onclick='go(vLedger)'><span class='ti'>📒</span>거래내역</button>"+
    "<button class='tile2' onclick='go(vPartners)'><span class='ti'>👥</span>거래처</button>"+
    "<button class='tile2' onclick='go(vProducts)'><span class='ti'>🥬</span>품목</button>"+
    "</div><a class='btn ghost' style='display:block;margin-top:12px;text-align:center;text-decoration:none' href='/hygiene'>오늘 위생점검</a>"+
    (S.phone ? "<a class='btn ghost' style='display:block;text-align:center;text-decoration:none;margin-top:12px' href='"+esc(S.phone)+"'>📷 사진·글 보내기 (바로장부 폰)</a>" : "");
  api('summary').then(function(s){
    document.getElementById('sum').innerHTML =
      "<div class='muted'>"+esc(s.date)+" 오늘 매출</div><div class='sumBig'>"+fmt(s.todaySale)+"원 <span style='font-size:14px;color:var(--sub);font-weight:600'>("+s.todaySaleCount+"건)</span></div>"+
      "<div class='sumRow'><span>오늘 매입 <b>"+fmt(s.todayPurchase)+"원</b></span><span>오늘 수금 <b>"+fmt(s.todayCollected)+"원</b></span></div>"+
      "<div class='sumRow'><span>이번 달 매출 <b>"+fmt(s.monthSale)+"원</b></span>"+(s.pendingOrders>0?"<span style='color:var(--red);font-weight:700'>새 주문 "+s.pendingOrders+"건 (PC 주문함)</span>":"")+"</div>";
  }).catch(function(){});
}

/* ── 거래처 선택 공통 ── */
function partnerPicker(host, kind, onPick){
  // 2026-11-02 처음부터 거래처 목록(최근 거래 순) — 일일이 타이핑하지 않게, 이름 일부·초성(ㄱㄴ)으로 좁히기(사장님)
  host.innerHTML = "<input id='pq' placeholder='이름 일부나 초성(예: ㄱㄴ)으로 찾기'>"+
    "<div class='list' id='pl' style='margin-top:8px'><div class='empty'>불러오는 중…</div></div>";
  var pq = document.getElementById('pq'), pl = document.getElementById('pl');
  var search = debounce(function(){
    var q = pq.value.trim();
    api('partners?kind='+kind+'&q='+encodeURIComponent(q)).then(function(rows){
      if(!rows.length && !q){ pl.innerHTML = "<div class='empty'>등록된 거래처가 없습니다<br><span class='muted'>신규 등록은 PC에서 해주세요</span></div>"; return; }
      if(!rows.length){ pl.innerHTML = "<div class='empty'>'"+esc(q)+"' 거래처가 없습니다<br><span class='muted'>신규 등록은 PC에서 해주세요</span></div>"; return; }
      pl.innerHTML = rows.map(function(p, i){
        return "<button class='row' data-i='"+i+"'><span class='grow'><span class='nm'>"+esc(p.name)+"</span>"+(p.phone?"<div class='sb'>"+esc(p.phone)+"</div>":"")+"</span><span style='color:var(--sub)'>›</span></button>";
      }).join('');
      Array.prototype.forEach.call(pl.querySelectorAll('.row'), function(b){
        b.onclick = function(){ onPick(rows[Number(b.getAttribute('data-i'))]); };
      });
    });
  });
  pq.addEventListener('input', search);
  search();   // 목록 먼저 — 글자판이 바로 올라와 목록을 가리지 않게 칸에 초점을 주지 않는다
}

/* ── 매출/매입 입력 ── */
function vTx(kind){
  var isSale = kind==='sale';
  setChrome(isSale?'🧾 매출 입력':'📦 매입 입력');
  var st = { partner:null, lines:[], date:today(), memo:'' };

  function render(){
    if(!st.partner){
      V.innerHTML = "<label>"+(isSale?'어느 거래처에 팔았나요?':'어느 매입처에서 샀나요?')+"</label><div id='pp'></div>";
      partnerPicker(document.getElementById('pp'), kind, function(p){ st.partner=p; render(); loadQuick(); });
      BOT.style.display='none';
      return;
    }
    var linesHtml = st.lines.map(function(l, i){
      return "<div class='line'><div class='top'><span class='nm'>"+esc(l.name)+(l.spec?" <span class='muted'>"+esc(l.spec)+"</span>":"")+(l.productId?"":" <span class='badge buy'>신규?</span>")+"</span>"+
        "<button class='del' data-i='"+i+"'>✕</button></div>"+
        "<div class='bot'><span class='step'><button data-a='-' data-i='"+i+"'>−</button><input class='q' data-i='"+i+"' inputmode='decimal' value='"+l.qty+"'><button data-a='+' data-i='"+i+"'>＋</button></span>"+
        "<span class='unit'>"+esc(l.unit)+"</span>"+
        "<input class='pr' data-i='"+i+"' inputmode='numeric' value='"+fmt(l.price)+"'>"+
        "<span class='am'>"+fmt(l.qty*l.price)+"</span></div></div>";
    }).join('');
    V.innerHTML =
      "<div class='selP'><span class='nm'>"+esc(st.partner.name)+"</span><button id='chgP'>변경</button></div>"+
      "<label>품목 담기</label><input id='iq' placeholder='품목 이름 검색 → 눌러서 담기'>"+
      "<div class='list' id='il' style='margin-top:6px;display:none'></div>"+
      "<div class='chipbar' id='quick'></div>"+
      "<div id='lines' style='margin-top:6px'>"+(st.lines.length?linesHtml:"<div class='empty'>위에서 품목을 검색하거나<br>자주 담는 품목을 눌러 담아주세요</div>")+"</div>"+
      "<div class='metaRow'><div><label>날짜</label><input id='dt' type='date' value='"+st.date+"'></div>"+
      "<div><label>메모 (선택)</label><input id='mm' value='"+esc(st.memo)+"' placeholder='예: 오전 배송'></div></div>";
    document.getElementById('chgP').onclick = function(){ st.partner=null; render(); };
    document.getElementById('dt').onchange = function(){ st.date=this.value; };
    document.getElementById('mm').oninput = function(){ st.memo=this.value; };

    var iq = document.getElementById('iq'), il = document.getElementById('il');
    var isearch = debounce(function(){
      var q = iq.value.trim();
      if(!q){ il.style.display='none'; return; }
      api('products?kind='+kind+'&partnerId='+st.partner.id+'&q='+encodeURIComponent(q)).then(function(rows){
        il.style.display='block';
        il.innerHTML = rows.length ? rows.map(function(p,i){
          return "<button class='row' data-i='"+i+"'><span class='grow'><span class='nm'>"+esc(p.name)+"</span><div class='sb'>"+esc([p.origin,p.spec,p.unit].filter(Boolean).join(' · '))+"</div></span><span class='amt'>"+fmt(p.price)+"원</span></button>";
        }).join('') : "<button class='row' id='addRaw'><span class='grow'><span class='nm'>＋ '"+esc(q)+"' 그대로 담기</span><div class='sb'>등록 안 된 품목 — 이름 그대로 저장됩니다</div></span></button>";
        Array.prototype.forEach.call(il.querySelectorAll('.row[data-i]'), function(b){
          b.onclick = function(){ addLine(rows[Number(b.getAttribute('data-i'))]); iq.value=''; il.style.display='none'; };
        });
        var raw = document.getElementById('addRaw');
        if(raw){ raw.onclick = function(){ addLine({id:0,name:q,spec:'',unit:'개',price:0}); iq.value=''; il.style.display='none'; }; }
      });
    });
    iq.addEventListener('input', isearch);

    Array.prototype.forEach.call(V.querySelectorAll('.del'), function(b){
      b.onclick = function(){ st.lines.splice(Number(b.getAttribute('data-i')),1); render(); };
    });
    Array.prototype.forEach.call(V.querySelectorAll('.step button'), function(b){
      b.onclick = function(){
        var l = st.lines[Number(b.getAttribute('data-i'))];
        l.qty = Math.max(0, l.qty + (b.getAttribute('data-a')==='+'?1:-1));
        render();
      };
    });
    Array.prototype.forEach.call(V.querySelectorAll('input.q'), function(inp){
      inp.onchange = function(){ st.lines[Number(inp.getAttribute('data-i'))].qty = Math.max(0, num(inp.value)); render(); };
    });
    Array.prototype.forEach.call(V.querySelectorAll('input.pr'), function(inp){
      inp.onchange = function(){ st.lines[Number(inp.getAttribute('data-i'))].price = Math.max(0, num(inp.value)); render(); };
    });
    renderBottom();
    loadQuick();
  }

  function loadQuick(){
    var quick = document.getElementById('quick');
    if(!quick || !st.partner){ return; }
    api('products?kind='+kind+'&partnerId='+st.partner.id+'&q=').then(function(rows){
      quick.innerHTML = rows.slice(0,10).map(function(p,i){ return "<button class='chip' data-i='"+i+"'>"+esc(p.name)+"</button>"; }).join('');
      Array.prototype.forEach.call(quick.querySelectorAll('.chip'), function(b){
        b.onclick = function(){ addLine(rows[Number(b.getAttribute('data-i'))]); };
      });
    }).catch(function(){});
  }

  function addLine(p){
    for(var i=0;i<st.lines.length;i++){
      if(st.lines[i].productId===p.id && st.lines[i].name===p.name){ st.lines[i].qty += 1; render(); return; }
    }
    st.lines.push({ productId:p.id||0, name:p.name, spec:p.spec||'', unit:p.unit||'개', qty:1, price:p.price||0 });
    render();
  }

  function renderBottom(){
    var total = st.lines.reduce(function(a,l){ return a + l.qty*l.price; }, 0);
    var n = st.lines.filter(function(l){ return l.qty>0; }).length;
    BOT.style.display='block';
    BOT.innerHTML = "<div class='in'><div class='tot'>품목 "+n+"건<b>"+fmt(total)+"원</b></div>"+
      "<button class='btn "+(isSale?'':'red')+"' id='save' "+(n?'':'disabled')+">저장</button></div>";
    document.getElementById('save').onclick = function(){
      this.disabled = true;
      api('tx', { method:'POST', body: JSON.stringify({ kind:kind, partnerId:st.partner.id, date:st.date, memo:st.memo,
        lines: st.lines.filter(function(l){ return l.qty>0; }) }) })
      .then(function(r){
        var d = toast("<div class='big'>✅</div><h3 style='margin:0 0 4px'>"+(isSale?'매출':'매입')+" 저장 완료</h3>"+
          "<div>"+esc(st.partner.name)+" · 품목 "+r.count+"건</div><div class='sumBig' style='margin:8px 0'>"+fmt(r.total)+"원</div>"+
          "<button class='btn' id='more' style='margin-top:6px'>➕ 이어서 입력</button>"+
          "<button class='btn ghost' id='home2' style='margin-top:8px'>홈으로</button>");
        d.querySelector('#more').onclick = function(){ d.remove(); st.lines=[]; st.memo=''; st.partner=null; render(); };
        d.querySelector('#home2').onclick = function(){ d.remove(); go(vHome, true); };
      })
      .catch(function(e){ alert('저장 실패: '+e.message); document.getElementById('save').disabled=false; });
    };
  }
  render();
}

/* ── 수금/지급 ── */
function vPay(payKind){
  var isIn = payKind==='수금';
  setChrome(isIn?'💰 수금 입력':'💸 지급 입력');
  var st = { partner:null, amount:0, date:today(), memo:'' };
  function render(){
    if(!st.partner){
      V.innerHTML = "<label>"+(isIn?'누구에게 돈을 받았나요? (매출처)':'누구에게 돈을 줬나요? (매입처)')+"</label><div id='pp'></div>";
      partnerPicker(document.getElementById('pp'), isIn?'sale':'purchase', function(p){ st.partner=p; render(); });
      BOT.style.display='none';
      return;
    }
    V.innerHTML = "<div class='selP'><span class='nm'>"+esc(st.partner.name)+"</span><button id='chgP'>변경</button></div>"+
      "<label>금액 (원)</label><input id='am' inputmode='numeric' placeholder='예: 150,000' value='"+(st.amount?fmt(st.amount):'')+"' style='font-size:22px;font-weight:800;text-align:right'>"+
      "<div class='chipbar'>"+[10000,50000,100000,500000,1000000].map(function(v){ return "<button class='chip' data-v='"+v+"'>+"+fmt(v)+"</button>"; }).join('')+"</div>"+
      "<div class='metaRow'><div><label>날짜</label><input id='dt' type='date' value='"+st.date+"'></div>"+
      "<div><label>메모 (선택)</label><input id='mm' value='"+esc(st.memo)+"'></div></div>";
    var am = document.getElementById('am');
    am.oninput = function(){ st.amount = num(am.value); };
    am.onblur = function(){ am.value = st.amount?fmt(st.amount):''; renderBottom(); };
    Array.prototype.forEach.call(V.querySelectorAll('.chip'), function(b){
      b.onclick = function(){ st.amount += Number(b.getAttribute('data-v')); am.value = fmt(st.amount); renderBottom(); };
    });
    document.getElementById('chgP').onclick = function(){ st.partner=null; render(); };
    document.getElementById('dt').onchange = function(){ st.date=this.value; };
    document.getElementById('mm').oninput = function(){ st.memo=this.value; };
    renderBottom();
    am.focus();
  }
  function renderBottom(){
    BOT.style.display='block';
    BOT.innerHTML = "<div class='in'><div class='tot'>"+payKind+" 금액<b>"+fmt(st.amount)+"원</b></div>"+
      "<button class='btn "+(isIn?'green':'purple')+"' id='save' "+(st.amount>0?'':'disabled')+">저장</button></div>";
    document.getElementById('save').onclick = function(){
      this.disabled = true;
      st.amount = num(document.getElementById('am').value) || st.amount;
      api('pay', { method:'POST', body: JSON.stringify({ payKind:payKind, partnerId:st.partner.id, amount:st.amount, date:st.date, memo:st.memo }) })
      .then(function(r){
        var d = toast("<div class='big'>✅</div><h3 style='margin:0 0 4px'>"+payKind+" 저장 완료</h3><div>"+esc(r.partner)+"</div>"+
          "<div class='sumBig' style='margin:8px 0'>"+fmt(r.amount)+"원</div>"+
          "<button class='btn' id='more' style='margin-top:6px'>➕ 이어서 입력</button>"+
          "<button class='btn ghost' id='home2' style='margin-top:8px'>홈으로</button>");
        d.querySelector('#more').onclick = function(){ d.remove(); st.partner=null; st.amount=0; st.memo=''; render(); };
        d.querySelector('#home2').onclick = function(){ d.remove(); go(vHome, true); };
      })
      .catch(function(e){ alert('저장 실패: '+e.message); document.getElementById('save').disabled=false; });
    };
  }
  render();
}

/* ── 거래내역 조회 ── */
function vLedger(){
  setChrome('📒 거래내역');
  var st = { kind:'sale', preset:'today' };
  function range(){
    var d = new Date(), to = today();
    if(st.preset==='today'){ return [to, to]; }
    if(st.preset==='week'){ var f=new Date(d); f.setDate(d.getDate()-6); return [f.toISOString().slice(0,10), to]; }
    var m = today().slice(0,8)+'01'; return [m, to];
  }
  function render(){
    V.innerHTML = "<div class='tabs'><button id='tS' class='"+(st.kind==='sale'?'on':'')+"'>매출</button><button id='tP' class='"+(st.kind==='purchase'?'on':'')+"'>매입</button></div>"+
      "<div class='chipbar'>"+[['today','오늘'],['week','최근 7일'],['month','이번 달']].map(function(x){ return "<button class='chip "+(st.preset===x[0]?'on':'')+"' data-p='"+x[0]+"'>"+x[1]+"</button>"; }).join('')+"</div>"+
      "<div class='card' id='lsum' style='padding:11px 14px'><span class='muted'>불러오는 중…</span></div>"+
      "<div class='list' id='ll'><div class='empty'>불러오는 중…</div></div>";
    document.getElementById('tS').onclick = function(){ st.kind='sale'; render(); };
    document.getElementById('tP').onclick = function(){ st.kind='purchase'; render(); };
    Array.prototype.forEach.call(V.querySelectorAll('.chip'), function(b){
      b.onclick = function(){ st.preset = b.getAttribute('data-p'); render(); };
    });
    var r = range();
    api('ledger?kind='+st.kind+'&from='+r[0]+'&to='+r[1]).then(function(j){
      document.getElementById('lsum').innerHTML = "<div style='display:flex;justify-content:space-between;align-items:center'><span class='muted'>"+j.count+"건</span><b style='font-size:17px'>"+fmt(j.total)+"원</b></div>";
      var ll = document.getElementById('ll');
      if(!j.rows.length){ ll.innerHTML = "<div class='empty'>거래가 없습니다</div>"; return; }
      ll.innerHTML = j.rows.map(function(row, i){
        return "<button class='row' data-i='"+i+"'><span class='grow'><span class='nm'>"+esc(row.partner)+"</span><div class='sb'>"+esc(row.date)+" · "+esc(row.summary)+"</div></span><span class='amt'>"+fmt(row.total)+"원</span></button>";
      }).join('');
      Array.prototype.forEach.call(ll.querySelectorAll('.row'), function(b){
        b.onclick = function(){ var row = j.rows[Number(b.getAttribute('data-i'))]; go(function(){ vTxDetail(row.id); }); };
      });
    });
  }
  render();
}

function vTxDetail(id){
  setChrome('거래 상세');
  V.innerHTML = "<div class='empty'>불러오는 중…</div>";
  api('tx?id='+id).then(function(t){
    V.innerHTML = "<div class='card'><div style='display:flex;align-items:center;gap:8px'><span class='badge "+(t.kind==='매출'?'sale':'buy')+"'>"+t.kind+"</span><b style='font-size:17px'>"+esc(t.partner)+"</b></div>"+
      "<div class='muted' style='margin-top:4px'>"+esc(t.date)+(t.memo?" · "+esc(t.memo):"")+"</div></div>"+
      "<div class='list'>"+t.lines.map(function(l){
        return "<div class='row'><span class='grow'><span class='nm'>"+esc(l.name)+"</span><div class='sb'>"+esc([l.spec,l.unit].filter(Boolean).join(' · '))+" × "+l.qty+" · 단가 "+fmt(l.price)+"원</div></span><span class='amt'>"+fmt(l.amount)+"원</span></div>";
      }).join('')+"</div>"+
      "<div class='card' style='margin-top:12px;display:flex;justify-content:space-between;align-items:center'><span>합계</span><b style='font-size:19px'>"+fmt(t.total)+"원</b></div>"+
      "<p class='muted' style='text-align:center'>수정·삭제는 PC의 매출/매입 원장에서 하세요</p>";
  }).catch(function(e){ V.innerHTML = "<div class='empty'>"+esc(e.message)+"</div>"; });
}

/* ── 거래처 ── */
function vPartners(){
  setChrome('👥 거래처');
  var st = { kind:'sale' };
  function render(){
    V.innerHTML = "<div class='tabs'><button id='tS' class='"+(st.kind==='sale'?'on':'')+"'>매출처</button><button id='tP' class='"+(st.kind==='purchase'?'on':'')+"'>매입처</button></div><div id='pp'></div>";
    document.getElementById('tS').onclick = function(){ st.kind='sale'; render(); };
    document.getElementById('tP').onclick = function(){ st.kind='purchase'; render(); };
    partnerPicker(document.getElementById('pp'), st.kind, function(p){ go(function(){ vPartnerDetail(p.id); }); });
  }
  render();
}

function vPartnerDetail(id){
  setChrome('거래처 정보');
  V.innerHTML = "<div class='empty'>불러오는 중…</div>";
  api('partner?id='+id).then(function(p){
    V.innerHTML = "<div class='card'><b style='font-size:19px'>"+esc(p.name)+"</b>"+
      (p.phone?"<div style='margin-top:6px'>📞 <a class='tel' href='tel:"+esc(p.phone)+"'>"+esc(p.phone)+"</a></div>":"")+
      (p.address?"<div class='muted' style='margin-top:4px'>"+esc(p.address)+"</div>":"")+
      (p.bizNo?"<div class='muted' style='margin-top:2px'>사업자 "+esc(p.bizNo)+"</div>":"")+"</div>"+
      "<div class='card' style='display:flex;justify-content:space-between;align-items:center'><span>"+esc(p.balanceLabel)+"</span>"+
      "<b class='"+(p.balance>0?'due':'clear')+"' style='font-size:19px'>"+(p.balance>0?fmt(p.balance)+'원':'없음 ✅')+"</b></div>"+
      "<label>최근 거래</label>"+
      (p.recent.length ? "<div class='list'>"+p.recent.map(function(r,i){
        return "<button class='row' data-i='"+i+"'><span class='grow'><span class='nm'><span class='badge "+(r.kind==='매출'?'sale':'buy')+"'>"+r.kind+"</span> "+esc(r.date)+"</span><div class='sb'>"+esc(r.summary)+"</div></span><span class='amt'>"+fmt(r.total)+"원</span></button>";
      }).join('')+"</div>" : "<div class='list'><div class='empty'>최근 1년 거래가 없습니다</div></div>");
    Array.prototype.forEach.call(V.querySelectorAll('.row'), function(b){
      b.onclick = function(){ var r = p.recent[Number(b.getAttribute('data-i'))]; go(function(){ vTxDetail(r.id); }); };
    });
  }).catch(function(e){ V.innerHTML = "<div class='empty'>"+esc(e.message)+"</div>"; });
}

/* ── 품목 ── */
function vProducts(){
  setChrome('🥬 품목');
  V.innerHTML = "<input id='q' placeholder='품목 이름 검색'><div class='list' id='l' style='margin-top:8px'><div class='empty'>이름을 입력하면 목록이 나옵니다</div></div>";
  var q = document.getElementById('q'), l = document.getElementById('l');
  var search = debounce(function(){
    var v = q.value.trim();
    if(!v){ l.innerHTML = "<div class='empty'>이름을 입력하면 목록이 나옵니다</div>"; return; }
    api('products?kind=sale&q='+encodeURIComponent(v)).then(function(rows){
      l.innerHTML = rows.length ? rows.map(function(p){
        return "<div class='row'><span class='grow'><span class='nm'>"+esc(p.name)+"</span><div class='sb'>"+esc([p.origin,p.spec,p.unit].filter(Boolean).join(' · '))+"</div></span><span class='amt'>"+fmt(p.price)+"원</span></div>";
      }).join('') : "<div class='empty'>'"+esc(v)+"' 품목이 없습니다</div>";
    });
  });
  q.addEventListener('input', search);
  q.focus();
}

/* ── 시작 ── */
if(S.pin){
  api('ping').then(function(j){ S.company=j.company||''; S.phone=j.phone||''; go(vHome, true); }).catch(function(){ go(vLogin, true); });
} else {
  go(vLogin, true);
}
</script></body></html>
""";

    // 폰 위생점검 화면 (/hygiene) — /api/hygiene 로 오늘 일지를 읽고 저장한다.
    private const string HygienePhoneHtml = """
<!doctype html><html lang="ko"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>바로장부 위생점검</title><style>
html { touch-action: manipulation; }
*{box-sizing:border-box}body{margin:0;background:#edf1f5;color:#172b42;font:16px 'Malgun Gothic',sans-serif}main{max-width:620px;margin:auto;padding:20px}
section{background:white;border:1px solid #cbd5df;border-radius:12px;padding:18px;margin:12px 0;box-shadow:0 2px 5px #182e4310}label{display:block;margin:10px 0}input,select,textarea,button{font:inherit;width:100%;padding:12px;border:1px solid #aebcca;border-radius:7px}button{background:#174d75;color:white;margin:8px 0;cursor:pointer}input[type=checkbox]{width:auto}small{color:#536579}#message{white-space:pre-wrap;color:#a43116}
</style><main><h1>오늘 위생점검</h1><p>가게 Wi-Fi에서 PC가 켜져 있을 때 사용할 수 있습니다.</p>
<section><label>관리자 PIN<input id="pin" type="password" inputmode="numeric" autocomplete="off"></label><button id="load">오늘 일지 불러오기</button></section>
<div id="message" role="status"></div><form id="form" hidden><h2 id="date"></h2><label>점검자<input id="checker" required maxlength="80" list="checkers" autocomplete="off"></label><datalist id="checkers"></datalist><div id="items"></div>
<label>특이사항<textarea id="note" maxlength="4000"></textarea></label><label><input id="confirmed" type="checkbox" required> 실제 점검한 내용이며 조치 사항을 확인했습니다.</label><button id="save">점검일지 저장</button></form><p><a href="/i">장부로 돌아가기</a></p></main>
<script>
const $=id=>document.getElementById(id);let data=null,dirty=false;
$('pin').value=sessionStorage.getItem('bjb_pin')||'';
async function request(opts={}){const r=await fetch('/api/hygiene',{...opts,headers:{'X-Pin':$('pin').value,'Content-Type':'application/json'}});const j=await r.json();if(!r.ok)throw Error(j.message||'PIN 또는 연결을 확인하세요.');return j;}
async function load(){data=await request();$('date').textContent=data.date+' · '+data.template;$('checker').value=data.checker||data.checkerMain||'';$('checkers').replaceChildren(...(data.checkers||[]).map(n=>{const o=document.createElement('option');o.value=n;return o;}));$('note').value=data.note;$('confirmed').checked=false;$('items').replaceChildren();
data.items.forEach((x,i)=>{const s=document.createElement('section'),title=document.createElement('strong'),hint=document.createElement('p');title.textContent=x.Name;hint.textContent=x.Standard;s.append(title,hint);
const v=document.createElement(x.Max===null?'select':'input');v.id='v'+i;if(x.Max===null){['','적합','부적합'].forEach(t=>{const o=document.createElement('option');o.value=t;o.textContent=t||'점검 결과 선택';v.append(o);});}else{v.type='number';v.step='any';}v.required=true;v.value=x.Value;s.append(v);
const a=document.createElement('textarea');a.id='a'+i;a.placeholder='부적합 조치 사항';a.maxLength=2000;a.value=x.Action;s.append(a);$('items').append(s);});$('form').hidden=false;dirty=false;}
$('load').onclick=async()=>{if(dirty&&!confirm('작성 중인 내용을 버리고 다시 불러올까요?'))return;try{await load();$('message').textContent='';}catch(e){$('message').textContent=e.message;}};
$('form').oninput=()=>dirty=true;window.onbeforeunload=e=>{if(dirty){e.preventDefault();e.returnValue='';}};
$('form').onsubmit=async e=>{e.preventDefault();$('save').disabled=true;try{await request({method:'POST',body:JSON.stringify({date:data.date,template:data.template,revision:data.revision,checker:$('checker').value,note:$('note').value,confirmed:$('confirmed').checked,items:data.items.map((x,i)=>({name:x.Name,value:$('v'+i).value,action:$('a'+i).value}))})});dirty=false;await load();$('message').textContent='저장되었습니다. PC 위생점검일지에서 확인할 수 있습니다.';}catch(e){$('message').textContent=e.message;}finally{$('save').disabled=false;}};
</script></html>
""";

    // 폰 저울 품목 찾기 화면 (/scale) — /api/scale 로 찾는다.
    private const string ScalePhoneHtml = """
<!doctype html><html lang="ko"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>저울 품목 찾기</title><style>
html { touch-action: manipulation; }
*{box-sizing:border-box}body{margin:0;background:#edf1f5;color:#172b42;font:17px 'Malgun Gothic',sans-serif}
header{position:sticky;top:0;background:#0f4c81;color:#fff;padding:10px 12px;z-index:2}
header h1{font-size:18px;margin:0 0 8px}
#q{width:100%;font-size:22px;padding:12px;border:0;border-radius:10px}
.row{display:flex;gap:6px;margin-top:8px}.row select{flex:1;font-size:15px;padding:8px;border-radius:8px;border:0;min-width:0}
.row label{color:#fff;font-size:14px;white-space:nowrap;align-self:center}
#pinbox{padding:16px}#pinbox input,#pinbox button{width:100%;font-size:18px;padding:12px;margin:6px 0;border-radius:8px;border:1px solid #aebcca}
#pinbox button{background:#0f4c81;color:#fff;border:0}
#msg{padding:8px 14px;color:#5b6b7d;font-size:14px}
ul{list-style:none;margin:0;padding:0 8px 40px}
li{display:flex;align-items:center;gap:10px;background:#fff;border-radius:10px;margin:6px 0;padding:10px 12px;box-shadow:0 1px 3px #182e4318}
li .n{flex:1;min-width:0}li .t{font-size:18px;font-weight:bold;overflow-wrap:anywhere}li .s{font-size:13px;color:#64748b}
li .p{font-size:28px;font-weight:bold;color:#0f4c81;min-width:80px;text-align:right}
li.off{opacity:.5}
#big{position:fixed;inset:0;background:#fff;display:none;flex-direction:column;align-items:center;justify-content:center;padding:20px;text-align:center;z-index:5}
#big .l{font-size:18px;color:#64748b}#big .p{font-size:30vw;font-weight:bold;color:#0f4c81;line-height:1.1}
#big .t{font-size:26px;font-weight:bold;margin:8px 0}#big .s{font-size:16px;color:#475569;line-height:1.6}
#big button{margin-top:24px;width:80%;font-size:20px;padding:14px;border-radius:10px;border:0;background:#0f4c81;color:#fff}
</style>
<header><h1>⚖ 저울 품목 찾기</h1><input id="q" type="search" placeholder="품목명·초성·번호·바코드" autocomplete="off">
<div class="row"><select id="dev"><option value="0">모든 저울</option></select><select id="sec"><option value="">모든 부문</option></select>
<label><input id="all" type="checkbox"> 중지 포함</label></div></header>
<div id="pinbox" hidden><p>가게 PC의 관리자 PIN을 넣으세요.</p><input id="pin" type="password" inputmode="numeric" autocomplete="off"><button id="go">열기</button></div>
<div id="msg"></div><ul id="list"></ul>
<div id="big" role="dialog"><div class="l">저울에 칠 번호</div><div class="p" id="bp"></div><div class="t" id="bt"></div><div class="s" id="bs"></div><button id="close">닫기</button></div>
<script>
const $=id=>document.getElementById(id);let timer=0,seq=0,loadedDevices=false;
const pin=()=>sessionStorage.getItem('bjb_pin')||'';
async function search(){
  const my=++seq;const p=new URLSearchParams({q:$('q').value,device:$('dev').value,section:$('sec').value,all:$('all').checked?'1':'0'});
  let r;try{r=await fetch('/api/scale?'+p,{headers:{'X-Pin':pin()}});}catch(e){$('msg').textContent='PC에 연결하지 못했습니다. 가게 Wi-Fi인지 확인하세요.';return;}
  const j=await r.json();if(my!==seq)return;
  if(r.status===401||r.status===429||r.status===503){$('pinbox').hidden=false;$('msg').textContent=j.message||'PIN을 확인하세요.';return;}
  if(!r.ok){$('msg').textContent=j.message||'오류';return;}
  $('pinbox').hidden=true;
  if(!loadedDevices){loadedDevices=true;j.devices.forEach(d=>{const o=document.createElement('option');o.value=d.id;o.textContent=d.name+' ('+d.model+')';$('dev').append(o);});}
  const keep=$('sec').value;$('sec').replaceChildren(new Option('모든 부문',''),...j.sections.map(s=>new Option(s,s)));$('sec').value=j.sections.includes(keep)?keep:'';
  $('msg').textContent=j.devices.length===0?'아직 저울 품목표가 없습니다. PC [⚖ 저울 품목 찾기]에서 가져오세요.':j.items.length===0?'찾은 품목이 없습니다.':j.items.length+'개'+(j.items.length>=100?' (100개까지 — 더 좁혀 찾으세요)':'');
  $('list').replaceChildren(...j.items.map(x=>{const li=document.createElement('li');if(!x.active)li.className='off';
    const n=document.createElement('div');n.className='n';const t=document.createElement('div');t.className='t';t.textContent=x.name;
    const s=document.createElement('div');s.className='s';s.textContent=x.device+' · '+x.section+(x.active?'':' · 사용 중지');n.append(t,s);
    const p=document.createElement('div');p.className='p';p.textContent=x.plu;li.append(n,p);li.onclick=()=>show(x);return li;}));
}
function show(x){$('bp').textContent=x.plu;$('bt').textContent=x.name;
  $('bs').textContent=x.device+' ('+x.model+') · '+x.section+(x.unit?' · '+x.unit:'')+(x.price?' · 저울 판매가 '+x.price:'')+(x.barcode?' · 바코드 '+x.barcode:'')+(x.active?'':' · ⛔ 사용 중지')+' · 가져온 날 '+x.imported;
  $('big').style.display='flex';}
$('close').onclick=()=>$('big').style.display='none';
$('q').oninput=()=>{clearTimeout(timer);timer=setTimeout(search,200);};
$('dev').onchange=search;$('sec').onchange=search;$('all').onchange=search;
$('go').onclick=()=>{sessionStorage.setItem('bjb_pin',$('pin').value);search();};
search();
</script></html>
""";

    // 폰 이력번호 스캔 화면 (/trace) — 읽은 원본은 /api/trace* 로 PC 스캔함에 모이고, 번호 확정은 사람이 확인한 뒤에만 된다.
    private const string TracePhoneHtml = """
<!doctype html><html lang="ko"><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>이력번호 스캔</title><style>
html { touch-action: manipulation; }
*{box-sizing:border-box}body{margin:0;background:#edf1f5;color:#172b42;font:17px 'Malgun Gothic',sans-serif}
header{position:sticky;top:0;background:#7f1d1d;color:#fff;padding:10px 12px;z-index:2}header h1{font-size:18px;margin:0 0 6px}
#scan{width:100%;font-size:22px;padding:12px;border:0;border-radius:10px}
.row{display:flex;gap:6px;margin-top:8px}.row>*{flex:1}
button,.btn{font:inherit;padding:12px;border-radius:9px;border:0;background:#fff;color:#7f1d1d;font-weight:bold;text-align:center}
#who{font-size:15px;padding:8px;border-radius:8px;border:0}
#pinbox{padding:16px}#pinbox input,#pinbox button{width:100%;font-size:18px;padding:12px;margin:6px 0;border-radius:8px;border:1px solid #aebcca}
#msg{padding:8px 14px;font-size:14px;color:#475569}
ul{list-style:none;margin:0;padding:0 8px 40px}
li{background:#fff;border-radius:10px;margin:6px 0;padding:10px 12px;box-shadow:0 1px 3px #182e4318}
.raw{font-family:Consolas,monospace;font-size:13px;color:#334155;overflow-wrap:anywhere;background:#f1f5f9;padding:4px 6px;border-radius:6px}
.c{font-size:22px;font-weight:bold;color:#7f1d1d;margin:4px 0}.s{font-size:13px;color:#64748b}
.st{display:inline-block;font-size:12px;padding:2px 8px;border-radius:10px;background:#e2e8f0;margin-right:4px}
.ok{background:#dcfce7;color:#166534}.warn{background:#fef3c7;color:#92400e}
li button{margin-top:6px;width:100%;background:#166534;color:#fff}
</style>
<header><h1>🥩 이력번호 스캔</h1>
<input id="scan" placeholder="스캐너로 찍거나 번호 입력 후 Enter" autocomplete="off" enterkeyhint="send">
<div class="row"><label class="btn" for="photo">📷 사진으로 QR·바코드</label><input id="who" placeholder="담당자" maxlength="40"></div>
<input id="photo" type="file" accept="image/*" capture="environment" hidden></header>
<div id="pinbox" hidden><p>가게 PC의 관리자 PIN을 넣으세요.</p><input id="pin" type="password" inputmode="numeric" autocomplete="off"><button id="go">열기</button></div>
<div id="msg">읽은 글자는 그대로 PC에 모입니다. 번호 확정은 사람이 확인한 뒤에만 됩니다. 저울 전송·공식 이력 신고는 하지 않습니다.</div><ul id="list"></ul>
<script>
const $=id=>document.getElementById(id);let first=0,last=0;
$('who').value=localStorage.getItem('bjb_who')||'';$('who').onchange=()=>localStorage.setItem('bjb_who',$('who').value);
const pin=()=>sessionStorage.getItem('bjb_pin')||'';
async function call(path,opts={}){
  const r=await fetch(path,{...opts,headers:{'X-Pin':pin(),...(opts.headers||{})}});let j={};try{j=await r.json();}catch(e){}
  if(r.status===401||r.status===429||r.status===503){$('pinbox').hidden=false;throw Error(j.message||'PIN을 확인하세요.');}
  if(!r.ok)throw Error(j.message||'오류');$('pinbox').hidden=true;return j;}
function card(x){const li=document.createElement('li');
  const st=document.createElement('span');st.className='st'+(x.status==='수집됨'?'':' ok');st.textContent=x.status;
  const k=document.createElement('span');k.className='st';k.textContent=x.kind;
  const c=document.createElement('div');c.className='c';c.textContent=x.traceNo||(x.candidates.length?x.candidates.join(', '):'번호 후보 없음');
  const s=document.createElement('div');s.className='s';s.textContent=(x.traceNo?'확인된 번호':x.candidateKind)+(x.sameRaw?' · 같은 원본 '+x.sameRaw+'번 더 있음':'')+' · '+x.created;
  const raw=document.createElement('div');raw.className='raw';raw.textContent=x.raw;
  li.append(st,k,c,s,raw);
  if(x.qr){const q=document.createElement('div');q.className='s';q.textContent='📋 이력신고 QR(추정 해석) · '+x.qr.date+' · 사업자 '+x.qr.supplierBiz+' · '+x.qr.lines.map(l=>l.part+' '+l.kg+'kg').join(', ')+(x.status==='수집됨'?' — PC [📋 QR 일괄 확인]에서 매입 줄과 맞춰 확인하세요.':'');li.append(q);}
  if(x.status==='수집됨'&&!x.qr){
    if(x.lots.length){x.lots.forEach(l=>{const b=document.createElement('button');b.textContent='✔ 이 로트로 확인: '+l.date+' '+l.name+' ('+l.trace+')';
      b.onclick=async()=>{if(!confirm(l.trace+'\n'+l.date+' '+l.name+'\n이 로트가 맞나요?'))return;try{const j=await call('/api/trace-confirm',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({id:x.id,lotId:l.id,traceNo:l.trace,who:$('who').value,updatedAt:x.updatedAt})});li.replaceWith(card(j.items[0]));}catch(e){alert(e.message);}};li.append(b);});}
    else{const w=document.createElement('div');w.className='s';w.textContent='같은 번호의 로트가 아직 없습니다 — PC [이력번호 스캔함]에서 매입 줄에 연결하세요.';li.append(w);}}
  return li;}
function show(items,prepend){if(prepend){items.slice().reverse().forEach(x=>$('list').prepend(card(x)));}else{$('list').replaceChildren(...items.map(card));}}
async function load(){try{show((await call('/api/trace')).items,false);}catch(e){$('msg').textContent=e.message;}}
async function send(raw,kind){try{const j=await call('/api/trace',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({raw,kind,who:$('who').value})});show(j.items,true);$('msg').textContent='모았습니다.';}catch(e){$('msg').textContent=e.message;}}
$('scan').addEventListener('keydown',e=>{const now=Date.now();if(e.key.length===1){if(!first)first=now;last=now;}
  if(e.key==='Enter'){e.preventDefault();const v=$('scan').value;const n=v.length;const fast=n>=6&&first&&(last-first)/Math.max(1,n-1)<35;first=0;
    if(v.trim()){send(v,fast?'스캐너':'수동');$('scan').value='';}}});
$('photo').onchange=async()=>{const f=$('photo').files[0];if(!f)return;$('msg').textContent='PC가 사진을 읽는 중…';
  try{const j=await call('/api/trace-photo?who='+encodeURIComponent($('who').value),{method:'POST',headers:{'Content-Type':f.type||'image/jpeg'},body:f});show(j.items,true);$('msg').textContent=j.items.length+'개 읽었습니다.';}
  catch(e){$('msg').textContent=e.message;}$('photo').value='';};
$('go').onclick=()=>{sessionStorage.setItem('bjb_pin',$('pin').value);load();};
load();$('scan').focus();
</script></html>
""";

    // 주문 화면의 음성 입력 버튼 스크립트
    private const string OrderVoiceScript = """
<script>
(function(){
  var SR = window.SpeechRecognition || window.webkitSpeechRecognition;
  var mic = document.getElementById('mic');
  var state = document.getElementById('micState');
  var ta = document.querySelector("textarea[name='items']");
  // 음성인식은 보안 컨텍스트(HTTPS/localhost)에서만 마이크 접근 가능 — 평문 HTTP(LAN IP)에선 버튼 숨김
  if(!SR || !mic || !ta || !window.isSecureContext){ if(mic){ mic.style.display='none'; } return; }
  var rec = new SR();
  rec.lang = 'ko-KR'; rec.continuous = true; rec.interimResults = true;
  var listening = false, base = '';
  mic.addEventListener('click', function(){
    if(listening){ rec.stop(); return; }
    base = ta.value ? (ta.value.replace(/\s+$/, '') + '\n') : '';
    try { rec.start(); } catch(e) {}
  });
  rec.onstart = function(){ listening = true; mic.textContent = '■ 듣는 중 (눌러서 멈춤)'; mic.classList.add('on'); state.textContent = '품목과 수량을 말하세요. 예: 양파 세 망'; };
  rec.onend   = function(){ listening = false; mic.textContent = '🎤 음성으로 입력'; mic.classList.remove('on'); state.textContent = ''; };
  rec.onerror = function(ev){ state.textContent = (ev.error === 'not-allowed') ? '마이크 권한을 허용해 주세요.' : '음성 인식을 사용할 수 없습니다.'; };
  rec.onresult = function(ev){
    var fin = '', interim = '';
    for(var i = ev.resultIndex; i < ev.results.length; i++){
      var t = ev.results[i][0].transcript;
      if(ev.results[i].isFinal){ fin += t.trim() + '\n'; } else { interim += t; }
    }
    if(fin){ base += fin; }
    ta.value = base + interim;
    ta.scrollTop = ta.scrollHeight;
  };
})();
</script>
""";

    /// <summary>
    /// Message returned with status 429 when OwnerPinGuard.Check reports Locked. The /api handler,
    /// the /u upload form and the /m summary form all use it. The lockout itself is decided by
    /// OwnerPinGuard, not here.
    /// </summary>
    private const string PinLockedText = "PIN을 5번 틀려 10분 동안 막았습니다. 잠시 뒤 다시 해 주세요.";

    /// <summary>
    /// Upper bound applied by PartnersFor on all three of its paths: the recent-trade ordering, the
    /// initial-consonant match and the partial-name match. A large partner table still returns at
    /// most this many rows per request.
    /// </summary>
    internal const int PartnerListMax = 500; // 거래처 목록 한 번에 보여줄 최대 개수 (사장님) — 많아도 이만큼만

    /// <summary>
    /// The one active listener, or null after Stop. Loop reads it once when the thread starts, so
    /// replacing it does not redirect an already running loop.
    /// </summary>
    private static HttpListener? _listener;
    /// <summary>
    /// Database handle set by TryStart before any listener starts. Handle reads it with the
    /// null-forgiving operator for that reason.
    /// </summary>
    private static AppDb? _db;
    /// <summary>
    /// Keeps a reference to the request thread started in TryStart.
    /// </summary>
    private static Thread? _thread;

    /// <summary>
    /// Starts at 8000 and is overwritten with the port actually bound. That port can be the
    /// configured one plus an offset of up to 9 when earlier ports were taken.
    /// </summary>
    public static int Port { get; private set; } = 8000;

    // "LAN" = 같은 와이파이의 스마트폰 접속 가능(폰 연결의 전제). "" = 미기동,
    // "localhost" = 로컬 바인딩뿐(관리자 권한이 없으면 등록 불가 = 폰 연결이 열리지 않음).
    public static string ListenScope { get; private set; } = "";
    /// <summary>
    /// True only while a listener exists and is listening. Stop nulls _listener, so this turns
    /// false right after Stop.
    /// </summary>
    public static bool IsRunning => _listener?.IsListening == true;

    /// <summary>
    /// Returns whether a listener is running, plus a user-facing message with the address. On
    /// success _db, _listener, Port, ListenScope and _thread are all set.
    /// </summary>
    public static (bool ok, string message) TryStart(AppDb db)
    {
        // A second call while running changes nothing. A new api.port setting takes effect only
        // after Stop and another TryStart, which is the order EnableLanAccess uses.
        if (IsRunning)
        {
            return (true, "이미 실행 중: " + BaseUrl());
        }
        // Stored before binding so Handle always finds a database once requests can arrive. If
        // every bind fails, the field keeps this value anyway.
        _db = db;
        int basePort = 8077;
        // Accepts only a parsed value from 1 to 65535. Text such as "abc", "0" or "70000" leaves
        // basePort at 8077.
        if (int.TryParse(db.GetSetting("api.port", "8077"), out int configured) && configured > 0 && configured < 65536)
        {
            basePort = configured;
        }
        // 포트 점유 등으로 등록 실패 시 다음 포트를 차례로 10개까지 시도한다.
        for (int offset = 0; offset < 10; offset++)
        {
            // Walks basePort to basePort+9. With 8077 configured and 8077 already taken, the
            // attempts continue with 8078, 8079 and so on.
            int port = basePort + offset;
            // http://localhost:포트/ 만으로 등록한 서버는 스마트폰 접속이 안 된다.
            // LAN-bound 먼저 → 안되면 localhost-only 로 폴백하고 ListenScope 로 현재 상태를 기억한다.
            foreach (var (prefix, scope) in new[]{ ($"http://+:{port}/", "LAN"), ($"http://localhost:{port}/", "localhost") }) {
                // Each attempt builds a fresh listener. Only HttpListenerException and
                // SocketException are swallowed, which moves on to the next prefix or port. Any
                // other exception type leaves TryStart to the caller.
                try {
                    var listener = new HttpListener();
                    // The "+" prefix matches any host name on the port, so requests addressed to
                    // the LAN IP are accepted. When the process has no URL reservation for it,
                    // Start throws and the localhost prefix is tried next for the same port.
                    listener.Prefixes.Add(prefix);
                    listener.Start();
                    // Assigned before the thread starts because Loop captures _listener on entry.
                    // Starting the thread first would let Loop see null and exit at once.
                    _listener = listener;
                    Port = port;
                    ListenScope = scope;
                    // A background thread does not keep the process alive when the program closes.
                    _thread = new Thread(Loop) { IsBackground = true, Name = "BaroWebShare" };
                    _thread.Start();
                    // Only the localhost case adds the netsh command. Without a LAN binding,
                    // BaseUrl produces a localhost address that a phone cannot reach.
                    string link = scope == "LAN"
                        ? "스마트폰에서 접속: " + BaseUrl()
                        : $"이 PC에서만 접속 가능: {BaseUrl()}\n(폰 접속을 열려면 관리자 PowerShell에서: netsh http add urlacl url=http://+:{port}/ user=Everyone)";
                    return (true, "공유 서버 시작됨.\n" + link);
                } catch (Exception ex) when (ex is HttpListenerException or SocketException) { } // Mono reports a taken port as SocketException
            }
        }
        // Reached only after 20 failed Start calls, two prefixes on each of ten ports.
        return (false, $"포트 {basePort}~{basePort + 9} 에서 서버를 시작하지 못했습니다. 환경설정에서 다른 포트로 바꿔보세요.");
    }

    /// <summary>
    /// Stop ends listening, and Close releases the listener. The ObjectDisposedException catch
    /// covers a listener that is already disposed. After this, GetContext in Loop throws and the
    /// loop breaks.
    /// </summary>
    public static void Stop()
    {
        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch (ObjectDisposedException)
        {
        }
        // Clearing the field makes IsRunning and PhoneReachable false and lets TryStart bind
        // again. Port and ListenScope keep their last values.
        _listener = null;
    }

    public static string BaseUrl()
    {
        // The LAN host comes from LocalIp, which itself falls back to "localhost" when no outgoing
        // route exists.
        string host = ListenScope == "LAN" ? LocalIp() : "localhost";
        return $"http://{host}:{Port}";
    }

    // 주인용 폰 연결이 가능한지 — LAN 바인딩에 성공해야만 한다(ListenScope == "LAN").
    public static bool PhoneReachable => IsRunning && ListenScope == "LAN";

    // 클릭 한 번으로 폰 연결 열기: UAC로 관리자 권한을 받아 urlacl(HTTP 등록) + 방화벽 규칙을 만들고 서버를 다시 시작한다.
    public static (bool ok, string message) EnableLanAccess(AppDb db)
    {
        // Uses the same port validation as TryStart. It reads only the configured port, without
        // the offsets TryStart may move to.
        int port = 8077;
        if (int.TryParse(db.GetSetting("api.port", "8077"), out var configured) && configured > 0 && configured < 65536)
        {
            port = configured;
        }
        // 현재 포트의 urlacl(user=Everyone)을 정리 후 재등록하고, 접속 허용 방화벽 규칙도 추가한다.
        var script = $"netsh http delete urlacl url=http://+:{port}/ >nul 2>&1 & " +
                     $"netsh http add urlacl url=http://+:{port}/ user=Everyone & " +
                     "netsh advfirewall firewall delete rule name=\"바로장부 공유 서버\" >nul 2>&1 & " +
                     $"netsh advfirewall firewall add rule name=\"바로장부 공유 서버\" dir=in action=allow protocol=TCP localport={port}";
        // The catch below handles Win32Exception, which Process.Start raises when the elevation
        // prompt is declined. Other exceptions from starting the process are not caught here.
        try
        {
            // Verb "runas" works only with UseShellExecute true, and it triggers the Windows
            // elevation prompt. In the command string, "&" chains steps so each runs even if the
            // previous one failed. Each delete comes before its add so that a reservation or rule
            // left from an earlier run does not make the add fail.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + script)
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            // Process.Start can return null, hence the null-conditional. The wait ends after 30
            // seconds even if the commands are still running, and the method then continues with
            // the restart.
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(30000);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Any Win32Exception while starting the process ends here with the cancellation
            // message. The server is left as it was.
            return (false, "관리자 권한 요청이 취소되어 폰 연결을 열지 못했습니다.");
        }
        // 명령 결과와 무관하게 서버를 다시 시작해 LAN 바인딩을 시도한다.
        Stop();
        // Saved before the restart attempt, so the setting is stored even if LAN binding then
        // fails.
        db.SaveSetting("api.enabled", "1");
        var (ok, message) = TryStart(db);
        // A start that fell back to localhost still reports ok, so success also requires
        // PhoneReachable. Otherwise TryStart's message is appended to the failure text.
        if (ok && PhoneReachable)
        {
            return (true, "폰 연결이 열렸습니다! 🎉\n같은 와이파이의 스마트폰에서 접속: " + BaseUrl() + "\n이제 거래명세서 QR을 폰으로 찍으면 바로 열립니다.");
        }
        return (false, "설정 후에도 폰 접속(LAN) 바인딩에 실패했습니다.\n" + message);
    }

    /// <summary>
    /// Finds the address of the interface the OS would use for outbound traffic. Returns
    /// "localhost" when no route exists.
    /// </summary>
    public static string LocalIp()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connect on a UDP socket sends no datagram; it only makes the OS choose a route and a
            // local endpoint. The socket's LocalEndPoint then reveals the LAN address. A
            // SocketException, as when there is no network route, gives "localhost".
            socket.Connect("8.8.8.8", 65530);
            return (socket.LocalEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "localhost";
        }
        catch (SocketException)
        {
            return "localhost";
        }
    }

    // 이 PC의 사설 IPv4 주소 목록(대표 주소 먼저, 루프백·자동 할당 주소 제외)
    internal static List<string> LanIpv4List()
    {
        // The address from LocalIp goes in first, so when known it is element 0 and the others
        // follow in interface order.
        var list = new List<string>();
        string primary = LocalIp();
        if (primary != "localhost")
        {
            list.Add(primary);
        }
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skips interfaces that are down, plus loopback and tunnel adapters. Their
                // addresses cannot be reached from a phone on the Wi-Fi.
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 unicast addresses are kept; IPv6 entries are skipped.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    string ip = unicast.Address.ToString();
                    // 169.254.x.x is the link-local range an adapter assigns itself when no
                    // address is handed out, and 127.x.x.x is loopback. Contains stops the primary
                    // address from appearing twice.
                    if (!ip.StartsWith("169.254.", StringComparison.Ordinal) && !ip.StartsWith("127.", StringComparison.Ordinal) && !list.Contains(ip))
                    {
                        list.Add(ip);
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
        }
        // The list can be empty when LocalIp fails and no interface qualifies, or when
        // NetworkInformationException stops the enumeration.
        return list;
    }

    // 전송된 거래명세서 행의 QR이 가리킬 폰 URL 화면 (없으면 null)
    public static string? GetStatementShareUrl(AppDb db, long transactionId)
    {
        // Returns null when the server is not LAN-bound, since a localhost URL inside a QR code
        // would not open on a phone. A transaction id of 0 also returns null.
        if (!PhoneReachable || transactionId == 0)
        {
            return null;
        }
        // The path segment comes from GetOrCreateStatementToken. HandleStatement later maps it
        // back through GetSharedTransactionId.
        return BaseUrl() + "/s/" + db.GetOrCreateStatementToken(transactionId);
    }

    // 거래처 전용 주문 링크 — 토큰은 처음 한 번 만들고 그 뒤로 그대로 쓴다
    public static string GetOrCreateStoreOrderUrl(AppDb db, long storeId)
    {
        // One settings key per store id, so each store keeps its own token across restarts. The
        // host and port part of the link can still change when the IP or Port changes.
        string key = $"order_token.store.{storeId}";
        string token = db.GetSetting(key, "");
        if (string.IsNullOrEmpty(token))
        {
            // 4 random bytes become 8 lowercase hex characters. The token is saved once and reused
            // by every later call for the same store.
            token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            db.SaveSetting(key, token);
        }
        // HandleOrder resolves the "/o/" segment back to the store through
        // FindStoreIdByOrderToken.
        return BaseUrl() + "/o/" + token;
    }

    // 거래처 전용 미수 조회 링크 — 토큰은 처음 한 번 만들고 그 뒤로 그대로 쓴다
    public static string GetOrCreateReceivablePortalUrl(AppDb db, long storeId)
    {
        // Kept under a separate key from the order token, so the order link and the balance link
        // of one store are different strings.
        string key = $"recv_token.store.{storeId}";
        string token = db.GetSetting(key, "");
        if (string.IsNullOrEmpty(token))
        {
            // 6 random bytes become 12 lowercase hex characters, created on first request and then
            // read back from settings.
            token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            db.SaveSetting(key, token);
        }
        // HandleReceivablePortal resolves the "/c/" segment through FindStoreIdByReceivableToken.
        return BaseUrl() + "/c/" + token;
    }

    /// <summary>
    /// Serves requests one after another on this single thread, so a slow handler delays every
    /// other client. The loop ends when the captured listener stops listening or GetContext throws.
    /// </summary>
    private static void Loop()
    {
        var listener = _listener;
        while (listener != null && listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // GetContext blocks until a request arrives. It throws once Stop or Close runs,
                // and the break ends the thread.
                context = listener.GetContext();
            }
            catch (Exception)
            {
                break;
            }
            try
            {
                // Exceptions escaping Handle become a 500 page. If Handle had already closed the
                // response, that write fails inside TryWrite and is swallowed.
                Handle(context);
            }
            catch (Exception ex)
            {
                // The exception message is HTML-encoded, so any markup characters in it show as
                // text.
                TryWrite(context, 500, Page("오류", "<p>처리 중 오류가 발생했습니다.</p><pre>" + System.Web.HttpUtility.HtmlEncode(ex.Message) + "</pre>"));
            }
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        // Never null here, because TryStart assigns _db before the listener accepts requests.
        var db = _db!;
        string path = context.Request.Url?.AbsolutePath ?? "/";
        // Trimming slashes and dropping empty entries make "/i", "/i/" and "//i" all give ["i"].
        // The root path gives an empty array and the index page.
        string[] parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            // PhonePageUrl returns "" unless a valid https address is configured; the extra link
            // is added only when it is non-empty.
            string phone = PhonePageUrl(db);
            TryWrite(context, 200, Page("바로장부", "<p>바로장부 공유 서버가 실행 중입니다.</p><p><a href='/i'>📝 장부 입력 (매출·매입·수금)</a><br><a href='/u'>📷 영수증 사진 올리기</a><br><a href='/m'>📊 관리자 요약 보기</a><br><a href='/scale'>⚖ 저울 품목 찾기</a><br><a href='/trace'>🥩 이력번호 스캔</a>" + (phone.Length > 0 ? "<br><a href='" + System.Web.HttpUtility.HtmlAttributeEncode(phone) + "'>📷 사진·글 보내기 (바로장부 폰)</a>" : "") + "</p><p class='memo'>거래명세서·주문·미수조회는 발급된 QR/링크로 접속하세요.</p>"));
            return;
        }
        switch (parts[0])
        {
            // "i" has no segment-count check, so /i/anything also serves the owner app.
            case "i":
                // The owner app keeps the PIN in sessionStorage under 'bjb_pin' and sends it as
                // X-Pin on every /api call. A 401 clears the stored PIN and returns to the login
                // view.
                HandleOwnerApp(context);
                return;
            case "hygiene":
                // The hygiene page reuses the same sessionStorage PIN. It GETs today's log from
                // /api/hygiene and POSTs the filled form back with the revision it loaded. It
                // warns before leaving while edits are unsaved.
                TryWrite(context, 200, HygienePhoneHtml);
                return;
            case "trace":
                // The trace page posts typed or scanned text to /api/trace and photos to
                // /api/trace-photo. Its confirm buttons call /api/trace-confirm. Statuses 401, 429
                // and 503 reopen its PIN box.
                TryWrite(context, 200, TracePhoneHtml);
                return;
            case "scale":
                // The scale page searches /api/scale after a 200 ms pause in typing. It numbers
                // each search and ignores a response whose number is no longer the latest, so a
                // slow reply cannot overwrite newer results.
                TryWrite(context, 200, ScalePhoneHtml);
                return;
            case "api":
                // /api/hht/... is diverted before HandleApi, so these calls never pass the owner
                // PIN check. The Authorization header goes to HhtApi.Handle instead. For /api/hht
                // itself, parts[2..] is an empty array.
                if (parts.Length >= 2 && parts[1] == "hht")
                {
                    HandleHht(context, db, parts[2..]);
                    return;
                }
                HandleApi(context, db, parts);
                return;
            case "hht":
                // Static HHT files need exactly two segments. Any other count breaks out of the
                // switch and gets the 404 page.
                if (parts.Length == 2)
                {
                    WriteHht(context, HhtApi.StaticFile(parts[1]));
                    return;
                }
                break;
            case "s":
                // Token routes need exactly "/s/<token>", "/o/<token>" or "/c/<token>". Extra
                // segments fall through to 404.
                if (parts.Length == 2)
                {
                    HandleStatement(context, db, parts[1]);
                    return;
                }
                break;
            case "o":
                if (parts.Length == 2)
                {
                    HandleOrder(context, db, parts[1]);
                    return;
                }
                break;
            case "c":
                if (parts.Length == 2)
                {
                    HandleReceivablePortal(context, db, parts[1]);
                    return;
                }
                break;
            case "u":
                // /u and /m ignore any further segments and always reach their handlers.
                HandleUpload(context, db);
                return;
            case "m":
                HandleOwnerSummary(context, db);
                return;
        }
        // Reached by unknown first segments and by the breaks in the length-checked cases.
        TryWrite(context, 404, Page("404", "<p>페이지를 찾을 수 없습니다.</p>"));
    }

    // 주인용 장부 앱 페이지(정적). 같은 PIN 인증으로 /api/* 를 호출한다.
    private static void HandleOwnerApp(HttpListenerContext context)
    {
        // One static page holds the whole app. Views are JavaScript functions kept on a stack: go
        // pushes one and renders it, back pops one, and home resets the stack. Amounts typed on
        // the phone are cleaned by num, which strips everything but digits, dot and minus, so
        // "150,000" becomes 150000. fmt adds thousands separators for display.
        TryWrite(context, 200, OwnerAppHtml);
    }

    // 폰에서 사진·글을 보내는 중앙 서버 페이지 주소. https 주소가 아니거나 쿼리가 붙어 있으면 "".
    internal static string PhonePageUrl(AppDb db)
    {
        // Trims spaces and trailing slashes before validating.
        string url = db.GetSetting("central.base_url", "https://central.example").Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Query.Length > 0)
        {
            return "";
        }
        return url + "/m/";
    }

    /// <summary>
    /// System.Text.Json with default options keeps property names exactly as declared. The
    /// anonymous objects therefore reach the page in camelCase (todaySale, pendingOrders). Record
    /// properties stay PascalCase, which is why the hygiene page reads x.Name and x.Standard.
    /// </summary>
    private static void WriteJson(HttpListenerContext context, int status, object payload)
    {
        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            // Setting ContentLength64 before writing sends a fixed-length response rather than a
            // chunked one.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer);
            // Closing the output stream completes the response. A client that has already
            // disconnected makes these calls throw, which the empty catch absorbs.
            context.Response.OutputStream.Close();
        }
        catch (Exception)
        {
        }
    }

    // ---------- API (읽기 + 거래 저장) ----------

    // PIN 인증 뒤 ReadApi 로 읽는 GET 엔드포인트
    internal static readonly string[] ReadEndpoints =
    {
        "summary", "receivables", "partners", "partner", "ledger", "tx", "products", "stock",
    };

    private static void HandleApi(HttpListenerContext context, AppDb db, string[] parts)
    {
        // Without a configured PIN, every API call gets 503, ping included. The login view then
        // shows this message instead of a PIN error.
        string ownerPin = db.GetSetting("web.owner_pin", "").Trim();
        if (ownerPin.Length == 0)
        {
            WriteJson(context, 503, new { error = "pin_unset", message = "PC 환경설정 > API 서버에서 관리자 PIN을 먼저 설정하세요." });
            return;
        }
        // The PIN comes only from the X-Pin header, and the client IP goes along to OwnerPinGuard.
        // Wrong and Locked are rejected below; every other outcome continues to the endpoint.
        var outcome = OwnerPinGuard.Check(ClientIp(context), context.Request.Headers["X-Pin"] ?? "", ownerPin, null);
        if (outcome == OwnerPinGuard.Outcome.Wrong)
        {
            // The owner app treats 401 specially: it forgets the stored PIN and shows the login
            // view. The scale and trace pages open their PIN box for 401, 429 and 503.
            WriteJson(context, 401, new { error = "pin", message = "PIN이 올바르지 않습니다." });
            return;
        }
        if (outcome == OwnerPinGuard.Outcome.Locked)
        {
            WriteJson(context, 429, new { error = "pin_locked", message = PinLockedText });
            return;
        }
        // A bare "/api" gives an empty endpoint, which ReadApi answers with 404.
        string endpoint = parts.Length >= 2 ? parts[1] : "";
        var query = context.Request.QueryString;
        // Exceptions raised inside any endpoint below become a 400 JSON reply carrying the
        // exception message.
        try
        {
            string method = context.Request.HttpMethod;
            // Write endpoints and the phone-page endpoints are handled here first. Everything
            // else, including GET on tx, falls through to ReadApi, which never checks the HTTP
            // method.
            switch (endpoint)
            {
                case "ping":
                    // Login calls this to test the PIN; passing the PIN check alone is enough. It
                    // also supplies the header title and the optional phone-page link.
                    WriteJson(context, 200, new { ok = true, version = "1.37.0", company = db.GetSetting("company.name", ""), phone = PhonePageUrl(db) });
                    return;
                case "hygiene":
                    if (method == "GET")
                    {
                        WriteJson(context, 200, ReadPhoneHygiene(db));
                        return;
                    }
                    if (method == "POST")
                    {
                        // The using block disposes the JsonDocument, which holds pooled buffers,
                        // once SavePhoneHygiene returns.
                        using (var doc = JsonDocument.Parse(ReadBodyString(context.Request)))
                        {
                            SavePhoneHygiene(db, doc.RootElement);
                        }
                        WriteJson(context, 200, new { ok = true });
                        return;
                    }
                    // Any method other than GET or POST on hygiene falls through to ReadApi and
                    // gets its 404.
                    break;
                case "trace":
                case "trace-photo":
                case "trace-confirm":
                    HandlePhoneTrace(context, db, endpoint);
                    return;
                case "scale":
                    if (method == "GET")
                    {
                        WriteJson(context, 200, ReadPhoneScale(db, query));
                        return;
                    }
                    break;
                case "tx":
                    if (method == "POST")
                    {
                        ApiTxSave(context, db);
                        return;
                    }
                    // Methods other than GET and POST get 404 here. GET leaves the switch and is
                    // answered with the transaction detail.
                    if (method != "GET")
                    {
                        WriteJson(context, 404, new { error = "not_found" });
                        return;
                    }
                    break;
                case "pay":
                    if (method == "POST")
                    {
                        ApiPaySave(context, db);
                        return;
                    }
                    break;
            }
            // Also reached by POST to read endpoints, because ReadApi looks only at the endpoint
            // name.
            var (status, payload) = ReadApi(db, endpoint, query);
            WriteJson(context, status, payload);
        }
        catch (Exception ex)
        {
            // Missing JSON properties, malformed bodies and validation failures all land here.
            // That is why the ArgumentException messages in ValidatePhoneHygiene are worded for
            // display on the phone.
            WriteJson(context, 400, new { error = "server", message = ex.Message });
        }
    }

    internal static (int status, object payload) ReadApi(AppDb db, string endpoint, NameValueCollection q)
    {
        // A missing kind defaults to "sale". An id that fails to parse becomes 0, which the detail
        // methods treat as not found.
        switch (endpoint)
        {
            case "summary":
                return (200, ApiSummary(db));
            case "receivables":
                return (200, ApiReceivables(db, q["kind"] ?? "sale"));
            case "partners":
                return (200, ApiPartners(db, q["kind"] ?? "sale", q["q"] ?? ""));
            case "partner":
            {
                // A null detail means the partner id was missing, zero or not in the database.
                object? detail = ApiPartnerDetail(db, long.TryParse(q["id"], out var partnerId) ? partnerId : 0);
                if (detail != null)
                {
                    return (200, detail);
                }
                return (404, new { error = "not_found" });
            }
            case "products":
                // A partnerId that fails to parse becomes 0, which ApiProducts reads as "no
                // partner chosen".
                return (200, ApiProducts(db, q["kind"] ?? "sale", q["q"] ?? "", long.TryParse(q["partnerId"], out var productPartnerId) ? productPartnerId : 0));
            case "ledger":
                return (200, ApiLedger(db, q));
            case "tx":
            {
                object? tx = ApiTxDetail(db, long.TryParse(q["id"], out var txId) ? txId : 0);
                if (tx != null)
                {
                    return (200, tx);
                }
                return (404, new { error = "not_found" });
            }
            case "stock":
                return (200, ApiStock(db, q["q"] ?? ""));
            default:
                return (404, new { error = "not_found" });
        }
    }

    // 폰 위생점검 화면이 읽는 오늘 일지 — 저장된 기록이 없으면 점검표 항목을 빈 결과로 돌려준다.
    internal static object ReadPhoneHygiene(AppDb db)
    {
        // The date string also works as the key the phone sends back. SavePhoneHygiene accepts it
        // only while it still equals today's string.
        string date = DateTime.Today.ToString("yyyy-MM-dd");
        var stored = db.GetHygieneLog(date);
        // A stored log keeps the template it was made with. Only when none exists is the current
        // setting used.
        string template = stored?.Template ?? db.GetSetting("hygiene.template", "");
        // Unknown or empty template names fall back to the fixed default. ValidatePhoneHygiene
        // repeats the same rule, so load and save agree on the template.
        if (!HygieneTemplates.Names.Contains(template))
        {
            template = "정육점(식육판매업)";
        }
        // With a stored log the earlier entries come back as they were. Otherwise each template
        // item arrives with an empty value and action, ready to fill in.
        var items = stored?.Results
                    ?? HygieneTemplates.Load(db, template).Select(i => new HygieneResult(i.Name, i.Standard, i.Max, "", "")).ToList();
        // revision is -1 when no log is stored. The page echoes whatever it received, and
        // SavePhoneHygiene passes it on to SaveHygieneLog.
        return new
        {
            date,
            template,
            revision = stored?.Revisions ?? -1,
            checker = stored?.Checker ?? HygieneCheckers.Default(db),
            note = stored?.Note ?? "",
            items,
            checkers = HygieneCheckers.Load(db),
            checkerMain = HygieneCheckers.Default(db),
        };
    }

    internal static void SavePhoneHygiene(AppDb db, JsonElement input)
    {
        // Called before the body is examined, so nothing is validated or saved when EnsureWritable
        // objects.
        AppMode.EnsureWritable();
        // The date predicate accepts only today's string. A form loaded before midnight and saved
        // after it fails with this message and must be reloaded.
        var (log, revision) = ValidatePhoneHygiene(
            db,
            input,
            d => d == DateTime.Today.ToString("yyyy-MM-dd"),
            "날짜가 바뀌었습니다. 오늘 일지를 다시 불러오세요.");
        // The revision the phone loaded goes with the log to SaveHygieneLog.
        db.SaveHygieneLog(log, revision);
    }

    /// <summary>
    /// Checks a posted log field by field and builds the record without saving it. The date rule is
    /// a parameter, so a caller can allow other dates than today.
    /// </summary>
    internal static (HygieneLog log, int revision) ValidatePhoneHygiene(
        AppDb db,
        JsonElement input,
        Func<string, bool> dateOk,
        string dateError)
    {
        // GetProperty throws when a property is absent. HandleApi turns that into a 400 reply.
        string date = input.GetProperty("date").GetString() ?? "";
        if (!dateOk(date))
        {
            throw new ArgumentException(dateError);
        }
        // The checker name is trimmed first. A blank name or one over 80 characters is rejected;
        // the page's input carries the same 80-character limit.
        string checker = (input.GetProperty("checker").GetString() ?? "").Trim();
        if (checker.Length < 1 || checker.Length > 80)
        {
            throw new ArgumentException("점검자 이름을 입력하세요.");
        }
        // The template is recomputed exactly as in ReadPhoneHygiene. A mismatch with the posted
        // name means the setting or the stored log changed after the phone loaded the form.
        var stored = db.GetHygieneLog(date);
        string template = stored?.Template ?? db.GetSetting("hygiene.template", "");
        if (!HygieneTemplates.Names.Contains(template))
        {
            template = "정육점(식육판매업)";
        }
        if (input.GetProperty("template").GetString() != template)
        {
            throw new ArgumentException("점검 항목이 변경되었습니다. 다시 불러오세요.");
        }

        // 저장된 기록은 그 기록의 항목·기준을 그대로 쓴다 — 나중에 기준을 바꿔도 예전 일지를 고칠 수 있게.
        var defs = stored?.Results.Select(r => new HygieneTemplates.Item(r.Name, r.Standard, r.Max)).ToList()
                   ?? HygieneTemplates.Load(db, template);
        // Posted items must match the definitions one to one, in the same order.
        var items = input.GetProperty("items").EnumerateArray().ToList();
        if (items.Count != defs.Count)
        {
            throw new ArgumentException("점검 항목 수가 다릅니다. 다시 불러오세요.");
        }

        var results = new List<HygieneResult>();
        for (int i = 0; i < defs.Count; i++)
        {
            var def = defs[i];
            var row = items[i];
            // Names are compared by position, so a template whose items were reordered also fails
            // here.
            if (row.GetProperty("name").GetString() != def.Name)
            {
                throw new ArgumentException("점검 항목이 변경되었습니다. 다시 불러오세요.");
            }
            // Value and action are trimmed before every check that follows.
            string value = (row.GetProperty("value").GetString() ?? "").Trim();
            string action = (row.GetProperty("action").GetString() ?? "").Trim();
            // Numeric items must parse as an invariant-culture decimal with NumberStyles.Number,
            // which allows a thousands separator: "3.5" and "1,000" both pass, and "abc" does not.
            // Other items must be exactly 적합 or 부적합, so the page's empty choice is rejected.
            bool valid = def.IsNumber
                ? decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _)
                : value == "적합" || value == "부적합";
            if (!valid)
            {
                throw new ArgumentException(def.Name + ": 실제 점검 결과를 입력하세요.");
            }
            var result = new HygieneResult(def.Name, def.Standard, def.Max, value, action);
            // Whether a result counts as failing is decided by HygieneResult.Ok. For a failing
            // result the action text is required, for example 부적합 with a blank action.
            if (!result.Ok && action.Length == 0)
            {
                throw new ArgumentException(def.Name + ": 부적합 조치를 입력하세요.");
            }
            // Length limits are checked after the result checks, so an over-long value that also
            // fails those checks reports the earlier error.
            if (value.Length > 80 || action.Length > 2000)
            {
                throw new ArgumentException("입력 내용이 너무 깁니다.");
            }
            results.Add(result);
        }
        string note = input.GetProperty("note").GetString() ?? "";
        // A note over 4000 characters and an unchecked confirmation box give the same message.
        if (note.Length > 4000 || !input.GetProperty("confirmed").GetBoolean())
        {
            throw new ArgumentException("실제 점검 내용을 확인한 뒤 저장하세요.");
        }
        var log = new HygieneLog(date, template, checker, results, "", 0, note);
        // The revision must be an integer, or GetInt32 throws and the request ends as a 400 reply.
        return (log, input.GetProperty("revision").GetInt32());
    }

    /// <summary>
    /// The remote address is used as the key OwnerPinGuard tracks attempts by. It is "" when the
    /// request has no remote endpoint.
    /// </summary>
    private static string ClientIp(HttpListenerContext context) => context.Request.RemoteEndPoint?.Address.ToString() ?? "";

    // ====== 사진 업로드 페이지 (/u) — 폰에서 영수증을 찍어 보낸다 ======
    // 보낸 사진은 자동 인식 검수함으로 들어간다. PIN이 있어야 올릴 수 있다.
    private static void HandleUpload(HttpListenerContext context, AppDb db)
    {
        // With no PIN configured, the page only explains where to set it. No upload is possible
        // until then.
        string ownerPin = db.GetSetting("web.owner_pin", "").Trim();
        if (ownerPin.Length == 0)
        {
            TryWrite(context, 200, Page("사진 업로드", "<h2>사진 업로드</h2><p>먼저 PC 프로그램의 <b>환경설정 &gt; API 서버</b>에서 <b>관리자 PIN</b>을 설정하세요.</p>"));
            return;
        }
        // Any method other than POST shows the empty form.
        if (context.Request.HttpMethod != "POST")
        {
            TryWrite(context, 200, UploadForm(null));
            return;
        }
        string contentType = context.Request.ContentType ?? "";
        // The whole body is read before the content type is checked.
        byte[] body = ReadBody(context.Request);
        if (!contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            TryWrite(context, 200, UploadForm("사진을 첨부해 주세요."));
            return;
        }
        // Without a boundary the part list stays empty. The PIN then reads as "", and
        // OwnerPinGuard judges that value like any other.
        string? boundary = ExtractBoundary(contentType);
        var parts = boundary == null ? new List<MultipartPart>() : ParseMultipart(body, boundary);
        // Unlike the API, this page takes the PIN from the multipart "pin" field, not from a
        // header.
        var outcome = OwnerPinGuard.Check(ClientIp(context), FieldValue(parts, "pin") ?? "", ownerPin, null);
        if (outcome == OwnerPinGuard.Outcome.Wrong)
        {
            TryWrite(context, 200, UploadForm("PIN이 올바르지 않습니다. 다시 입력해 주세요."));
            return;
        }
        if (outcome == OwnerPinGuard.Outcome.Locked)
        {
            TryWrite(context, 429, UploadForm(PinLockedText));
            return;
        }
        // 보낸사람(없으면 "폰 업로드")별로 묶인다
        string sender = (FieldValue(parts, "name") ?? "폰 업로드").Trim();
        if (sender.Length == 0)
        {
            sender = "폰 업로드";
        }
        int count = 0;
        // Only parts with a file name and non-empty content are stored. An empty file input sends
        // a part with no bytes, which is skipped.
        foreach (var part in parts.Where(p => p.FileName != null && p.Content.Length != 0))
        {
            // The extension comes from the file name when it has a short one, otherwise from the
            // part's content type.
            string ext = ExtFromFileName(part.FileName!, part.ContentType);
            // Each photo is written once by ReceiptArchiveService, then recorded in three places:
            // the inbox list, the automatic-scan queue with status "대기", and the receipt file
            // list. All three share the same timestamp and saved path.
            string savedPath = ReceiptArchiveService.SaveBytes(part.Content, ext);
            var now = DateTime.Now;
            string fileName = Path.GetFileName(savedPath);
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, sender, fileName, "대기", "", "폰 업로드", "purchase", "wifi"));
            db.SaveAutoScanItem(new AutoScanItem(0, "purchase", now, "", savedPath, "대기", 0m, "", $"폰 업로드 {now:MM-dd HH:mm}", "", "", null));
            db.SaveReceiptFile(new ReceiptFile(0, now, "web", "", 0m, savedPath, fileName, 0, sender));
            count++;
        }
        if (count > 0)
        {
            // Raised once per request, and only when at least one photo was stored.
            InboxEvents.Raise();
        }
        // href='' points back to the same URL, which loads as a GET and shows an empty form again.
        TryWrite(context, 200, Page("업로드 완료", count > 0
            ? $"<h2>✅ {count}장 업로드 완료</h2><p>PC의 <b>매입 입력(자동)</b> 검수함에서 확인하세요.</p><p><a href=''>← 더 올리기</a></p>"
            : "<h2>업로드된 사진이 없습니다</h2><p><a href=''>← 다시 시도</a></p>"));
    }

    private static string UploadForm(string? notice)
    {
        // The notice is HTML-encoded, and a null notice adds no paragraph at all.
        string noticeHtml = notice == null ? "" : "<p style='color:#DC2626;font-weight:bold'>" + HttpUtility.HtmlEncode(notice) + "</p>";
        // The form has no action, so it posts back to /u. enctype multipart/form-data is what
        // HandleUpload requires.
        string body = $$"""
<div class='hdr'>영수증 사진 올리기</div>
<h2>📷 사진 업로드</h2>
{{noticeHtml}}
<form method='post' enctype='multipart/form-data'>
<label>관리자 PIN</label><input name='pin' type='password' inputmode='numeric'>
<label>보낸사람 (선택)</label><input name='name'>
<label>영수증 사진 (여러 장 가능)</label>
<input name='files' type='file' accept='image/*' capture='environment' multiple>
<button type='submit'>업로드</button>
</form>
<p class='memo'>올린 사진은 PC의 매입 입력(자동) 검수함으로 들어갑니다.</p>
""";
        return Page("사진 업로드", body);
    }

    // ====== 관리자 요약 페이지 (/m) — PIN 확인 뒤 오늘 숫자만 읽기 전용으로 보여준다 ======
    private static void HandleOwnerSummary(HttpListenerContext context, AppDb db)
    {
        // Same rule as /u: with no PIN set, only the setup hint is shown.
        string ownerPin = db.GetSetting("web.owner_pin", "").Trim();
        if (ownerPin.Length == 0)
        {
            TryWrite(context, 200, Page("관리자 요약", "<h2>관리자 요약</h2><p>먼저 PC 프로그램의 <b>환경설정 &gt; API 서버</b>에서 <b>관리자 PIN</b>을 설정하세요.</p>"));
            return;
        }
        bool posted = context.Request.HttpMethod == "POST";
        // A GET counts as Wrong without consulting OwnerPinGuard, so it shows the PIN form and no
        // error. A POST reads the url-encoded "pin" field from the body.
        var outcome = posted
            ? OwnerPinGuard.Check(ClientIp(context), HttpUtility.ParseQueryString(ReadBodyString(context.Request))["pin"] ?? "", ownerPin, null)
            : OwnerPinGuard.Outcome.Wrong;
        if (outcome == OwnerPinGuard.Outcome.Ok)
        {
            var today = DateTime.Today;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var saleRows = db.GetLedgerRows(TransactionKind.Sale, null, today, today);
            var purchaseRows = db.GetLedgerRows(TransactionKind.Purchase, null, today, today);
            var monthSaleRows = db.GetLedgerRows(TransactionKind.Sale, null, monthStart, today);
            // Today's collections skip payments whose memo PaymentKinds.IsDiscount marks as a
            // discount, so only money actually received is counted.
            decimal collected = db.GetPayments(null, "수금", today, today).Where(x => !PaymentKinds.IsDiscount(x.Memo)).Sum(x => x.Amount);
            int orderCount = db.GetCustomerOrders(today, today).Count;
            // Balances are fetched once per store through GetOutstandingBalance. Only stores that
            // owe something remain, largest balance first.
            var dues = db.GetPartners(PartnerKind.Store, "")
                .Select(p => new { Name = p.Name, Balance = db.GetOutstandingBalance(p.Id, true) })
                .Where(x => x.Balance > 0)
                .OrderByDescending(x => x.Balance)
                .ToList();
            // The total and the store count cover every store that owes something; the table below
            // shows only the top five.
            decimal dueTotal = dues.Sum(x => x.Balance);
            var top = dues.Take(5).ToList();
            var rows = new StringBuilder();
            foreach (var due in top)
            {
                // Names are HTML-encoded. The "#,0" format groups thousands and drops decimals, so
                // 1234567.4 shows as 1,234,567.
                rows.Append($"<tr><td class='l'>{HttpUtility.HtmlEncode(due.Name)}</td><td class='r'>{due.Balance:#,0}원</td></tr>");
            }
            // An empty top list still yields one row, so the table is never blank.
            if (top.Count == 0)
            {
                rows.Append("<tr><td class='l' colspan='2'>미수금 없음</td></tr>");
            }
            decimal saleTotal = saleRows.Sum(x => x.TotalAmount);
            decimal purchaseTotal = purchaseRows.Sum(x => x.TotalAmount);
            decimal monthSaleTotal = monthSaleRows.Sum(x => x.TotalAmount);
            // The $$ raw string means single braces are literal CSS or text and only double braces
            // interpolate.
            string html = $$"""
<div class='hdr'>오늘 한눈에 — {{today:yyyy-MM-dd}}</div>
<table>
<tr><th>오늘 매출</th><td class='r'><b>{{saleTotal:#,0}}원</b> ({{saleRows.Count}}건)</td></tr>
<tr><th>오늘 매입</th><td class='r'>{{purchaseTotal:#,0}}원 ({{purchaseRows.Count}}건)</td></tr>
<tr><th>오늘 수금</th><td class='r'>{{collected:#,0}}원</td></tr>
<tr><th>이번 달 매출</th><td class='r'>{{monthSaleTotal:#,0}}원 ({{monthSaleRows.Count}}건)</td></tr>
<tr><th>들어온 주문</th><td class='r'>{{orderCount}}건</td></tr>
<tr><th>미수 총액</th><td class='r'><b>{{dueTotal:#,0}}원</b> ({{dues.Count}}곳)</td></tr>
</table>
<h2 style='letter-spacing:2px;font-size:16px'>미수금 상위</h2>
<table><tr><th>거래처</th><th>미수 잔액</th></tr>{{rows}}</table>
<p class='foot'>읽기 전용 화면입니다. 입력/수정은 PC에서 하세요.</p>
""";
            TryWrite(context, 200, Page("관리자 요약", html));
            return;
        }
        // Locked shows the lockout text, a rejected POST shows the wrong-PIN line, and a plain GET
        // shows no notice.
        string notice = outcome == OwnerPinGuard.Outcome.Locked
            ? "<p style='color:#DC2626;font-weight:bold'>" + PinLockedText + "</p>"
            : posted ? "<p style='color:#DC2626;font-weight:bold'>PIN이 올바르지 않습니다.</p>" : "";
        // Status 429 is used only for the lockout. A wrong PIN still answers 200 with the form.
        TryWrite(context, outcome == OwnerPinGuard.Outcome.Locked ? 429 : 200, Page("관리자 요약",
            "<div class='hdr'>관리자 요약</div><h2>🔒 PIN 확인</h2>" + notice +
            "\n<form method='post'><label>관리자 PIN</label><input name='pin' type='password' inputmode='numeric'>\n<button type='submit'>확인</button></form>"));
    }

    /// <summary>
    /// Supplies the figures on the owner app's home card. It follows the same rules as the /m page
    /// and adds a count of open orders.
    /// </summary>
    private static object ApiSummary(AppDb db) {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var saleRows = db.GetLedgerRows(TransactionKind.Sale, null, today, today);
        var purchaseRows = db.GetLedgerRows(TransactionKind.Purchase, null, today, today);
        var monthSaleRows = db.GetLedgerRows(TransactionKind.Sale, null, monthStart, today);
        var collected = db.GetPayments(null, "수금", today, today).Where(x => !PaymentKinds.IsDiscount(x.Memo)).Sum(x => x.Amount); // 할인·면제는 현금 수금이 아니라 회수 집계에서 뺀다(2026-11-13)
        // Counts today's orders whose Item8 is anything other than "처리완료". The home card shows
        // this as new orders waiting on the PC.
        int pendingOrders = db.GetCustomerOrders(today, today)
            .Count(x => x.Item8 != "처리완료");
        return new {
            date = today.ToString("yyyy-MM-dd"),
            todaySale = saleRows.Sum(x => x.TotalAmount),
            todaySaleCount = saleRows.Count,
            todayPurchase = purchaseRows.Sum(x => x.TotalAmount),
            todayPurchaseCount = purchaseRows.Count,
            todayCollected = collected,
            monthSale = monthSaleRows.Sum(x => x.TotalAmount),
            pendingOrders,
        };
    }

    /// <summary>
    /// Any kind other than "purchase" is treated as the sales side.
    /// </summary>
    private static object ApiReceivables(AppDb db, string kind) {
        bool isStore = kind != "purchase";
        var raw = db.GetPartnerBalances();
        var paid = db.GetPaymentTotals(isStore ? "수금" : "지급");
        var rows = db.GetPartners(isStore ? PartnerKind.Store : PartnerKind.Supplier, "")
            .Select(p => {
                decimal rawBalance = raw.GetValueOrDefault(p.Id);
                // Raw balances are positive for stores and negative for suppliers, so the supplier
                // value is negated before subtracting payments. A supplier with raw -500000 and
                // 200000 paid gives 300000 still owed. A store with raw 800000 and 300000
                // collected gives 500000.
                decimal balance = (isStore ? rawBalance : -rawBalance) - paid.GetValueOrDefault(p.Id);
                return new { id = p.Id, name = p.Name, phone = p.Phone, balance };
            })
            .Where(x => x.balance > 0)
            .OrderByDescending(x => x.balance)
            .ThenBy(x => x.name)
            .ToList();
        // count and total cover every partner with a positive balance; the returned rows stop at
        // 100.
        return new {
            label = isStore ? "미수" : "미지급",
            count = rows.Count,
            total = rows.Sum(x => x.balance),
            rows = rows.Take(100).ToList(),
        };
    }

    /// <summary>
    /// With a search term the shortest names come first, so an exact short match sorts before
    /// longer names containing it. Without one, the most recent LastDate comes first, compared as
    /// text with ordinal order. Either way at most 50 rows are returned.
    /// </summary>
    private static object ApiStock(AppDb db, string query) {
        string q = query.Trim();
        var rows = db.GetStockRows(q, "", true);
        var list = (q.Length > 0
            ? rows.OrderBy(r => r.Name.Length).ThenBy(r => r.Name)
            : rows.OrderByDescending(r => r.LastDate, StringComparer.Ordinal).ThenBy(r => r.Name))
            .Take(50)
            .Select(r => new {
                id = r.ProductId,
                name = r.Name,
                spec = r.Spec,
                unit = string.IsNullOrWhiteSpace(r.Unit) ? "개" : r.Unit,
                onHand = r.OnHand,
                last = r.LastDate,
            })
            .ToList();
        return list;
    }

    /// <summary>
    /// Sends only id, name and phone. The partner picker renders those and passes the chosen object
    /// on.
    /// </summary>
    private static object ApiPartners(AppDb db, string kind, string query) {
        return PartnersFor(db, PartnerKindOf(kind), query)
            .Select(p => new { id = p.Id, name = p.Name, phone = p.Phone })
            .ToList();
    }

    /// <summary>
    /// "purchase" and "지급" map to suppliers. Every other value, including an unknown or missing
    /// kind, maps to stores.
    /// </summary>
    private static PartnerKind PartnerKindOf(string kind) => kind == "purchase" || kind == "지급" ? PartnerKind.Supplier : PartnerKind.Store;

    // 거래처 목록 — 검색어가 없으면 최근 거래순, 있으면 초성 또는 이름 일부로 좁히기
    internal static List<Partner> PartnersFor(AppDb db, PartnerKind kind, string query)
    {
        // Inactive partners never appear in any branch below.
        var all = db.GetPartners(kind, "").Where(p => p.IsActive).ToList();
        // All spaces are removed, so "김 치" searches as "김치", and an all-space query counts as
        // empty.
        string q = (query ?? "").Replace(" ", "").Trim();
        if (q.Length == 0)
        {
            var end = DateTime.Today;
            // Looks back 120 days. Partners with no trade in that window sort as
            // DateTime.MinValue, after all recent ones, then by name in the current culture.
            var last = db.GetLastTradeDates(kind == PartnerKind.Store ? TransactionKind.Sale : TransactionKind.Purchase,
                end.AddDays(-120), end);
            return all.OrderByDescending(p => last.TryGetValue(p.Id, out var d) ? d : DateTime.MinValue)
                .ThenBy(p => p.Name, StringComparer.CurrentCulture)
                .Take(PartnerListMax)
                .ToList();
        }
        // U+3131 to U+314E is the Hangul compatibility jamo block from ㄱ to ㅎ. A query made only
        // of such letters, like "ㄱㄴ", is matched against the string ScaleCatalog.Chosung returns
        // for each space-free name. An earlier match position ranks first, then shorter names.
        if (q.All(c => c >= '\u3131' && c <= '\u314E'))
        {
            return all.Select(p => (p, i: ScaleCatalog.Chosung(p.Name.Replace(" ", "")).IndexOf(q, StringComparison.Ordinal)))
                .Where(x => x.i >= 0)
                .OrderBy(x => x.i)
                .ThenBy(x => x.p.Name.Length)
                .ThenBy(x => x.p.Name, StringComparer.CurrentCulture)
                .Take(PartnerListMax)
                .Select(x => x.p)
                .ToList();
        }
        // Any other query goes to PartnerMatch.Filter, with the same limit.
        return PartnerMatch.Filter(all, p => p.Name, q, PartnerListMax);
    }

    /// <summary>
    /// Ids of zero or below skip the lookup and return null, which ReadApi turns into 404.
    /// </summary>
    private static object? ApiPartnerDetail(AppDb db, long id) {
        var partner = id > 0 ? db.GetPartner(id) : null;
        if (partner == null) {
            return null;
        }
        var today = DateTime.Today;
        bool isStore = partner.Kind == PartnerKind.Store;
        // Passing null as the kind returns both sales and purchases from the past year. The newest
        // ten are kept, with higher ids first within the same day.
        var recent = db.GetLedgerRows(null, partner.Id, today.AddYears(-1), today)
            .OrderByDescending(r => r.Date)
            .ThenByDescending(r => r.Id)
            .Take(10)
            .Select(r => new { id = r.Id, date = r.Date.ToString("yyyy-MM-dd"), kind = r.Kind == TransactionKind.Sale ? "매출" : "매입", summary = r.Summary, total = r.TotalAmount })
            .ToList();
        return new {
            id = partner.Id,
            name = partner.Name,
            phone = partner.Phone,
            bizNo = partner.BusinessNumber,
            address = partner.Address,
            balanceLabel = isStore ? "미수 잔액" : "미지급 잔액",
            balance = db.GetOutstandingBalance(partner.Id, isStore),
            recent,
        };
    }

    /// <summary>
    /// Any kind other than "purchase" prices and counts as a sale.
    /// </summary>
    private static object ApiProducts(AppDb db, string kind, string query, long partnerId) {
        var txKind = kind == "purchase" ? TransactionKind.Purchase : TransactionKind.Sale;
        // Spaces are removed from both the query and the product names, so "적 양파" finds "적양파".
        string needle = query.Replace(" ", "");

        var all = db.GetProducts("").Where(p => p.IsActive).ToList();
        // Trade counts per product with this partner, using 90 and 200 as
        // GetRecentPartnerProductFrequency's arguments. Without a partner the dictionary is empty
        // and every count is 0.
        var freq = partnerId > 0
            ? db.GetRecentPartnerProductFrequency(txKind, partnerId, 90, 200)
            : new Dictionary<long, int>();

        // Three cases follow. A search term filters all active products. A partner alone limits
        // the list to products it traded recently. Neither returns nothing.
        IEnumerable<Product> products = all;
        if (needle.Length > 0)
        {
            products = products.Where(p => p.Name.Replace(" ", "").Contains(needle, StringComparison.OrdinalIgnoreCase));
        }
        else if (partnerId > 0)
        {
            products = products.Where(p => freq.ContainsKey(p.Id));   // 거래처만 골랐을 때 — 그 거래처와 최근 거래한 품목만
        }
        else
        {
            products = Array.Empty<Product>();                        // 검색어도 거래처도 없으면 품목표 전체를 내보내지 않는다
        }

        // Products this partner buys or sells most come first, then shorter names, then by name.
        // At most 30 are returned.
        var ordered = products
            .OrderByDescending(p => freq.GetValueOrDefault(p.Id))
            .ThenBy(p => p.Name.Length)
            .ThenBy(p => p.Name)
            .Take(30)
            .ToList();

        return ordered.Select(p => {
                // The default price for the transaction side is the starting point.
                decimal price = txKind == TransactionKind.Sale ? p.DefaultSalePrice : p.DefaultPurchasePrice;
                if (partnerId > 0)
                {
                    // Price lookup order for a chosen partner: the partner's set price, then the
                    // last price for this partner and item, then the last price for the item from
                    // any partner, then the default. With no set price and no partner history but
                    // an earlier sale at 3000, the line starts at 3000.
                    var partnerPrice = db.GetPartnerPrice(partnerId, p.Id, p.Name, txKind, "");
                    if (partnerPrice == null)
                    {
                        var itemLast = db.GetPartnerItemLastPrice(partnerId, p.Id, p.Name, txKind)
                                       ?? db.GetItemLastPrice(p.Id, p.Name, txKind)
                                       ?? price;
                        price = itemLast;
                    }
                    else
                    {
                        price = partnerPrice.Value;
                    }
                }
                return new {
                    id = p.Id,
                    code = p.Code,
                    name = p.Name,
                    origin = p.Origin,
                    spec = p.Spec,
                    unit = string.IsNullOrWhiteSpace(p.Unit) ? "개" : p.Unit,
                    price,
                    freq = freq.GetValueOrDefault(p.Id),
                };
            })
            .ToList();
    }

    /// <summary>
    /// Filters the ledger for the history view: at most 200 rows, with count and total still
    /// covering the full range.
    /// </summary>
    private static object ApiLedger(AppDb db, System.Collections.Specialized.NameValueCollection q) {
        // Any value other than "sale" or "purchase" gives null, which returns both kinds.
        TransactionKind? kind = q["kind"] switch {
            "sale" => TransactionKind.Sale,
            "purchase" => TransactionKind.Purchase,
            _ => null,
        };
        // Dates that fail to parse fall back to today. A request without from and to therefore
        // shows today only.
        var from = DateTime.TryParse(q["from"], out var f) ? f.Date : DateTime.Today;
        var to = DateTime.TryParse(q["to"], out var t) ? t.Date : DateTime.Today;
        // Only a positive partnerId narrows the rows; anything else means all partners.
        long? partnerId = long.TryParse(q["partnerId"], out var pid) && pid > 0 ? pid : null;
        var all = db.GetLedgerRows(kind, partnerId, from, to);
        var rows = all
            .OrderByDescending(r => r.Date)
            .ThenByDescending(r => r.Id)
            .Take(200)
            .Select(r => new { id = r.Id, date = r.Date.ToString("yyyy-MM-dd"), kind = r.Kind == TransactionKind.Sale ? "매출" : "매입", partner = r.PartnerName, summary = r.Summary, total = r.TotalAmount })
            .ToList();
        // count and total come from the full result, not from the 200 rows actually sent.
        return new { count = all.Count, total = all.Sum(r => r.TotalAmount), rows };
    }

    /// <summary>
    /// Returns null for ids of zero or below or unknown ids, and ReadApi answers those with 404.
    /// </summary>
    private static object? ApiTxDetail(AppDb db, long id) {
        var tx = id > 0 ? db.GetTransaction(id) : null;
        if (tx == null) {
            return null;
        }
        // The total is summed from the line amounts, so it always agrees with the lines sent.
        return new {
            id,
            date = tx.Date.ToString("yyyy-MM-dd"),
            kind = tx.Kind == TransactionKind.Sale ? "매출" : "매입",
            partner = tx.PartnerName,
            memo = tx.Memo,
            total = tx.Lines.Sum(l => l.Amount),
            lines = tx.Lines.Select(l => new { name = l.ProductName, spec = l.Spec, unit = l.Unit, qty = l.Quantity, price = l.UnitPrice, amount = l.Amount }).ToList(),
        };
    }

    /// <summary>
    /// Saves a sale or purchase posted by the owner app. Any kind other than "purchase" is stored
    /// as a sale.
    /// </summary>
    private static void ApiTxSave(HttpListenerContext context, AppDb db) {
        using var doc = JsonDocument.Parse(ReadBodyString(context.Request));
        var root = doc.RootElement;
        var kind = root.GetProperty("kind").GetString() == "purchase" ? TransactionKind.Purchase : TransactionKind.Sale;
        long partnerId = root.GetProperty("partnerId").GetInt64();
        // An unknown partner id gets a 400 reply; a missing or non-numeric id throws and also ends
        // as 400.
        var partner = db.GetPartner(partnerId);
        if (partner == null) {
            WriteJson(context, 400, new { error = "partner", message = "거래처를 찾을 수 없습니다." });
            return;
        }
        // A missing or unparsable date falls back to today.
        var date = root.TryGetProperty("date", out var de) && DateTime.TryParse(de.GetString(), out var d) ? d.Date : DateTime.Today;
        var memo = root.TryGetProperty("memo", out var me) ? (me.GetString() ?? "").Trim() : "";
        // Active products are loaded once into a dictionary keyed by id, so each line's lookup is
        // in memory.
        var products = db.GetActiveProducts("").ToDictionary(p => p.Id);
        var lines = new List<TransactionLine>();
        foreach (var l in root.GetProperty("lines").EnumerateArray()) {
            decimal q = l.GetProperty("qty").GetDecimal();
            // Lines with zero or negative quantity are skipped. The page already sends only
            // quantities above zero.
            if (q <= 0) {
                continue;
            }
            long productId = l.TryGetProperty("productId", out var pe) ? pe.GetInt64() : 0;
            // An id that is not an active product becomes 0, while the typed name is kept. This is
            // how the page's "save as typed" lines are stored.
            var product = productId > 0 ? products.GetValueOrDefault(productId) : null;
            string name = (l.GetProperty("name").GetString() ?? "").Trim();
            string unit = l.TryGetProperty("unit", out var ue) ? (ue.GetString() ?? "개") : "개";
            string spec = l.TryGetProperty("spec", out var se) ? (se.GetString() ?? "") : "";
            decimal price = l.TryGetProperty("price", out var pre) ? pre.GetDecimal() : 0;
            // Lines without a name are dropped, even when a product id was sent.
            if (name.Length == 0) {
                continue;
            }
            // The amount is quantity times price with no rounding: 2.5 at 3000 gives 7500. Code
            // and origin come from the product when one matched, otherwise they are empty.
            lines.Add(new TransactionLine(product?.Id ?? 0, product?.Code ?? "", name, product?.Origin ?? "", spec, unit, q, price, q * price,
                "", "", 0, 0m, 0m, "", 0, "", "", null));
        }
        // Nothing is saved unless at least one line survived the filters.
        if (lines.Count == 0) {
            WriteJson(context, 400, new { error = "lines", message = "저장할 품목이 없습니다." });
            return;
        }
        // An empty memo is stored as "웹 입력".
        var draft = new TransactionDraft(0, date, kind, partner.Id, partner.Name, memo.Length > 0 ? memo : "웹 입력", lines);
        long newId = db.SaveTransaction(draft, null, null, false);
        // The page's confirmation shows total and count taken from this reply, not from its own
        // figures.
        WriteJson(context, 200, new { id = newId, total = lines.Sum(l => l.Amount), count = lines.Count });
    }

    private static void ApiPaySave(HttpListenerContext context, AppDb db) {
        using var doc = JsonDocument.Parse(ReadBodyString(context.Request));
        var root = doc.RootElement;
        // Anything other than "지급" is stored as 수금.
        string payKind = root.GetProperty("payKind").GetString() == "지급" ? "지급" : "수금";
        var partner = db.GetPartner(root.GetProperty("partnerId").GetInt64());
        if (partner == null) {
            WriteJson(context, 400, new { error = "partner", message = "거래처를 찾을 수 없습니다." });
            return;
        }
        decimal amount = root.GetProperty("amount").GetDecimal();
        // Zero or negative amounts are refused with 400. The page also keeps its save button
        // disabled until the amount is above zero.
        if (amount <= 0) {
            WriteJson(context, 400, new { error = "amount", message = "금액을 확인해 주세요." });
            return;
        }
        var date = root.TryGetProperty("date", out var de) && DateTime.TryParse(de.GetString(), out var d) ? d.Date : DateTime.Today;
        var memo = root.TryGetProperty("memo", out var me) ? (me.GetString() ?? "").Trim() : "";
        // An empty memo becomes "웹 입력", as for transactions.
        db.SavePayment(new PaymentRecord(0, partner.Id, payKind, date, amount, memo.Length > 0 ? memo : "웹 입력", 0, 0));
        WriteJson(context, 200, new { ok = true, partner = partner.Name, amount });
    }

    // ---------- 폰 저울 품목 찾기 ----------

    internal static object ReadPhoneScale(AppDb db, NameValueCollection q)
    {
        // Device 0 means all scales, matching the page's first option. An empty section means all
        // sections, and all=1 also returns PLUs marked inactive.
        long device = long.TryParse(q["device"], out var parsed) ? parsed : 0;
        string section = (q["section"] ?? "").Trim();
        bool all = q["all"] == "1";
        // 100 is passed as the limit, which matches the page's note that it shows up to 100 items.
        var plus = db.SearchScalePlu(q["q"] ?? "", device, section, all, 100);
        // The device list is always complete, so the page can fill its scale menu on the first
        // reply. Sections are listed for the chosen device only.
        return new
        {
            devices = db.GetScaleDevices().Select(x => new { id = x.Id, name = x.Name, model = x.Model, count = x.PluCount }),
            sections = db.GetScaleSections(device),
            items = plus.Select(p => new
            {
                device = p.DeviceName,
                model = p.Model,
                plu = p.Plu,
                name = p.Name,
                section = p.SectionText,
                unit = p.Unit,
                price = p.Price,
                barcode = p.Barcode,
                active = p.Active,
                imported = p.ImportedAt,
            }),
        };
    }

    // ---------- 폰 이력번호 스캔 ----------
    //  - /api/trace         : GET 최근 스캔 50개 · POST { raw, kind?, who? } → 스캔함에 모음
    //  - /api/trace-photo   : 사진 바이트 → PC가 QR·바코드 판독 → 한 장에 든 것마다 스캔함에 모음
    //  - /api/trace-confirm : { id, lotId, traceNo, updatedAt, who? } → 사람이 확인한 로트로 확정

    internal static object PhoneTraceView(AppDb db, MeatTraceScan s)
    {
        // A confirmed scan looks up lots by its confirmed numbers; an unconfirmed one looks them
        // up by every candidate. Lots found under several numbers appear once, deduplicated by lot
        // id.
        IEnumerable<string> traces = s.TraceNo.Length > 0 ? s.TraceList : s.CandidateList;
        var lots = traces
            .SelectMany(t => db.FindMeatLotsByTrace(t))
            .DistinctBy(l => l.Id)
            .ToList();
        // qr is null unless TraceAppQr.TryParse recognises the raw text. The page then shows its
        // date, supplier and lines and hides the per-lot confirm buttons.
        var qr = TraceAppQr.TryParse(s.Raw);
        return new
        {
            id = s.Id,
            raw = s.Raw,
            kind = s.Kind,
            who = s.Who,
            candidates = s.CandidateList,
            candidateKind = s.CandidateKind,
            traceNo = s.TraceNo,
            lotId = s.LotId,
            status = s.Status,
            note = s.Note,
            created = s.CreatedAt,
            updatedAt = s.UpdatedAt,
            sameRaw = db.CountSameRawScans(s),
            qr = qr == null ? null : new
            {
                supplierBiz = qr.SupplierBiz,
                date = qr.Date.ToString("yyyy-MM-dd"),
                lines = qr.Lines.Select(l => new { trace = l.Trace, part = l.PartName.Length > 0 ? l.PartName : l.PartCode, kg = l.Kg }),
            },
            lots = lots.Select(l => new { id = l.Id, date = l.Date, name = l.Name, trace = l.TraceNo, kg = l.InKg }),
        };
    }

    /// <summary>
    /// Returns scans from the day before yesterday through today, at most the first 50 in the order
    /// GetMeatTraceScans returns them. Each one is expanded by PhoneTraceView, which runs its own
    /// lot and duplicate lookups.
    /// </summary>
    internal static object ReadPhoneTrace(AppDb db)
    {
        return new
        {
            items = db.GetMeatTraceScans(DateTime.Today.AddDays(-2), DateTime.Today, 0)
                .Take(50)
                .Select(s => PhoneTraceView(db, s)),
        };
    }

    /// <summary>
    /// Each case matches both an endpoint and an HTTP method. An unmatched pair drops out of the
    /// switch to the 404 reply at the end.
    /// </summary>
    private static void HandlePhoneTrace(HttpListenerContext context, AppDb db, string endpoint)
    {
        string method = context.Request.HttpMethod;
        switch (endpoint)
        {
            case "trace" when method == "GET":
                WriteJson(context, 200, ReadPhoneTrace(db));
                return;
            case "trace" when method == "POST":
            {
                using var doc = JsonDocument.Parse(ReadBodyString(context.Request));
                var root = doc.RootElement;
                string raw = root.GetProperty("raw").GetString() ?? "";
                // The page sends "스캐너" when at least 6 characters arrived with under 35 ms between
                // keystrokes on average, otherwise "수동". For example, 12 characters over 220 ms
                // average 20 ms and count as a scanner. A missing kind is stored as "수동".
                string kind = root.TryGetProperty("kind", out var ke) ? (ke.GetString() ?? "수동") : "수동";
                string who = root.TryGetProperty("who", out var we) ? (we.GetString() ?? "") : "";
                // Every phone scan is stored with "폰" as its source. The reply wraps the new scan
                // in a one-item list so the page can prepend it.
                long id = db.AddMeatTraceScan(raw, kind, "폰", who);
                WriteJson(context, 200, new { items = new object[] { PhoneTraceView(db, db.GetMeatTraceScan(id)) } });
                return;
            }
            case "trace-photo" when method == "POST":
            {
                // Reads at most a little over 15 MB. A longer body comes back longer than the
                // limit, which the check below rejects.
                byte[] photo = ReadBody(context.Request, 15 * 1024 * 1024);
                if (photo.Length == 0 || photo.Length > 15 * 1024 * 1024)
                {
                    throw new ArgumentException("사진이 없거나 너무 큽니다(15MB까지).");
                }
                List<(string, string)> found;
                try
                {
                    // Each entry is a pair whose first item is stored as the raw text and whose
                    // second as the kind. Only ArgumentException is replaced by the retake
                    // message; other exceptions keep their own message and end as 400.
                    found = MeatTraceScans.DecodeImage(photo);
                }
                catch (ArgumentException)
                {
                    throw new ArgumentException("사진을 열지 못했습니다. 다시 찍어 주세요.");
                }
                if (found.Count == 0)
                {
                    // 422 counts as an error for the page's call helper, so the page shows this
                    // message instead of adding cards.
                    WriteJson(context, 422, new { error = "not_found", message = "사진에서 QR·바코드를 찾지 못했습니다. 가까이·밝게 다시 찍거나 번호를 직접 입력하세요." });
                    return;
                }
                string who = context.Request.QueryString["who"] ?? "";
                // One photo can hold several codes, and each becomes its own scan row with the
                // same "who".
                var ids = found.Select(f => db.AddMeatTraceScan(f.Item1, f.Item2, "폰", who)).ToList();
                WriteJson(context, 200, new { items = ids.Select(i => PhoneTraceView(db, db.GetMeatTraceScan(i))) });
                return;
            }
            case "trace-confirm" when method == "POST":
            {
                using var doc = JsonDocument.Parse(ReadBodyString(context.Request));
                var root = doc.RootElement;
                long id = root.GetProperty("id").GetInt64();
                // The lot, the number and the updatedAt value the phone last displayed are passed
                // along. The who text is prefixed with "폰 ". The reply carries the refreshed card,
                // which the page swaps in for the old one.
                db.ConfirmMeatTraceScan(
                    id,
                    root.GetProperty("lotId").GetInt64(),
                    root.GetProperty("traceNo").GetString() ?? "",
                    "폰 " + (root.TryGetProperty("who", out var we) ? (we.GetString() ?? "") : ""),
                    root.GetProperty("updatedAt").GetString() ?? "");
                WriteJson(context, 200, new { items = new object[] { PhoneTraceView(db, db.GetMeatTraceScan(id)) } });
                return;
            }
        }
        WriteJson(context, 404, new { error = "not_found" });
    }

    // ---------- 거래명세서 공유 — QR → 폰 화면 ----------

    private static void HandleStatement(HttpListenerContext context, AppDb db, string token)
    {
        // Needs no PIN: the token alone selects the transaction. An unknown token, or one whose
        // transaction is gone, gets the invalid-link page.
        long? transactionId = db.GetSharedTransactionId(token);
        var tx = transactionId.HasValue ? db.GetTransaction(transactionId.Value) : null;
        if (tx == null)
        {
            TryWrite(context, 404, Page("거래명세서", "<p>유효하지 않은 링크입니다.</p>"));
            return;
        }
        string company = db.GetSetting("company.name", "");
        string phone = db.GetSetting("company.phone", "");
        var rows = new StringBuilder();
        int no = 1;
        foreach (var line in tx.Lines)
        {
            // Lines are numbered from 1, and names and units are HTML-encoded. Quantity uses
            // "#,0.##", so 2.5 shows as "2.5" and 1000 as "1,000". Prices and amounts drop
            // decimals.
            rows.Append($"<tr><td>{no++}</td><td class='l'>{HttpUtility.HtmlEncode(line.ProductName)}</td>" +
                        $"<td>{line.Quantity:#,0.##}{HttpUtility.HtmlEncode(line.Unit)}</td>" +
                        $"<td class='r'>{line.UnitPrice:#,0}</td><td class='r'>{line.Amount:#,0}</td></tr>");
        }
        // The total is summed from the displayed lines.
        decimal total = tx.Lines.Sum(x => x.Amount);
        // The company and phone lines are added only when those settings are set. An empty company
        // name shows "바로장부".
        string html = $$"""
<div class='hdr'>{{HttpUtility.HtmlEncode(string.IsNullOrEmpty(company) ? "바로장부" : company)}}</div>
<h2>거 래 명 세 서</h2>
<p><b>{{HttpUtility.HtmlEncode(tx.PartnerName)}}</b> 귀하<br>
거래일자: {{tx.Date:yyyy-MM-dd}}{{(string.IsNullOrEmpty(phone) ? "" : "<br>문의: " + HttpUtility.HtmlEncode(phone))}}</p>
<table><tr><th>No</th><th>품목</th><th>수량</th><th>단가</th><th>금액</th></tr>{{rows}}</table>
<div class='total'>합계금액 <b>{{total:#,0}}원</b></div>
{{(string.IsNullOrEmpty(tx.Memo) ? "" : "<p class='memo'>메모: " + HttpUtility.HtmlEncode(tx.Memo) + "</p>")}}
<p class='foot'>이용해 주셔서 감사합니다.</p>
""";
        TryWrite(context, 200, Page("거래명세서", html));
    }

    // ---------- 거래처 주문 (/o/토큰) ----------

    private static void HandleOrder(HttpListenerContext context, AppDb db, string token)
    {
        // The token maps to a store id. Both an unknown token and a missing partner give 404.
        long? storeId = db.FindStoreIdByOrderToken(token);
        var partner = storeId.HasValue ? db.GetPartner(storeId.Value) : null;
        if (partner == null)
        {
            TryWrite(context, 404, Page("주문", "<p>유효하지 않은 주문 링크입니다.</p>"));
            return;
        }
        if (context.Request.HttpMethod == "POST")
        {
            // The form posts url-encoded fields, so the body is parsed as a query string.
            var form = HttpUtility.ParseQueryString(ReadBodyString(context.Request));
            // Only the items text is required; name and phone may be empty.
            string items = (form["items"] ?? "").Trim();
            if (items.Length == 0)
            {
                TryWrite(context, 200, Page("주문", "<p>주문 내용을 입력해 주세요.</p><p><a href=''>← 다시 입력</a></p>"));
                return;
            }
            // The order is stored under today's date with the store's current name.
            db.SaveCustomerOrder(partner.Id, partner.Name, DateTime.Today, (form["name"] ?? "").Trim(), (form["phone"] ?? "").Trim(), items);
            string companyPhone = db.GetSetting("company.phone", "");
            string contact = string.IsNullOrEmpty(companyPhone)
                ? ""
                : $"<p style='text-align:center'>문의: <a href='tel:{HttpUtility.HtmlEncode(companyPhone)}'>{HttpUtility.HtmlEncode(companyPhone)}</a></p>";
            // Items are HTML-encoded first and then "\n" becomes "<br>", so only the inserted line
            // breaks act as markup.
            TryWrite(context, 200, Page("주문 완료",
                $"<h2>✅ 주문이 접수되었습니다</h2><p style='text-align:center'><b>{HttpUtility.HtmlEncode(partner.Name)}</b><br>{DateTime.Now:yyyy-MM-dd HH:mm}</p>" +
                $"<p class='memo'>{HttpUtility.HtmlEncode(items).Replace("\n", "<br>")}</p>{contact}" +
                "<a class='again' href=''>➕ 추가 주문하기</a>"));
            return;
        }

        // 최근 90일 자주 주문한 품목을 칩으로 보여준다(최대 12개)
        var freq = db.GetRecentPartnerProductFrequency(TransactionKind.Sale, partner.Id, 90, 200);
        // Products are ranked by how often this store bought them and capped at 12. Ids that are
        // no longer active products, or have empty names, are skipped. A blank unit becomes "개".
        var favorites = new List<(string Name, string Unit)>();
        if (freq.Count > 0)
        {
            var byId = db.GetActiveProducts("").ToDictionary(p => p.Id);
            favorites = freq.OrderByDescending(x => x.Value)
                .Select(x => byId.GetValueOrDefault(x.Key))
                .Where(p => p != null && p.Name.Length > 0)
                .Take(12)
                .Select(p => (p!.Name, string.IsNullOrWhiteSpace(p.Unit) ? "개" : p.Unit.Trim()))
                .ToList();
        }
        var chips = new StringBuilder();
        foreach (var (name, unit) in favorites)
        {
            // Name and unit go into data attributes that OrderChipScript reads when a chip is
            // pressed.
            chips.Append($"<button type='button' class='chip' data-n='{HttpUtility.HtmlEncode(name)}' data-u='{HttpUtility.HtmlEncode(unit)}'>{HttpUtility.HtmlEncode(name)}</button>");
        }
        // Without any favorites the label and chip row are left out entirely.
        string chipBlock = favorites.Count == 0
            ? ""
            : $"<label>👆 자주 주문하는 품목 — 누르면 아래 주문칸에 담깁니다 (또 누르면 +1)</label>\n<div class='chips'>{chips}</div>";
        string lastOrder = db.GetLastCustomerOrderText(partner.Id);
        // The repeat-last-order button exists only when an earlier order text was found.
        // OrderChipScript attaches to it by its id.
        string lastButton = lastOrder.Length == 0 ? "" : "<button type='button' id='lastOrder' class='ghost'>🕐 지난 주문 그대로 불러오기</button>";
        // Both scripts come after the form so the textarea and buttons already exist when they
        // run. The voice script hides the microphone button unless the browser supports speech
        // recognition in a secure context, which a plain-http LAN address is not. It appends
        // finished phrases to the text and shows unfinished ones after them.
        string html = $$"""
<div class='hdr'>{{HttpUtility.HtmlEncode(partner.Name)}}</div>
<h2>📝 주문하기</h2>
<form method='post'>
{{chipBlock}}
<label>주문 내용 (한 줄에 하나씩: 품목 수량)</label>
<textarea name='items' rows='8' placeholder='양파 3망&#10;대파 5단&#10;감자 1박스'></textarea>
{{lastButton}}
<button type='button' id='mic' class='mic'>🎤 음성으로 입력</button>
<div id='micState' class='mic-state'></div>
<label>이름 (선택)</label><input name='name'>
<label>연락처 (선택)</label><input name='phone'>
<button type='submit'>주문 보내기</button>
</form>
{{OrderChipScript(lastOrder)}}
{{OrderVoiceScript}}
""";
        TryWrite(context, 200, Page("주문하기", html));
    }

    // 품목 칩을 누르면 주문칸에 "품목 1단위"를 담고, 같은 줄이 있으면 수량을 1 늘린다. 지난 주문 불러오기도 여기서.
    private static string OrderChipScript(string lastOrder)
    {
        string lastJson = JsonSerializer.Serialize(lastOrder);
        // The chip handler bumps a matching line or appends a new one. With "양파 2망" already in the
        // box, pressing the 양파/망 chip makes it "양파 3망". Without such a line it adds "양파 1망". Both
        // name and unit are regex-escaped before matching.
        return $$"""
<script>
(function(){
  var ta = document.querySelector("textarea[name='items']");
  function escRe(s){ return s.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'); }
  function addItem(n, u){
    var lines = ta.value.split('\n');
    var re = new RegExp('^' + escRe(n) + '\\s+(\\d+)\\s*' + escRe(u) + '$');
    for (var i = 0; i < lines.length; i++) {
      var m = lines[i].trim().match(re);
      if (m) { lines[i] = n + ' ' + (parseInt(m[1], 10) + 1) + u; ta.value = lines.join('\n'); return; }
    }
    var v = ta.value.replace(/\s+$/, '');
    ta.value = (v ? v + '\n' : '') + n + ' 1' + u + '\n';
  }
  var chips = document.querySelectorAll('button.chip');
  for (var i = 0; i < chips.length; i++) {
    chips[i].addEventListener('click', function(){ addItem(this.getAttribute('data-n'), this.getAttribute('data-u')); });
  }
  var last = {{lastJson}};
  var lastBtn = document.getElementById('lastOrder');
  if (lastBtn) { lastBtn.addEventListener('click', function(){ ta.value = last; ta.scrollTop = ta.scrollHeight; }); }
})();
</script>
""";
    }

    // ---------- 거래처 미수 조회 (/c/토큰) — 읽기 전용 ----------

    private static void HandleReceivablePortal(HttpListenerContext context, AppDb db, string token)
    {
        // As with orders, the token alone selects the store, and an unknown token gives 404.
        long? storeId = db.FindStoreIdByReceivableToken(token);
        var partner = storeId.HasValue ? db.GetPartner(storeId.Value) : null;
        if (partner == null)
        {
            TryWrite(context, 404, Page("미수 조회", "<p>유효하지 않은 조회 링크입니다.</p>"));
            return;
        }
        int months = 3;
        // Only 1, 3, 6 or 12 months are accepted; anything else, or no "m" parameter, keeps 3.
        if (int.TryParse(context.Request.QueryString["m"], out int requested) && requested is 1 or 3 or 6 or 12)
        {
            months = requested;
        }
        var today = DateTime.Today;
        // The start is the day after the same date the chosen number of months back. With m=1 on
        // the 15th, the period starts on the 16th of the previous month.
        var from = today.AddMonths(-months).AddDays(1);
        var statement = new PartnerStatementRenderer(db, TransactionKind.Sale, partner, from, today, null, null);
        string company = db.GetSetting("company.name", "");
        string phone = db.GetSetting("company.phone", "");
        var rows = new StringBuilder();
        // The first row shows the balance carried into the period. The running column starts from
        // that value.
        rows.Append($"<tr><td>{from:yyyy-MM-dd} 이전</td><td>이월</td><td class='l'>이월 잔액</td><td class='r'></td><td class='r'></td><td class='r'>{statement.OpeningBalance:#,0}</td></tr>");
        decimal running = statement.OpeningBalance;
        foreach (var line in statement.Lines)
        {
            // Each line adds its charge and subtracts its payment. From 100000, a 50000 charge
            // then a 30000 payment leave 120000.
            running += line.Charge - line.Paid;
            bool paid = line.Paid != 0;
            string charge = line.Charge == 0 ? "" : line.Charge.ToString("#,0");
            string paidText = line.Paid == 0 ? "" : line.Paid.ToString("#,0");
            rows.Append($"<tr{(paid ? " class='paid'" : "")}><td>{line.Date:yyyy-MM-dd}</td><td>{HttpUtility.HtmlEncode(line.Type)}</td>" +
                        $"<td class='l'>{HttpUtility.HtmlEncode(line.Description)}</td>" +
                        $"<td class='r'>{charge}</td><td class='r'>{paidText}</td><td class='r'>{running:#,0}</td></tr>");
        }
        if (statement.Lines.Count == 0)
        {
            rows.Append("<tr><td colspan='6' class='memo'>표시 기간에 거래 내역이 없습니다.</td></tr>");
        }
        // The headline uses FinalBalance, not the last running value. The page's note promises it
        // stays the same whatever period is chosen.
        decimal balance = statement.FinalBalance;
        string balanceClass = balance > 0 ? "balance-due" : "balance-clear";
        // A negative balance is shown as 선수금 with the sign removed; exactly zero shows as settled.
        string balanceText = balance > 0
            ? $"미수 잔액 <b>{balance:#,0}원</b>"
            : balance < 0 ? $"선수금 <b>{-balance:#,0}원</b>" : "미수 없음 — 정산 완료 ✅";
        var segments = new StringBuilder();
        foreach (var (value, label) in new[] { (1, "1개월"), (3, "3개월"), (6, "6개월"), (12, "1년") })
        {
            // The current period is plain text and the others are links carrying only "?m=". That
            // keeps the token path and drops any other query values.
            segments.Append(value == months ? "<span class='seg on'>" + label + "</span>" : $"<a class='seg' href='?m={value}'>{label}</a>");
        }
        string contact = string.IsNullOrEmpty(phone) ? "" : "<br>정산 문의: " + HttpUtility.HtmlEncode(phone);
        string html = $$"""
<div class='hdr'>{{HttpUtility.HtmlEncode(string.IsNullOrEmpty(company) ? "바로장부" : company)}}</div>
<h2 style='letter-spacing:2px;font-size:18px'>거래처 미수 조회</h2>
<p style='text-align:center'><b>{{HttpUtility.HtmlEncode(partner.Name)}}</b> 귀하{{contact}}</p>
<div class='total {{balanceClass}}'>{{balanceText}}</div>
<div class='seg-bar'>{{segments}}</div>
<table>
<tr><th>날짜</th><th>구분</th><th>내용</th><th>거래금액</th><th>입금액</th><th>잔액</th></tr>
{{rows}}
</table>
<p class='memo'>· 표시 기간을 바꿔도 <b>미수 잔액</b>은 전체 누적 기준으로 동일합니다.<br>
· 입금 누락 등 정산 내용이 다르면 위 연락처로 문의해 주세요.</p>
<p class='foot'>읽기 전용 화면 · 조회 시각 {{DateTime.Now:yyyy-MM-dd HH:mm}}</p>
""";
        TryWrite(context, 200, Page("미수 조회 — " + partner.Name, html));
    }

    // ---------- 공통 HTML ----------

    private static string Page(string title, string body)
    {
        // The accent colour becomes a hex string. For example R=37, G=99, B=235 gives #2563EB. It
        // is used for the header, buttons and the selected period tab.
        string accent = $"#{UiTheme.Accent.R:X2}{UiTheme.Accent.G:X2}{UiTheme.Accent.B:X2}";
        // The title is HTML-encoded here, but the body is inserted as given, so every caller
        // encodes its own values before passing them.
        return $$"""
<!doctype html><html lang='ko'><head><meta charset='utf-8'>
<meta name='viewport' content='width=device-width, initial-scale=1'>
<title>{{HttpUtility.HtmlEncode(title)}} - 바로장부</title>
<style>
html { touch-action: manipulation; }
body{font-family:'Malgun Gothic',sans-serif;margin:0;background:#F4F6F8;color:#111827}
.wrap{max-width:560px;margin:0 auto;padding:16px}
.card{background:#fff;border:1px solid #D1D5DB;border-radius:10px;padding:20px;margin-top:12px}
.hdr{background:{{accent}};color:#fff;font-weight:bold;font-size:18px;padding:14px 18px;border-radius:10px;text-align:center}
h2{text-align:center;letter-spacing:6px;margin:14px 0}
table{width:100%;border-collapse:collapse;font-size:14px}
th,td{border:1px solid #D1D5DB;padding:6px 4px;text-align:center}
th{background:#EEF2F7} td.l{text-align:left;padding-left:8px} td.r{text-align:right;padding-right:8px}
.total{background:#111827;color:#fff;padding:12px 16px;margin-top:12px;border-radius:8px;text-align:right;font-size:18px}
.total.balance-due{background:#DC2626;text-align:center} .total.balance-clear{background:#059669;text-align:center;font-size:16px}
tr.paid td{background:#F0FDF4;color:#047857}
.seg-bar{display:flex;gap:6px;margin:12px 0 4px} .seg-bar .seg{flex:1;text-align:center;padding:8px 0;border:1px solid #CBD5E1;border-radius:8px;font-size:14px;text-decoration:none;color:#334155;background:#fff}
.seg-bar .seg.on{background:{{accent}};color:#fff;border-color:{{accent}};font-weight:bold}
.memo{color:#4B5563;font-size:13px} .foot{text-align:center;color:#94A3B8;font-size:12px}
label{display:block;margin:10px 0 4px;font-weight:bold;font-size:14px}
textarea,input{width:100%;box-sizing:border-box;padding:10px;border:1px solid #CBD5E1;border-radius:8px;font-size:16px}
button{width:100%;margin-top:16px;background:{{accent}};color:#fff;border:0;border-radius:8px;padding:14px;font-size:17px;font-weight:bold}
button.mic{margin-top:8px;background:#fff;color:#047857;border:2px solid #059669} button.mic.on{background:#DC2626;color:#fff;border-color:#DC2626}
.mic-state{color:#047857;font-size:13px;min-height:18px;margin-top:4px;text-align:center}
.chips{display:flex;flex-wrap:wrap;gap:8px;margin:8px 0 4px}
button.chip{width:auto;margin-top:0;padding:10px 14px;font-size:15px;font-weight:normal;background:#EFF6FF;color:#1D4ED8;border:1px solid #BFDBFE;border-radius:18px}
button.chip:active{background:{{accent}};color:#fff}
button.ghost{margin-top:8px;background:#fff;color:#334155;border:1.5px solid #CBD5E1;font-weight:normal}
.again{display:block;text-align:center;margin-top:16px;background:{{accent}};color:#fff;border-radius:8px;padding:14px;font-size:17px;font-weight:bold;text-decoration:none}
</style></head><body><div class='wrap'><div class='card'>{{body}}</div>
<p class='foot'>바로장부 v1.37.0</p></div></body></html>
""";
    }

    // multipart 본문의 한 부분(폼 칸 또는 파일)
    private sealed class MultipartPart
    {
        /// <summary>
        /// Taken from the name= item of Content-Disposition.
        /// </summary>
        public string? Name;
        /// <summary>
        /// Stays null for plain form fields. FieldValue relies on that to tell fields from files,
        /// and HandleUpload uses it to pick the files.
        /// </summary>
        public string? FileName;
        /// <summary>
        /// Remains "" when a part has no Content-Type header. ExtFromFileName then falls back to
        /// ".jpg".
        /// </summary>
        public string ContentType = "";
        /// <summary>
        /// The part's bytes with the trailing CRLF removed. Empty for a file input that sent no
        /// file.
        /// </summary>
        public byte[] Content = Array.Empty<byte>();
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        // Copies the whole request body into memory with no size limit.
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    // 본문을 최대 maxBytes 를 넘길 때까지만 읽는다 — 결과 길이가 maxBytes 보다 크면 너무 큰 본문이다.
    private static byte[] ReadBody(HttpListenerRequest request, int maxBytes)
    {
        // The bounded reader used by the photo and HHT endpoints.
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // The length is checked before every read, so reading stops as soon as more than maxBytes
        // is buffered. The result can be up to one 81920-byte chunk larger than the limit. Callers
        // treat a length above maxBytes as too large.
        while (buffer.Length <= maxBytes && (read = request.InputStream.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static string ReadBodyString(HttpListenerRequest request)
    {
        // The body is decoded with the request's declared content encoding.
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        return reader.ReadToEnd();
    }

    private static string? ExtractBoundary(string contentType)
    {
        // 'multipart/form-data; boundary="abc"' yields abc: the quotes are trimmed and the match
        // ignores case. null means no boundary item was present.
        foreach (var part in contentType.Split(';'))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring("boundary=".Length).Trim('"');
            }
        }
        return null;
    }

    private static string? FieldValue(List<MultipartPart> parts, string name)
    {
        // Matches the first non-file part whose name equals the field name, ignoring case. The
        // value is decoded as UTF-8; a missing field returns null.
        var part = parts.FirstOrDefault(p => p.FileName == null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        return part == null ? null : Encoding.UTF8.GetString(part.Content);
    }

    private static string ExtFromFileName(string fileName, string contentType)
    {
        // "IMG_1.JPG" keeps ".JPG", case unchanged. An extension longer than 6 characters counting
        // the dot, or none at all, falls back to the content type.
        string ext = Path.GetExtension(fileName);
        if (!string.IsNullOrEmpty(ext) && ext.Length <= 6)
        {
            return ext;
        }
        // The content type is lowercased before matching. Any type not listed, including an empty
        // one, gives ".jpg".
        return contentType.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/heic" => ".heic",
            _ => ".jpg",
        };
    }

    /// <summary>
    /// Splits a multipart body into parts by scanning the raw bytes for "--" plus the boundary.
    /// </summary>
    private static List<MultipartPart> ParseMultipart(byte[] body, string boundary)
    {
        var parts = new List<MultipartPart>();
        byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        // Finds the first delimiter; a body without one returns an empty list.
        int pos = IndexOf(body, delimiter, 0);
        while (pos >= 0)
        {
            int start = pos + delimiter.Length;
            // Two dashes right after a delimiter mark the closing delimiter and end the scan.
            if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-')
            {
                break;
            }
            // The CRLF after a delimiter line is skipped so the headers start at the first header
            // byte.
            if (start + 2 <= body.Length && body[start] == '\r' && body[start + 1] == '\n')
            {
                start += 2;
            }
            // The next delimiter bounds this part. Without one, the part is incomplete and parsing
            // stops.
            int next = IndexOf(body, delimiter, start);
            if (next < 0)
            {
                break;
            }
            int headerStop = IndexOf(body, headerEnd, start);
            // A part whose blank header line is missing, or lies beyond the next delimiter, is
            // skipped, and the scan resumes at that delimiter.
            if (headerStop < 0 || headerStop > next)
            {
                pos = next;
                continue;
            }
            string headers = Encoding.UTF8.GetString(body, start, headerStop - start);
            int contentStart = headerStop + headerEnd.Length;
            int contentEnd = next;
            // Content ends with the CRLF that precedes the next delimiter. Dropping it keeps a
            // file's bytes exact; an empty part with only that CRLF ends as zero bytes.
            if (contentEnd - 2 >= contentStart && body[contentEnd - 2] == '\r' && body[contentEnd - 1] == '\n')
            {
                contentEnd -= 2;
            }
            // The range copies the bytes, so each part owns its content apart from the body array.
            var part = new MultipartPart { Content = body[contentStart..contentEnd] };
            ParseHeaders(headers, part);
            parts.Add(part);
            pos = next;
        }
        return parts;
    }

    private static void ParseHeaders(string headerText, MultipartPart part)
    {
        // Header lines are split on CRLF, and empty lines are dropped.
        foreach (var line in headerText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
            {
                // Content-Disposition items are split on ";", and surrounding quotes are trimmed
                // from each value.
                foreach (var piece in line.Split(';'))
                {
                    string item = piece.Trim();
                    if (item.StartsWith("name=", StringComparison.OrdinalIgnoreCase))
                    {
                        // "filename=" does not start with "name=", so the two items are told apart
                        // whatever their order.
                        part.Name = item.Substring("name=".Length).Trim('"');
                    }
                    else if (item.StartsWith("filename=", StringComparison.OrdinalIgnoreCase))
                    {
                        part.FileName = item.Substring("filename=".Length).Trim('"');
                    }
                }
            }
            else if (line.StartsWith("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Takes everything after the first colon, trimmed, as the part's content type.
                part.ContentType = line.Substring(line.IndexOf(':') + 1).Trim();
            }
        }
    }

    /// <summary>
    /// Plain byte-by-byte search that returns the first index at or after start where needle fully
    /// matches. It returns -1 when no match exists or the needle is longer than what remains.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle, int start)
    {
        // The upper bound keeps i + j inside the array for every needle byte.
        for (int i = start; i <= haystack.Length - needle.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The HTML counterpart of WriteJson. Write failures, such as a client that left, are swallowed
    /// so the request thread keeps running.
    /// </summary>
    private static void TryWrite(HttpListenerContext context, int status, string html)
    {
        try
        {
            // Sent as UTF-8 and declared as such in the content type, so Korean text displays
            // correctly.
            byte[] buffer = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer);
            context.Response.OutputStream.Close();
        }
        catch (Exception)
        {
        }
    }

    // ---------- HHT 창구 (/api/hht/*, /hht/파일) ----------

    private static void HandleHht(HttpListenerContext context, AppDb db, string[] segments)
    {
        // Only POST reads a body; every other method passes an empty array to HhtApi.
        var request = context.Request;
        byte[] body = Array.Empty<byte>();
        if (request.HttpMethod == "POST")
        {
            // A declared length over 4 MB is refused before reading. The bounded read below also
            // catches bodies that declare no length, for which ContentLength64 is -1.
            if (request.ContentLength64 > 4194304)
            {
                WriteHht(context, HhtApi.Error(413, "too_large", "묶음이 너무 큽니다(4MB 이하)."));
                return;
            }
            body = ReadBody(request, 4194304);
            if (body.Length > 4194304)
            {
                WriteHht(context, HhtApi.Error(413, "too_large", "묶음이 너무 큽니다(4MB 이하)."));
                return;
            }
        }
        // The raw query is parsed explicitly as UTF-8 rather than relying on request.QueryString.
        var query = System.Web.HttpUtility.ParseQueryString(request.Url?.Query ?? "", Encoding.UTF8);
        // Everything HhtApi.Handle needs is copied into one HhtRequest: method, the path after
        // /api/hht, query, Authorization and Accept-Encoding headers, body, client IP and host.
        // When the request has no Host header, the host falls back to the LAN address and Port.
        var call = new HhtRequest(
            request.HttpMethod,
            segments,
            query,
            request.Headers["Authorization"] ?? "",
            request.Headers["Accept-Encoding"] ?? "",
            body,
            ClientIp(context),
            request.Headers["Host"] ?? $"{LocalIp()}:{Port}");
        WriteHht(context, HhtApi.Handle(db, call));
    }

    // HHT 응답은 바이트 그대로 쓴다(gzip이면 Content-Encoding 표시).
    private static void WriteHht(HttpListenerContext context, HhtResponse response)
    {
        // Writes the HhtResponse as given, without re-encoding the body. no-store tells clients
        // not to cache any HHT reply.
        try
        {
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.Headers["Cache-Control"] = "no-store";
            // The body is already compressed when Gzipped is set; this only declares it to the
            // client.
            if (response.Gzipped)
            {
                context.Response.Headers["Content-Encoding"] = "gzip";
            }
            string? fileName = response.FileName;
            if (fileName != null)
            {
                // A file name makes the browser treat the reply as a download with that name.
                context.Response.Headers["Content-Disposition"] = $"attachment; filename=\"{fileName}\"";
            }
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body);
            // Closing completes the response. As in the other writers, failures at this point are
            // swallowed.
            context.Response.OutputStream.Close();
        }
        catch (Exception)
        {
        }
    }
}
