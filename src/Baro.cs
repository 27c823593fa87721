using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

// ── 정부 이력관리 사이트 덤프(JSON: name/cols/rows 데이터셋 목록) 대조 ──
//
// 대조 규칙: ① 미신고 매입 줄이 사이트에 이미 등록됨 → '신고함'으로 표시 ② 사이트 '입고대기'에 올라온 건(합계 0kg 아님)
// → '미신고' 그대로 두고 "사이트 홈 '입고대기'에서 [입고등록]" 안내를 붙임 ③ 사이트 어디에도 없으면 손대지 않음('미신고'만,
// 안내 메시지 없음) ④ '입고대기'에는 있는데 매입 원장에 없는 이력번호는 따로 돌려준다.

/// <summary>사이트 덤프에서 읽은 한 줄 — 이력번호·날짜·코드(6자리)·중량(kg).
/// 열을 못 찾거나 읽지 못한 값은 비어 있음(날짜 null, 코드 "", 중량 0).</summary>
/// <remarks><see cref="MtraceSiteCheck.FromDump" /> 가 만든다</remarks>
internal sealed record MtraceSiteRow(string Trace, DateTime? Date, string PartCode, decimal Kg);

/// <summary>사이트 덤프 대조 ― 사이트에 이미 등록됨 → '신고함' ㆍ 그 어디에도 없으면 '미신고'만(안내 메시지 없음) ㆍ
/// 사이트 '입고대기'에 있는 건은 '미신고'로 두고 [입고등록] 안내를 붙인다</summary>
internal static class MtraceSiteCheck
{
    static readonly Regex TraceRe = new("^(\\d{12}|L\\d{14})$", RegexOptions.Compiled);

    // 날짜열: YYYY-MM-DD / YYYYMMDD / 날짜 뒤에 시각이 붙은 것도(예: "2025-07-21 00:07:39")
    static readonly Regex DateRe = new("^(20\\d{2})-?(0[1-9]|1[0-2])-?(0[1-9]|[12]\\d|3[01])(?!\\d)", RegexOptions.Compiled);

    public static string NormalizeTrace(string s) => Regex.Replace(s ?? "", @"\s", "").ToUpperInvariant();

    // 사이트 덤프 → 줄들. 내용으로 열을 찾는다: 이력번호·코드·중량·날짜
    public static List<MtraceSiteRow> FromDump(string json, Func<string, bool>? datasetFilter = null)
    {
        var outList = new List<MtraceSiteRow>();
        List<Dump>? doc;
        // Malformed JSON yields an empty list rather than an error.
        try { doc = JsonSerializer.Deserialize<List<Dump>>(json); } catch (JsonException) { return outList; }
        foreach (var ds in doc ?? new())
        {
            if (datasetFilter is not null && !datasetFilter(ds.Name)) continue;
            if (ds.Rows.Count == 0 || ds.Cols.Count == 0) continue;
            int Best(Func<string?, bool> test)
            {
                var best = -1; double bs = 0;
                for (var c = 0; c < ds.Cols.Count; c++)
                {
                    // Short rows count as blank cells, and blanks are left out of the ratio.
                    var vals = ds.Rows.Select(r => c < r.Count ? r[c]?.Trim() ?? "" : "").Where(v => v.Length > 0).ToList();
                    if (vals.Count == 0) continue;
                    var s = (double)vals.Count(v => test(v)) / vals.Count;
                    if (s > bs) { bs = s; best = c; }
                }
                // Strict ">" keeps the earlier column on a tie. At least 60% of a column's
                // non-blank values must match, e.g. 6 of 10 is enough and 5 of 10 is not.
                return bs >= 0.6 ? best : -1;   // 값의 60% 이상이 그 모양이어야 그 열 — 아니면 못 찾음
            }
            var ic = Best(v => TraceRe.IsMatch(NormalizeTrace(v)));
            if (ic < 0) continue;               // 이력번호 모양 열이 없는 데이터셋은 건너뜀
            var kc = Best(v => Regex.IsMatch(v, @"^\d{6}$"));                          // 코드 6자리
            // Integers of six or more digits are excluded so the code and trace columns, which are
            // also numeric, don't win the weight match.
            var gc = Best(v => (Regex.IsMatch(v, @"^-?\d+\.\d+$") ||
                                 (decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d0) && Math.Abs(d0) < 100000))
                               && !Regex.IsMatch(v, @"^\d{6,}$"));                         // 중량
            // The 19-character cap still admits a date with seconds, such as "2025-07-21
            // 00:07:39", but rejects longer text that merely starts with a date.
            var dc = Best(v => DateRe.IsMatch(v) && v.Length <= 19);                       // 날짜
            foreach (var r in ds.Rows)
            {
                string Cell(int c) => c >= 0 && c < r.Count ? r[c]?.Trim() ?? "" : "";
                var t = NormalizeTrace(Cell(ic));
                if (!TraceRe.IsMatch(t)) continue;
                DateTime? d = null;
                var m = DateRe.Match(Cell(dc));
                if (m.Success && DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value,
                    "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd)) d = dd;
                // If the weight doesn't parse, kg stays 0.
                decimal.TryParse(Cell(gc), NumberStyles.Number, CultureInfo.InvariantCulture, out var kg);
                var c0 = Cell(kc);
                outList.Add(new MtraceSiteRow(t, d, Regex.IsMatch(c0, @"^\d{6}$") ? c0 : "", kg));
            }
        }
        return outList;
    }

