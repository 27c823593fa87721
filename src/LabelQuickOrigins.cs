using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 라벨 원산지 칸에 자주 넣는 문구를 빠른 선택으로 넣는다.
/// 기본 원산지 뒤에 DB에 저장된 원산지를 사용 횟수순으로 최대 3개까지 덧붙여 버튼으로 보여 준다.
/// </summary>
internal static class LabelQuickOrigins
{
    public static readonly string[] Defaults = ["국내산", "중국산", "미국산", "호주산", "베트남산", "수입산"];

    /// <summary>빠른 선택 버튼에 둘 원산지 목록(기본 목록 + 저장된 원산지 최대 3개).</summary>
    public static List<string> Choices(AppDb db)
    {
        var list = new List<string>(Defaults);
        // Matching is case-insensitive, so saved text equal to a default up to case never becomes
        // a second button.
        var seen = new HashSet<string>(Defaults, StringComparer.OrdinalIgnoreCase);
        var saved = db.GetLabelItems(false)
            .Select(i => (i.Origin ?? "").Trim())
            .Where(o =>
            {
                // Blank origins (length 0 after Trim) and texts longer than 18 characters are
                // dropped.
                int n = o.Length;
                return n >= 2 && n <= 18 && !seen.Contains(o);
            })
            .GroupBy(o => o, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key.Length)
            .Select(g => g.Key)
            .Take(3);
        // Groups differing only in case both pass the filter. Add keeps the first, so fewer than
        // three may be appended.
        foreach (var o in saved)
            if (seen.Add(o))
                list.Add(o);
        return list;
    }

    /// <summary>라벨 팝업 검색창용 — 이름·별칭·규격·원산지에서 부분 일치. 자음만 쳐도 이름·별칭·원산지의 초성 일치.</summary>
    public static bool MatchesSearch(LabelItem item, string query)
    {
        string q = (query ?? "").Trim();
        if (q.Length == 0) return true;
        string alias = item.Alias ?? "";
        string spec  = item.Spec  ?? "";

        // 원문(공백 유무) 부분 일치
        if (item.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || item.Origin.Contains(q, StringComparison.OrdinalIgnoreCase)
            || alias.Contains(q, StringComparison.OrdinalIgnoreCase)
            || spec.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;

        // 공백·괄호·구분 기호를 뺀 키로 이름·별칭·원산지 비교
        string key = CompactKey(q);
        // A query made only of stripped characters, such as "()", matches nothing once the raw
        // check has failed.
        if (key.Length == 0) return false;
        // Spec is left out of the compact and initial-consonant passes.
        if (CompactKey(item.Name).Contains(key, StringComparison.OrdinalIgnoreCase)
            || CompactKey(alias).Contains(key, StringComparison.OrdinalIgnoreCase)
            || CompactKey(item.Origin).Contains(key, StringComparison.OrdinalIgnoreCase))
            return true;

        // 자음만 입력했으면 초성 비교(된소리는 예사소리로 풀어서도 비교)
        if (key.All(c => c >= 'ㄱ' && c <= 'ㅎ'))
        {
            string soft = SoftConsonants(key);
            return MatchChosung(item.Name, key, soft) || MatchChosung(alias, key, soft) || MatchChosung(item.Origin, key, soft);
        }
        return false;
    }

    internal static bool MatchChosung(string text, string query, string? softQuery = null)
    {
        // The text is compacted before its initials are taken, so they line up with the compacted
        // query.
        string chosung = ScaleCatalog.Chosung(CompactKey(text));
        if (chosung.Contains(query, StringComparison.Ordinal)) return true;
        // Callers may pass the softened query once instead of recomputing it for each field.
        softQuery ??= SoftConsonants(query);
        // Softening both sides lets a hard consonant on either side match its plain form, e.g.
        // query "ㄱㄷㄱ" against initials "ㄲㄷㄱ".
        return SoftConsonants(chosung).Contains(softQuery, StringComparison.Ordinal);
    }

    /// <summary>된소리 자음(ㄲㄸㅃㅆㅉ)을 예사소리로 바꾼다.</summary>
    internal static string SoftConsonants(string s)
    {
        return new string((s ?? "").Select(c => c switch
        {
            'ㄲ' => 'ㄱ',
            'ㄸ' => 'ㄷ',
            'ㅃ' => 'ㅂ',
            'ㅆ' => 'ㅅ',
            'ㅉ' => 'ㅈ',
            _ => c
        }).ToArray());
    }

    /// <summary>공백과 괄호·쉼표·하이픈·밑줄·가운뎃점을 뺀 비교용 문자열.</summary>
    private static string CompactKey(string text)
    {
        return new string((text ?? "")
            .Where(c => !char.IsWhiteSpace(c)
                && c is not ('(' or ')' or ',' or '-' or '[' or ']' or '_' or '·'))
            .ToArray());
    }

    /// <summary>
    /// 원산지 칸 아래 빠른 선택 버튼들을 다시 채운다.
    /// bar: 버튼을 담을 FlowLayoutPanel
    /// onPick: (원산지 문구) 콜백
    /// onClear: 맨 뒤 “비우기” 버튼 콜백(없으면 비우기 버튼 미표시)
    /// fontPt: 한글 버튼 글자 크기(pt), buttonHeight: 버튼 높이(px).
    /// </summary>
    /// <summary>바 자식 생성/교체 동안 레이아웃 배칭(SuspendLayout/ResumeLayout).</summary>
    public static void PopulateBar(FlowLayoutPanel bar, AppDb db, Action<string> onPick, Action? onClear,
        float fontPt = 12f, int buttonHeight = 38)
    {
        bar.SuspendLayout();
        // Clear only detaches the controls, so old buttons are disposed here. A snapshot is used
        // because disposing removes each one from the collection.
        foreach (Control c in bar.Controls.Cast<Control>().ToList()) c.Dispose();
        bar.Controls.Clear();
        bar.Controls.Add(new Label
        {
            Text = "빠른 선택:",
            AutoSize = true,
            Font = LabelFonts.Get(fontPt - 0.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(146, 64, 14),
            Margin = new Padding(0, Math.Max(4, (buttonHeight - 20) / 2), 6, 4)
        });

        foreach (var o in Choices(db))
        {
            var value = o;
            var b = new Button
            {
                Text = value,
                AutoSize = true,
                MinimumSize = new Size(68, buttonHeight),
                Height = buttonHeight,
                FlatStyle = FlatStyle.Flat,
                BackColor = value == "국내산" ? Color.FromArgb(239, 246, 255)
                    : value == "중국산" ? Color.FromArgb(254, 242, 242) : Color.White,
                ForeColor = value == "국내산" ? Color.FromArgb(29, 78, 216)
                    : value == "중국산" ? Color.FromArgb(185, 28, 28) : Color.FromArgb(30, 41, 59),
                Font = LabelFonts.Get(fontPt, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 6, 4),
                Padding = new Padding(6, 0, 6, 0)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            b.Click += (_, _) => onPick(value);
            bar.Controls.Add(b);
        }

        // The clear button always comes after every origin button.
        if (onClear != null)
        {
            var b = new Button
            {
                Text = "비우기",
                AutoSize = true,
                MinimumSize = new Size(62, buttonHeight),
                Height = buttonHeight,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = LabelFonts.Get(fontPt - 0.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 0, 0, 4)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            b.Click += (_, _) => onClear();
            bar.Controls.Add(b);
        }
        bar.ResumeLayout();
    }
}
