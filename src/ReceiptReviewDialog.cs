/*
 * Shows one received statement in a grid where the user can store our own item code for each line.
 * While the document is sent or rejected and editing is allowed, the user can also enter received
 * quantities with a checker and a reason. The caller reads Checker, Reason and Quantities after an
 * OK result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTec;

sealed class ReceiptReviewDialog : FitDialogForm
{
    readonly DataGridView _grid = UiHelpers.Grid();
    readonly TextBox _checker = new() { Width = 140, PlaceholderText = "검수 확인자" };
    readonly TextBox _reason = new() { Width = 400, PlaceholderText = "누락·파손 등 사유 / 수량이 맞으면 정상 입고" };
    internal bool CanPropose { get; }
    internal string Checker => _checker.Text.Trim();
    internal string Reason => _reason.Text.Trim();
    /// <summary>
    /// Parses the received cell of each row in grid order, which matches the payload line order,
    /// and treats a null cell as 0.
    /// </summary>
    internal JsonArray Quantities => new([.. _grid.Rows.Cast<DataGridViewRow>().Select(r => JsonValue.Create(decimal.Parse(r.Cells["received"].Value?.ToString() ?? "0")))]);

    internal ReceiptReviewDialog(JsonObject doc, AppDb db, bool editable)
    {
        Text = "전자 거래명세표 · 검수 확인";
        Size = new Size(1050, 650);
        StartPosition = FormStartPosition.CenterParent;
        // The or pattern applies only to the state, so proposing needs editing to be allowed and a
        // state of sent or rejected.
        CanPropose = editable && doc["state"]?.ToString() is "sent" or "rejected";
        var payload = doc["payload"]!;
        var summary = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(14),
            Font = UiHelpers.HeaderFont,
            Text = $"{payload["supplier"]?["name"]} → {payload["buyer"]?["name"]} · {payload["date"]}\n{ReceiptNetwork.State(doc["state"].ToString()!)} · 검수: {doc["checker"]} / 승인: {doc["approver"]}\n검수 사유: {doc["reason"]} · 결정: {doc["decision_note"]}"
        };
        foreach (var column in new (string Name, string Header)[] { ("name", "품목"), ("spec", "규격/단위"), ("code", "우리 품목코드"), ("qty", "원 수량"), ("received", "검수 수량"), ("price", "단가"), ("amount", "원 금액"), ("acceptedAmount", "검수 금액") })
            _grid.Columns.Add(column.Name, column.Header);
        _grid.ReadOnly = false;
        foreach (DataGridViewColumn column in _grid.Columns)
            column.ReadOnly = column.Name == "code" ? !editable : column.Name != "received" || !CanPropose;
        var lines = (JsonArray)payload["lines"]!;
        var proposal = doc["proposal"]?["lines"] as JsonArray;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i]!;
            var key = ReceiptNetwork.CodeKey(doc["connection_id"].ToString()!, line);
            // Received quantity and accepted amount start from a proposal line at the same index
            // when there is one, otherwise from the original line.
            var rowIndex = _grid.Rows.Add(line["name"]?.ToString() ?? "", line["spec"]?.ToString() + " " + line["unit"]?.ToString(), db.GetSetting(key), line["qty"]?.ToString() ?? "",
                proposal?[i]?["qty"]?.ToString() ?? line["qty"]?.ToString() ?? "", line["price"]?.ToString() ?? "", line["amount"]?.ToString() ?? "", proposal?[i]?["amount"]?.ToString() ?? line["amount"]?.ToString() ?? "");
            // Save writes the code back under the settings key held in Tag.
            _grid.Rows[rowIndex].Tag = key;
        }
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != _grid.Columns["received"]!.Index) return;
            var row = _grid.Rows[e.RowIndex];
            if (decimal.TryParse(row.Cells["received"].Value?.ToString(), out var received) && decimal.TryParse(row.Cells["qty"].Value?.ToString(), out var quantity) && quantity > 0 &&
                decimal.TryParse(row.Cells["amount"].Value?.ToString(), out var amount))
                row.Cells["acceptedAmount"].Value = decimal.Round(amount * received / quantity, 0, MidpointRounding.AwayFromZero);
        };
        var save = UiHelpers.PrimaryButton(CanPropose ? "검수 요청 보내기" : editable ? "품목코드 저장" : "닫기");
        save.AutoSize = true;
        save.Click += (_, _) =>
        {
            _grid.EndEdit();
            if (editable)
            {
                // Requires a checker, a reason and, on each row, a received quantity from 0 up to
                // the original quantity, so 11 received out of 10 is rejected.
                if (CanPropose && (Checker.Length == 0 || Reason.Length == 0 ||
                    _grid.Rows.Cast<DataGridViewRow>().Any(r => !decimal.TryParse(r.Cells["received"].Value?.ToString() ?? "", out var n) || n < 0 ||
                        n > decimal.Parse(r.Cells["qty"].Value!.ToString()!))))
                { MessageBox.Show(this, "확인자·사유와 0~원 수량 범위의 검수 수량을 입력해 주세요."); return; }
                foreach (DataGridViewRow row in _grid.Rows)
                    db.SaveSetting((string)row.Tag!, row.Cells["code"].Value?.ToString() ?? "");
            }
            // Only an editable dialog returns OK, so a read-only view never signals a change.
            DialogResult = editable ? DialogResult.OK : DialogResult.Cancel;
            Close();
        };
        if (CanPropose) bottom.Controls.AddRange([_checker, _reason]);
        bottom.Controls.Add(save);
        Controls.Add(_grid);
        Controls.Add(summary);
        Controls.Add(bottom);
        DialogFit.Apply(this);
    }

    internal void Export(IWin32Window owner) => UiHelpers.ExportGridToCsv(owner, _grid, "받은_매입명세서");
}