    private sealed class Dump
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name  { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("cols")] public List<string> Cols { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("rows")] public List<List<string>> Rows { get; set; } = new();
    }
    public static List<string> DatasetNames(string json)
    {
        try { return (JsonSerializer.Deserialize<List<Dump>>(json) ?? new()).Select(d => d.Name).ToList(); }
        catch (JsonException) { return new(); }
    }

    internal sealed record Outcome(int Done, int Waiting, int Missing, int WaitingNotInLedger, List<string> WaitingOnly);

    public static Outcome Apply(AppDb db, IReadOnlyList<MtraceLine> lines, IReadOnlyCollection<MtraceSiteRow> registered,
                                IReadOnlyCollection<MtraceSiteRow> waiting, string by = "사이트 확인")
    {
        var regTraces = registered.Select(r => r.Trace).ToHashSet();
        // Kg is summed per trace number, so rows of +12.5 and -12.5 total 0 and that trace is not
        // treated as waiting.
        var waitingByTrace = waiting.GroupBy(r => r.Trace)
            .Select(g => (g.Key, Kg: g.Sum(x => x.Kg))).Where(x => x.Kg != 0) // 합계 0kg 은 입고대기로 치지 않음
            .ToDictionary(x => x.Key, x => x.Kg);
        var stamp = DateTime.Now.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture); // 예: 04-28 15:16

        var opens = lines.Where(l => l.Kind == "매입" && l.Open).ToList();              // 미신고만 — 이미 처리된 건은 건드리지 않음
        var done = new List<(string Kind, long RefId)>();         // 사이트에 이미 등록됨
        int wN = 0;
        foreach (var l in opens)
        {
            var t = NormalizeTrace(l.TraceNo);
            // A registered trace wins even if the same trace is also waiting.
            if (regTraces.Contains(t)) { done.Add((l.Kind, l.RefId)); continue; }
            if (waitingByTrace.TryGetValue(t, out var wkg))                       // 사이트 '입고대기'에 올라옴
            {
                // This is one call per line because each note carries that trace's own weight.
                db.SetMtraceState(new[] { (l.Kind, l.RefId) }, "미신고", by,
                    $"입고대기 {wkg:0.##}kg — 사이트 홈 '입고대기'에서 [입고등록]만 누르면 됩니다({stamp})");
                wN++; continue;
            }
            // 사이트 어디에도 없음 → 안내 메시지 없이 '미신고' 그대로.
        }

        if (done.Count > 0)
            db.SetMtraceState(done, "신고함", by, "사이트에 이미 등록됨(입고·매입실적) — " + stamp + " 사이트 확인");

        // '입고대기'에 올라와 있는데 매입 원장에 없는 이력번호
        var ledgerTraces = lines.Where(l => l.Kind == "매입").Select(l => NormalizeTrace(l.TraceNo)).ToHashSet();
        var notInLedger = waitingByTrace.Keys.Where(k => !ledgerTraces.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();

        // Missing is the open lines found neither registered nor waiting.
        return new Outcome(done.Count, wN, opens.Count - done.Count - wN, notInLedger.Count, notInLedger);
    }
}
