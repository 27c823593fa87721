/*
 * Inserts thousands separators into the editing text box while a cell in one of the named columns
 * is edited. Attach moves a single TextChanged handler onto each new editing box and formats its
 * text at once. OnTextChanged reformats through Format and puts the caret back in front of the
 * same digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

// 지정한 칸을 편집하는 동안 숫자에 천 단위 쉼표를 바로 넣는다.
internal static class GridLiveComma
{
    public static void Attach(DataGridView grid, params string[] columns)
    {
        var names = new HashSet<string>(columns, StringComparer.Ordinal);
        // One tracked box per grid; the handler is removed before the column check, so a box
        // reused for a column that is not listed stops formatting.
        TextBox? current = null;
        grid.EditingControlShowing += (_, e) =>
        {
            if (current != null)
            {
                current.TextChanged -= OnTextChanged;
                current = null;
            }
            var name = grid.CurrentCell?.OwningColumn?.Name;
            if (name == null || !names.Contains(name) || e.Control is not TextBox box) return;
            current = box;
            box.TextChanged += OnTextChanged;
            OnTextChanged(box, EventArgs.Empty);
        };
    }

    // 쉼표를 넣은 글자. 숫자가 아니거나 비었으면 null.
    internal static string? Format(string text)
    {
        var raw = text.Replace(",", "");
        if (raw.Length == 0) return null;
        var sign = raw.StartsWith('-') ? "-" : "";
        var body = raw.Substring(sign.Length);
        var dot = body.IndexOf('.');
        var integer = dot < 0 ? body : body.Substring(0, dot);
        var fraction = dot < 0 ? "" : body.Substring(dot);
        // The integer part is limited to 20 digits, which fits in decimal. Example: "-1234.5"
        // gives "-1,234.5"; a trailing dot is kept, so "12." gives "12.".
        if (integer.Length == 0 || integer.Length > 20 || !integer.All(char.IsAsciiDigit)
            || fraction.Length > 0 && !fraction.Substring(1).All(char.IsAsciiDigit))
            return null;
        // Leading zeros are dropped: "007" becomes "7" and "000" becomes "0".
        integer = integer.TrimStart('0');
        if (integer.Length == 0) integer = "0";
        var grouped = decimal.Parse(integer, CultureInfo.InvariantCulture).ToString("#,0", CultureInfo.InvariantCulture);
        return sign + grouped + fraction;
    }

    // 글자를 바꾼 뒤에도 커서 뒤의 숫자 개수가 같도록 커서를 둔다.
    internal static void OnTextChanged(object? sender, EventArgs e)
    {
        if (sender is not TextBox box) return;
        var formatted = Format(box.Text);
        if (formatted == null || formatted == box.Text) return;
        // Counts the non-comma characters after the caret. Example: in "12|34" this is 2; the text
        // becomes "1,234" and the loop steps back from 5 past '4' and '3' to position 3.
        var after = box.Text.Substring(Math.Min(box.SelectionStart, box.Text.Length)).Count(c => c != ',');
        box.Text = formatted;
        var pos = formatted.Length;
        for (var seen = 0; pos > 0 && seen < after; pos--)
            if (formatted[pos - 1] != ',') seen++;
        box.SelectionStart = pos;
        box.SelectionLength = 0;
    }
}
