/*
 * Exercises electronic tax invoice issuing against the in-process OrdersCentral service, the
 * reading of issue replies, the rules for modified (negative) invoices, sub-issuer editing and
 * monthly recurring drafts. The helpers run in order: ReadyLedger makes a ledger able to issue,
 * Buyer saves a partner, Doc builds a one-line document, and Issue writes the ledger row before
 * sending. Because the row is written first, each issue test can inspect it whether the send
 * succeeds or throws. The modify tests work on the in-memory record from Issued.
 */
using System.Net.Http;

namespace JalvaTec.Tests;

/// <summary>세금계산서: 전자발행(팝빌 대역을 거쳐), 전송상태 확인, 수정발행 규칙, 발행 응답의 보류·거절 판정, 매달 같은 세금계산서.</summary>
[Collection("tax_money")]
public class TaxInvoiceTests
{
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Saves the partner and reads it back by the returned id, so callers get the stored form. The
    /// business number can be overridden to make a second buyer.
    /// </summary>
    internal static Partner Buyer(AppDb db, string biz = "222-33-44444")
        => db.GetPartner(db.SavePartner(new Partner(0, PartnerKind.Store, "한빛식당", biz, "박식당", "", "대전 유성구 2", "", true, Email: "buy@example.kr")))!;

    /// <summary>
    /// One line of apples whose tax is a tenth of supply. With the defaults, 10 × 1000 gives supply
    /// 10000 and tax 1000, the amounts the first issue test expects back from the ledger.
    /// </summary>
    internal static TaxInvoiceRules.Doc Doc(DateTime date, decimal qty = 10, decimal price = 1000)
        => new(true, date, [new TaxInvoiceItem(date.ToString("MMdd"), "사과", "", "박스", qty, price, qty * price, qty * price / 10)],
            qty * price, qty * price / 10, []);

    /// <summary>발행할 수 있게 된 장부: 대역이 유료 요금제를 켜 주고(시험만의 호출), 연동 가입·인증서 등록을 마친다.</summary>
    internal static AppDb ReadyLedger(OrdersCentral central)
    {
        var db = central.Ledger("바로상회", "123-45-67890");
        var install = CentralPublisher.EffectiveSecret(db).InstallId;
        // Posts to a test-only endpoint keyed by this ledger's install id. Without it the plan
        // stays unpaid, as the unpaid-plan test shows.
        central.Post("/pb/_test/plan", $"{{\"install\":\"{install}\",\"allowed\":true}}");
        Assert.True(TaxInvoiceIssuer.JoinAsync(db, "김대표", "boss@example.kr", "010-1234-5678", consent: true).GetAwaiter().GetResult().ConsentRecorded);
        using var http = new HttpClient();
        // Only the GET on the URL the issuer returns is needed; its body is discarded, and the
        // Ready check below confirms the setup took effect.
        http.GetStringAsync(TaxInvoiceIssuer.CertUrlAsync(db).GetAwaiter().GetResult()).GetAwaiter().GetResult();
        Assert.True(TaxInvoiceIssuer.StatusAsync(db).GetAwaiter().GetResult().Ready);
        return db;
    }

    internal static (long Id, string MgtKey, Task<string> Issue) Issue(AppDb db, Partner buyer, TaxInvoiceRules.Doc doc, object? late = null)
    {
        // The ledger row is written first because the management key is derived from the document
        // and this row id.
        long id = TaxInvoiceIssuer.Record(db, doc, buyer, "청구", "작성", "전자발행");
        var stored = db.GetTaxInvoicesByIds([id]).Single();
        var mgt = TaxInvoiceIssuer.MgtKey(doc, id);
        // The send Task is returned unawaited, so each test can either await the approval number
        // or assert on the exception it throws.
        return (id, mgt, TaxInvoiceIssuer.IssuePreparedAsync(db, stored, stored with { MgtKey = mgt },
            TaxInvoiceIssuer.Payload(db, doc, buyer, "청구", mgt, late: late)));
    }

    [Fact]
    public void IssuingThroughTheServiceRecordsTheApprovalAndThePageChecksItsState()
    {
        using var central = new OrdersCentral();
        var db = ReadyLedger(central);
        var (id, mgt, issue) = Issue(db, Buyer(db), Doc(Today));
        var nts = issue.GetAwaiter().GetResult();
        Assert.Matches(@"^\d{8}-4100\d{4}-\d{8}$", nts);
        var rec = db.GetTaxInvoicesByIds([id]).Single();
        Assert.Equal((mgt, nts, 10000m, 1000m), (rec.MgtKey, rec.ApprovalNo, rec.SupplyAmount, rec.TaxAmount));

        using var page = new TaxInvoicePage(db);
        page.CreateControl();
        // CreateControl installs the Windows Forms synchronization context on this thread. No
        // message loop runs, so blocking on CheckStatesAsync would wait on continuations that are
        // never pumped; the context is cleared first.
        SynchronizationContext.SetSynchronizationContext(null);
        page.CheckStatesAsync().GetAwaiter().GetResult();
        Assert.Contains(page.GridForTest.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["Approval"].Value == nts);
        Assert.Contains("발행완료", db.GetTaxInvoicesByIds([id]).Single().NtsState);
    }

