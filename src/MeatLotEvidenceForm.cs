/*
 * Builds a dialog that lists the stored meat documents passing AppDb.LotEvidenceAllowed. Each row
 * has a checkbox and an editable page number, prefilled from the lot's existing links. On save,
 * the checked rows become (document id, page) pairs. Links to documents that are not shown in the
 * grid are carried over from the earlier set. The old set, the new set and the reason text then go
 * to db.SaveMeatLotEvidence.
 */
namespace JalvaTec;

/// <summary>로트를 고르면 등급판정·도축검사 같은 서류를 연결합니다</summary>
internal sealed class MeatLotEvidenceForm : FitDialogForm
{
    private readonly DataGridView _grid = UiHelpers.Grid();
    internal MeatLotEvidenceForm(AppDb db, MeatLot lot)
    {
        Text = $"{lot.Name} · 로트 증빙 연결";
        Size = new(980, 580);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        // This snapshot is read once, when the form opens, and serves three uses: prefilling rows,
        // carrying over hidden links, and acting as the prior state passed to the save.
        var before = db.GetMeatLotDocumentLinks(lot.Id);
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "연결", Width = 50 });
        foreach (var (name, h, w) in new[] { ("Kind", "종류", 160), ("Title", "제목", 260), ("Date", "서류일", 90),
            ("Page", "쪽(0=모름)", 90), ("Source", "출처/메모", 220) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = h, Width = w, ReadOnly = name != "Page" });
        GridLayoutKit.Apply(_grid, "MeatLotEvidence", required: new[] { "Use", "Title", "Page" });
        foreach (var doc in db.GetMeatDocuments().Where(AppDb.LotEvidenceAllowed))
        {
            // When the document has no stored link, the default entry has DocId 0, so the box
            // starts unchecked and the page shows 0.
            var ex = before.FirstOrDefault(l => l.DocId == doc.Id);
            var i = _grid.Rows.Add(ex.DocId > 0, doc.Kind, doc.Title, doc.Date, ex.Page,
                string.Join(" · ", db.GetDocumentSources(doc.Id).Append(doc.Note)));
            // The row keeps its MeatDocument in Tag, and both the save and the viewer button cast
            // it back from there.
            _grid.Rows[i].Tag = doc;
        }
        // Setting ThrowException to false stops the grid from throwing when a cell holds a value
        // it cannot handle.
        _grid.DataError += (_, e) => e.ThrowException = false;
        var hint = new Label
        {
            Dock = DockStyle.Top, Height = 60, Padding = new(12),
            Text = $"{lot.TraceNo} · 입고 {lot.InKg:0.###}kg\n등급판정·도축검사 등 보관한 서류를 연결합니다. 체크 해제는 연결만 해제하며 원본 파일은 지우지 않습니다.",
        };
        var reason = new TextBox { Dock = DockStyle.Bottom, Height = 46, Multiline = true,
            PlaceholderText = "연결/해제 사유를 5자 이상 입력하세요. 예: 공급처 증명서의 이력번호를 현품과 대조함" };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new(6) };
        var ok = UiHelpers.PrimaryButton("증빙 연결 저장"); ok.AutoSize = true;
        ok.Click += (_, _) =>
        {
            try
            {
                // EndEdit commits a pending checkbox or page edit, so the values read below
                // include it.
                _grid.EndEdit();
                // A checked row with page "3" yields (doc.Id, 3); non-numeric or oversized page
                // text throws FormatException or OverflowException, which the catch below shows as
                // a message while the dialog stays open.
                var picked = _grid.Rows.Cast<DataGridViewRow>()
                    .Where(r => r.Cells["Use"].Value is true)
                    .Select(r => (((MeatDocument)r.Tag!).Id, int.Parse(Convert.ToString(r.Cells["Page"].Value) ?? "0",
                        System.Globalization.CultureInfo.InvariantCulture))).ToList();
                // 표시 필터(거래처 등) 밖에 이미 연결된 서류가 저장에서 통째로 사라지면 안 된다
                var allowedIds = _grid.Rows.Cast<DataGridViewRow>().Select(r => ((MeatDocument)r.Tag!).Id).ToHashSet();
                // For example, a stored link to document 7 that the filter hid is appended
                // unchanged, so the save still sees it as picked.
                picked.AddRange(before.Where(l => !allowedIds.Contains(l.DocId)));
                db.SaveMeatLotEvidence(lot, before, picked, reason.Text);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or FormatException or OverflowException)
            { MessageBox.Show(this, ex.Message, "증빙 연결"); }
        };
        var open = UiHelpers.SoftButton("선택 서류 원본 보기"); open.AutoSize = true;
        open.Click += (_, _) =>
        {
            var doc = _grid.CurrentRow?.Tag as MeatDocument;
            if (doc == null) return;
            // The viewer gets the single document as its only version and starts at page 0.
            using var v = new DocViewerForm(db, [new ViewItem { Title = doc.Title, Versions = [doc], StartPage = 0 }], 0, true);
            v.ShowDialog(this);
        };
        var cancel = UiHelpers.SoftButton("취소"); cancel.Click += (_, _) => Close();
        bottom.Controls.AddRange(new Control[] { cancel, ok, open });
        Controls.Add(_grid); Controls.Add(hint); Controls.Add(reason); Controls.Add(bottom);
    }
}
