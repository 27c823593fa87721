/*
 * Turns a CSV review list of stored PDF or photo files into document-cabinet entries for the
 * single business recorded in the ledger settings. Read parses the rows and resolves their paths,
 * Validate checks ownership, dates, categories and file hashes, and Apply imports each group of
 * rows sharing a hash as one document, then reopens it to prove it displays. Rehearse runs the
 * same Apply against a copied database, so the real ledger is not written. The form ties these
 * together: its apply button works only when the digest of the current edits equals the digest of
 * the last error-free rehearsal.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

internal static class DocumentReviewBatch
{
    internal static DocumentReviewPlan Read(string csv, string sourceRoot = "")
    {
        var rows = TabularReader.Read(csv); if (rows.Count < 2) throw new ArgumentException("서류 검수 목록이 없습니다.");
        // Header names are trimmed and a leading byte-order mark is dropped, so a file saved with
        // a BOM still matches "파일". A repeated header name makes ToDictionary throw.
        var header = rows[0].Select((h, i) => (h.Trim().TrimStart('\uFEFF'), i)).ToDictionary(x => x.Item1, x => x.Item2);
        foreach (var h in new[] { "파일", "SHA256", "제목", "문서일자", "카테고리", "사업자번호", "사업장명" }) if (!header.ContainsKey(h)) throw new ArgumentException("필수 머리글 없음: " + h);
        var rowsOut = new List<DocumentReviewEntry>(); foreach (var raw in rows.Skip(1).Where(r => r.Any(v => v.Trim().Length > 0)))
        {
            // F returns an empty string for a missing column or a short row, so the optional
            // columns 검수확정 and 검수사유 need not exist.
            string F(string h) => header.TryGetValue(h, out var i) && i < raw.Length ? raw[i].Trim() : "";
            // When the listed path is missing and a source folder was chosen, only the file name
            // is searched for, recursively and ignoring case. It replaces the path only if exactly
            // one file matches; otherwise the original path is kept and Validate rejects it later.
            var file = F("파일"); if (!File.Exists(file) && sourceRoot.Length > 0) { var name = file.Replace('\\', '/').Split('/').Last(); var matched = Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray(); if (matched.Length == 1) file = matched[0]; }
            // The business number is normalized through MeatReviewCsv.Biz, and Reviewed is true
            // only for the exact value "1".
            rowsOut.Add(new(file, F("SHA256"), F("제목"), F("문서일자"), F("카테고리"), MeatReviewCsv.Biz(F("사업자번호")), F("사업장명"), F("검수확정") == "1", F("검수사유")));
        }
        // Every row must share one normalized business number, so rowsOut[0] can stand for the
        // whole plan.
        if (rowsOut.Select(r => r.CompanyBiz).Distinct().Count() != 1) throw new ArgumentException("다른 사업장 서류를 한 검수 목록에 섞지 마세요.");
        return new(rowsOut[0].CompanyBiz, rowsOut);
    }

    internal static void Validate(AppDb db, DocumentReviewPlan plan, bool requireReviewed)
    {
        // The plan's business number must be 10 characters and equal the normalized
        // company.business_number setting before any row is checked.
        if (plan.CompanyBiz.Length != 10 || plan.CompanyBiz != MeatReviewCsv.Biz(db.GetSetting("company.business_number")))
            throw new InvalidOperationException("서류 소유 사업장과 현재 장부의 사업자번호가 다릅니다.");
        var currentCompany = db.GetSetting("company.name", "").Trim();
        // With requireReviewed false every row is checked. With true, only ticked rows are
        // checked, so unticked rows may be incomplete.
        foreach (var r in plan.Rows.Where(r => !requireReviewed || r.Reviewed))
        {
            if (r.CompanyBiz != plan.CompanyBiz || r.CompanyName.Trim() != currentCompany) throw new ArgumentException("서류 사업장명·사업자번호를 현재 장부와 대조하세요.");
            // The reason needs at least 5 characters after trimming, and only when review is
            // required.
            if (requireReviewed && r.Reason.Trim().Length < 5) throw new ArgumentException("원본 대조·소유 사업장·분류·일자를 확인한 사유를 입력하세요.");
            if (r.Title.Trim().Length == 0 || r.Category.Trim().Length == 0 || r.Category.Trim().Length > 40) throw new ArgumentException("제목·카테고리를 확인하세요.");
            if (!DateTime.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("원문 문서일자를 yyyy-MM-dd로 입력하세요. 과거 날짜도 보존합니다.");
            // The hash is recomputed from the file on every call, ignoring case, so a file changed
            // after the list was made is rejected.
            if (!DocCabinet.IsPrintable(r.File) || !MeatReviewCsv.HashFile(r.File).Equals(r.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("원본 PDF/사진 또는 SHA256이 맞지 않습니다. 선택 후 바뀐 파일은 등록하지 않습니다.");
        }
        // Rows pointing at the same file (grouped by upper-cased hash) must agree on title, date,
        // category and business number, because Apply stores them as one document.
        foreach (var document in plan.Rows.Where(r=>!requireReviewed || r.Reviewed).GroupBy(r=>r.Hash.ToUpperInvariant()))
            if (document.Select(r=>(r.Title,r.Date,r.Category,r.CompanyBiz)).Distinct().Count()>1) throw new ArgumentException("같은 파일의 날짜·분류·제목이 서로 다릅니다. 중복 출처를 검수하세요.");
    }

    internal static DocumentReviewResult Apply(AppDb db, DocumentReviewPlan plan, string reviewer, bool makeBackup = true)
    {
        AppMode.EnsureWritable();
        // A LAN sub role is refused before validation or any backup.
        if (db.LanRoleForTest == LanRole.Sub) throw new InvalidOperationException("서류 묶음 등록·백업은 메인컴에서 진행하세요.");
        // The whole plan is validated before the backup is taken, so a bad list fails without a
        // backup or any write.
        Validate(db, plan, true);
        var checkedRows = plan.Rows.Where(r => r.Reviewed).ToArray(); if (checkedRows.Length == 0 || reviewer.Trim().Length == 0) throw new ArgumentException("원본 검수한 서류를 선택하고 담당자를 입력하세요.");
        // With makeBackup false, as in a rehearsal, the backup path stays empty.
        var backup = makeBackup ? db.CreateReviewBackup("서류묶음등록") : "";
        var saved = new List<DocumentReviewSaved>();
        // Rows with the same stored file describe one document; they are reviewed as one unit.
        foreach (var group in checkedRows.GroupBy(r => r.Hash.ToUpperInvariant())) { var r = group.First();
            try
            {
                // Each group is validated again inside the try. A file that fails at this point
                // becomes an error row for that group, while the remaining groups continue.
                Validate(db, new DocumentReviewPlan(plan.CompanyBiz, group.ToList()), true);
                // A built-in folder whose key or name equals the category is preferred.
                var folders=db.GetDocFolders(); var folder=folders.FirstOrDefault(f => f.Builtin && (f.Key == r.Category || f.Name == r.Category))?.Key;
                // Otherwise the folder guessed from the title is used if it exists and is not
                // "otherpermit". Failing that, any folder matching the category is used, and as a
                // last resort a new folder named after the category is created.
                if(folder==null){var guess=DocCabinet.ByName(r.Title);folder=guess!=null && guess!="otherpermit" && folders.Any(f=>f.Key==guess)?guess:null;if(folder==null)folder=folders.FirstOrDefault(f=>f.Key==r.Category||f.Name==r.Category)?.Key??db.AddDocFolder(r.Category, "", "");}
                // A document already stored under this hash must keep the same date and folder; a
                // mismatch fails the group instead of changing that document.
                var existing=db.GetMeatDocuments().FirstOrDefault(d=>d.Hash.Equals(r.Hash,StringComparison.OrdinalIgnoreCase));if(existing!=null&&(existing.Date!=r.Date||DocCabinet.FolderOf(existing)!=folder))throw new InvalidOperationException("같은 보관 파일의 기존 날짜/분류와 다릅니다. 서류함에서 직접 검수하세요.");
                // RelPath joins company, reviewer and reason with " · ". The year is the first
                // four characters of the already validated date, so "2019-03-05" gives 2019. All
                // source paths in the group are passed along.
                var candidate=new ImportCandidate{Path=r.File,RelPath=r.CompanyName+" · "+reviewer+" · "+r.Reason,Hash=r.Hash,Guess=new DocGuess(folder,r.Title,r.Date,"",int.Parse(r.Date[..4]),r.Title),Folder=folder,Title=r.Title,Date=r.Date,SourcePaths=group.Select(x=>x.File).ToArray(),AlreadyStored=existing!=null};
                var result = DocCabinet.Import(db, [candidate]);
                // Item3 of the import result holds error messages, and any message fails the
                // group.
                if(result.Item3.Count>0) throw new InvalidOperationException(string.Join("; ",result.Item3));
                // Single throws if the hash is now missing or stored twice, and that exception
                // becomes the group's error.
                var doc = db.GetMeatDocuments().Single(d => d.Hash.Equals(r.Hash, StringComparison.OrdinalIgnoreCase));
                var path=db.VerifiedMeatDocumentPath(doc);
                // The re-read confirms that the stored date and folder match what was reviewed.
                if(doc.Date!=r.Date||DocCabinet.FolderOf(doc)!=folder)throw new InvalidOperationException("재조회한 문서 날짜·분류가 검수 목록과 다릅니다.");
                var pages = DocCabinet.IsPdf(path) ? DocCabinet.PdfPageCount(path) : 1;
                if(pages<=0)throw new InvalidOperationException("등록 PDF에 열 수 있는 쪽이 없습니다.");
                // Every PDF page is rendered, and a photo is loaded as a Bitmap. A zero-size
                // result fails the group, so a row is reported as saved only when its attachment
                // opens.
                if(DocCabinet.IsPdf(path)) for(var p=0;p<pages;p++){using var rendered=DocCabinet.RenderPdfPage(path,p,480);if(rendered.Width<=0||rendered.Height<=0)throw new InvalidOperationException("등록 첨부를 열 수 없습니다.");}
                else {using var image=new Bitmap(path);if(image.Width<=0||image.Height<=0)throw new InvalidOperationException("등록 사진을 열 수 없습니다.");}
                // The last flag records whether the document already existed before this run.
                saved.Add(new(doc.Id,doc.Hash,DocCabinet.FolderOf(doc),doc.Date,pages,existing!=null));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { saved.Add(new(0, r.Hash, r.Category, r.Date, 0, false, Path.GetFileName(r.File) + ": " + Friendly(ex))); }
        }
        // Failed groups appear as rows with DocumentId 0, zero pages and an Error built by
        // Friendly, so callers count successes by DocumentId > 0.
        return new(backup, saved);
    }

    internal static string Friendly(Exception ex)
    {
        // A message that already contains Hangul syllables (U+AC00 to U+D7A3) is treated as
        // user-facing and returned unchanged.
        if (ex.Message.Any(c=>c>='\uAC00'&&c<='\uD7A3')) return ex.Message; // 사용자 문구 우선 원칙 유지
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so they
        // must be tested before the IOException branch. Anything else is reported as a damaged or
        // unreadable file, with the raw message appended.
        string cause = ex is FileNotFoundException or DirectoryNotFoundException ? "파일을 찾을 수 없습니다"
            : ex is UnauthorizedAccessException ? "파일을 읽을 권한이 없습니다"
            : ex is IOException ? "다른 프로그램이 파일을 쓰고 있거나 읽을 수 없습니다"
            : "PDF·사진 파일이 손상됐거나 열 수 없습니다. 원본을 다시 받거나 다시 스캔해 넣으세요";
        return cause + " (원문: " + ex.Message + ")";
    }

    internal static DocumentReviewResult Rehearse(AppDb db, DocumentReviewPlan plan, string reviewer)
    {
        Validate(db, plan, true);
        // A new GUID-named folder per rehearsal keeps separate runs from sharing files.
        var directory = Path.Combine(Path.GetTempPath(), "bjb_docreview_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
        // The preview database is a backup copy, and Apply below writes only to it.
        var preview = Path.Combine(directory, "preview.db"); db.BackupTo(preview); var rehearsal = new AppDb(preview);
        // 저장 후 검증에는 실제 보관 파일이 필요하다. 장부 쓰기는 미리보기 DB에만 일어난다.
        foreach(var source in db.GetMeatDocuments().Where(d=>plan.Rows.Any(r=>r.Hash.Equals(d.Hash,StringComparison.OrdinalIgnoreCase)))){Directory.CreateDirectory(rehearsal.MeatDocumentDirectory);File.Copy(db.VerifiedMeatDocumentPath(source),Path.Combine(rehearsal.MeatDocumentDirectory,source.FileName));}
        // The result's Backup points at the preview database, and Preview marks it as not real.
        var result = Apply(rehearsal, plan, reviewer, false); return result with { Backup = preview, Preview = true };
    }
}

/// <summary>
/// Dialog that loads a review list, lets title, date, category and reason be edited, rehearses the
/// plan on a copy, then applies it.
/// </summary>
internal sealed class DocumentReviewBatchForm : FitDialogForm
{
    private readonly AppDb _db; private DocumentReviewPlan? _plan;
    private readonly DataGridView _grid = UiHelpers.Grid();
    private readonly TextBox _reviewer = new() { Width = 150, PlaceholderText = "검수 담당자" };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(8), Text = "문서 날짜·소유 사업장·분류·원본을 대조한 행만 체크합니다. 과거 자료의 원문 날짜도 보존합니다." };
    /// <summary>
    /// Holds the digest of the plan that last rehearsed with no error rows; an empty value blocks
    /// applying.
    /// </summary>
    private string _preview = "";
    private string _sourceRoot = "";
    internal DocumentReviewBatchForm(AppDb db)
    {
        _db = db; Text = "서류 검수 목록으로 등록"; ClientSize = new Size(1220, 700); StartPosition = FormStartPosition.CenterParent; Font = UiHelpers.BaseFont;
        // AllowUserToAddRows is off so grid rows stay one-to-one with the loaded entries kept in
        // Tag.
        _grid.ReadOnly = false; _grid.AllowUserToAddRows = false; _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Reviewed", HeaderText = "원본 검수", Width = 90 });
        // Company, business number, path and hash are read-only, so they come from the CSV
        // unchanged.
        foreach (var (name, label, editable) in new[] { ("Title", "제목", true), ("Date", "원문 문서일자", true), ("Category", "카테고리", true), ("Company", "소유 사업장", false), ("Biz", "사업자번호", false), ("File", "원본 경로", false), ("Hash", "원본 SHA256", false), ("Reason", "검수 사유", true) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = label, Width = name is "Title" or "File" or "Hash" ? 260 : 170, ReadOnly = !editable });
        GridLayoutKit.Apply(_grid, "DocumentReviewBatch430", ["Reviewed", "Title"], null, null, null, null, ["Date", "Category", "Company", "Reason"], null, null);
        // Any cell edit or reviewer change clears the preview. The reviewer is not part of the
        // digested plan, so clearing is the only way a changed reviewer forces a new rehearsal.
        _grid.CellValueChanged += (_,_) => _preview = ""; _reviewer.TextChanged += (_,_) => _preview = "";
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        // Rows start unticked whatever the 검수확정 column says, and each row's Tag keeps the parsed
        // entry for Collect.
        var open = UiHelpers.SoftButton("서류 검수 CSV 열기"); open.AutoSize = true; open.Click += (_, _) => Guard(() => { using var d = new OpenFileDialog { Filter = "서류 검수 목록|*.csv" }; if (d.ShowDialog(this) != DialogResult.OK) return; _plan = DocumentReviewBatch.Read(d.FileName, _sourceRoot); _grid.Rows.Clear(); foreach (var r in _plan.Rows) { var i = _grid.Rows.Add(false, r.Title, r.Date, r.Category, r.CompanyName, r.CompanyBiz, r.File, r.Hash, r.Reason); _grid.Rows[i].Tag = r; } _preview = ""; });
        var selected = UiHelpers.SoftButton("선택 원본 보기"); selected.AutoSize = true;
        selected.Click += (_, _) => Guard(() => { if (_grid.CurrentRow?.Tag is DocumentReviewEntry first) ReviewSourceViewer.Show(this, first.File, 1); });
        // The chosen folder affects only the next CSV read, so the list must be reopened.
        var folder = UiHelpers.SoftButton("원본 폴더 지정"); folder.AutoSize = true; folder.Click += (_, _) => { using var d = new FolderBrowserDialog(); if (d.ShowDialog(this) == DialogResult.OK) { _sourceRoot = d.SelectedPath; _preview = ""; _status.Text = "원본 폴더를 지정했습니다. CSV를 다시 열어 경로를 확인하세요."; } };
        top.Controls.AddRange([open, folder, selected, _reviewer]);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = UiHelpers.SoftButton("닫기"); close.Click += (_, _) => Close();
        // Apply needs the digest of the current plan to equal the rehearsed one. After success the
        // preview is cleared, so a second apply needs another rehearsal.
        var apply = UiHelpers.PrimaryButton("백업 후 검수한 서류 등록"); apply.AutoSize = true; apply.Click += (_, _) => Guard(() => { var plan = Collect(); if (_preview != MeatWorkCli.Digest(plan)) throw new InvalidOperationException("같은 검수 내용으로 사본 미리보기를 먼저 확인하세요."); var r = DocumentReviewBatch.Apply(_db, plan, _reviewer.Text); _status.Text = $"서류 등록 결과 {r.Rows.Count(x => x.DocumentId > 0)}개 · 오류 {r.Rows.Count(x => x.Error.Length > 0)}개. 매입은 만들지 않습니다."; using var d = new SaveFileDialog { Filter = "등록 결과|*.json", FileName = "서류함_등록결과.json" }; if (d.ShowDialog(this) == DialogResult.OK) File.WriteAllText(d.FileName, JsonSerializer.Serialize(r, MeatWorkCli.Json)); _preview = ""; });
        var rehearse = UiHelpers.SoftButton("사본 미리보기"); rehearse.AutoSize = true;
        // Any error row makes the rehearsal throw before _preview is set. Pages sums each
        // document's pages, counting a photo as one.
        rehearse.Click += (_, _) => Guard(() => { var plan = Collect(); var result = DocumentReviewBatch.Rehearse(_db, plan, _reviewer.Text); if (result.Rows.Any(r => r.Error.Length > 0)) throw new InvalidOperationException(string.Join("\n", result.Rows.Where(r => r.Error.Length > 0).Select(r => r.Error))); _preview = MeatWorkCli.Digest(plan); _status.Text = $"사본 결과 {result.Rows.Count}개 · {result.Rows.Sum(r=>r.Pages)}쪽/사진. 실제 장부 저장 아님. 확인 후 등록하세요."; });
        bottom.Controls.AddRange([close, apply, rehearse]); Controls.Add(_grid); Controls.Add(top); Controls.Add(_status); Controls.Add(bottom);
    }
    internal DocumentReviewPlan Collect()
    {
        // EndEdit commits a cell still being edited, so the latest text is collected.
        if (_plan == null) throw new InvalidOperationException("검수 CSV를 먼저 선택하세요."); _grid.EndEdit();
        // Entries are rebuilt from each row's Tag with edited cells overlaid. Reviewed is true
        // only for a boxed true, so a null checkbox counts as unticked.
        return _plan with
        {
            Rows = _grid.Rows.Cast<DataGridViewRow>().Select(r => ((DocumentReviewEntry)r.Tag!) with
            {
                Reviewed = r.Cells["Reviewed"].Value is true, Title = CellText(r, "Title"), Date = CellText(r, "Date"), Category = CellText(r, "Category"), Reason = CellText(r, "Reason"),
            }).ToList(),
        };
    }
    /// <summary>
    /// Any exception is shown in a message box instead of escaping the event handler.
    /// </summary>
    private void Guard(Action action) { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "서류 검수 목록"); } }
    /// <summary>
    /// A null cell value becomes an empty string, and the text is trimmed.
    /// </summary>
    internal static string CellText(DataGridViewRow r, string key) => (Convert.ToString(r.Cells[key].Value) ?? "").Trim();
}
