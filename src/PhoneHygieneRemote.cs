using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaTec;

/// <summary>PC — 폰(밖)에서 보낸 위생점검일지를 저장한다.
/// 폼을 폰에 세우고, 돌아온 문은 검증한 결과(저장/기각)만 돌려준다.
/// 다른 날짜로 보낸 것, 지난 폼, 그 사이 PC에서 수정된 것은 막고 값은
/// 폰이 적은 그대로 저장하되, 메모 앞에 폰(밖)에서 작성했다는 표시를 남긴다.</summary>
internal static class PhoneHygieneRemote
{
    /// <summary>
    /// Holds the change mark of the last successful push. It is written only after the phone server
    /// answers, so a failed push is tried again.
    /// </summary>
    internal const string PublishedKey = "phone.hygiene.published";
    internal const string PhonesKey = "phone.hygiene.phones";  // 받은 폰 수·폼 날(확인 뱃지)
    const string DoneKey = "phone.hygiene.done";
    internal const string Saved = "saved";
    internal const string Rejected = "rejected";
    internal const string ConflictReason = "그 사이 PC에서 수정했습니다 — 다시 불러와 작성";
    internal const string MarkerPrefix = "폰(밖)에서 작성 ";

    static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>이 매장이 위생점검을 쓰는지 — 점검 알림 시각이나 점검표 양식이
    /// 설정돼 있거나, 최근 31일 안에 저장한 기록이 있으면.</summary>
    internal static bool Uses(AppDb db, DateTime today)
    {
        // A saved log anywhere in the 31 days up to and including today counts as use, even with
        // no alarm or template set.
        return MeatHygieneAlarm.ParseTime(db.GetSetting("meat.hygiene_alarm", "")) != null
            || db.GetSetting("hygiene.template", "").Length > 0
            || db.GetHygieneLogs(Ymd(today.AddDays(-31)), Ymd(today)).Count > 0;
    }

    /// <summary>표 틀(폰이 미리 들고 있어, (밖)에서는 이것만 받는다).</summary>
    internal static object Form(AppDb db, DateTime today)
    {
        if (!Uses(db, today))
            return null;
        var day = Ymd(today);
        var saved = db.GetHygieneLog(day);
        var tpl = saved?.Template ?? db.GetSetting("hygiene.template", "");
        // A template name that is not in the known list falls back to the butcher-shop default.
        if (Array.IndexOf(HygieneTemplates.Names, tpl) < 0)
            tpl = "정육점(식육판매업)";
        // If today already has a saved log, its rows are sent instead of the template, so the
        // phone fills in the same items the PC saved.
        var items = saved != null
            ? saved.Results.Select(r => new { name = r.Name, standard = r.Standard, max = r.Max }).ToList()
            : HygieneTemplates.Load(db, tpl).Select(i => new { name = i.Name, standard = i.Standard, max = i.Max }).ToList();
        var savedAt = saved == null ? ""
            : saved.SavedAt.Length >= 16 ? saved.SavedAt.Substring(11, 5) : saved.SavedAt;
        return new
        {
            date = day,
            template = tpl,
            revision = saved?.Revisions ?? -1,
            checker = saved?.Checker ?? "",
            savedAt,
            items,
            checkers = HygieneCheckers.Load(db),
            checkerMain = HygieneCheckers.Default(db),
        };
    }

    /// <summary>폼을 밀어 넣은 시도가 실패하면 이 시각까지 다시 밀지 않는다
    /// — 메모리만(시작하면 바로 한 번 다시 민다). 안 끊긴 정상 상태에서는
    /// 끼어들지 않는다.</summary>
    static DateTime _retryAfter = DateTime.MinValue;

