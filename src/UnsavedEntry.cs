/*
 * Detects unsaved edits on a grid entry screen by comparing a JSON snapshot of the header text and
 * grid rows with a stored baseline. Attach registers an owner control and takes the first
 * baseline, and MarkSaved retakes it after each save. ConfirmClose commits any open cell edit,
 * then asks the user only when the current snapshot differs from the baseline.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace JalvaTec;

/// <summary>DataGridView 입력 화면의 미저장 변경을 닫기 직전에 확인한다.</summary>
internal static class UnsavedEntry
{
    private sealed record Watch(DataGridView Grid, Func<string> Header)
    {
        internal string Baseline = "";
    }

    /// <summary>
    /// Weak keys let a collected owner drop its entry without an explicit detach.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Watch> Watches = new();

    internal static Func<bool>? AnswerForTest;

    /// <summary>불러온 값은 변경으로 치지 않도록 붙일 때 기준선을 둔다.</summary>
    internal static void Attach(Control owner, DataGridView grid, Func<string> header)
    {
        // Add throws when the key is already present, so attaching the same owner again first
        // removes the old watch.
        Watches.Remove(owner);
        Watches.Add(owner, new Watch(grid, header));
        MarkSaved(owner);
    }

    private static string Snapshot(Watch watch)
    {
        var columns = watch.Grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => !c.ReadOnly || c.Name is "ProductId" or "SourceLotId" or "CommissionRate" or "CommissionVendorId")
            .ToArray();
        // Rows whose values are all blank or "0" are skipped, so an empty row that was added and
        // left alone is not counted as a change.
        var rows = watch.Grid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => columns.Select(c => Normalize(c.Name, r.Cells[c.Index].Value)).ToArray())
            .Where(values => values.Any(v => !string.IsNullOrWhiteSpace(v) && v != "0"))
            .ToArray();
        return JsonSerializer.Serialize(new { Header = watch.Header(), Rows = rows });
    }

    private static string Normalize(string column, object? value)
    {
        string text = Convert.ToString(value) ?? "";
        bool numeric = column is "Qty" or "UnitPrice" or "ProductId" or "Amount" or "SourceLotId"
            or "CommissionRate" or "CommissionVendorId" or "ManualPurchaseCost";
        // Numbers parse with the current culture and print invariantly with G29. With comma
        // grouping, for example, "1,000.00" and "1000" both become "1000".
        if (numeric && decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out decimal number))
            return number.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
        return text;
    }

    /// <summary>저장한 뒤 현재 입력값을 새 기준선으로 삼는다.</summary>
    internal static void MarkSaved(Control owner)
    {
        if (Watches.TryGetValue(owner, out var watch)) watch.Baseline = Snapshot(watch);
    }

    /// <summary>기준 스냅샷과 다르면 저장하지 않은 변경이다.</summary>
    internal static bool HasChanges(Control owner)
        => Watches.TryGetValue(owner, out var watch) && watch.Baseline != Snapshot(watch);

    /// <summary>기본 단추는 [아니요]다. 변경이 없거나 [예]를 고르면 닫는다.</summary>
    internal static bool ConfirmClose(Control owner)
    {
        if (!Watches.TryGetValue(owner, out var watch)) return true;
        // Commits the cell being edited so the snapshot includes it; if validation rejects the
        // value, the form stays open.
        if (!watch.Grid.EndEdit()) return false;
        return !HasChanges(owner) || (AnswerForTest?.Invoke() ?? MessageBox.Show(owner.FindForm(),
            "저장하지 않은 변경 내용이 있습니다.\n저장하지 않고 닫으시겠습니까?\n\n[아니요]를 누르면 입력 화면으로 돌아갑니다.",
            "저장하지 않은 내용", MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
    }
}
