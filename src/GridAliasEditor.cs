namespace JalvaTec;

/// <summary>
/// 표의 별칭 칸 편집 — 글자 수를 칸의 한도로 막고, 앞뒤 빈칸을 떼고, 줄바꿈·탭은 빈칸 하나로 바꾼다.
/// </summary>
internal static class GridAliasEditor
{
    internal static void Attach(DataGridView grid, string column)
    {
        grid.EditingControlShowing += (_, e) =>
        {
            if (grid.CurrentCell?.OwningColumn?.Name != column || e.Control is not TextBox box) return;
            box.MaxLength = grid.Columns[column] is DataGridViewTextBoxColumn c && c.MaxInputLength > 0 ? c.MaxInputLength : 0;
        };
        grid.CellParsing += (_, e) =>
        {
            if (grid.Columns[e.ColumnIndex].Name != column || e.Value is not string text) return;
            e.Value = Clean(text);
            e.ParsingApplied = true;
        };
    }

    /// <summary>"  국산\t대파 " → "국산 대파".</summary>
    internal static string Clean(string text)
        => string.Join(" ", text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
}
