/*
 * Keeps a capped JSON list of scans sent to the phone in one setting, and merges the phone's
 * corrected results back into the desktop scan records. Remember stores each sent job with its
 * revision, a short hash of the sent JSON and the supplier. Remap makes those entries follow scan
 * id moves. ApplyAll and TryApply read a request's fixes and call Apply, which either overwrites
 * the scan or, if the desktop result changed since sending, only adds a memo note. Row writes go
 * through ReplaceScanIfUnchanged with up to three retries, and the stored revision is raised
 * afterwards so a replayed fix is reported again without being written a second time.
 */
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>폰에서 본 스캔 교정을 PC 쪽에서도 정규화해서 적용한다.</summary>
internal static class PhoneFix
{
    internal const string Cap = "fix";

    internal const string ScansKey = "phone.fix_scans";

    internal const string DoneMemo = "폰에서 확인함";

    internal const string KeptKey = "폰에서 다르게 확인함: ";

    // 폰에 내보낸 본 중 이 뭉치까지만 기억한다 — 닿은 뒤 개수가 몇 백 장이든 설정이 무거워지지 않는다.
    private const int Keep = 200;

    // 설정의 읽기·쓰기를 한 번에 하나씩만 한다.
    private static readonly object Gate = new();

    /// <summary>
    /// Takes the SHA-256 of the UTF-8 bytes and keeps the first 16 hex characters, which is only
    /// used to compare against the JSON that was sent.
    /// </summary>
    internal static string HashOf(string json)
    {
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16];
    }

    internal static List<Entry> Load(AppDb db)
    {
        try
        {
            var j = db.GetSetting(ScansKey, "");
            // A missing or empty setting reads as an empty list, and malformed JSON also gives an
            // empty list through the catch, so the next Put overwrites it.
            return JsonSerializer.Deserialize<List<Entry>>(j is { Length: > 0 } ? j : "[]")
                ?? new List<Entry>();
        }
        catch (JsonException)
        {
            return new List<Entry>();
        }
    }

    private static void Put(AppDb db, Entry entry)
    {
        lock (Gate)
        {
            // Drops any older entry for the same job, appends the new one last and keeps the
            // newest Keep entries, so with 200 stored a new job pushes out the oldest one; the
            // Gate lock stops two writers from losing each other's entries.
            var rows = Load(db).Where(x => x.Job != entry.Job).Append(entry).TakeLast(Keep).ToList();
            db.SaveSetting(ScansKey, JsonSerializer.Serialize(rows));
        }
    }

    /// <summary>폰에 보낼 상자 하나에 본 본을 적어 둔다 — 내보낸 그 문서(Rev, Hash) 기준.</summary>
    internal static void Remember(AppDb db, JsonElement job, long scanId, string json, string supplier)
    {
        var job_id = Str(job, "id");
        // Jobs with no id or no positive scan id are not stored, so Apply later answers "gone" for
        // them.
        if (job_id.Length == 0 || scanId <= 0) return;
        Put(db, new Entry(job_id, scanId, RevOf(job, "fixRev"), HashOf(json), supplier));
    }

    /// <summary>스캔이 새 번호로 옮겨지면 폰에 적힌 본도 그 번호를 따라가게 한다.</summary>
    internal static void Remap(AppDb db, IReadOnlyCollection<(long From, long To)> moved)
    {
        lock (Gate)
        {
            var all = Load(db);
            var next = all.Select(x =>
            {
                // When nothing matches, FirstOrDefault on the tuple gives (0, 0), so a To of 0 or
                // less means the entry stays as it is.
                var hit = moved.FirstOrDefault(m => m.From == x.Scan && m.To > 0);
                return hit.To <= 0 ? x : x with { Scan = hit.To };
            }).ToList();
            // Entries are records and compare by value, so the setting is rewritten only when some
            // scan id actually changed.
            if (!next.SequenceEqual(all))
                db.SaveSetting(ScansKey, JsonSerializer.Serialize(next));
        }
    }

    internal static int RevOf(JsonElement e, string name)
    {
        // A missing value, a non-number or a number outside int range all give 0, which callers
        // treat as having no revision.
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n) ? n : 0;
    }

    private static string Str(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    }

    /// <summary>
    /// 폰의 보정본을 이 컴퓨터의 스캔 기록에 합친다. 내보낸 뒤 이 컴퓨터의 결과가 바뀌었으면
    /// 교정은 얹지 않고 메모에만 남긴다.
    /// </summary>
    internal static string Apply(
        AppDb db, string job, int rev, JsonElement result, IReadOnlyList<string> reasons, int tries = 0)
    {
        // Apply answers "gone", "saved", "kept" or "applied", and TryApply passes this back to the
        // phone as st.
        var entry = Load(db).FirstOrDefault(x => x.Job == job);
        var item = entry is null ? null : db.GetAutoScanItem(entry.Scan);
        if (item is null) return "gone";
        if (item.Status == "저장완료") return "saved";
        // A revision that is not newer than the stored one is a replay, so this reports the
        // earlier outcome from the memo without writing anything.
        if (rev <= entry.Rev) return item.Memo.Contains(KeptKey, StringComparison.Ordinal) ? "kept" : "applied";

        GeminiScanResult fixed_;
        if (result.ValueKind == JsonValueKind.Object)
        {
            var parsed = PhoneLink.BuildResults(result, "purchase");
            if (parsed is null || parsed.Count < 1) return "gone";
            fixed_ = parsed[0];
        }
        else
        {
            return "gone";
        }
        // The phone's total is replaced by the sum of its lines, where a line with Amount 0 counts
        // as Quantity × UnitPrice (3 × 1500 = 4500).
        fixed_.TotalAmount = fixed_.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);

        // 이 컴퓨터의 결과가 내보냈던 그대로가 아니면 교정을 얹지 않고 '다르게 확인함'만 메모에 남긴다
        if (!(item.Status is "스캔완료" or "대기" or "실패"
              && HashOf(item.ResultJson ?? "") == entry.Hash))
        {
            // Removing any earlier KeptKey note first leaves a single note after repeated fixes,
            // and flattening " · " inside the summary stops it from splitting into extra memo
            // parts.
            var summary = $"{(fixed_.PartnerName.Length > 0 ? fixed_.PartnerName : "거래처 없음")} "
                          + $"{fixed_.Items.Count}품목 합계 {UiHelpers.Money(fixed_.TotalAmount)}원";
            if (!db.ReplaceScanIfUnchanged(item, item with
                {
                    Memo = Without(item.Memo, KeptKey) + " · 폰에서 다르게 확인함: " + summary.Replace(" · ", " "),
                }))
            {
                // A failed conditional replace means the row changed between the read and the
                // write, so Apply starts again from the lookup, up to three retries, and then
                // gives up with "kept".
                return tries >= 3 ? "kept" : Apply(db, job, rev, result, reasons, tries + 1);
            }
            // Storing the new Rev makes a resend of this revision hit the replay check, which
            // reports "kept" from the memo.
            Put(db, entry with { Rev = rev });
            return "kept";
        }

        // 폰에서 거래처를 그대로 두었는데 PC에서 거래처를 바로잡아 둔 경우는 PC의 거래처 정보를 쓴다.
        var phoneName = fixed_.PartnerName;
        var fixedBox = Parse(item.ResultJson);
        if (fixedBox is not null)
        {
            CarryOver(fixedBox, fixed_);
            // entry.Supplier is the partner name that was sent to the phone. If the phone left it
            // unchanged but the desktop's stored result names another partner, all the desktop
            // partner fields are used instead.
            if (phoneName == entry.Supplier && fixedBox.PartnerName != phoneName)
            {
                fixed_.PartnerName = fixedBox.PartnerName;
                fixed_.BizNo = fixedBox.BizNo;
                fixed_.Representative = fixedBox.Representative;
                fixed_.Address = fixedBox.Address;
                fixed_.BizType = fixedBox.BizType;
                fixed_.BizItem = fixedBox.BizItem;
            }
        }
        // The row's own PartnerName follows the same rule: a nonblank desktop name is kept
        // whenever the phone left the supplier as it was sent.
        var name = item.PartnerName.Trim().Length > 0 && phoneName == entry.Supplier
            ? item.PartnerName : fixed_.PartnerName;
        var date = ScanChecks.NormalizeScanDate(fixed_.Date, item.ScannedAt, out var dateWarning);
        // Removes earlier check, unreadable, done and kept parts by prefix, so only the new status
        // is left.
        var memo = Without(Without(Without(Without(item.Memo, "확인 필요: "), "못 읽음: "), DoneMemo), KeptKey)
                   + " · 폰에서 확인함";
        // A date warning from normalization is added to the phone's reasons instead of replacing
        // them.
        memo = ScanChecks.AppendCheckReasons(memo,
            dateWarning is null ? reasons : reasons.Concat([dateWarning]).ToArray());
        var json = JsonSerializer.Serialize(fixed_);
        if (!db.ReplaceScanIfUnchanged(item, item with
        {
            PartnerName = name,
            ScanDate = date,
            TotalAmount = fixed_.TotalAmount,
            ResultJson = json,
            Status = "스캔완료",
            Memo = memo.Trim(' ', '·'),
        }))
        {
            return tries >= 3 ? "kept" : Apply(db, job, rev, result, reasons, tries + 1);
        }
        // The new JSON hash and the phone's supplier become the baseline, so the next revision of
        // this job is compared against what was just written.
        Put(db, entry with { Rev = rev, Hash = HashOf(json), Supplier = phoneName });
        db.UpdatePendingInboxSummary(Path.GetFileName(item.ImagePath),
            $"{(name.Length == 0 ? "거래처 미인식" : name)} / {fixed_.Items.Count}품목 / {fixed_.TotalAmount:#,0}원 (폰에서 확인함)");
        return "applied";
    }

    /// <summary>원본에만 있는 정보(이력번호·종·부위·등급·냉장냉동·중량)를 같은 자리의 품목에 옮겨 적는다.</summary>
    private static void CarryOver(GeminiScanResult old, GeminiScanResult now)
    {
        // Only lines with a four-value Box can be matched by position.
        foreach (var line in now.Items.Where(x => x.Box.Length == 4))
        {
            var match = old.Items.Where(o => o.Page == line.Page
                && o.Box.SequenceEqual(line.Box)).Take(2).ToList();
            // Asking for at most two matches is enough to tell one match from several; a missing
            // match or more than one match leaves the line untouched.
            if (match is not [var m]) continue;

            if (m.TraceNo.Length > 0) line.TraceNo = m.TraceNo;
            if (m.Species.Length > 0) line.Species = m.Species;
            if (m.Part.Length > 0) line.Part = m.Part;
            if (m.Grade.Length > 0) line.Grade = m.Grade;
            if (m.ChilledFrozen.Length > 0) line.ChilledFrozen = m.ChilledFrozen;
            // The old weight is copied only when the quantity still agrees with the old line.
            if (m.Quantity == line.Quantity) line.Kg = m.Kg;
        }
    }

    internal static GeminiScanResult? Parse(string? json)
    {
        try
        {
            // A blank input gives null, and malformed JSON gives null through the catch; property
            // names are matched without regard to case.
            return string.IsNullOrWhiteSpace(json) ? null
                : JsonSerializer.Deserialize<GeminiScanResult>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string Without(string memo, string head)
    {
        // For example, Without("a · 확인 필요: x · b", "확인 필요: ") gives "a · b". Empty parts are
        // dropped, and a null memo becomes empty.
        return string.Join(" · ", (memo ?? "").Split(" · ", StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !x.TrimStart().StartsWith(head, StringComparison.Ordinal)));
    }

    /// <summary>요청의 fixes 모두에 교정을 건다.</summary>
    internal static List<object> ApplyAll(AppDb db, JsonElement root)
    {
        var results = new List<object>();
        if (!root.TryGetProperty("fixes", out var fixes) || fixes.ValueKind != JsonValueKind.Array)
            return results;
        foreach (var f in fixes.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object))
        {
            var one = TryApply(db, f, "rev");
            if (one is not null) results.Add(one); // id나 본 번호가 없는 건 조용히 넘긴다
        }
        return results;
    }

    /// <summary>교정 한 건을 건다.</summary>
    internal static object? TryApply(AppDb db, JsonElement e, string revName)
    {
        var job = Str(e, "id");
        var rev = RevOf(e, revName);
        // A fix with no id or no positive revision returns null, so it is left out of the reply.
        if (job.Length == 0 || rev <= 0) return null;
        var reasons = e.TryGetProperty("reasons", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
            : new List<string>();
        string status;
        // A missing "result" passes a default JsonElement, whose kind is not Object, so Apply
        // answers "gone".
        try { status = Apply(db, job, rev, e.TryGetProperty("result", out var res) ? res : default, reasons); }
        catch (Exception x) when (x is InvalidOperationException or FormatException
                                  or OverflowException or ArgumentException or JsonException)
        {
            status = "gone"; // 폰에 적힌 본의 문서가 이 컴퓨터에서 읽히지 않으면 건너뛴다
        }
        return new { id = job, rev, st = status };
    }

    /// <summary>결제 수단이 적힌 영수증이면 결제 후 저장을 권하는 안내 문구를 만든다.</summary>
    internal static string PayNotice(GeminiScanResult? r)
    {
        // A null result or an unknown method gives an empty string, which means no notice is
        // shown.
        var pay = r?.PayMethod switch
        {
            "card" => "카드",
            "cash" => "현금",
            "transfer" => "계좌이체",
            _ => "",
        };
        if (pay.Length == 0) return "";
        var ref_ = string.Join(" ", new[]
        {
            r!.CardCompany,
            r.ApprovalNo.Length > 0 ? "승인 " + r.ApprovalNo : "",
        }.Where(x => x.Length > 0));
        return $"{pay}로 낸 영수증입니다{(ref_.Length > 0 ? $"({ref_})" : "")}. 지급까지 잡으려면 [결제 후 저장]을 누르세요.";
    }

    /// <summary>같은 건 묶기 열쇠 — 스캔에 찍힌 승인번호(+합계·날짜). 승인번호를 못 읽은 건은 빈 문자열.</summary>
    internal static string ApprovalKey(AutoScanItem item)
    {
        var j = item.ResultJson;
        // The raw text is checked for a non-empty ApprovalNo before paying for a full deserialize.
        if (j is not { Length: > 0 } || !j.Contains("\"ApprovalNo\":\"", StringComparison.Ordinal)
            || j.Contains("\"ApprovalNo\":\"\"", StringComparison.Ordinal)) return "";
        var r = Parse(j);
        if (r?.ApprovalNo is not { Length: > 0 }) return "";
        // Builds the key approval|total|yyyyMMdd, using GrandTotal when it is nonzero and
        // otherwise the row total (12345678|45000|date); the invariant culture keeps the key the
        // same on any locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{r.ApprovalNo}|{(r.GrandTotal != 0 ? r.GrandTotal : item.TotalAmount):0}|{item.ScanDate:yyyyMMdd}");
    }

    /// <summary>열린 본보다 새로 PC에서 고쳐진 스캔이 있으면 그 스캔 — 폰에 남은 옛 본을 내놓지 않게 한다.</summary>
    internal static AutoScanItem? NewerThan(AppDb db, AutoScanItem? open)
    {
        if (open is null || open.Id <= 0) return null;
        var item = db.GetAutoScanItem(open.Id);
        // Returns the fresh row only when it is not saved, its memo carries DoneMemo and its JSON
        // differs from the copy that is open.
        return item is not null && item.Status != "저장완료"
            && item.Memo.Contains(DoneMemo, StringComparison.Ordinal)
            && item.ResultJson != open.ResultJson ? item : null;
    }

    /// <summary>폰에 보낸 상자 하나 — 받았던 모습(Rev·Hash)과 스캔 번호.</summary>
    internal sealed record Entry(string Job, long Scan, int Rev, string Hash, string Supplier);
}