    [Fact]
    public void TheServiceRefusesALateIssueUntilConfirmedAndTheLedgerKeepsNoIssuedRow()
    {
        using var central = new OrdersCentral();
        var db = ReadyLedger(central);
        // The first day of the month two months back, which the service treats as a late issue
        // needing confirmation.
        var old = new DateTime(Today.Year, Today.Month, 1).AddMonths(-2);
        var (id, _, issue) = Issue(db, Buyer(db), Doc(old));
        var ex = Assert.ThrowsAny<TaxInvoiceIssuer.IssueRejectedException>(() => issue.GetAwaiter().GetResult());
        Assert.True(TaxInvoiceIssuer.IsLateConfirm(ex));
        Assert.True(ex.ProviderConfirmed);
        Assert.Equal("", db.GetTaxInvoicesByIds([id]).Single().ApprovalNo);

        // A second attempt, with a different buyer number, passes the late acknowledgement object,
        // and the service then returns an approval number.
        var (_, _, again) = Issue(db, Buyer(db, "333-44-55555"), Doc(old), late: new { ack = true, reason = "시험" });
        Assert.NotEmpty(again.GetAwaiter().GetResult());
    }

    [Fact]
    public void AnUnpaidPlanIsNotReadyAndAnIssueIsRefusedByTheService()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "123-45-67890");
        // A ledger with no plan call and no join reports neither allowed nor ready. Issue still
        // records a row, and that row stays unapproved.
        var st = TaxInvoiceIssuer.StatusAsync(db).GetAwaiter().GetResult();
        Assert.False(st.Ready);
        Assert.False(st.Allowed);
        var (id, _, issue) = Issue(db, Buyer(db), Doc(Today));
        Assert.ThrowsAny<TaxInvoiceIssuer.IssueRejectedException>(() => issue.GetAwaiter().GetResult());
        Assert.Equal("", db.GetTaxInvoicesByIds([id]).Single().ApprovalNo);
    }

    [Theory]
    [InlineData(500, "{}", false)]
    [InlineData(409, "{\"detail\":\"중복\"}", false)]
    [InlineData(200, "{\"ok\":true,\"stateCode\":305}", false)]
    [InlineData(400, "{\"detail\":\"공급받는자 사업자번호가 올바르지 않습니다.\"}", true)]
    [InlineData(412, "{\"detail\":\"cert_required: 인증서\"}", true)]
    public void AnIssueReplyIsPendingUnlessItClearlyRefuses(int status, string body, bool rejected)
    {
        // Every reply in the data throws an InvalidOperationException. Only a clear refusal, such
        // as a bad buyer number (400) or a certificate requirement (412), is an
        // IssueRejectedException; a server error, a conflict or a 200 carrying a state code counts
        // as pending.
        var ex = Assert.ThrowsAny<InvalidOperationException>(() => TaxInvoiceIssuer.ParseIssueReply(status, body));
        Assert.Equal(rejected, ex is TaxInvoiceIssuer.IssueRejectedException);
        Assert.Equal(!rejected, ex is TaxInvoiceIssuer.IssuePendingException);
    }

    private static TaxInvoiceRecord Issued(DateTime date) => new(7, date, "매출", "한빛식당", "2223344444", 40000m, 4000m, "발행", "",
        "20260101-41000001-00000001", ItemsJson: TaxInvoiceItems.ToJson([new TaxInvoiceItem(date.ToString("MMdd"), "사과", "", "박스", 4, 10000, 40000, 4000)]),
        MgtKey: "BJ-7");

    [Fact]
    public void AReturnTakesItsShareOfTheLineAndCannotExceedWhatIsLeft()
    {
        var org = Issued(Today.AddDays(-10));
        var (doc, problems) = TaxInvoiceModifyRules.Build(org, 3, Today, Today, [1m]);
        Assert.Empty(problems);
        Assert.Equal((-10000m, -1000m, 1), (doc!.Supply, doc.Tax, doc.Items.Single().OriginalLine));

        // 이미 3개를 반품했으면 남은 것은 1개.
        var first = org with { Id = 8, ModifyCode = 3, SupplyAmount = -30000, TaxAmount = -3000,
            ItemsJson = TaxInvoiceItems.ToJson([doc.Items[0] with { Qty = -3, Supply = -30000, Tax = -3000 }]) };
        // Remaining nets earlier returns against the original. With 3 of 4 already returned,
        // asking for 2 below yields a problem naming 1 as the limit.
        var left = TaxInvoiceModifyRules.Remaining(org, [first]);
        Assert.Equal("", left.Error);
        var (_, over) = TaxInvoiceModifyRules.Build(org, 3, Today, Today, [2m], returnBalance: left);
        Assert.Contains(over, p => p.Contains("반품 가능 수량은 1"));
    }

    [Fact]
    public void TheLastReturnOfALineTakesWhatRoundingLeft()
    {
        var org = Issued(Today.AddDays(-10)) with { SupplyAmount = 10000m, TaxAmount = 1000m,
            ItemsJson = TaxInvoiceItems.ToJson([new TaxInvoiceItem(Today.ToString("MMdd"), "사과", "", "박스", 3, 3333, 10000, 1000)]) };
        var (one, _) = TaxInvoiceModifyRules.Build(org, 3, Today, Today, [1m]);
        var returned = org with { Id = 8, ModifyCode = 3, SupplyAmount = one!.Supply, TaxAmount = one.Tax, ItemsJson = TaxInvoiceItems.ToJson(one.Items) };
        // The line is 3 boxes whose 10000 supply and 1000 tax don't split evenly by three. Two
        // earlier one-box returns are counted, so the third return is the line's last and absorbs
        // the remainder: −3334 and −334.
        var left = TaxInvoiceModifyRules.Remaining(org, [returned, returned with { Id = 9 }]);
        var (last, problems) = TaxInvoiceModifyRules.Build(org, 3, Today, Today, [1m], returnBalance: left);
        Assert.Empty(problems);
        Assert.Equal((-3334m, -334m), (last!.Supply, last.Tax));
    }

    [Fact]
    public void EditingASubIssuerKeepsItsStoredDetails()
    {
        using var t = new SystemTestDb();
        var stored = new IssuerProfile("2223344444", "가나상사", "김가나", Addr: "대전 유성구 1", BizType: "도소매", BizClass: "과일",
            ContactName: "이담당", Email: "ga@example.kr", Tel: "010-1111-2222", Corporation: true, FiscalEndMonth: 9,
            OpenDate: "2020-03-02", Label: "본점");
        using var form = new SubIssuerEditForm(t.Db, stored);
        // Loading the stored profile into the form and building it back must give an equal record,
        // so the edit form loses no field.
        Assert.Equal(stored, form.BuildProfile());
    }

    [Fact]
    public void ModifyReasonsKeepTheirDateRulesAndOnlyIssuedOriginalsCanBeModified()
    {
        var org = Issued(Today.AddDays(-10));
        // 착오 정정(1)은 당초 작성일자로, 전체를 마이너스로.
        var (full, p1) = TaxInvoiceModifyRules.Build(org, 1, org.IssueDate, Today);
        Assert.Empty(p1);
        Assert.Equal((-40000m, -4000m), (full!.Supply, full.Tax));
        Assert.Contains(TaxInvoiceModifyRules.Build(org, 1, Today, Today).Problems, p => p.Contains("당초 작성일자"));
        // 공급가액 변동(2)은 당초보다 앞설 수 없고, 차액의 10%가 세액.
        Assert.Contains(TaxInvoiceModifyRules.Build(org, 2, org.IssueDate.AddDays(-1), Today, delta: -5000).Problems, p => p.Contains("이후여야"));
        var (cut, p2) = TaxInvoiceModifyRules.Build(org, 2, Today, Today, delta: -5000);
        Assert.Empty(p2);
        Assert.Equal((-5000m, -500m), (cut!.Supply, cut.Tax));
        // 장부에만 적은 문서는 수정발행할 수 없다.
        Assert.Contains(TaxInvoiceModifyRules.Build(org with { MgtKey = "" }, 4, Today, Today).Problems, p => p.Contains("전자발행한"));
    }

    [Fact]
    public void ARecurringRuleMakesOneDraftPerMonthOnItsDay()
    {
        using var t = new SystemTestDb();
        var buyer = Buyer(t.Db);
        var rule = new RecurringTaxRule("r1", "", buyer.Name, buyer.BusinessNumber, buyer.Id, 1, "○월 임대료", 500000m);
        RecurringTaxInvoices.Upsert(t.Db, rule);
        // A second RunDue on the same day returns nothing, so a month's draft is made once even if
        // the run repeats.
        var made = RecurringTaxInvoices.RunDue(t.Db, Today, true);
        Assert.Single(made);
        Assert.Empty(RecurringTaxInvoices.RunDue(t.Db, Today, true));
        var draft = RecurringTaxInvoices.PendingDrafts(t.Db).Single();
        // The draft's tax is 10% of 500000, and the ○ in the item template becomes the current
        // month number.
        Assert.Equal(("작성", 500000m, 50000m, Today.Month + "월 임대료"), (draft.Status, draft.SupplyAmount, draft.TaxAmount, TaxInvoiceItems.Parse(draft.ItemsJson).Single().Name));
    }
}
