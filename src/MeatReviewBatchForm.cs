/*
 * Loads a review CSV of existing purchase rows into a plan via the database's prepare step and
 * shows each plan row in an editable grid. The plan is rebuilt from the edited cells for a
 * rehearsal or a save. A save is accepted only when the collected plan serializes exactly as it
 * did at the last successful rehearsal; any cell edit, reviewer edit or reload clears that record.
 * The scale picker returns a chosen PLU ID, and the source viewer shows PDF pages or a single
 * photo for comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>Batch review that links trace numbers, weights and attributes to existing purchase rows. Purchases are never re-registered.</summary>
internal sealed class MeatReviewBatchForm : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// Null until a CSV is loaded. It holds the rows as first prepared, and Collect uses them to
    /// restore snapshots and to reorder grid rows.
    /// </summary>
    private MeatReviewPlan? _plan;
    private readonly DataGridView _grid = UiHelpers.Grid();
    private readonly TextBox _reviewer = new() { Width = 150, PlaceholderText = "검수 담당자" };
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom,
        Height = 52,
        Padding = new Padding(8),
        Text = "기존 매입행 ID가 있는 검수 CSV를 선택하세요. 읽은 번호는 원본 대조 후 체크해야 저장됩니다.",
    };
    /// <summary>
    /// An empty value means no valid rehearsal exists. Only the preview button sets it; loading,
    /// any grid or reviewer edit, and a finished save clear it.
    /// </summary>
    private string _previewDigest = "";
    /// <summary>
    /// Stays empty until a CSV is chosen, so picking a source folder first only stores the folder
    /// and reloads nothing.
    /// </summary>
    private string _file = "";
    private string _sourceRoot = "";

    internal MeatReviewBatchForm(AppDb db)
    {
        _db = db; Text = "기존 매입 이력번호 묶음 검수 · 매입 재등록 없음"; ClientSize = new(1280, 720);
        StartPosition = FormStartPosition.CenterParent; Font = UiHelpers.BaseFont;
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize=true, Padding=new Padding(8) };
        var load = UiHelpers.SoftButton("검수 CSV 열기"); load.Click += (_, _) => Guard(() => { using var d=new OpenFileDialog{Filter="검수 CSV|*.csv"}; if(d.ShowDialog(this)==DialogResult.OK){ _file=d.FileName; LoadPlan(); } });
        var root = UiHelpers.SoftButton("원본 폴더 지정"); root.AutoSize=true;
        // When a CSV is already open, choosing a folder reloads the plan and discards every
        // unsaved grid edit.
        root.Click += (_, _) => Guard(() => { using var d=new FolderBrowserDialog(); if(d.ShowDialog(this)==DialogResult.OK){ _sourceRoot=d.SelectedPath; if(_file.Length>0) LoadPlan(); } });
        var inspect = UiHelpers.SoftButton("선택 원본 보기"); inspect.AutoSize=true;
        // A non-numeric Page cell makes int.Parse throw, and Guard shows that as a message. Page 0
        // for a photo still works because the viewer clamps the index.
        inspect.Click += (_, _) => Guard(() => { if(_grid.CurrentRow is {} row) ReviewSourceViewer.Show(this, TextValue(row, "File"), int.Parse(TextValue(row, "Page"))); });
        var scale = UiHelpers.SoftButton("선택 행 저울 품목 지정"); scale.AutoSize=true;
        scale.Click += (_, _) => Guard(() => {
            if (_grid.CurrentRow is not { } row) return;
            // Cancelling the picker returns null and leaves the cell unchanged. Setting the value
            // raises CellValueChanged, which clears the rehearsal record.
            if (ReviewScalePicker.Pick(this, _db) is { } id) row.Cells["Scale"].Value = id;
        });
        top.Controls.AddRange([load,root,inspect,scale,_reviewer]);
        _grid.ReadOnly = false; _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name="Reviewed", HeaderText="원본 검수", Width=90 });
        // The order of these columns, after the Reviewed check box, must match the argument order
        // of Rows.Add in LoadPlan. The four long-text columns get width 240 and the rest 150.
        foreach (var (key,label,editable) in new[]{ ("Id","매입행 ID",false),("Name","현재 품목",false),("Origin","기존 원산지",false),("Qty","기존 수량",false),("Unit","기존 단위",false),("Amount","기존 금액",false),("Trace","전용 이력번호 후보",true),("Kg","확인한 전체 kg",true),("Allocation","이 번호 배분 kg",true),("Domain","국내산/수입산/미확인",true),("Species","확인 축종",true),("Part","부위",true),("Grade","등급",true),("Slaughter","도축장",true),("File","원본 경로",false),("Hash","원본 SHA256",false),("Line","원본 행",false),("Page","원본 쪽(사진 0)",true),("Scale","저울 PLU ID(선택)",true),("Reason","검수 사유",true),("Issue","저장 전 확인",false) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name=key, HeaderText=label, ReadOnly=!editable, Width=key is "Name" or "File" or "Hash" or "Issue"?240:150 });
        GridLayoutKit.Apply(_grid, "MeatReviewBatch430", ["Reviewed","Id","Name","Trace"],null,null,null,null,["Kg","Allocation","Reason","Issue"],null,null);
        _grid.CellValueChanged += (_,_) => _previewDigest = "";
        _reviewer.TextChanged += (_,_) => _previewDigest = "";
        var bottom = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=52, FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(8) };
        var close = UiHelpers.SoftButton("닫기"); close.Click += (_, _) => Close();
        var save = UiHelpers.PrimaryButton("백업 후 검수한 연결 저장"); save.AutoSize=true;
        save.Click += (_, _) => Guard(() => {
            // The plan is collected again and compared with the rehearsal's serialization, so an
            // unrehearsed change throws before ApplyMeatReview runs.
            var plan=Collect(); if(_previewDigest != Digest(plan)) throw new InvalidOperationException("같은 검수 내용으로 사본 미리보기를 먼저 실행하세요."); var result=_db.ApplyMeatReview(plan,_reviewer.Text,true);
            _status.Text=$"전용 연결 {result.Rows.Count(r=>!r.Existing)}행 / 이미 연결 {result.Rows.Count(r=>r.Existing)}행. 매입 재등록 0건. 결과와 백업을 확인하세요.";
            using var d=new SaveFileDialog{Filter="검수 결과 JSON|*.json",FileName="이력연결_저장결과.json"};
            if(d.ShowDialog(this)==DialogResult.OK) System.IO.File.WriteAllText(d.FileName,System.Text.Json.JsonSerializer.Serialize(result,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
            // Cleared after a save so that a further save needs a new rehearsal.
            _previewDigest = "";
        });
        var inspectOnly = UiHelpers.SoftButton("사본 미리보기"); inspectOnly.AutoSize=true;
        // The digest is recorded only after RehearseMeatReview returns; if the rehearsal throws,
        // the previous value is kept.
        inspectOnly.Click += (_, _) => Guard(() => { var plan=Collect(); var r=_db.RehearseMeatReview(plan,_reviewer.Text); _previewDigest=Digest(plan); _status.Text=$"사본 결과: {r.Rows.Count}행 / 로트 연결 {r.Rows.Count(x=>x.LotId>0)}행. 원 장부 저장 아님. 내용이 맞으면 [백업 후 검수한 연결 저장]."; });
        bottom.Controls.AddRange([close,save,inspectOnly]);
        // The grid is added first so that its Fill docking takes the space left after the bottom
        // bar, the status label and the top bar are docked.
        Controls.Add(_grid); Controls.Add(top); Controls.Add(_status); Controls.Add(bottom);
    }

    /// <summary>
    /// A null cell value becomes an empty string, so callers test Length instead of checking for
    /// null.
    /// </summary>
    private static string TextValue(DataGridViewRow row,string key) => (Convert.ToString(row.Cells[key].Value)??"").Trim();
    /// <summary>
    /// String equality of this JSON means every serialized field of the plan, including each row,
    /// matches.
    /// </summary>
    private static string Digest(MeatReviewPlan plan) => System.Text.Json.JsonSerializer.Serialize(plan);
    /// <summary>
    /// Any exception from a handler is shown as a message box, and the form stays open with its
    /// state as it was when the exception occurred.
    /// </summary>
    private void Guard(Action action) { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "묶음 검수"); } }
    private void LoadPlan()
    {
        // The CSV is read with the chosen source root. Each grid row's Tag keeps its plan row, and
        // Collect relies on that.
        _plan = _db.PrepareMeatReview(MeatReviewCsv.Read(_file, _sourceRoot));
        _grid.Rows.Clear();
        foreach (var row in _plan.Rows)
        {
            // The (object?) casts let a null kg value show as a blank cell; without them ?? could
            // not mix decimal? with string.
            var input = row.Input; int i = _grid.Rows.Add(false,input.ItemId,row.CurrentName,row.CurrentOrigin,input.OriginalQty,input.OriginalUnit,input.OriginalAmount,input.TraceNo,(object?)input.VerifiedKg??"",(object?)input.AllocationKg??"",input.Domain,input.Species,input.Part,input.Grade,input.Slaughterhouse,input.SourceFile,input.SourceHash,input.SourceLine,input.Page,input.ScalePluId,input.Reason,row.Issue);
            _grid.Rows[i].Tag = row;
            if (row.Issue.Length > 0) _grid.Rows[i].DefaultCellStyle.BackColor = UiTheme.WarningTint;
        }
        _previewDigest = "";
        _status.Text=$"{_plan.Rows.Count}행 · 문제 {_plan.Rows.Count(p=>p.Issue.Length>0)}행. 원본과 품목·번호·전체 kg·배분을 대조한 행만 체크하세요. 과거 매입도 새로 만들지 않습니다.";
    }
    internal MeatReviewPlan Collect()
    {
        if (_plan is null) throw new InvalidOperationException("검수 CSV를 먼저 여세요.");
        // EndEdit commits a cell still being edited so that its value is included in the plan.
        _grid.EndEdit(); var entries = new List<MeatReviewEntry>();
        // A blank cell gives null; any other text goes to MeatReviewCsv.Number.
        decimal? N(DataGridViewRow row,string key)=>TextValue(row,key).Length==0?null:MeatReviewCsv.Number(TextValue(row,key));
        // The user can sort the grid, so rows are put back into plan order by the index of their
        // Tag. Otherwise the index-matched snapshots below would attach to the wrong rows.
        foreach (DataGridViewRow row in _grid.Rows.Cast<DataGridViewRow>().OrderBy(r=>_plan.Rows.IndexOf((MeatReviewPlanRow)r.Tag!)))
        {
            var old = ((MeatReviewPlanRow)row.Tag!).Input;
            // A blank Page gives 0 and a fractional one truncates (2.7 becomes 2). A blank Scale
            // gives 0, the same ID as the picker's no-scale choice.
            entries.Add(old with { Reviewed=row.Cells["Reviewed"].Value is true, TraceNo=TextValue(row,"Trace"), VerifiedKg=N(row,"Kg"), AllocationKg=N(row,"Allocation"), Domain=TextValue(row,"Domain"), Species=TextValue(row,"Species"), Part=TextValue(row,"Part"), Grade=TextValue(row,"Grade"), Slaughterhouse=TextValue(row,"Slaughter"), Page=(int?)N(row,"Page")??0, ScalePluId=(long)(N(row,"Scale")??0), Reason=TextValue(row,"Reason") });
        }
        // Preparing again recomputes each row's derived fields, such as Issue, from the edited
        // entries.
        var rebuilt=_db.PrepareMeatReview(entries);
        // Snapshots come from the plan as loaded, matched by row index, so grid rows are collected in
        // the same order as _plan.Rows. The scale snapshot is kept only while the scale PLU ID is
        // unchanged. A changed ID takes the rebuilt one.
        return rebuilt with { Rows=rebuilt.Rows.Select((r,i)=>r with{Snapshot=_plan.Rows[i].Snapshot,ScaleSnapshot=r.Input.ScalePluId==_plan.Rows[i].Input.ScalePluId?_plan.Rows[i].ScaleSnapshot:r.ScaleSnapshot}).ToList() };
    }
}

internal static class ReviewScalePicker
{
    /// <summary>
    /// Returns null on cancel. It returns 0 when the first entry is confirmed and otherwise the Id
    /// of the chosen scale PLU.
    /// </summary>
    internal static long? Pick(IWin32Window owner, AppDb db)
    {
        using FitDialogForm f = new() { Text="저울 장비·PLU 직접 선택", ClientSize=new(760,180), StartPosition=FormStartPosition.CenterParent };
        var label = new Label { Dock=DockStyle.Top,Height=50,Padding=new Padding(8),Text="이름만으로 연결하지 않습니다. 장비 모델·PLU·단위·바코드를 대조하세요. 실제 저울에는 전송하지 않습니다." };
        var list=new ComboBox{Dock=DockStyle.Top,DropDownStyle=ComboBoxStyle.DropDownList,Font=UiHelpers.BaseFont};
        // Index 0 is the no-scale entry with Id 0, and it is preselected so OK always has a
        // selection.
        list.Items.Add(new Choice(0,"저울 미선택 — 안내 보류"));
        foreach(var p in db.GetScalePlus(0,false)) list.Items.Add(new Choice(p.Id,$"{p.DeviceName} ({p.Model}) / PLU {p.Plu} / {p.Name} / {p.Unit} / 바코드 {p.Barcode}"));
        list.SelectedIndex=0;
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
        Button cancel=UiHelpers.SoftButton("취소"),ok=UiHelpers.PrimaryButton("이 품목 선택"); cancel.DialogResult=DialogResult.Cancel; ok.DialogResult=DialogResult.OK;
        buttons.Controls.AddRange([cancel,ok]); f.Controls.Add(list); f.Controls.Add(label); f.Controls.Add(buttons);
        return f.ShowDialog(owner)==DialogResult.OK ? ((Choice)list.SelectedItem!).Id : null;
    }
    /// <summary>
    /// The ComboBox shows ToString, so the label is the display text and Id is what gets returned.
    /// </summary>
    private sealed record Choice(long Id,string Label){public override string ToString()=>Label;}
}

/// <summary>Read-only original viewer. It cannot edit, stage, print, or mutate records.</summary>
internal static class ReviewSourceViewer
{
    internal static void Show(IWin32Window owner,string file,int page)
    {
        // Any other file type throws before a dialog is created.
        if(!DocCabinet.IsPrintable(file))throw new ArgumentException("원본 보기는 PDF·사진만 지원합니다.");
        using FitDialogForm f=new(){Text="원본 대조 · "+System.IO.Path.GetFileName(file),ClientSize=new(900,850),StartPosition=FormStartPosition.CenterParent};
        // The one-based page becomes a clamped zero-based index. Page 3 gives index 2, page 0
        // gives -1, which is clamped to 0, and a page past the end shows the last page. A photo
        // always has one page.
        bool pdf=DocCabinet.IsPdf(file); int pages=pdf?DocCabinet.PdfPageCount(file):1,current=Math.Clamp(page-1,0,pages-1);
        var picture=new ZoomPictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom};
        var controls=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(8)};
        Button previous=UiHelpers.SoftButton("이전 쪽"),next=UiHelpers.SoftButton("다음 쪽");var position=new Label{AutoSize=true,Padding=new Padding(8)};
        void ShowPage()
        {
            var bitmap=pdf?DocCabinet.RenderPdfPage(file,current,1600):new System.Drawing.Bitmap(file);
            // The old image is disposed only after the new one is assigned, so the box never holds
            // a disposed bitmap. The buttons are enabled only when a neighbouring page exists.
            var old=picture.Image;picture.Image=bitmap;old?.Dispose();position.Text=$"{current+1} / {pages}쪽";previous.Enabled=current>0;next.Enabled=current+1<pages;
        }
        previous.Click+=(_,_)=>{if(current>0){current--;ShowPage();}};next.Click+=(_,_)=>{if(current+1<pages){current++;ShowPage();}};
        controls.Controls.AddRange([previous,next,position]);f.Controls.Add(picture);f.Controls.Add(controls);
        // The finally block disposes the last image shown, even if rendering or the dialog throws.
        try{ShowPage();f.ShowDialog(owner);}finally{picture.Image?.Dispose();picture.Image=null;}
    }
}
