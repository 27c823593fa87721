/*
 * Holds a quick label design: the label size, the layout of label slots on a roll or on a sheet,
 * and the list of placed elements. The computed members derive page capacity and slot positions
 * from these numbers. They also scan the elements by Kind to decide which inputs a print run has
 * to ask for. Clone copies the design together with its own copies of every element.
 */
namespace JalvaTec;

using System.Drawing.Printing;
using System.Security.Cryptography;

/// <summary>
/// 빠른 라벨 양식의 한 요소.
/// </summary>
sealed class LabelQuickElement
{
    public string Kind { get; set; } = "text";
    public string Text { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float W { get; set; } = 20;
    public float H { get; set; } = 6;
    public float Size { get; set; }
    public bool Bold { get; set; }
    public int Align { get; set; }
    public bool Border { get; set; }
    public string DateFormat { get; set; } = "yyyy년 MM월 dd일";
    public int Days { get; set; }
    /// <summary>
    /// MemberwiseClone is enough here because every member is a string or a value type.
    /// </summary>
    public LabelQuickElement Clone() => (LabelQuickElement)MemberwiseClone();
}

sealed class LabelQuickDesign
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "새 라벨";
    public float WidthMm { get; set; } = 50;
    public float HeightMm { get; set; } = 30;
    public int Cols { get; set; } = 1;
    public int Rows { get; set; } = 1;
    public float GapX { get; set; } = 2;
    public string Printer { get; set; } = "";
    public List<LabelQuickElement> Elements { get; set; } = new();
    public bool Sheet { get; set; }
    public float MarginLeft { get; set; }
    public float MarginTop { get; set; }
    public float GapY { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }

    /// <summary>한 장으로 처리하는 칸 수.</summary>
    public int PerPage => Sheet ? Math.Max(1, Cols) * Math.Max(1, Rows) : Math.Max(1, Cols);

    /// <summary>
    /// 전표롤로 인쇄할 때의 "용지" 크기 — 한 '장'이 가로 폭 전체에 걸친다.
    /// </summary>
    public SizeF RollPageMm => new(Math.Max(1, Cols) * WidthMm + (Math.Max(1, Cols) - 1) * GapX, HeightMm);

    /// <summary>n번째 칸의 인쇄 영역 왼쪽 위.</summary>
    public PointF SlotOrigin(int n)
    {
        // Cols below 1 is treated as 1, as in PerPage and RollPageMm, so the division and modulo
        // below never use zero.
        var cols = Math.Max(1, Cols);
        // On a roll, every slot stays on row 0, so n past the last column wraps back to column 0
        // of the same strip.
        var col = n % cols; var row = Sheet ? n / cols : 0;
        // Example with a sheet, Cols 3, WidthMm 50, HeightMm 30 and GapX 2: slot 4 is column 1,
        // row 1. Its origin is X = MarginLeft + 52 and Y = MarginTop + 30 + GapY. Sheet margins
        // and GapY apply only when Sheet is true.
        return new PointF((Sheet ? MarginLeft : 0) + col * (WidthMm + GapX), (Sheet ? MarginTop : 0) + row * (HeightMm + GapY));
    }

    /// <summary>인쇄할 때마다 사용자에게 물어봐야 하는 항목(차수·배송타입 등).</summary>
    public List<string> InputNames()
        => Elements.Where(e => e.Kind == "input" && e.Text.Trim().Length > 0)
            .Select(e => e.Text.Trim()).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// True when any element shows a manufacture, expiry or packing date, meaning a print run needs
    /// a base date.
    /// </summary>
    public bool UsesDate => Elements.Any(e => e.Kind == "date" || e.Kind == "expire" || e.Kind == "pack");

    /// <summary>요소의 날짜 종류로 정해지는 날짜 줄의 이름.</summary>
    public string DateTitle => Elements.Any(e => e.Kind == "pack")
        ? (Elements.Any(e => e.Kind == "date") ? "제조·포장일" : "포장일") : "제조일";

    /// <summary>원료 묶음 요소를 하나라도 쓰는지.</summary>
    public bool UsesTrace => Elements.Any(e => e.Kind == "trace");

    /// <summary>정보 칸으로 쓰이는 항목 이름들.</summary>
    public List<string> InfoFields()
        => Elements.Where(e => e.Kind == "info" && e.Text.Trim().Length > 0)
            .Select(e => e.Text.Trim()).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// ProductKinds and PartnerKinds come from LabelQuick; these flags are true when any element's
    /// Kind is in those lists.
    /// </summary>
    public bool UsesProduct => Elements.Any(e => LabelQuick.ProductKinds.Contains(e.Kind));
    public bool UsesPartner => Elements.Any(e => LabelQuick.PartnerKinds.Contains(e.Kind));

    public LabelQuickDesign Clone()
    {
        var d = (LabelQuickDesign)MemberwiseClone();
        // The Elements list is replaced with per-element clones. Without this, editing a cloned
        // design's elements would change the original design too.
        d.Elements = Elements.Select(e => e.Clone()).ToList();
        return d;
    }
}
