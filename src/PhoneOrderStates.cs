/*
 * Works out, for each phone order job listed in the "phone.job_scans" setting, one state (done,
 * trash, seen or new) and hands on only the states that changed since the last send. Collect
 * builds the full list from the auto-scan statuses and seen marks. Changed limits how often
 * Collect runs and filters against the signatures stored by MarkSent. The caller is expected to
 * pass that result through FitBytes, send what is kept, then call MarkSent on exactly those
 * states. Sent and Dirty are static, so every caller in the process shares them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace JalvaTec;

/// 행 한 줄 = 주문서 한 건의 지금 상태 ("job[_i]" -> "s{자동불러오기 id}").
/// 여러 장으로 인식된 주문서는 어느 장이 저장돼도 〈저장완료〉이며, 전부 흘림이면 〈흘림〉.
internal static class PhoneOrderStates
{
    internal const int MaxBytes = 2500;

    internal static List<State> Collect(AppDb db)
    {
        const int cap = 150;
        // An entry like "abcdefghijklmnop=12,x,0" gives ids [12], because "x" fails to parse and
        // becomes 0, and non-positive ids are dropped. Entries with no '=' or with a key that is
        // not 16 characters are skipped, and only the last 150 entries in the string are kept.
        var jobs = db.GetSetting("phone.job_scans", "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Length == 16)
            .Select(p => (job: p[0], ids: p[1].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.TryParse(x, out var n) ? n : 0L).Where(v => v > 0).ToList()))
            .Where(x => x.ids.Count > 0)
            .TakeLast(cap).ToList();
        if (jobs.Count == 0) { return new(); }
        // A single batch lookup covers every id; an id missing from the result counts as unknown
        // in the loop below.
        var status = db.GetAutoScanStatuses(jobs.SelectMany(j => j.ids));
        var seen = db.GetOrderSeen();
        var result = new List<State>(jobs.Count);
        foreach (var j in jobs)
        {
            var known = j.ids.Where(status.ContainsKey).ToList();
            // One saved page is enough for done, even if the job's other pages are unknown or
            // unsaved.
            if (known.Any(i => status[i] == "저장완료")) { result.Add(new State(j.job, "done", "", 0)); continue; }
            if (known.Count == 0) { result.Add(new State(j.job, "trash", "", 0)); continue; }
            var marks = known.Select(i => seen.GetValueOrDefault("s" + i)).ToList();
            // Seen needs a mark on every known page; the earliest mark supplies By and At, with At
            // in Unix seconds.
            if (marks.All(m => m != null))
            {
                var first = marks.OrderBy(m => m!.At).First()!;
                result.Add(new State(j.job, "seen", first.By, new DateTimeOffset(first.At).ToUnixTimeSeconds()));
            }
            else { result.Add(new State(j.job, "new", "", 0)); }
        }
        return result;
    }

    /// <summary>
    /// Maps job to the last signature given to MarkSent, and is guarded by Gate.
    /// </summary>
    private static readonly Dictionary<string, string> Sent = new(StringComparer.Ordinal);
    private static readonly object Gate = new();
    private static DateTime _lastFull = DateTime.MinValue;

    /// 전수 조회는 최초 1회, 신호·주문 변경 때, 그리고 1분이 지났을 때만.
    internal static volatile bool Dirty = true;

    /// <summary>
    /// St "seen", By "a" and At 1700000000 give "seen|a|1700000000"; the "0" format rounds At to a
    /// whole number.
    /// </summary>
    private static string Sig(State s) => FormattableString.Invariant($"{s.St}|{s.By}|{s.At:0}");

    internal static List<State> Changed(AppDb db, DateTime? now = null)
    {
        var n = now ?? DateTime.Now;
        if (!Dirty && n - _lastFull < TimeSpan.FromMinutes(1)) { return new(); }
        // Dirty is cleared before Collect runs, so if another thread sets it during the collect,
        // the next call still does a full pass.
        Dirty = false;
        _lastFull = n;
        var all = Collect(db);
        // At most 400 states are returned. They stay pending until MarkSent records them.
        lock (Gate) { return all.Where(s => !Sent.TryGetValue(s.Job, out var old) || old != Sig(s)).Take(400).ToList(); }
    }

    internal static JsonNode ToJson(IEnumerable<State> states) =>
        JsonSerializer.SerializeToNode(states.Select(s => new { job = s.Job, st = s.St, by = s.By, at = s.At }).ToList());

    /// 본문 상한(2500) 안에 들어갈 만큼만 고르고, 못 실은 몫은 다음 틱으로 넘긴다.
    internal static List<State> FitBytes(List<State> states, int maxBytes)
    {
        var kept = new List<State>();
        var used = 2; // "[]"
        foreach (var s in states)
        {
            var item = ToJson(new[] { s }).ToJsonString();
            // A one-element array is the object plus two bracket bytes, so subtracting 1 counts
            // the object plus one comma: a 40-byte object gives "[...]" of 42 bytes and len 41.
            var len = Encoding.UTF8.GetByteCount(item) - 1; // 배열이면 원소 + 쉼표 1개씩
            // Stops at the first state that does not fit, even if a later, smaller one would.
            // Setting Dirty makes the next Changed call collect again at once rather than after a
            // minute.
            if (used + len > maxBytes) { Dirty = true; break; }
            used += len;
            kept.Add(s);
        }
        return kept;
    }

    internal static void MarkSent(IEnumerable<State> states)
    {
        lock (Gate) { foreach (var s in states) { Sent[s.Job] = Sig(s); } }
    }

    internal static void ResetForTest()
    {
        lock (Gate) { Sent.Clear(); }
        Dirty = true;
        _lastFull = DateTime.MinValue;
    }

    /// <summary>
    /// St is "done", "trash", "seen" or "new"; By and At are empty and 0 unless St is "seen".
    /// </summary>
    internal sealed record State(string Job, string St, string By, double At);
}
