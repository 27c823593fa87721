/*
 * A dialog form lets a supplier or a buyer exchange trade statements, partner connections and
 * notices through the receipt network service, with the constructor's sender flag choosing which
 * buttons and grid columns appear. Every button goes through Run, which shares one busy flag with
 * a 60-second poll timer, so only one server action runs at a time. Actions call the server
 * through Request, then call RefreshAsync, which reloads the cached JSON into _data and rebuilds
 * all three grids in Bind. Settings in AppDb hold the per-transaction revision, share secret and
 * payload that SendAsync and ShowQrAsync both read.
 */
using System.Windows.Forms; using System.Net.Http.Json; using System.Text.Json; using System.Text.Json.Nodes;
namespace JalvaTec;
sealed class ReceiptNetworkForm : FitDialogForm {
 /// <summary>
 /// _data starts from the local cache, so the grids can show stored data before any server call.
 /// Each button is added through Add, so its errors and overlap with the poll are handled by Run.
 /// </summary>
 readonly AppDb _db;readonly bool _sender;readonly long _txId;JsonObject _data;public ReceiptNetworkForm(AppDb db,bool sender,long transactionId=0){_db=db;_sender=sender;_txId=transactionId;_data=ReceiptNetwork.Cached(db,sender);Text=sender?"거래 연결 · 보낸 명세서와 거래처 공지":"바로장부 무료 매입 수신함 · 기한 제한 없음";Size=new Size(1080,730);MinimumSize=new Size(850,550);StartPosition=FormStartPosition.CenterParent;Font=UiHelpers.BaseFont;var tabs=new TabControl{Dock=DockStyle.Fill};Controls.Add(tabs);Controls.Add(_status);_status.Dock=DockStyle.Top;
  var p1=Page(tabs,"명세서 · 검수",_docs,out var p1Bar);Columns(_docs,("date","거래일"),("name","거래처"),("total","합계"),("state","진행 상태"));Add(p1Bar,"새로고침",RefreshAsync);Add(p1Bar,"명세서 열기 · 검수",ReviewAsync);
  if(sender){Add(p1Bar,"선택 전표 보내기",SendAsync);Add(p1Bar,"승인 / 반려",DecideAsync);Add(p1Bar,"승인된 수량 매출 반영",ApplyAsync);Add(p1Bar,"모바일 보기 QR",ShowQrAsync);}else{Add(p1Bar,"승인된 매입 확정·보관",ApplyAsync);Add(p1Bar,"선택 명세서 엑셀",ExportAsync);
   // Only statements the supplier has already applied can be imported. If matching supplier
   // accounts exist and the user cancels the pick, nothing is imported; if none exist, the import
   // goes ahead with a null partner id.
   Add(p1Bar,"일반 장부의 매입에도 반영",()=>{JsonObject d=Selected(_docs);string st=d["state"]?.ToString();if(st!="sender_applied"&&st!="complete")throw new InvalidOperationException("공급자가 반영한 명세서만 매입에 반영할 수 있습니다.");var accounts=_db.GetPartnerAccounts(PartnerKind.Supplier,d["proposal"]?["supplier"]?["biz"]?.ToString());Partner? selected=PartnerAccounts.Pick(this,accounts,"명세서의 매입 관리처 선택",0);if(accounts.Count>0&&selected==null)return Task.CompletedTask;ReceiptNetwork.ImportPurchase(_db,d,selected?.Id);MessageBox.Show(this,"일반 장부 매입 반영을 확인했습니다. 같은 명세서는 중복 등록하지 않습니다.","매입 반영");return Task.CompletedTask;});}
  // Withdrawal asks for confirmation first and then contacts the server before touching any local
  // data.
  var p2=Page(tabs,"거래처 연결",_links,out var p2Bar);Columns(_links,("name","거래처"),("biz","사업자번호"),("state","연결 상태"),("notice","일반 공지"),("promotion","특가 홍보"));Add(p2Bar,sender?"거래처 초대 발급":"초대 코드로 연결",JoinAsync);Add(p2Bar,sender?"연결 승인":"공지 수신 설정",sender?ConnectAsync:PreferencesAsync);if(!sender)Add(p2Bar,"수신 계정 탈퇴",async()=>{if(MessageBox.Show(this,"수신 계정과 서버의 연결·명세서·공지를 삭제할까요?\nPC에 저장한 매입 보관 자료는 남습니다. 다시 연결하려면 새 초대가 필요합니다.","수신 계정 탈퇴",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
    await Request("withdraw");
    // After the server confirms, the stored receiver token is blanked and only the connections
    // list is emptied and saved to the received cache; documents and notices stay in _data and
    // remain visible.
    _db.SaveSetting("receipt.receiver.protected","");_data["connections"]=new JsonArray();_db.SaveSetting("receipt.received",_data.ToJsonString());Bind();});Add(p2Bar,"연결 해제",DisconnectAsync);
  var p3=Page(tabs,"공지 · 특가",_notices,out var p3Bar);Columns(_notices,("kind","구분"),("title","제목"),("body","내용"));if(sender)Add(p3Bar,"거래처 공지 보내기",NotifyAsync);Add(p3Bar,"내용 전체 보기",()=>{if(_notices.CurrentRow?.Tag is JsonObject n)MessageBox.Show(this,n["body"]?.ToString() ?? "",n["title"]?.ToString() ?? "");return Task.CompletedTask;});
  // The full backup runs on a thread-pool thread so the dialog stays responsive while it works.
  if(!sender)Add(p1Bar,"자료 백업",async()=>{var result=await Task.Run(()=>BackupService.BackupNowFull(_db));MessageBox.Show(this,result.Summary(),"자료 백업");});
  // Writing "0" here changes only what the next start opens; received data is left in place, and
  // the form then closes.
  if(!sender)Add(p1Bar,"일반 장부 체험·구독으로 전환",()=>{_db.SaveSetting("receipt.start_free","0");MessageBox.Show(this,"다음 실행부터 일반 장부로 시작합니다. 받은 매입 자료는 그대로 보존됩니다.","일반 장부로 전환");Close();return Task.CompletedTask;});
  Controls.Add(new Label{Text=sender?"매출원장에서 거래를 우클릭해 명세서를 보낼 수 있습니다. 승인 후 양쪽 반영 상태를 확인하세요.":"받은 명세서 확인 → 검수 수량과 확인자 입력 → 공급자 승인 → 매입 확정. 일반 장부와 별도인 받은 매입 보관함입니다.",AutoSize=true,Dock=DockStyle.Bottom,Padding=new Padding(10),ForeColor=UiTheme.TextMuted});
 // The poll does nothing while another action is busy, or on the buyer side before a receiver
 // account exists. When the form is shown, cached data is bound before the silent first refresh,
 // and the timer starts only after that refresh.
 _poll.Tick+=async(_,__)=>{if(!_busy&&(_sender||ReceiptNetwork.HasReceiver(_db)))await Run(RefreshAsync,true);};Shown+=async(_,__)=>{Bind();if(_sender||ReceiptNetwork.HasReceiver(_db))await Run(RefreshAsync,true);_poll.Start();};FormClosed+=(_,__)=>_poll.Dispose();DialogFit.Apply(this);}
 /// <summary>
 /// _busy is the single guard shared by every button and the poll timer; the timer fires every
 /// 60,000 ms.
 /// </summary>
 readonly DataGridView _docs=UiHelpers.Grid(),_links=UiHelpers.Grid(),_notices=UiHelpers.Grid();readonly Label _status=new(){AutoSize=true,Padding=new Padding(8)};bool _busy;readonly System.Windows.Forms.Timer _poll=new(){Interval=60_000};
 static TabPage Page(TabControl tabs,string title,DataGridView grid,out FlowLayoutPanel bar){var p=new TabPage(title);tabs.TabPages.Add(p);bar=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Padding=new Padding(6)};p.Controls.Add(grid);p.Controls.Add(bar);return p;}
 static void Columns(DataGridView grid,params (string key,string title)[] columns){foreach(var c in columns)grid.Columns.Add(c.key,c.title);}
 /// <summary>
 /// Each click is routed through Run, so a click made while another action is running is dropped
 /// rather than queued.
 /// </summary>
 void Add(FlowLayoutPanel bar,string title,Func<Task> action){var b=UiHelpers.SoftButton(title);b.AutoSize=true;b.Click+=async(_,__)=>await Run(action);bar.Controls.Add(b);}
 /// <summary>
 /// Only the listed exception types are caught. An InvalidOperationException carries a user-facing
 /// message that is shown as it is; network, timeout, JSON and SQLite failures show a generic retry
 /// text instead. With silent set, as the poll does, the message goes only to the status label.
 /// </summary>
 async Task Run(Func<Task> action,bool silent=false){if(_busy)return;_busy=true;try{await action();}catch(Exception ex) when(ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or Microsoft.Data.Sqlite.SqliteException){_status.Text=ex is InvalidOperationException?ex.Message:"연결 또는 저장에 실패했습니다. 저장된 자료는 그대로입니다. 다시 시도해 주세요.";if(!silent)MessageBox.Show(this,_status.Text,"거래 연결",MessageBoxButtons.OK,MessageBoxIcon.Information);}finally{_busy=false;}}
 /// <summary>
 /// Throwing InvalidOperationException lets Run turn "nothing selected" into the prompt text
 /// instead of a failure.
 /// </summary>
 JsonObject Selected(DataGridView grid)=>(grid.CurrentRow?.Tag as JsonObject)??throw new InvalidOperationException("먼저 목록에서 한 건을 선택해 주세요.");
 /// <summary>
 /// This writes the action name into the args object it is given, so callers pass a fresh object
 /// each time. Without agreement it throws, and Run shows the refusal.
 /// </summary>
 async Task<JsonObject> Request(string action,JsonObject? args=null){if(!ReceiptNetwork.Agree(this,_db))throw new InvalidOperationException("이용 동의 후 사용할 수 있습니다.");args??=new JsonObject();args["action"]=action;return await ReceiptNetwork.Call(_db,_sender,args);}
 /// <summary>
 /// Document counts are compared before and after the refresh; for example, 3 before and 5 after
 /// gives a "2 new statements" status and plays a sound. On the buyer side, received documents are
 /// completed and _data is reloaded from the cache, so the grids show what was stored locally.
 /// </summary>
 async Task RefreshAsync(){if(!ReceiptNetwork.Agree(this,_db))return;int before=(_data["documents"] as JsonArray)?.Count??0;_data=await ReceiptNetwork.Refresh(_db,_sender);if(!_sender){await ReceiptNetwork.CompleteReceived(_db,_data);_data=ReceiptNetwork.Cached(_db,false);}Bind();int after=(_data["documents"] as JsonArray)?.Count??0;_status.Text=after>before?$"새 명세서 {after-before}건이 도착했습니다. 확인해 주세요.":$"최근 확인 {DateTime.Now:HH:mm} · 받은 자료는 이 PC에 보관됩니다.";if(after>before)System.Media.SystemSounds.Asterisk.Play();}
 /// <summary>
 /// The selected document id is kept across the rebuild, and the row with the same id is selected
 /// again. Each row's Tag holds its JsonObject, which Selected and the actions read. The name
 /// column shows the buyer for a sender and the supplier for a receiver, and any array item that is
 /// not an object is skipped.
 /// </summary>
 void Bind(){string? selected=(_docs.CurrentRow?.Tag as JsonObject)?["id"]?.ToString();_docs.Rows.Clear();_links.Rows.Clear();_notices.Rows.Clear();foreach(var item in (_data["documents"] as JsonArray)??[]){if(item is not JsonObject doc)continue;var payload=doc["payload"]!;int i=_docs.Rows.Add(payload["date"]?.ToString()??"",payload[_sender?"buyer":"supplier"]?["name"]?.ToString()??"",payload["total"]?.ToString()??"",ReceiptNetwork.State(doc["state"]!.ToString()));_docs.Rows[i].Tag=doc;if(doc["id"]?.ToString()==selected)_docs.CurrentCell=_docs.Rows[i].Cells[0];}foreach(var item in (_data["connections"] as JsonArray)??[]){if(item is not JsonObject c)continue;int i=_links.Rows.Add(c["display_name"]?.ToString()??c["buyer_name"]?.ToString()??"",c["buyer_biz"]?.ToString()??"",ReceiptNetwork.State(c["state"]!.ToString()),c["notices"]?.ToString()=="1"?"받음":"안 받음",c["promotions"]?.ToString()=="1"?"받음":"안 받음");_links.Rows[i].Tag=c;}foreach(var item in (_data["notices"] as JsonArray)??[]){if(item is not JsonObject n)continue;int i=_notices.Rows.Add(n["kind"]?.ToString()=="promotion"?"특가 홍보":"일반 공지",n["title"]?.ToString()??"",n["body"]?.ToString()??"");_notices.Rows[i].Tag=n;}}
 /// <summary>
 /// A sender gets an invite code, and the Input dialog is reused only to show it for copying. A
 /// receiver's registration token is encrypted and stored before the call and reused on retry, so a
 /// failed join sends the same token again. If encryption returns empty, the join stops. The
 /// pending token is cleared only after the call returns.
 /// </summary>
 async Task JoinAsync(){if(!ReceiptNetwork.Agree(this,_db))return;if(_sender){var v=Input("거래처 초대",("상호",""),("사업자번호 10자리",""));if(v==null)return;var data=await Request("invite",new JsonObject{["name"]=v[0],["biz"]=ScanChecks.Digits(v[1]),["consent"]="receipt-network-2026-10-v1"});Input("거래처에 직접 전달하세요 · 24시간 · 일회용",("초대 코드 (복사해서 전달)",data["code"]!.ToString()));}else{var v=Input("공급자 초대 연결",("우리 상호",_db.GetSetting("company.name","")),("받은 초대 코드",""));if(v==null)return;var encrypted=_db.GetSetting("receipt.join.pending","");var join=SecretBox.Unprotect(encrypted);if(join.Length==0){join=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();var protectedJoin=SecretBox.Protect(join);if(protectedJoin.Length==0)throw new InvalidOperationException("이 PC에 연결 정보를 안전하게 저장하지 못했습니다.");_db.SaveSetting("receipt.join.pending",protectedJoin);}var data=await ReceiptNetwork.Call(_db,false,new JsonObject{["name"]=v[0],["code"]=v[1],["consent"]="receipt-network-2026-10-v1",["registrationToken"]=join},true);string token=data["token"]?.ToString()??"";if(token.Length>0){var protectedToken=SecretBox.Protect(token);if(protectedToken.Length==0)throw new InvalidOperationException("이 PC에 연결 정보를 안전하게 저장하지 못했습니다.");_db.SaveSetting("receipt.receiver.protected",protectedToken);}_db.SaveSetting("receipt.join.pending","");}await RefreshAsync();}
 async Task ConnectAsync(){var c=Selected(_links);await Request("connect",new JsonObject{["id"]=c["id"]!.ToString()});await RefreshAsync();}
 /// <summary>
 /// The same button sends "block" for a sender and "disconnect" for a receiver.
 /// </summary>
 async Task DisconnectAsync(){var c=Selected(_links);if(MessageBox.Show(this,"이 거래처의 연결을 해제할까요?","거래 연결",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await Request(_sender?"block":"disconnect",new JsonObject{["id"]=c["id"]!.ToString()});await RefreshAsync();}
 /// <summary>
 /// Both checkboxes start checked only when the stored flag is the string "1".
 /// </summary>
 async Task PreferencesAsync(){var c=Selected(_links);using var dialog=new Form{Text="거래처별 알림 수신",Size=new Size(460,210),StartPosition=FormStartPosition.CenterParent};var notices=new CheckBox{Text="일반 공지 알림 받기",Checked=c["notices"]?.ToString()=="1",AutoSize=true,Location=new Point(20,25)};var promo=new CheckBox{Text="특가·상품 홍보 알림 받기 (선택)",Checked=c["promotions"]?.ToString()=="1",AutoSize=true,Location=new Point(20,65)};var save=UiHelpers.PrimaryButton("설정 저장");save.Location=new Point(300,115);save.DialogResult=DialogResult.OK;dialog.Controls.AddRange(new Control[]{notices,promo,save});if(dialog.ShowDialog(this)!=DialogResult.OK)return;await Request("preferences",new JsonObject{["id"]=c["id"]!.ToString(),["notices"]=notices.Checked,["promotions"]=promo.Checked});await RefreshAsync();}
 /// <summary>
 /// The form must have been opened with a sales transaction id. Exactly one active connection whose
 /// buyer business number equals the statement's target is required; zero or two or more matches
 /// stop the send.
 /// </summary>
 async Task SendAsync(){if(_txId<=0)throw new InvalidOperationException("매출원장에서 보낼 거래를 우클릭하고 [거래 연결 명세서 보내기]를 선택해 주세요.");var tx=_db.GetTransaction(_txId)??throw new InvalidOperationException("매출 전표가 없습니다.");var built=TradeLink.BuildStatement(_db,tx,out var error)??throw new InvalidOperationException(error);var connections=(_data["connections"] as JsonArray)??[];var matches=connections.OfType<JsonObject>().Where(l=>l["state"]?.ToString()=="active"&&l["buyer_biz"]?.ToString()==built.ToBiz).ToArray();if(matches.Length!=1)throw new InvalidOperationException("해당 사업자번호의 연결된 수신함이 한 곳이어야 합니다. 거래처 연결을 먼저 확인해 주세요.");
  string sourceKey=TradeLink.DocKeyFor(_db,_txId);
  string lastTx=_db.GetSetting("receipt.lastTx."+sourceKey,"");
  string txJson=ReceiptNetwork.DraftJson(tx);
  // The revision goes up only when the transaction's draft JSON differs from the last one sent, or
  // when no revision exists yet. A first send goes from 0 to 1, an unchanged resend stays at 1,
  // and an edited transaction moves to 2.
  int rev=int.TryParse(_db.GetSetting("receipt.rev."+sourceKey,""),out var storedRevision)?storedRevision:0;
  if(lastTx!=txJson||rev==0)rev++;
  string shareKey="receipt.share."+sourceKey+"."+rev;
  string share=_db.GetSetting(shareKey,"");
  // Each revision gets one random 32-byte hex share secret, created once and then reused, which
  // ShowQrAsync later reads by the same key.
  if(share.Length==0){share=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();_db.SaveSetting(shareKey,share);}
  _db.SaveSetting("receipt.tx."+sourceKey+"."+rev,txJson);
  _db.SaveSetting("receipt.lastTx."+sourceKey,txJson);
  // All of these are saved before the request, so a failed send that is retried reuses the same
  // revision, secret and payload.
  _db.SaveSetting("receipt.rev."+sourceKey,rev.ToString());
  string pKey="receipt.payload."+sourceKey+"."+rev,item=_db.GetSetting(pKey,"");
  // The payload is frozen at the first build for this revision, so resending an unchanged revision
  // sends identical content.
  if(item.Length==0){item=built.PayloadJson;_db.SaveSetting(pKey,item);}
  await Request("send",new JsonObject{["connection"]=matches[0]["id"]!.ToString(),["source"]=sourceKey,["revision"]=rev,["payload"]=JsonNode.Parse(item),["share"]=share});await RefreshAsync();}
 /// <summary>
 /// The dialog is editable only for a receiver, and a proposal is sent only when a receiver
 /// confirms and the dialog allows it. The document's revision is sent with the quantities.
 /// </summary>
 async Task ReviewAsync(){var doc=Selected(_docs);using var dialog=new ReceiptReviewDialog(doc,_db,!_sender);if(dialog.ShowDialog(this)!=DialogResult.OK||_sender||!dialog.CanPropose)return;await Request("propose",new JsonObject{["id"]=doc["id"]!.ToString(),["revision"]=doc["revision"]!.GetValue<int>(),["quantities"]=dialog.Quantities,["checker"]=dialog.Checker,["reason"]=dialog.Reason});await RefreshAsync();}
 /// <summary>
 /// The supplier first views the review read-only, then gives a name and reason. Yes approves, No
 /// rejects and Cancel aborts. After an approval, ApplyAsync is called directly inside the same Run
 /// and acts on the selection that Bind restored.
 /// </summary>
 async Task DecideAsync(){var doc=Selected(_docs);using(var d=new ReceiptReviewDialog(doc,_db,false))d.ShowDialog(this);var actor=Input("검수 결정 담당자",("담당자 이름",""),("결정 사유","검수 내용 확인"));if(actor==null)return;var r=MessageBox.Show(this,"검수 수량을 승인할까요?\n예: 승인 / 아니요: 반려 / 취소: 돌아가기","검수 결정",MessageBoxButtons.YesNoCancel);if(r==DialogResult.Cancel)return;await Request("decide",new JsonObject{["id"]=doc["id"]!.ToString(),["decision"]=r==DialogResult.Yes?"approve":"reject",["approver"]=actor[0],["note"]=actor[1]});await RefreshAsync();if(r==DialogResult.Yes)await ApplyAsync();}
 /// <summary>
 /// A sender can apply only an approved document, posting it into sales locally. A receiver can
 /// confirm only sender_applied or complete documents, storing the document JSON under its id. Both
 /// sides then report "applied" to the server.
 /// </summary>
 async Task ApplyAsync(){var doc=Selected(_docs);var state=doc["state"]!.ToString();if(_sender){if(state!="approved")throw new InvalidOperationException("승인된 검수 요청을 선택해 주세요.");ReceiptNetwork.ApplySender(_db,doc);}else{if(state!="sender_applied"&&state!="complete")throw new InvalidOperationException("공급자가 승인한 수량을 매출에 반영한 뒤 확정할 수 있습니다.");_db.SaveSetting("receipt.book."+doc["id"]!,doc.ToJsonString());}await Request("applied",new JsonObject{["id"]=doc["id"]!.ToString()});await RefreshAsync();}
 Task ExportAsync(){using var dialog=new ReceiptReviewDialog(Selected(_docs),_db,false);dialog.Export(this);return Task.CompletedTask;}
 /// <summary>
 /// The secret is found under the same source key and revision that SendAsync used, so a view link
 /// exists only on the PC that sent that revision.
 /// </summary>
 Task ShowQrAsync(){var doc=Selected(_docs);var fragment=_db.GetSetting("receipt.share."+doc["source_key"]+"."+doc["revision"],"");if(fragment.Length==0)throw new InvalidOperationException("이 PC에 보기 링크가 없습니다.");
  // The trailing slash is trimmed so the path joins cleanly, and the secret goes after "#" in the
  // URL.
  string url=_db.GetSetting("central.base_url","https://api.receipt-service.example").TrimEnd('/')+"/receipt/view#"+fragment;
  using var dialog=new Form{Text="명세서 보기 QR · 거래 상대방에게만 전달하세요",Size=new Size(450,500),StartPosition=FormStartPosition.CenterParent};
  // The QR code uses error-correction level M at 8 pixels per module.
  using var generator=new QRCoder.QRCodeGenerator();using var data=generator.CreateQrCode(url,QRCoder.QRCodeGenerator.ECCLevel.M);using var png=new QRCoder.PngByteQRCode(data);byte[] bytes=png.GetGraphic(8);using var ms=new MemoryStream(bytes);
  var picture=new ZoomPictureBox{Image=Image.FromStream(ms),SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Fill};
  // The image is disposed once the modal dialog closes.
  var copy=UiHelpers.OutlineButton("보기 주소 복사");copy.Dock=DockStyle.Bottom;copy.Click+=(_,__)=>UiHelpers.CopyText(copy,url);dialog.Controls.Add(picture);dialog.Controls.Add(copy);dialog.ShowDialog(this);picture.Image.Dispose();return Task.CompletedTask;}
 /// <summary>
 /// Checked indices map straight into accepted because the names were added in that array's order.
 /// Only active connections are offered. Each send carries a new GUID request key, and the server's
 /// sent and skipped counts are reported.
 /// </summary>
 async Task NotifyAsync(){var v=Input("거래처 공지 작성",("제목",""),("내용 (상품·규격·단위·가격·기간)",""));if(v==null)return;using var dlg=new Form{Text="받는 거래처 선택",Size=new Size(500,480),StartPosition=FormStartPosition.CenterParent};var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true};var accepted=((_data["connections"] as JsonArray)??[]).OfType<JsonObject>().Where(l=>l["state"]?.ToString()=="active").ToArray();foreach(var c in accepted)list.Items.Add(c["buyer_name"]!.ToString());var promo=new CheckBox{Text="특가·상품 홍보 (선택한 거래처 중 수신 동의한 곳만 전송)",Checked=true,AutoSize=true,Dock=DockStyle.Bottom};var send=UiHelpers.PrimaryButton("선택 거래처에 보내기");send.AutoSize=true;send.Dock=DockStyle.Bottom;send.DialogResult=DialogResult.OK;dlg.Controls.Add(list);dlg.Controls.Add(promo);dlg.Controls.Add(send);if(dlg.ShowDialog(this)!=DialogResult.OK)return;var ids=new JsonArray();foreach(int i in list.CheckedIndices)ids.Add(accepted[i]["id"]!.ToString());var result=await Request("notify",new JsonObject{["connections"]=ids,["kind"]=promo.Checked?"promotion":"notice",["title"]=v[0],["body"]=v[1],["requestKey"]=Guid.NewGuid().ToString("N")});MessageBox.Show(this,$"{result["sent"]}곳에 전송했습니다. 수신 미동의 등 제외 {result["skipped"]}곳.","전송 결과");await RefreshAsync();}
 /// <summary>
 /// Dialog height is 160 plus 66 per field, plus 220 for each field whose label starts with "내용",
 /// which becomes multiline with a 10,000-character limit. For example, one short field and one
 /// long field give 160 + 132 + 220 = 512. The result is the trimmed texts, or null if the dialog
 /// is closed without OK.
 /// </summary>
 string[]? Input(string title,params (string key,string value)[] fields){using var dialog=new Form{Text=title,Size=new Size(620,160+fields.Length*66),StartPosition=FormStartPosition.CenterParent,Font=UiHelpers.BaseFont};var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new Padding(15),AutoScroll=true,WrapContents=false};var boxes=new List<TextBox>();foreach(var field in fields){panel.Controls.Add(new Label{Text=field.key,AutoSize=true});bool long_=field.key.StartsWith("내용");var box=new TextBox{Width=560,Text=field.value,Multiline=long_,Height=long_?240:26,ScrollBars=long_?ScrollBars.Vertical:ScrollBars.None,MaxLength=long_?10000:1000};if(long_)dialog.Height+=220;boxes.Add(box);panel.Controls.Add(box);}var ok=UiHelpers.PrimaryButton("확인");ok.DialogResult=DialogResult.OK;panel.Controls.Add(ok);dialog.Controls.Add(panel);dialog.AcceptButton=ok;return dialog.ShowDialog(this)==DialogResult.OK?[.. boxes.Select(b=>b.Text.Trim())]:null;}
}
