/*
 * Keeps employment contracts waiting for a phone signature as one JSON list in a single setting,
 * guarded by a lock. Expiry is applied lazily whenever the list is read. Phone requests enter
 * through Handle: list shows the waiting contracts, page renders one for reading, and sign
 * validates the drawn PNG in SaveSigned. SaveSigned then hands the result to SaveSignedImage,
 * which builds the PDF, files it in the employee's contract folder and removes the waiting entry.
 * A second path creates a sign link with SendLinkAsync and accepts its result in ApplyLinkSign,
 * which also ends in SaveSignedImage.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 표준근로계약서 폰 서명. PC에서 계약서를 서명 대기로 올리면(<see cref="Add"/>, 7일 보관)
/// 관리자 폰에서 목록·본문을 보고 직원이 확인 항목을 누른 뒤 서명합니다(<see cref="Handle"/>).
/// 서명본은 PDF로 만들어 근로계약서보관철에 저장해요(<see cref="SaveSignedImage"/>).</summary>
internal static class ContractSign
{
    /// <summary>
    /// Setting name that holds the whole waiting list as one JSON array; an empty value means no
    /// entries.
    /// </summary>
    internal const string Key = "contract.sign.pending";

    /// <summary>
    /// Entries are not removed on a timer; List drops any entry whose age is not below this.
    /// </summary>
    internal static readonly TimeSpan Keep = TimeSpan.FromDays(7);
    /// <summary>
    /// Serializes every load-modify-save of the list setting, so concurrent Add, Cancel, List and
    /// removal calls cannot overwrite each other's writes.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>직원이 서명 전에 모두 눌러야 하는 확인 항목.</summary>
    internal static readonly string[] CheckItems = ["임금(금액·지급일·지급 방법)을 확인했습니다", "근로시간·휴게시간을 확인했습니다", "근무일·주휴일·연차휴가를 확인했습니다", "계약서 1부를 받는 것에 동의합니다"];

    /// <summary>서명 대기 중인 계약서 한 건.</summary>
    internal sealed record Pending(string Id, long EmployeeId, string Worker, string Title, string DataJson, DateTime Created);

    /// <summary>서명받으려는데 폰이 아직 연결돼 있지 않을 때: 묻고, 그러면 <see cref="OwnerPhoneDialog"/>를 열어요.</summary>
    internal static bool EnsurePhoneLinked(IWin32Window owner, AppDb db, string title)
    {
        // A setting value of "1" means the phone relay is linked, so no prompt is shown.
        if (db.GetSetting("relay.enabled", "") == "1") return true;
        if (MessageBox.Show(owner, NotLinkedMessage, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        using (var dlg = new OwnerPhoneDialog(db)) dlg.ShowDialog(owner);
        // The setting is read again after the dialog closes, because the user can close it without
        // finishing the link.
        return db.GetSetting("relay.enabled", "") == "1";
    }

    internal const string NotLinkedMessage = "관리자 폰이 아직 연결되지 않았습니다.\n\n지금 [관리자 폰 연결] 창을 열까요? (처음 한 번만 — PIN을 정하고 폰으로 연결 링크를 보냅니다. 이 창은 그대로 둡니다.)";

    /// <summary>서명이 들어오면 불림 — (직원 이름, 보관철 파일명).</summary>
    internal static Action<string, string>? Signed;

    internal static string SentMessage(string name) => name + " 님 근로계약서를 폰 서명 대기로 올렸습니다(7일).\n\n" +
        "1. 관리자 폰 바로장부 앱에서 [장부 보기] → [🌐 외부 장부 조회]를 누르고 PIN을 넣습니다. 첫 화면 맨 위에 '서명 기다리는 근로계약서' 단추가 나옵니다([✍ 근로계약 서명] 탭도 같습니다).\n" +
        "2. 이 계약서를 고르고 직원에게 폰을 건넵니다.\n" +
        "3. 직원이 내용을 끝까지 읽고 확인 항목을 누른 뒤 서명합니다.\n\n" +
        "※ 서명받는 동안 이 PC 바로장부가 켜져 있어야 합니다. 서명이 끝나면 근로계약서보관철에 서명본 PDF가 저장됩니다. 직원에게 줄 1부는 그 PDF를 인쇄해 주세요.";

    /// <summary>이 직원에게 저장된 계약서 작성 내용 — 없으면 null.</summary>
    internal static LaborContractData? Draft(AppDb db, Employee e)
    {
        // Drafts are stored per employee under a key built from the employee id.
        var json = db.GetSetting($"contract.draft.{e.Id}", "");
        if (json.Length == 0) return null;
        // Stored JSON that cannot be parsed is treated the same as having no draft.
        try { return JsonSerializer.Deserialize<LaborContractData>(json); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Writes back only when something expired. For example, an entry created exactly 7 days before
    /// t gives t - Created == Keep, which is not less than Keep, so it is dropped and saved away.
    /// </summary>
    public static List<Pending> List(AppDb db, DateTime? now = null) { lock (Gate) { var all = Load(db); var t = now ?? DateTime.Now; var keep = all.Where(p => t - p.Created < Keep).ToList(); if (keep.Count != all.Count) Save(db, keep); return keep; } }

    /// <summary>
    /// Any earlier entry for the same employee is removed first, so an employee has at most one
    /// waiting contract. The id is 8 random bytes as 16 lowercase hex characters, and a blank
    /// Worker falls back to the employee's name.
    /// </summary>
    public static string Add(AppDb db, Employee e, LaborContractData d, DateTime? now = null) { lock (Gate) { var list = Load(db).Where(p => p.EmployeeId != e.Id).ToList(); var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(); list.Add(new Pending(id, e.Id, string.IsNullOrWhiteSpace(d.Worker) ? e.Name : d.Worker.Trim(), LaborContract.Title(d), JsonSerializer.Serialize(d), now ?? DateTime.Now)); Save(db, list); return id; } }

    /// <summary>
    /// Returns false without writing when no entry matched the employee.
    /// </summary>
    public static bool Cancel(AppDb db, long employeeId) { lock (Gate) { var all = Load(db); var keep = all.Where(p => p.EmployeeId != employeeId).ToList(); if (keep.Count == all.Count) return false; Save(db, keep); return true; } }

    private static List<Pending> Load(AppDb db)
    {
        var json = db.GetSetting(Key, "");
        if (json.Length == 0) return new List<Pending>();
        // Unparseable or null JSON gives an empty list, and the next Save overwrites the stored
        // value.
        try { return JsonSerializer.Deserialize<List<Pending>>(json) ?? new List<Pending>(); } catch (JsonException) { return new List<Pending>(); }
    }

    /// <summary>
    /// An empty list is stored as "", which matches the empty check in Load.
    /// </summary>
    private static void Save(AppDb db, List<Pending> list) => db.SaveSetting(Key, list.Count == 0 ? "" : JsonSerializer.Serialize(list));

    /// <summary>
    /// Goes through List, so expired entries are not found and are pruned at the current clock
    /// time.
    /// </summary>
    private static Pending? Find(AppDb db, string id) => List(db).FirstOrDefault(p => p.Id == id);

    /// <summary>폰 요청 처리 — op: list(대기 목록), page(계약서 본문 이미지·조항), sign(서명 저장).</summary>
    internal static object Handle(AppDb db, JsonElement req, long phone, DateTime? now = null)
    {
        // A missing or non-string op or cid becomes empty, which leads to not_found or a failed
        // lookup.
        var op = req.TryGetProperty("op", out var opEl) && opEl.ValueKind == JsonValueKind.String ? opEl.GetString() : "";
        var cid = req.TryGetProperty("cid", out var cidEl) && cidEl.ValueKind == JsonValueKind.String ? cidEl.GetString() ?? "" : "";
        switch (op)
        {
            case "list":
                // Newest first; the creation time is formatted for display on the phone.
                return new
                {
                    items = List(db, now).OrderByDescending(p => p.Created)
                        .Select(p => new { id = p.Id, worker = p.Worker, title = p.Title, created = p.Created.ToString("M월 d일 HH:mm") })
                        .ToList()
                };
            case "page":
            {
                var p = Find(db, cid);
                // "gone" covers ids that have expired, been cancelled or already been signed.
                if (p is null) return new { error = "gone" };
                var d = JsonSerializer.Deserialize<LaborContractData>(p.DataJson) ?? new LaborContractData();
                using var stamp = d.Stamp ? EmploymentCertificate.CompanyStamp(db) : null;
                // Preview at scale 1.25 with no signature, sent as a JPEG data URL at quality 82
                // together with the clause texts for reading.
                using var page = LaborContract.Render(d, stamp, 1.25f, null, null);
                var clauses = LaborContract.Clauses(d).Select(c => new { h = c.Item1, body = c.Item2 }).ToList();
                return new { id = p.Id, worker = p.Worker, title = p.Title, image = "data:image/jpeg;base64," + Convert.ToBase64String(Jpeg(page, 82L)), checks = CheckItems, employer = d.Employer, clauses };
            }
            case "sign":
            {
                var p = Find(db, cid);
                if (p is null) return new { error = "gone" };
                // Only string elements are kept; extra strings are ignored, but every CheckItems
                // text must appear exactly.
                var checks = req.TryGetProperty("checks", out var ch) && ch.ValueKind == JsonValueKind.Array
                    ? ch.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList()
                    : new List<string>();
                if (!CheckItems.All(checks.Contains)) return new { error = "bad_sign" };
                var sig = req.TryGetProperty("sig", out var sigEl) && sigEl.ValueKind == JsonValueKind.String ? sigEl.GetString() ?? "" : "";
                // Must be the JSON literal true; the string "true" is rejected.
                if (!(req.TryGetProperty("read", out var read) && read.ValueKind == JsonValueKind.True)) return new { error = "bad_sign" };
                try
                {
                    var file = SaveSigned(db, p, sig, phone, now ?? DateTime.Now);
                    // Only InvalidOperationException from the callback is swallowed, so the
                    // signature still reports success after the file is saved.
                    try { Signed?.Invoke(p.Worker, file); } catch (InvalidOperationException) { }
                    return new { ok = true, text = p.Worker + " 님 서명을 받아 PC 근로계약서보관철에 저장했어요.\n근로자에게 줄 1부는 PC에서 인쇄해 주세요." };
                }
                catch (InvalidDataException) { return new { error = "bad_sign" }; }
            }
            default:
                return new { error = "not_found" };
        }
    }

    /// <summary>폰에서 받은 PNG 서명(data URL)을 검사·정리해 서명본을 저장하고 보관철 파일명을 돌려줌.</summary>
    internal static string SaveSigned(AppDb db, Pending p, string sigDataUrl, long phone, DateTime at)
    {
        const string prefix = "data:image/png;base64,";
        // The prefix is compared ordinally; any other format, such as JPEG, is rejected.
        if (!sigDataUrl.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("서명 형식");
        byte[] png;
        try { png = Convert.FromBase64String(sigDataUrl.Substring(prefix.Length)); }
        catch (FormatException) { throw new InvalidDataException("서명 형식"); }
        // The decoded byte count must lie between 100 and 600000 inclusive.
        if (png.Length < 100 || png.Length > 600000) throw new InvalidDataException("서명 크기");
        Bitmap bmp;
        try
        {
            using var ms = new MemoryStream(png);
            // Image data is validated here; a stream that is not an image raises
            // ArgumentException, which is mapped below.
            using var img = Image.FromStream(ms, false, true);
            // Allowed size runs from 50×20 up to 3000×2000. This exception is not caught by the
            // ArgumentException handler, so it propagates unchanged.
            if (img.Width < 50 || img.Height < 20 || img.Width > 3000 || img.Height > 2000) throw new InvalidDataException("서명 크기");
            // Copied into a new Bitmap so the image outlives the disposal of the stream and source
            // image.
            bmp = new Bitmap(img);
        }
        catch (ArgumentException) { throw new InvalidDataException("서명 그림"); }
        using (bmp)
        {
            // The blank check runs before trimming, because TrimInk keeps any faint pixel and
            // would accept an almost empty canvas.
            if (!HasInk(bmp)) throw new InvalidDataException("빈 서명");
            using var trimmed = TrimInk(bmp);
            return SaveSignedImage(db, p, trimmed, at, $"관리자 폰 #{phone}");
        }
    }

    /// <summary>서명 이미지를 얹은 계약서를 PDF로 만들어 근로계약서보관철에 넣고 대기 목록에서 뺍니다.</summary>
    internal static string SaveSignedImage(AppDb db, Pending p, Bitmap trimmed, DateTime at, string via)
    {
        var d = JsonSerializer.Deserialize<LaborContractData>(p.DataJson) ?? new LaborContractData();
        using var stamp = d.Stamp ? EmploymentCertificate.CompanyStamp(db) : null;
        var caption = $"폰 전자서명 {at:yyyy-MM-dd HH:mm}";
        // Same rendering as the page preview, but at scale 2, with the trimmed signature and a
        // timestamp caption.
        using var page = LaborContract.Render(d, stamp, 2f, trimmed, caption);
        byte[] pdf = ImagePdf.Build([page], 0.375f, 85L);
        // The first 16 hex characters of the PDF's SHA-256 go into the memo as a fingerprint of
        // the saved file.
        var hash = Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant();
        var memo = $"표준근로계약서 — {d.Kind}(폰 서명 완료 {at:yyyy-MM-dd HH:mm}, {via}, 내용 끝까지 확인, 확인 {CheckItems.Length}항목, 지문 {hash.Substring(0, 16)})";
        PayTaxDocs.AddFileFirst(db, p.EmployeeId, "근로계약서", $"근로계약서_{p.Worker}_{at:yyyyMMdd}_서명.pdf", memo, pdf, out var file);
        // Removed by id only after the file is stored; if no entry has this id, the list is saved
        // unchanged.
        lock (Gate) { Save(db, Load(db).Where(x => x.Id != p.Id).ToList()); }
        db.LogActivity("인사", "근로계약 폰 서명", p.Worker + " — " + file, "", 0L, null, "");
        return file;
    }

    /// <summary>계약서 본문을 그려 폰 서명 링크를 만듭니다.</summary>
    internal static async Task<string> SendLinkAsync(AppDb db, Employee e, LaborContractData d)
    {
        // The stamp is disposed in finally, after the awaited link creation has finished with the
        // rendered page.
        var stamp = d.Stamp ? EmploymentCertificate.CompanyStamp(db) : null;
        try
        {
            using var bmp = LaborContract.Render(d, stamp, 1.25f, null, null);
            var who = string.IsNullOrWhiteSpace(d.Worker) ? e.Name : d.Worker.Trim();
            var saveJson = JsonSerializer.Serialize(d);
            // The first 16 hex characters of the SHA-256 of the serialized data; ApplyLinkSign
            // recomputes this over Extra to detect changed content.
            var sig = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(saveJson))).ToLowerInvariant().Substring(0, 16);
            return await SignLink.CreateAsync(db, "labor", e.Id, "근로자", who, LaborContract.Title(d), [bmp], CheckItems, sig, "사용자 " + d.Employer, saveJson).ConfigureAwait(false);
        }
        finally { stamp?.Dispose(); }
    }

    /// <summary>
    /// 서명 링크(<see cref="SendLinkAsync"/>)로 돌아온 근로자 서명 — 보낸 계약서 내용(Extra)과 그 지문이 맞고 확인 항목을 모두
    /// 눌렀으면 서명본을 근로계약서보관철에 넣고 알릴 말을 돌려준다. 맞지 않으면 InvalidDataException(링크는 버려진다).
    /// </summary>
    internal static string ApplyLinkSign(AppDb db, SignLink.Pending p, SignLink.Signed s)
    {
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(p.Extra))).ToLowerInvariant().Substring(0, 16);
        // An empty hash from the signer skips the second comparison, but the stored content must
        // always match the stored hash.
        if (hash != p.Hash || (s.Hash.Length > 0 && s.Hash != p.Hash)) throw new InvalidDataException("보낸 계약서와 서명한 계약서가 다름");
        if (!s.Read || !CheckItems.All(s.Checks.Contains)) throw new InvalidDataException("확인 항목을 다 누르지 않음");
        // Rebuilds a Pending from the link, using RefId as the employee id, so the same PDF and
        // filing path is used.
        var file = SaveSignedImage(db, new Pending(p.Id, p.RefId, p.Signer, p.Title, p.Extra, p.Created), s.Image, s.At,
            "서명 링크" + (s.Device.Length > 0 ? " · " + s.Device : "") + (s.Name.Length > 0 ? " · 적은 이름 " + s.Name : ""));
        try { Signed?.Invoke(p.Signer, file); } catch (InvalidOperationException) { }
        return $"{p.Signer} 님 근로계약서 서명을 받아 근로계약서보관철에 저장했습니다 — {file}";
    }

    /// <summary>서명에 잉크(진한 불투명 점)가 충분히 있는지.</summary>
    internal static bool HasInk(Bitmap b)
    {
        // Samples every second row and column, about a quarter of the pixels, and needs more than
        // 30 dark samples, so 31 are enough.
        int ink = 0;
        for (int y = 0; y < b.Height; y += 2)
            for (int x = 0; x < b.Width; x += 2)
            {
                var c = b.GetPixel(x, y);
                // Dark means alpha above 128 and R+G+B under 450 out of 765. For example,
                // (20,20,20) at alpha 255 sums to 60 and counts, while white or transparent pixels
                // do not.
                if (c.A > 128 && c.R + c.G + c.B < 450 && ++ink > 30) return true;
            }
        return false;
    }

    /// <summary>서명 주변 빈 곳을 잘라냄(여백 6px).</summary>
    internal static Bitmap TrimInk(Bitmap b)
    {
        // Bounding box of pixels with alpha above 40, starting from sentinels that stay inverted
        // if nothing is found.
        int left = b.Width, right = -1, top = b.Height, bottom = -1;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
            {
                if (b.GetPixel(x, y).A <= 40) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        // With no visible pixel, an untrimmed copy is returned, so the caller always owns a new
        // bitmap.
        if (right < left || bottom < top) return new Bitmap(b);
        const int pad = 6;
        // FromLTRB's right and bottom are exclusive, hence the +1. For example, ink at x 10..99 in
        // a 100-wide image gives left 4 and right min(100, 106) = 100.
        var rect = Rectangle.FromLTRB(Math.Max(0, left - pad), Math.Max(0, top - pad), Math.Min(b.Width, right + pad + 1), Math.Min(b.Height, bottom + pad + 1));
        return b.Clone(rect, PixelFormat.Format32bppArgb);
    }

    private static byte[] Jpeg(Bitmap bmp, long quality)
    {
        // First throws if no JPEG encoder is installed.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ps = new EncoderParameters(1);
        ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        using var ms = new MemoryStream();
        bmp.Save(ms, codec, ps);
        return ms.ToArray();
    }
}
