using System.Drawing.Imaging;
using System.Text.Json;

namespace JalvaTec;

/// <summary>서식 한 건에 받은 서명들 — 당사자 역할별 서명(<see cref="LeaseSignStore.Entry"/>)과 보낼 때의 내용 지문.</summary>
internal sealed record LegalSignState(string Hash, Dictionary<string, LeaseSignStore.Entry> Entries)
{
    public static LegalSignState Empty => new("", new Dictionary<string, LeaseSignStore.Entry>());
}

/// <summary>
/// 서식(권리확인서·표준계약서 등)의 서명 저장 — 서식 행(legal_docs.signs_json)에 둔다. 내용 지문이 바뀌면 전에 받은 서명은
/// 버린다. 서명할 당사자가 모두 서명하면 서명본 PDF를 보관한다.
/// </summary>
internal static class LegalSignStore
{
    public static LegalSignState Get(AppDb db, long docId)
    {
        var raw = db.GetLegalSigns(docId);
        if (raw.Length == 0) return LegalSignState.Empty;
        try { return JsonSerializer.Deserialize<LegalSignState>(raw) ?? LegalSignState.Empty; }
        catch (JsonException) { return LegalSignState.Empty; }
    }

    public static void Put(AppDb db, long docId, string hash, string role, Bitmap sign, DateTime at, string note, string detail)
    {
        var s = Get(db, docId);
        // A signature given against other content is dropped together with the new hash.
        var entries = s.Hash == hash ? new Dictionary<string, LeaseSignStore.Entry>(s.Entries) : new Dictionary<string, LeaseSignStore.Entry>();
        using var ms = new MemoryStream();
        sign.Save(ms, ImageFormat.Png);
        entries[role] = new LeaseSignStore.Entry(Convert.ToBase64String(ms.ToArray()), at, note, detail);
        db.SaveLegalSigns(docId, JsonSerializer.Serialize(new LegalSignState(hash, entries)));
    }

    public static void Clear(AppDb db, long docId) => db.SaveLegalSigns(docId, "");

    /// <summary>받은 서명으로 그릴 것 — 서식이 도장을 찍게 돼 있으면 회사 도장도.</summary>
    public static LegalForms.Signs SignsOf(AppDb db, long docId, LegalDocData d)
    {
        var st = Get(db, docId);
        var current = st.Hash == LegalForms.ContentHash(d) ? st : LegalSignState.Empty;
        return LegalForms.SignsFrom(current, d.Stamp ? EmploymentCertificate.CompanyStamp(db) : null);
    }

    /// <summary>모든 서명 당사자의 서명이 있으면 서명본을 보관하고 그 파일 이름을, 아니면 null.</summary>
    public static string? ArchiveIfComplete(AppDb db, long docId, LegalDocData d)
    {
        var st = Get(db, docId);
        if (st.Hash != LegalForms.ContentHash(d)) return null;
        var signers = LegalForms.SignersOf(d);
        if (signers.Count == 0 || !signers.All(p => st.Entries.ContainsKey(p.Role))) return null;
        var signs = SignsOf(db, docId, d);
        try { return LegalForms.Archive(db, docId, d, signs, st.Entries.Values.Select(e => e.Detail)); }
        finally
        {
            foreach (var im in signs.Images.Values) im.Dispose();
            signs.Stamp?.Dispose();
        }
    }

    /// <summary>서명 링크로 돌아온 한 사람 서명 — 보낸 뒤 내용을 고쳤으면 넣지 않고 알린다.</summary>
    public static string Apply(AppDb db, SignLink.Pending p, SignLink.Signed s)
    {
        var row = db.GetLegalDoc(p.RefId);
        if (row == null || LegalForms.ContentHash(row.Data) != p.Hash)
            return $"{p.Role} {s.Name} 님 서명이 왔지만, 링크를 보낸 뒤 서식 내용이 바뀌어 넣지 않았습니다. 바뀐 내용으로 다시 링크를 보내 주세요.";
        var detail = $"{p.Role} 폰 서명 {s.At:yyyy-MM-dd HH:mm} 적은 이름 {s.Name}{(s.Device.Length > 0 ? "·" + s.Device : "")}";
        Put(db, p.RefId, p.Hash, p.Role, s.Image, s.At, s.Note, detail);
        var file = ArchiveIfComplete(db, p.RefId, row.Data);
        if (file != null) return $"{LegalForms.Title(row.Data)} 서명을 모두 받아 보관했습니다 — {file}";
        var left = LegalForms.SignersOf(row.Data).Select(x => x.Role).Where(r => !Get(db, p.RefId).Entries.ContainsKey(r)).ToList();
        return $"{p.Role} {s.Name} 님 서명을 받았습니다. 남은 서명: {string.Join(", ", left)}\n계약서·서식에서 확인하세요.";
    }
}
