/*
 * Collects card and payment-gateway notification mails over IMAP and turns them into receipts.
 * Fetch logs in through Connect and opens each chosen folder read-only. It searches by a widened
 * date range, fetches only envelopes, and filters them by exact day and by sender and subject.
 * Only the mails that pass have their full bodies downloaded for CardMailParser. In incremental
 * mode, per-folder marks read from the "cardmail.marks" setting narrow the search to newer UIDs,
 * and the new marks come back in Report.Marks, which are stored only when a caller hands them to
 * SaveMarks. Dedupe then removes overlapping receipts.
 */
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace JalvaTec;

/// <summary>
/// IMAP(인터넷 전자우편)으로 카드사·PG사 결제 알림 메일을 모읍니다.
/// 비밀번호는 메일함의 '앱 비밀번호'를 씁니다(계정 비밀번호가 아닙니다).
/// 읽기 전용 모드로 받아서 '읽음 처리'가 되는 일이 없습니다.
/// </summary>
internal static partial class CardMailFetcher
{
    /// <summary>테스트용 — 실제 메일함 대신 가짜 결과를 돌려주게 합니다(인터넷 없이 합치기 검사용).</summary>
    internal static Func<CardMailAccount, DateTime, DateTime, Report>? FetchOverrideForTest;

    /// <summary>
    /// Holds one run's result. When Error is non-empty, Summary shows only Error, but Receipts can
    /// still hold whatever was read from earlier folders before the failure.
    /// </summary>
    internal sealed class Report
    {
        /// <summary>
        /// Scanned counts envelopes that passed the day filter, including those with no date.
        /// PgMails counts those kept for body download, so PgMails never exceeds Scanned.
        /// </summary>
        public int Scanned, PgMails;
        public readonly List<CardMailReceipt> Receipts = new();
        public readonly List<string> Failed = new();
        public string Error = "";
        /// <summary>추가 모으기용 — 이번에 훑은 편지함별 읽은 자리.</summary>
        public readonly Dictionary<string, FolderMark> Marks = new();
        public string Summary => Error.Length > 0 ? Error
            : $"메일 {Scanned}통 중 카드 결제 메일 {PgMails}통 → 읽음 {Receipts.Count}건"
              + (Failed.Count > 0 ? $" · 못 읽음 {Failed.Count}건" : "");
    }

    /// <summary>편지함별 '어디까지 읽었나' 표식 — 추가 모으기가 새 메일만 훑는 데 씁니다.
    /// UIDVALIDITY가 바뀌면(편지함이 다시 적힘) 처음부터 다시 훑습니다.</summary>
    internal sealed class FolderMark
    {
        public uint UidValidity { get; set; }
        /// <summary>
        /// A value of 0 is treated as no mark, so that folder gets a full date search.
        /// </summary>
        public uint LastUid { get; set; }
    }

    /// <summary>연결해 보고 결과를 돌려줍니다 — 주소·앱 비밀번호가 맞는지 확인용.</summary>
    public static (bool ok, string message) Test(CardMailAccount acc)
    {
        // Returns early without touching the network if the account is incomplete. Otherwise any
        // exception from connecting or logging in is turned into a message by Explain.
        if (!acc.Ready) return (false, "메일 종류·주소·앱 비밀번호를 모두 넣어 주세요.");
        try
        {
            using var cli = Connect(acc, CancellationToken.None);
            cli.Disconnect(true);
            return (true, $"연결됐습니다 ({acc.Host}).");
        }
        catch (Exception ex) { return (false, Explain(ex, acc)); }
    }

