/*
 * Prepares phone and voice ordering without touching real equipment. It loads and saves device
 * settings through a voice store, copies a chosen WAV into that store, lists the stored
 * recordings, and shows a mock incoming-call popup built from partner and ledger data. The store,
 * database, grid and status label are shared by every handler. Each import is followed by
 * RefreshRows so the grid and status line match the store.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace JalvaTec;
internal sealed class VoicePreparationForm:FitDialogForm{
 readonly AppDb _db;readonly VoicePreparationStore _store;
 readonly ComboBox _model;readonly TextBox _host,_extension,_purchaseExtension,_caller;readonly ComboBox _type;
 readonly DataGridView _grid;readonly Label _status;
 /// <summary>
 /// With no storageRoot, recordings and settings go under a voice folder in the app data directory.
 /// </summary>
 public VoicePreparationForm(AppDb db,string? storageRoot=null){_db=db;
 _store=new(storageRoot??Path.Combine(AppPaths.DataDir,"voice"));
 Text="전화·음성 주문 | 장비 연결 준비";Font=UiHelpers.BaseFont;Size=new(1040,760);
 MinimumSize=new(900,680);StartPosition=FormStartPosition.CenterParent;BackColor=UiTheme.PageBg;
 _model=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=260};
 _model.Items.AddRange(new object[]{"UCM6104 (시험용)","UCM6300 계열 (향후 검증)"});
 _host=new TextBox{Width=260,PlaceholderText="예: 192.168.1.100"};
 _extension=new TextBox{Width=120};_purchaseExtension=new TextBox{Width=120};
 _caller=new TextBox{Width=200,PlaceholderText="등록된 거래처 전화번호"};
 _type=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=170};
 _type.Items.AddRange(new object[]{"유형 미확정","매입 등록 ARS","고객 주문"});_type.SelectedIndex=0;
 VoiceDeviceSettings settings=_store.LoadSettings();
 // If the saved model text matches no item, SelectedIndex stays -1 and the first model is chosen.
 _model.SelectedItem=settings.Model;if(_model.SelectedIndex<0)_model.SelectedIndex=0;
 _host.Text=settings.Host;_extension.Text=settings.Extension;
 _purchaseExtension.Text=settings.PurchaseExtension;
 FlowLayoutPanel panel=new(){Dock=DockStyle.Top,AutoSize=true,
  FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(16)};
 panel.Controls.Add(new Label{Text="전화 주문과 음성 매입",AutoSize=true,Font=UiHelpers.HeaderFont});
 panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new(850,0),
  Text="준비 버전 · 중앙 AI 미개통 · 요금 발생 없음\n실제 전화 수집·녹음 자동 동기화·STT·전표 생성은 아직 실행되지 않습니다.\n6104/Yealink 현장 시험 후 연결합니다. PBX는 켜 두고, PC가 켜지면 녹음을 수집하는 방식으로 준비합니다."});
 panel.Controls.Add(Row("장비",_model,"PBX 주소",_host));
 panel.Controls.Add(Row("수신 내선",_extension,"매입 ARS 내선",_purchaseExtension,Button("설정 저장",SaveSettings)));
 panel.Controls.Add(Row("CTI 모의 수신",_caller,Button("팝업 시험 (실제 전화 아님)",Simulate)));
 panel.Controls.Add(Row("녹음 유형",_type,Button("시험 WAV 등록",Import),Button("목록 새로고침",RefreshRows)));
 _status=new Label{AutoSize=true,MaximumSize=new(850,0)};panel.Controls.Add(_status);
 _grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
  AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=Color.White};
 Label footer=new(){Dock=DockStyle.Bottom,Height=64,Padding=new(16,8,16,8),
  Text="녹음은 이 PC에만 복사됩니다. 중앙 전송은 하지 않습니다. 최근 500건을 표시합니다.\n다운로드 완료 전 PBX 원본을 삭제하지 마세요. 지원 종료 장비의 무중단 동작은 보장할 수 없습니다."};
 // The grid is added first because docking starts from the last-added control. The panel and
 // footer take the top and bottom, and the grid fills what is left. RefreshRows runs once so the
 // list is filled on open.
 Controls.Add(_grid);Controls.Add(footer);Controls.Add(panel);RefreshRows();
}
/// <summary>
/// Controls are added as they are, and any other item becomes a label from its ToString, so a row
/// reads label, control, label, control.
/// </summary>
static FlowLayoutPanel Row(params object[] items){FlowLayoutPanel p=new(){AutoSize=true,WrapContents=true,
 MaximumSize=new(850,0),Margin=new(0,8,0,0)};foreach(object item in items){
 if(item is Control c)p.Controls.Add(c);else p.Controls.Add(new Label{Text=item.ToString(),AutoSize=true,Margin=new(4,6,10,0)});}return p;}
/// <summary>
/// Each action runs inside a catch that turns any exception into a message box. This is how
/// SaveSettings and Simulate report errors by throwing.
/// </summary>
Button Button(string text,Action action){StandardActionButton b=new(){Text=text,AutoSize=true,Padding=new(8,3,8,3)};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"전화·음성 주문");}};return b;}
void SaveSettings(){if(AppMode.ReadOnly)throw new InvalidOperationException("조회 전용 상태에서는 설정을 저장할 수 없습니다.");_store.SaveSettings(new(_model.Text,_host.Text.Trim(),_extension.Text.Trim(),_purchaseExtension.Text.Trim()));_status.Text="준비 설정을 저장했습니다. 장비 접속이나 외부 전송은 하지 않았습니다.";}
/// <summary>
/// A number that normalizes to an empty string is rejected before any partner lookup.
/// </summary>
void Simulate(){if(VoicePreparationStore.NormalizePhone(_caller.Text).Length==0)throw new ArgumentException("유효한 시험 전화번호를 입력하세요.");
 var matches=VoicePreparationStore.MatchPartners(_db.GetPartners(),_caller.Text);
 System.Collections.Generic.List<string> lines=new(){"[모의 수신] 실제 전화 이벤트가 아닙니다.",_caller.Text};
 if(matches.Count==0)lines.Add("일치하는 활성 거래처가 없습니다. 새 거래처를 자동 생성하지 않습니다.");
 if(matches.Count>1)lines.Add("같은 번호의 거래처가 여러 곳입니다. 실제 연결 시 후보 선택이 필요합니다.");
 foreach(Partner partner in matches.Take(5)){lines.Add($"\n거래처 ID {partner.Id} | {partner.Name}");
 // For each of up to five partners, the three newest ledger rows dated from three months ago
 // through tomorrow are listed.
 var recent=_db.GetLedgerRows(kind:null,partnerId:partner.Id,from:DateTime.Today.AddMonths(-3),to:DateTime.Today.AddDays(1)).OrderByDescending(r=>r.Date).Take(3).ToList();
 lines.AddRange(recent.Select(r=>$"{r.Date:yyyy-MM-dd} | {(r.Kind==TransactionKind.Purchase?"매입":"매출")} | {r.TotalAmount:N0}원"));
 if(recent.Count==0)lines.Add("최근 3개월 거래 없음");}
 if(matches.Count>5)lines.Add("후보가 많아 앞의 5곳만 표시합니다.");
 using FitDialogForm popup=new(){Text="전화 수신 팝업 시험",Size=new(440,360),StartPosition=FormStartPosition.Manual,Font=UiHelpers.BaseFont};
 // This places the popup at the bottom right of the screen holding this form, with a 16-pixel
 // margin. For example, a 440-wide popup on a working area whose right edge is 1920 gets x = 1464.
 Rectangle area=Screen.FromControl(this).WorkingArea;popup.Location=new(area.Right-popup.Width-16,area.Bottom-popup.Height-16);
 popup.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=string.Join(Environment.NewLine,lines)});
 popup.ShowDialog(this);}
async void Import(){if(AppMode.ReadOnly){MessageBox.Show(this,"조회 전용 상태에서는 등록할 수 없습니다.");return;}
 using OpenFileDialog picker=new(){Filter="WAV 녹음 (*.wav)|*.wav",Multiselect=false};
 if(picker.ShowDialog(this)!=DialogResult.OK)return;
 if(MessageBox.Show(this,"이 PC에 보관할 권한이 있는 시험 녹음만 등록하세요.\n원본은 그대로 두고 복사하며, 외부로 전송하지 않습니다. 계속할까요?","녹음 보관",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
 // Combo index 1 or 2 maps to a type code, and anything else maps to UNKNOWN. RefreshRows maps
 // these codes back to labels.
 string kind=_type.SelectedIndex==1?"PURCHASE_RECEIPT":_type.SelectedIndex==2?"SALES_ORDER":"UNKNOWN";
 // The form is disabled while the copy runs on a worker thread. The form may close during the
 // await, so each later step checks IsDisposed. A false result is reported as a duplicate.
 Enabled=false;try{bool imported=await Task.Run(()=>_store.ImportRecording(picker.FileName,kind));if(IsDisposed)return;RefreshRows();_status.Text=imported?"녹음을 보관했습니다. 중앙 서비스 개통 대기이며 AI 분석은 실행하지 않았습니다.":"이미 보관한 동일 녹음입니다. 중복 등록하지 않았습니다.";}catch(Exception ex){if(!IsDisposed)MessageBox.Show(this,ex.Message,"녹음 등록 실패");}finally{if(!IsDisposed)Enabled=true;}}
/// <summary>
/// ReceivedAt is parsed as an offset time and shown in local time. The minute total covers only the
/// rows the store returned.
/// </summary>
void RefreshRows(){var rows=_store.ListRecordings();_grid.DataSource=rows.Select(r=>new{파일=r.FileName,유형=r.Type=="PURCHASE_RECEIPT"?"매입 ARS":r.Type=="SALES_ORDER"?"고객 주문":"미확정",분=Math.Round(r.Minutes,2),상태="중앙 개통 대기",등록일=DateTimeOffset.Parse(r.ReceivedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm")}).ToList();_status.Text=$"보관 목록 {rows.Count}건 · 표시된 녹음 {rows.Sum(r=>r.Minutes):N1}분 · 중앙 사용량/잔여량: 미연결";}
}