    /// <summary>표 틀이 바뀔 때만 폰 복사를 밀어 넣는다. 폼이 없으면 빈 값
    /// (지운 것도 전파). 실패하면 10분 뒤에 다시 민다.</summary>
    internal static async Task<bool> PublishIfChangedAsync(AppDb db, DateTime now)
    {
        // The retry wait lives only in memory, so a restart pushes at the first chance.
        if (!LanConfig.RunsSharedJobs || now < _retryAfter)
            return false;
        var day = Ymd(now.Date);
        var form = Form(db, now.Date);
        var prev = db.GetSetting(PublishedKey, "");
        // 바뀜을 가르는 표식 — 표 틀 + 날(전날에서 오늘로 넘어갈 때 새 점검표를
        // 폰에 세워 둔다).
        var mark = form == null
            ? ""
            : Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(form)))[..16]
              + "|" + day;
        // An empty mark means no form. Removing the form changes the mark to empty, which is
        // pushed once; after that, nothing is pushed while the form stays absent.
        if (mark == prev)
            return false;
        // Any failure sets a 10-minute wait and rethrows; the marks stay unchanged.
        try
        {
            using var doc = await PhoneLink.PostAsync(
                db, "/m/pc/hygiene-form", new { form }, 20);
            // 받은 폰 수는 확인 뱃지용
            int phones = doc.RootElement.TryGetProperty("phones", out var pp) && pp.ValueKind == JsonValueKind.Number
                ? pp.GetInt32() : 0;
            db.SaveSetting(PhonesKey, form == null ? "" : $"{phones}|{day}");
            db.SaveSetting(PublishedKey, mark);
            _retryAfter = DateTime.MinValue;
            return true;
        }
        catch { _retryAfter = now.AddMinutes(10); throw; }  // 연결·응답 문제 — 원인은 호출한 쪽이 표시
    }

    /// <summary>재시도 대기를 푼다(시험용).</summary>
    internal static void ResetRetryForTest() => _retryAfter = DateTime.MinValue;

    /// <summary>폰에 보여 줄 바로 가기 — 폼을 받은 폰이 있고 그 폼이 하루 안의
    /// 것일 때만 채워 준다. 주소는 설정의 서버 주소 기준(https가 아니면 비운다).</summary>
    internal static string OutsideUrl(AppDb db, DateTime now)
    {
        var parts = db.GetSetting(PhonesKey, "").Split('|');
        // Needs exactly "count|yyyy-MM-dd" with a count above zero, and a form day at most one day
        // before today.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var phones) || phones <= 0
            || !DateTime.TryParseExact(parts[1], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || (now.Date - day).TotalDays > 1)
            return "";
        // The trailing slash is trimmed so the path below joins with a single slash.
        var baseUrl = db.GetSetting("central.base_url", "https://api.ledger.example").Trim().TrimEnd('/');
        if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "";
        return baseUrl + "/m/?go=hygiene";
    }

    const int KeepDone = 50;  // 처리한 요청 표의 크기

    /// <summary>한 요청 처리 — '요청 번호'로 멱등. 처리한 요청 표(done)에
    /// 번호·결과·사유를 남겨, 같은 요청을 다시 받으면 저장하지 않고 같은
    /// 결과를 돌려준다.</summary>
    internal static (string outcome, string reason) Accept(AppDb db, JsonElement job, DateTime now)
    {
        string id = job.TryGetProperty("id", out var j) && j.ValueKind == JsonValueKind.String
            ? j.GetString() ?? "" : "";
        var done = LoadDone(db);
        // A repeated id returns the first recorded result and saves nothing.
        var prior = done.FirstOrDefault(x => x[0] == id);
        if (prior != null)
            return (prior[1], prior[2]);
        var r = Decide(db, job, now);
        done.Add(new[] { id, r.outcome, r.reason });
        // Only the last 50 results are kept. An older id that comes again is decided anew.
        db.SaveSetting(DoneKey, JsonSerializer.Serialize(done.TakeLast(KeepDone).ToList()));
        return r;
    }

    static (string outcome, string reason) Decide(AppDb db, JsonElement job, DateTime now)
    {
        // The phone server drops stored requests after 72 hours, so a missing body is reported as
        // expired.
        if (!job.TryGetProperty("hygiene", out var h) || h.ValueKind != JsonValueKind.Object)
            return (Rejected, "보관 기한(72시간)이 지나 지워졌습니다 — 다시 작성해 주세요");
        string Text(string name) => h.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "") : "";
        // 일지 날은 폼의 날 — 작성 표시 시각은 요청이 만들어진 시각
        var created = job.TryGetProperty("created", out var ce) && ce.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)(ce.GetDouble() * 1000)).LocalDateTime
            : now;
        if (!DateTime.TryParseExact(Text("date"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return (Rejected, "점검표 형식 오류 — 다시 작성해 주세요");
        // Example: a form from the 10th, filled in for the 11th and received on the 14th, passes.
        // Day 12 on a form from the 10th (2 days) is rejected, and so is day 11 received on the
        // 15th (4 days).
        if (day > now.Date)  // 폰 시계가 빠르면 PC 달력에 앞날 일지가 선다 — 기각
            return (Rejected, "점검 날짜가 PC 날짜보다 뒤입니다 — PC 날짜·시각을 확인해 주세요");
        // 보낸 폼 날에서 하루 넘게 지났거나, PC 날에서 사흘을 넘겼으면 기각이다.
        if (!DateTime.TryParseExact(Text("formDate"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var formDay)
            || day - formDay > TimeSpan.FromDays(1)
            || now.Date - day > TimeSpan.FromDays(3))
            return (Rejected, "점검표가 하루 넘게 지난 것입니다 — 다시 불러와 작성");
        // Read-only mode is checked before validation, so it gets its own reason instead of a
        // conflict.
        try { AppMode.EnsureWritable(); }
        catch (ReadOnlyModeException) { return (Rejected, "PC가 조회만 가능한 상태(사용 기간 종료)라 저장하지 못했습니다"); }
        HygieneLog log;
        int? rev;
        try
        {
            // The validator accepts the log only when its date equals the checked day.
            var dayStr = Ymd(day);
            (log, rev) = WebShareService.ValidatePhoneHygiene(db, h,
                d => d == dayStr,
                "날짜가 맞지 않습니다 — 다시 불러와 작성");
        }
        catch (ArgumentException e) { return (Rejected, e.Message.Replace("다시 불러오세요.", "다시 불러와 작성해 주세요.", StringComparison.Ordinal)); }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
        { return (Rejected, "점검표 형식 오류 — 다시 작성해 주세요"); }
        // The marker time is when the phone created the request, or now if that is missing.
        var mark = MarkerPrefix + created.ToString("HH:mm", CultureInfo.InvariantCulture);
        // The marker goes first. A blank note is replaced by the marker alone.
        log = log with { Note = log.Note.Trim().Length == 0 ? mark : mark + Environment.NewLine + log.Note };
        // The revision the phone started from goes along. A mismatch raises
        // InvalidOperationException, which is reported as a PC-side change.
        try { db.SaveHygieneLog(log, rev); }
        catch (InvalidOperationException e) when (e is not ReadOnlyModeException)
        { return (Rejected, ConflictReason); }
        return (Saved, log.Date + " 위생점검일지에 저장 (점검자 " + log.Checker + ")");
    }

    static List<string[]> LoadDone(AppDb db)
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<string[]>>(db.GetSetting(DoneKey, ""));
            // Entries without exactly three fields are dropped, so Accept can index [1] and [2].
            return list == null ? new List<string[]>() : list.Where(x => x.Length == 3).ToList();
        }
        catch (JsonException) { return new List<string[]>(); }
    }
}