    /// <summary>고른 편지함들을 기간으로 훑어 카드 결제 메일을 읽습니다.
    /// incremental이면(추가 모으기) 지난번 읽은 자리 뒤의 것만. progress는 지금 몇 통째인지.</summary>
    public static Report Fetch(AppDb db, CardMailAccount acc, DateTime from, DateTime to,
        bool incremental, Action<string>? progress = null, CancellationToken ct = default)
    {
        // When the hook is set it replaces the whole run, including the Ready check, loading marks
        // and Dedupe.
        if (FetchOverrideForTest is { } f) return f(acc, from, to);
        var rep = new Report();
        if (!acc.Ready) { rep.Error = "메일 종류·주소·앱 비밀번호를 먼저 넣어 주세요."; return rep; }
        // Marks are read once per run, and Fetch itself never writes them back.
        var marks = LoadMarks(db);
        try
        {
            using var cli = Connect(acc, ct);
            try
            {
                var folders = FoldersToRead(cli, acc, ct);
                var folderN = 0;
                foreach (var folder in folders)
                {
                    folderN++;
                    ct.ThrowIfCancellationRequested();
                    string tag;
                    // A folder that cannot be opened is skipped silently and is not listed in
                    // Failed. The folder-name prefix is added only when several folders are read.
                    try { folder.Open(FolderAccess.ReadOnly, ct); tag = folders.Count > 1 ? $"[{folder.Name}] " : ""; }
                    catch (Exception ex) when (ex is ImapCommandException or MailKit.FolderNotFoundException)
                    { continue; }

                    // The server-side range is widened by one day on each side, and the exact day
                    // check runs later on the envelope date. For days 10 to 12 the query asks for
                    // mail after day 9 and before day 13.
                    var query = SearchQuery.DeliveredAfter(from.Date.AddDays(-1))
                        .And(SearchQuery.DeliveredBefore(to.Date.AddDays(1)));
                    // The key joins the trimmed address and the folder's full name, so same-named
                    // folders under different accounts keep separate marks.
                    var key = $"{acc.Address.Trim()}|{folder.FullName}";
                    IList<UniqueId> ids;
                    // The mark is used only if the folder's UidValidity still matches; otherwise
                    // the folder is searched by date alone. For example, with LastUid 500 the
                    // range is 501:*, and if the newest UID is 480 the server still returns 480,
                    // which the Where filter drops.
                    if (incremental && marks.TryGetValue(key, out var mk)
                        && mk.UidValidity == folder.UidValidity && mk.LastUid > 0)
                        // 추가 모으기 — 이 자리보다 새 것만. 앞은 이미 훑어 본 것.
                        // IMAP reads "n:*" as running to the newest mail even when that one is older than n, so it is dropped here.
                        ids = folder.Search(SearchQuery.Uids(new UniqueIdRange(new UniqueId(mk.LastUid + 1), UniqueId.MaxValue))
                                               .And(query), ct).Where(u => u.Id > mk.LastUid).ToList();
                    else
                        ids = folder.Search(query, ct);
                    progress?.Invoke($"{tag}메일 {ids.Count}통의 보낸 곳·제목을 보는 중…" + (folders.Count > 1 ? $" (편지함 {folderN}/{folders.Count})" : ""));
                    // 먼저 제목·보낸 곳·날짜만 가볍게 훑어 봅니다 — 본문은 보낸 곳·제목으로 거르고 난 것만 받습니다.
                    var sums = ids.Count == 0 ? new List<IMessageSummary>()
                        : folder.Fetch(ids, MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId, ct);
                    var heads = new List<(UniqueId id, string pg, string subject)>();
                    foreach (var sm in sums)
                    {
                        var fromS = sm.Envelope?.From?.ToString() ?? "";
                        var subjS = sm.Envelope?.Subject ?? "";
                        var envDate = sm.Envelope?.Date?.LocalDateTime;
                        // Mails outside the requested days are skipped before being counted. Mails
                        // with no envelope date are kept.
                        if (envDate is { } ed && (ed.Date < from.Date || ed.Date > to.Date)) continue;
                        rep.Scanned++;
                        // An empty tag means the sender and subject do not look like a payment
                        // mail. Such a mail is still checked as an order mail and kept under the
                        // fixed order tag.
                        var pg = CardMailParser.PgOf(fromS, subjS);
                        if (pg.Length == 0)
                        {
                            if (CardMailParser.IsCoupangOrder(fromS, subjS)) heads.Add((sm.UniqueId, "쿠팡주문", subjS));
                        }
                        else heads.Add((sm.UniqueId, pg, subjS));
                    }
                    rep.PgMails += heads.Count;
                    var done = 0;
                    // 읽다가 실패한 메일의 자리 — 표식이 그 앞에서 멈추게 합니다.
                    var failedIds = new List<uint>();
                    foreach (var (id, pg, subjS) in heads)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (progress is { } pp)
                            pp($"{tag}카드 결제 메일 {++done}/{heads.Count} 읽는 중… (지금까지 읽음 {rep.Receipts.Count}건)");
                        try
                        {
                            var msg = folder.GetMessage(id, ct);
                            // The order tag selects the order parser; every other tag goes to the
                            // general parser along with its tag.
                            var r = pg == "쿠팡주문"
                                ? CardMailParser.ParseCoupangOrder(msg.Subject ?? "", msg.HtmlBody ?? "", msg.TextBody ?? "")
                                : CardMailParser.Parse(pg, msg.Subject ?? "", msg.HtmlBody ?? "", msg.TextBody ?? "");
                            // A mail that parses to nothing is listed in Failed only for payment
                            // tags; unparsed order mails are dropped quietly. Neither case holds
                            // back the mark, because only exceptions do.
                            if (r is null)
                            {
                                if (pg != "쿠팡주문") rep.Failed.Add($"[{pg}] {msg.Date.LocalDateTime:yyyy-MM-dd} {subjS}");
                            }
                            else
                            {
                                // If the parser found no date, the mail's own date is used.
                                if (r.Date == default) r.Date = msg.Date.LocalDateTime;
                                r.Account = acc.Address.Trim();
                                r.MailFrom = msg.From?.ToString() ?? "";
                                r.MailSubject = msg.Subject ?? "";
                                r.MailDate = msg.Date.LocalDateTime;
                                r.MailHtml = msg.HtmlBody ?? "";
                                r.MailText = msg.TextBody ?? "";
                                rep.Receipts.Add(r);
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        { failedIds.Add(id.Id); rep.Failed.Add($"[{pg}] {subjS} (읽기 실패)"); }
                    }
                    // Marks are produced only in incremental mode and only when the search
                    // returned UIDs.
                    if (incremental && ids.Count > 0)
                    {
                        // For example, with UIDs 501 to 510 and a read failure on 505, maxo
                        // becomes min(510, 504) = 504, so the next run starts again at 505.
                        var maxo = ids.Max(static u => u.Id);
                        // 못 읽은 것이 남았으면 그 앞에서 멈춥니다 — '다시' 할 때 다시 오게(소리 없이 사라지지 않게).
                        if (failedIds.Count > 0) maxo = Math.Min(maxo, failedIds.Min() - 1);
                        // A mark from an older UidValidity counts as 0. A new mark is written only
                        // if it moves forward.
                        var prev = marks.TryGetValue(key, out var pm) && pm.UidValidity == folder.UidValidity ? pm.LastUid : 0u;
                        if (maxo > prev) rep.Marks[key] = new FolderMark { UidValidity = folder.UidValidity, LastUid = maxo };
                    }
                    // Closing with false leaves messages unexpunged, matching the read-only open.
                    folder.Close(false, ct);
                }
            }
            finally { try { cli.Disconnect(true); } catch (Exception ex) when (ex is IOException or ImapProtocolException or ServiceNotConnectedException) { } }
        }
        catch (OperationCanceledException) { rep.Error = "그만 모았습니다."; }
        catch (Exception ex) { rep.Error = Explain(ex, acc); }
        // Runs even after an error or cancel, on whatever receipts were gathered.
        Dedupe(rep.Receipts);
        return rep;
    }

    /// <summary>같은 메일이 다른 폴더에 중복 수록되는 경우 방지 + 쿠팡PG·쿠팡 주문의 중복 합치기.</summary>
    internal static void Dedupe(List<CardMailReceipt> receipts)
    {
        // Reference equality removes exactly the matched order objects, even when another receipt
        // has equal values.
        var covered = CoupangOrdersCoveredByPg(receipts).ToHashSet(ReferenceEqualityComparer.Instance);
        receipts.RemoveAll(covered.Contains);
        // 중복 키가 같으면 첫 것 하나만 남깁니다.
        var deduped = receipts.GroupBy(x => x.DedupKey)
            .Select(g => g.First()).ToList();
        // The list is refilled in place so the caller's list reference keeps the result.
        receipts.Clear();
        receipts.AddRange(deduped);
    }

    private static Dictionary<string, FolderMark> LoadMarks(AppDb db)
    {
        // A missing setting parses as an empty object. Malformed JSON also yields no marks, so the
        // next incremental run rescans the whole date range.
        try { return JsonSerializer.Deserialize<Dictionary<string, FolderMark>>(db.GetSetting("cardmail.marks", "{}")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    internal static void SaveMarks(AppDb db, IReadOnlyDictionary<string, FolderMark> done)
    {
        // With nothing to save the setting is left untouched. Otherwise stored marks are merged,
        // and keys from this run overwrite older ones.
        if (done.Count == 0) return;
        var all = LoadMarks(db);
        foreach (var (k, m) in done) all[k] = m;
        db.SaveSetting("cardmail.marks", JsonSerializer.Serialize(all));
    }

    internal static Dictionary<string, FolderMark> LoadMarksForTest(AppDb db) => LoadMarks(db);

    /// <summary>카드 결제(PG) 메일과 겹치는 쿠팡 주문 메일 — 같은 금액·3일 안이면 PG 쪽을 씁니다.</summary>
    internal static List<CardMailReceipt> CoupangOrdersCoveredByPg(IEnumerable<CardMailReceipt> receipts)
    {
        var all = receipts.ToList();
        var orders = all.Where(x => x.Pg == "쿠팡주문" && !x.IsCancel).ToList();
        var matched = new List<CardMailReceipt>();
        // Payment receipts are taken in date order, and each one claims at most one order, which
        // is then removed from the pool. Cancellations are ignored on both sides. For example, a
        // 12,000 payment on day 10 with 12,000 orders on days 8 and 11 takes the day-11 order (1
        // day against 2).
        foreach (var pg in all.Where(x => x.Pg != "쿠팡주문" && !x.IsCancel && x.Vendor.Contains("쿠팡")).OrderBy(x => x.Date))
        {
            var o = orders.Where(x => x.Amount == pg.Amount && Math.Abs((x.Date.Date - pg.Date.Date).TotalDays) <= 3)
                          .OrderBy(x => Math.Abs((x.Date.Date - pg.Date.Date).TotalDays)).ThenBy(x => x.Date)
                          .FirstOrDefault();
            if (o is not null) { orders.Remove(o); matched.Add(o); }
        }
        return matched;
    }

    /// <summary>메일함에 들어갈 계정 이름을 뽑습니다 — 네이버는 '@' 앞까지 먼저, 나머지는 주소 그대로 먼저 해 봅니다.</summary>
    private static IEnumerable<string> LoginIds(CardMailAccount acc)
    {
        var addr = acc.Address.Trim();
        var local = addr.Contains('@') ? addr[..addr.IndexOf('@')] : addr;
        // The two candidates are the local part and the full address, in provider-dependent order.
        // When the address has no '@', only one is yielded.
        if (acc.Provider == "네이버") { yield return local; if (local != addr) yield return addr; }
        else { yield return addr; if (local != addr) yield return local; }
    }

    private static ImapClient Connect(CardMailAccount acc, CancellationToken ct)
    {
        // Every space is removed, so a password pasted in spaced groups still works.
        var pass = acc.AppPassword.Replace(" ", "").Trim();
        Exception? lastAuth = null;
        foreach (var user in LoginIds(acc).Distinct())
        {
            // The timeout is in milliseconds, so 30_000 gives each call 30 seconds.
            var cli = new ImapClient { Timeout = 30_000 };
            try
            {
                // Port 993 uses TLS from the start; any other port upgrades with STARTTLS.
                cli.Connect(acc.Host, acc.Port, acc.Port == 993 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls, ct);
                cli.Authenticate(user, pass, ct);
                // The returned client is owned by the caller, who must disconnect and dispose it.
                return cli;
            }
            catch (MailKit.Security.AuthenticationException ex) { lastAuth = ex; cli.Dispose(); }
            catch { cli.Dispose(); throw; }
        }
        // Only authentication failures move on to the next login id; any other error is rethrown
        // at once. After all ids fail, the last authentication error is rethrown so Explain
        // reports a login problem.
        throw lastAuth ?? new InvalidOperationException("로그인에 실패했습니다.");
    }

    /// <summary>실패 이유를 사람 말로 — 자주 틀리는 두 가지(비번 잘못, IMAP 안 켬)를 콕 집습니다.</summary>
    internal static string Explain(Exception ex, CardMailAccount acc)
    {
        var m = ex.Message ?? "";
        // The checks run in order: authentication errors first, then a message naming IMAP as
        // disabled, then a generic connection message that includes the raw text.
        if (ex is MailKit.Security.AuthenticationException || m.Contains("AUTHENTICATIONFAILED", StringComparison.OrdinalIgnoreCase))
            return "로그인하지 못했습니다 — 계정 비밀번호가 아니라 '앱 비밀번호'인지, 메일함에서 IMAP을 켰는지 확인해 주세요.\n\n"
                 + CardMailAccount.GuideOf(acc.Provider);
        if (m.Contains("IMAP", StringComparison.OrdinalIgnoreCase) && m.Contains("disabled", StringComparison.OrdinalIgnoreCase))
            return "메일함에서 IMAP이 꺼져 있습니다.\n\n" + CardMailAccount.GuideOf(acc.Provider);
        return $"메일함에 연결하지 못했습니다({acc.Host}) — 인터넷 연결을 확인해 주세요.\n({m})";
    }
}
