using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// CO 시트 품목 — 규격이 이름에 포함되어 있지 않으면 표시 이름에 규격을 덧붙인다.
/// </summary>
internal sealed record CoSheetItem(long ProductId, string Name, string Spec, string Unit, string Group)
{
    /// <summary>
    /// Ordinal match is case-sensitive, so Name "Bolt m8" with Spec "M8" gives "Bolt m8 M8".
    /// </summary>
    public string DisplayName => Spec.Length > 0 && !Name.Contains(Spec, System.StringComparison.Ordinal)
        ? $"{Name} {Spec}"
        : Name;
}
