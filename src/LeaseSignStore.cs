using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;

namespace JalvaTec;

/// <summary>서명 들어온 목록 저장. 계약마다 DB에 따로 둡니다("lease.signs.{계약id}"). 양쪽 서명이 갖춰진 순간에 계약철에 넣습니다.</summary>
internal static class LeaseSignStore
{
    internal const string Lessor = "임대인";   // SignLink.Pending.Role과 같은 단어
    internal const string Lessee = "임차인";

    internal sealed record Entry(string Png, DateTime At, string Note, string Detail);   // Detail = 서명 출처를 적은 짧은 문구

    /// <summary>hash는 보내기 전 계약서 내용 표식 — 보낸 뒤 특약을 고쳐 다시 보내지 않는 한 양쪽 표식이 같아야 한 벌로 인정합니다.</summary>
    internal sealed record State(string Hash, Entry? Lessor, Entry? Lessee);

    static string Key(long leaseId) => $"lease.signs.{leaseId}";

    public static State Get(AppDb db, long leaseId)
    {
        var raw = db.GetSetting(Key(leaseId), "");
        if (raw.Length == 0) return new State("", null, null);
        // The JSON literal null deserializes to null, so it also yields the empty state.
        try { return JsonSerializer.Deserialize<State>(raw) ?? new State("", null, null); }
        catch (JsonException) { return new State("", null, null); }   // 눈에 보이는 오류 없이 기본값으로(내부 예기치 않은 예외는 복구하지 않습니다).
    }

    public static void Put(AppDb db, long leaseId, string hash, bool lessor, Bitmap sign, DateTime at, string note, string detail)
    {
        var s = Get(db, leaseId);
        // A new hash drops both sides, so a signature made against the earlier text never pairs
        // with one made against the new text.
        if (s.Hash != hash) s = new State(hash, null, null);   // 내용이 바뀌었으면 이전 계약서의 서명은 폐기
        using var ms = new MemoryStream();
        sign.Save(ms, ImageFormat.Png);
        var e = new Entry(Convert.ToBase64String(ms.ToArray()), at, note, detail);
        // with copies the record and keeps the other side's entry.
        s = lessor ? s with { Lessor = e } : s with { Lessee = e };
        db.SaveSetting(Key(leaseId), JsonSerializer.Serialize(s));
    }

    public static void Clear(AppDb db, long leaseId) => db.SaveSetting(Key(leaseId), "");

    /// <summary>서명 PNG를 비트맵으로. 깨진 항목은 빈칸 취급.</summary>
    public static Bitmap? Image(Entry? e)
    {
        if (e == null || e.Png.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(Convert.FromBase64String(e.Png));
            using var img = System.Drawing.Image.FromStream(ms);
            // Copied into a new Bitmap because an image from FromStream needs its stream kept
            // open, and ms is disposed on return.
            return new Bitmap(img);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return null; }   // 입력 오류만 무시합니다(내부 예기치 않은 예외는 그대로).
    }

    /// <summary>서명 한 벌을 받아 저장합니다. 넘긴 p는 서명을 받은 시점의 링크 표식 — 그동안 계약서를 고쳤으면 넣지 않고 알립니다.</summary>
    public static string Apply(AppDb db, SignLink.Pending p, SignLink.Signed s)
    {
        var d = db.GetLeaseDoc(p.RefId);
        // A missing document is refused like a changed one.
        if (d == null || LeaseDoc.ContentHash(d) != p.Hash)
            return $"{p.Role} {s.Name} 님 서명이 왔지만, 링크를 보낸 뒤 계약서 내용이 바뀌어 넣지 않았습니다. 바뀐 내용으로 다시 링크를 보내 주세요.";
        var detail = $"{p.Role} 폰 서명 {s.At:yyyy-MM-dd HH:mm} 적은 이름 {s.Name}{(s.Device.Length > 0 ? "·" + s.Device : "")}";
        // Any role other than Lessor is stored as the lessee.
        Put(db, p.RefId, p.Hash, p.Role == Lessor, s.Image, s.At, s.Note, detail);
        // Reread after saving so that a side stored by an earlier call counts toward the pair.
        var st = Get(db, p.RefId);
        if (st.Lessor != null && st.Lessee != null)
        {
            var lease = db.GetLeases().FirstOrDefault(l => l.Id == p.RefId);
            if (lease != null)
            {
                var how = SaveBoth(db, lease, d, st);
                return "임대차 계약서 양쪽 서명을 다 받아 계약철에 저장했습니다.\n" + how;
            }
        }
        var other = p.Role == Lessor ? Lessee : Lessor;
        return $"{p.Role} {s.Name} 님 서명을 받았습니다. {other} 서명이 남았습니다.\n임대차 계약철 → [계약서 작성]에서 확인하세요.";
    }

    /// <summary>양쪽 서명이 갖춰졌을 때 계약철에 넣는 일.</summary>
    internal static string SaveBoth(AppDb db, LeaseContract lease, LeaseDocData d, State st)
    {
        // Either may be null if its stored PNG is broken. The bitmaps are disposed after Archive
        // returns.
        using var lessor = Image(st.Lessor);
        using var lessee = Image(st.Lessee);
        using var stamp = EmploymentCertificate.CompanyStamp(db);
        var signs = new LeaseDoc.Signs(lessor, lessee, stamp, st.Lessor?.Note ?? "", st.Lessee?.Note ?? "", LeaseDoc.WeAreLessee(lease.Kind));
        return LeaseDocForm.Archive(db, lease, d, signs, new[] { st.Lessor?.Detail ?? "", st.Lessee?.Detail ?? "" });
    }
}
