/*
 * Fills an AppDb with demo partners, products, sales and purchase slips, money records, tax
 * invoices, business documents and inbox items, and returns a text report of what it wrote.
 * Partners and products are first looked up by name, so existing rows are reused instead of added
 * again. Every other kind of row is saved again on each run that gets past the marker check. Seed
 * must run its steps in order, because the partner ids and product records gathered first are what
 * the slip lines are built from. SeedPartnersOnly runs only the partner step and never reads or
 * writes the marker.
 */
namespace JalvaTec;

// 시연용 샘플 데이터를 채운다.
// 생성 완료 표시가 있으면 force 없이는 다시 만들지 않는다.
internal static class SampleDataSeeder
{
    /// <summary>
    /// Settings key whose value "1" means Seed finished; Seed writes it only as its last step.
    /// </summary>
    private const string MarkerKey = "sample_data.seeded";

    // 거래처만 시연용으로 채운다(이미 있으면 건너뜀).
    public static int SeedPartnersOnly(AppDb db) => EnsurePartners(db).added;

    /// <summary>
    /// For each definition, looks for an existing partner with the same name and kind and reuses
    /// its Id; otherwise it saves a new one built with Id 0 and keeps the id SavePartner returns.
    /// Both id lists follow definition order and match their arrays in length, so storeIds[i]
    /// belongs to StoreDefs[i]. The third value counts new rows of both kinds.
    /// </summary>
    static (List<long> stores, List<long> suppliers, int added) EnsurePartners(AppDb db)
    {
        // Partners are read once before any insert, so rows added in this call are not in the
        // list; names within each definition array are all distinct, so nothing is added twice.
        var existing = db.GetPartners();
        var storeIds = new List<long>();
        var supIds = new List<long>();
        int added = 0;
        foreach (var s in StoreDefs)
        {
            // Kind is part of the match, so a store and a supplier with the same name stay
            // separate records.
            var found = existing.FirstOrDefault(p => p.Name == s.name && p.Kind == PartnerKind.Store);
            if (found != null) { storeIds.Add(found.Id); continue; }
            // The registration number is passed before the CEO name, the reverse of the order of
            // fields in the definition tuple.
            storeIds.Add(db.SavePartner(new Partner(0, PartnerKind.Store, s.name, s.reg, s.ceo, s.phone, s.addr, s.memo, true)));
            added++;
        }
        foreach (var s in SupplierDefs)
        {
            var found = existing.FirstOrDefault(p => p.Name == s.name && p.Kind == PartnerKind.Supplier);
            if (found != null) { supIds.Add(found.Id); continue; }
            supIds.Add(db.SavePartner(new Partner(0, PartnerKind.Supplier, s.name, s.reg, s.ceo, s.phone, s.addr, s.memo, true)));
            added++;
        }
        return (storeIds, supIds, added);
    }

    public static string Seed(AppDb db, bool force = false)
    {
        // A missing key reads as "", which is not "1", so a fresh database goes on to seed.
        if (!force && db.GetSetting(MarkerKey, "") == "1")
            return "샘플 데이터가 이미 생성되어 있습니다.\n다시 만들려면: JalvaTec.exe --seed-sample force";

        var report = new System.Text.StringBuilder();

        // 1) 거래처 (매출처/매입처 각각)
        var (storeIds, supIds, storeAdded) = EnsurePartners(db);
        // storeAdded holds the combined count of new stores and suppliers, e.g. 20 on an empty
        // database and 0 on a second forced run.
        report.AppendLine($"거래처: 매출처 {StoreDefs.Length} + 매입처 {SupplierDefs.Length} (신규 {storeAdded})");

        // 2) 품목
        var prodSeeds = new (string Code, string Name, string Origin, string Spec, string Unit, decimal sale, decimal buy)[]
        {
            ("1000310","마늘","국내산(의성)","대","kg",7000m,9000m),
            ("1000311","깐마늘","국내산","1kg","봉",9500m,12000m),
            ("1000320","양파","국내산(성환)","15kg","망",13000m,16000m),
            ("1000321","적양파","국내산","10kg","망",15000m,19000m),
            ("1000239","대파","국내산","1kg","단",1200m,1800m),
            ("1000240","쪽파","국내산","1kg","단",2500m,3500m),
            ("1000410","감자(수미)","국내산(해남)","20kg","박스",28000m,35000m),
            ("1000411","고구마(밤)","국내산","10kg","박스",25000m,32000m),
            ("1000510","청양고추","국내산","10kg","박스",45000m,55000m),
            ("1000511","오이(다다기)","국내산","50입","박스",22000m,28000m),
            ("1000512","애호박","국내산","20입","박스",14000m,18000m),
            ("1000513","깻잎","국내산","100속","박스",18000m,23000m),
            ("1000514","상추(청)","국내산","4kg","박스",16000m,21000m),
            ("1000610","배추","국내산(고랭지)","3입","망",9000m,12500m),
            ("1000611","무","국내산","20kg","박스",11000m,14500m),
            ("1000612","당근(세척)","국내산","10kg","박스",17000m,22000m),
            ("1000710","느타리버섯","국내산","2kg","박스",9000m,12000m),
            ("1000711","팽이버섯","국내산","5입","봉",1500m,2200m),
            ("1000810","사과(부사)","국내산","10kg","박스",38000m,47000m),
            ("1000811","감귤","국내산(제주)","10kg","박스",23000m,30000m),
            ("1000910","달걀(특란)","국내산","30구","판",5800m,7200m),
            ("1000911","두부(부침)","국내산콩","1모","모",1300m,1900m),
        };
        // Products are matched on Name plus Spec, not on Code; a match is reused with its own
        // stored prices and code, not the seed's values.
        var existingProds = db.GetProducts();
        var prodIds = new List<long>();
        // prodRecords stays index-aligned with prodSeeds, which MakeLine relies on when it takes a
        // product index.
        var prodRecords = new List<Product>();
        long prodAdded = 0;
        foreach (var p in prodSeeds)
        {
            var found = existingProds.FirstOrDefault(x => x.Name == p.Name && x.Spec == p.Spec);
            if (found != null) { prodIds.Add(found.Id); prodRecords.Add(found); continue; }
            var rec = new Product(0, p.Code, p.Name, p.Origin, p.Spec, p.Unit, p.sale, p.buy, true);
            long id = db.SaveProduct(rec);
            prodIds.Add(id);
            // rec was built with Id 0, so a copy carrying the saved id is kept for the slip lines.
            prodRecords.Add(rec with { Id = id });
            prodAdded++;
        }
        report.AppendLine($"품목: {prodSeeds.Length}종 (신규 {prodAdded})");

        // 3) 거래 전표 (매출 14건 / 매입 10건, 최근 4주)
        var today = DateTime.Today;
        int txCount = 0;
        // Takes DefaultSalePrice for sales lines and DefaultPurchasePrice otherwise, and sets
        // amount to qty times unit price; e.g. index 0 with qty 2 on a sale gives 2 × 7000 =
        // 14000.
        TransactionLine MakeLine(int productIndex, decimal qty, bool sale)
        {
            var pr = prodRecords[productIndex];
            var unit = sale ? pr.DefaultSalePrice : pr.DefaultPurchasePrice;
            return new TransactionLine(pr.Id, pr.Code, pr.Name, pr.Origin, pr.Spec, pr.Unit, qty, unit, qty * unit);
        }

        // 매출: 매출처를 돌아가며 이틀 간격
        for (int i = 0; i < 14; i++)
        {
            // Ten store ids for fourteen slips: i = 0..9 use each store once, and i = 10..13 wrap
            // back to stores 0..3.
            long cust = storeIds[i % storeIds.Count];
            // Days back are i*2 % 28, giving 0, 2, …, 26; the modulo never wraps for i below 14,
            // so all slips fall within the last four weeks.
            var day = today.AddDays(-(i * 2 % 28));
            var lines = new List<TransactionLine>
            {
                MakeLine((i * 3) % prodSeeds.Length, 2 + i % 4, true),
                MakeLine((i * 3 + 1) % prodSeeds.Length, 1 + i % 3, true),
                MakeLine((i * 3 + 2) % prodSeeds.Length, 3 + i % 5, true)
            };
            // The partner name comes from StoreDefs[i % Length], which matches cust because both
            // arrays have the same length. The note is set only when i % 4 == 0 (i = 0, 4, 8, 12).
            // Product indices wrap modulo 22; e.g. i = 7 uses 21, 0 and 1. For i = 5 they are 15,
            // 16 and 17, each with qty 3.
            db.SaveTransaction(new TransactionDraft(0, day, TransactionKind.Sale, cust,
                $"{(StoreDefs[i % StoreDefs.Length].name)}", i % 4 == 0 ? "정기 납품" : "", lines), null, null, false);
            txCount++;
        }
        // 매입: 매입처를 돌아가며
        for (int i = 0; i < 10; i++)
        {
            long sup = supIds[i % supIds.Count];
            // Purchases sit one day further back: i = 0 is 1 day ago, i = 5 is 16 and i = 9 is 28.
            // Their lines use products i*2 and i*2+5 modulo 22; e.g. i = 9 gives 18 and 1.
            var day = today.AddDays(-(i * 3 % 28) - 1);
            var lines = new List<TransactionLine>
            {
                MakeLine((i * 2) % prodSeeds.Length, 10 + i % 6, false),
                MakeLine((i * 2 + 5) % prodSeeds.Length, 5 + i % 4, false)
            };
            // The note is set on every third slip (i = 0, 3, 6, 9).
            db.SaveTransaction(new TransactionDraft(0, day, TransactionKind.Purchase, sup,
                $"{SupplierDefs[i % SupplierDefs.Length].name}", i % 3 == 0 ? "산지 직송" : "", lines), null, null, false);
            txCount++;
        }
        // txCount always ends at 24 here.
        report.AppendLine($"거래 전표: 매출 14 + 매입 10 = {txCount}건");

        // 4) 입출내역 (비용 / 카드지출 / 은행 입출금 / 수수료)
        var moneySeeds = new (string kind, int daysAgo, string a1, string a2, decimal amt, string m1, string m2)[]
        {
            ("비용", 2, "차량유지비", "성환주유소", 80000m, "카드", "1톤 트럭 주유"),
            ("비용", 6, "소모품비", "다이소 천안점", 23500m, "현금", "포장 비닐/장갑"),
            ("비용", 12, "운반비", "퀵서비스", 30000m, "계좌이체", "긴급 배송"),
            ("비용", 20, "수도광열비", "한국전력", 145200m, "자동이체", "창고 전기료"),
            ("카드지출", 3, "식대", "한솥도시락", 18000m, "법인카드", "직원 점심"),
            ("카드지출", 9, "주유", "GS칼텍스", 70000m, "법인카드", ""),
            ("카드지출", 15, "비품", "쿠팡", 56900m, "법인카드", "전자저울"),
            ("은행입출금", 1, "매출입금", "농가마트 성환점", 1250000m, "입금", "11월 정산"),
            ("은행입출금", 4, "매입대금", "천안농산물공판장", 870000m, "출금", "경매대금"),
            ("은행입출금", 8, "매출입금", "그린급식(주)", 2340000m, "입금", "월말 일괄"),
            ("은행입출금", 16, "급여", "직원 급여", 1800000m, "출금", "11월 급여"),
            ("수수료", 5, "경매수수료", "천안농산물공판장", 61000m, "상계", "7%"),
            ("수수료", 18, "카드수수료", "KB카드", 28400m, "자동이체", ""),
        };
        // Each record is dated daysAgo days before today; the tuple fields are passed in declared
        // order.
        foreach (var m in moneySeeds)
            db.SaveMoneyRecord(new MoneyRecord(0, m.kind, today.AddDays(-m.daysAgo), m.a1, m.a2, m.amt, m.m1, m.m2));
        // The per-kind counts in this line are fixed text; only the total is taken from the array.
        report.AppendLine($"입출내역: 비용 4 / 카드 3 / 은행 4 / 수수료 2 = {moneySeeds.Length}건");

        // 5) 세금계산서 (매출/매입 각각)
        var invoiceSeeds = new (int daysAgo, string kind, string name, string reg, decimal supply, string docType)[]
        {
            (3, "매출", "그린급식(주)", "215-86-77889", 2127273m, "발행"),
            (10, "매출", "농가마트 성환점", "312-81-45678", 1136364m, "발행"),
            (7, "매입", "동방식자재마트", "312-81-30507", 790909m, "수취"),
            (15, "매입", "의성마늘영농조합", "508-86-20406", 636364m, "작성"),
        };
        foreach (var inv in invoiceSeeds)
        {
            // VAT is 10% of supply rounded to whole won with Math.Round's default midpoint-to-even
            // rule; e.g. 790909 → 79090.9 → 79091, and 2127273 → 212727.3 → 212727.
            decimal tax = Math.Round(inv.supply * 0.1m, 0);
            db.SaveTaxInvoice(new TaxInvoiceRecord(0, today.AddDays(-inv.daysAgo), inv.kind, inv.name, inv.reg,
                inv.supply, tax, inv.docType, "샘플", ""), true, null);
        }
        report.AppendLine($"세금계산서: {invoiceSeeds.Length}건");

        // 6) 업무문서 — 주문장 / 발주장 / 견적서 / 영수증
        var docSeeds = new (string kind, int daysAgo, string customer, string summary, decimal total, string status)[]
        {
            ("주문장", 0, "농가마트 성환점", "12/11 납품 주문", 384000m, "작성"),
            ("주문장", 1, "불향중화요리", "양파/마늘 대량 주문", 256000m, "인쇄됨"),
            ("발주장", 2, "천안농산물공판장", "주말 물량 발주", 1120000m, "발송"),
            ("발주장", 5, "강원고랭지채소", "배추 30망 발주", 375000m, "작성"),
            ("견적서", 4, "늘푸른요양원", "12월 급식 식자재 견적", 2850000m, "제출"),
            ("견적서", 9, "호두나무카페", "과일 정기납품 견적", 940000m, "작성"),
            ("영수증", 1, "한솥기사식당", "현금 영수증", 86400m, "발행"),
            ("영수증", 6, "미소분식 두정점", "간이 영수증", 45600m, "발행"),
        };
        foreach (var d in docSeeds)
            db.SaveBusinessDocument(new BusinessDocument(0, d.kind, today.AddDays(-d.daysAgo), d.customer,
                d.summary, d.total, d.status, "샘플"));
        // The count in this message is fixed text, not computed from docSeeds.
        report.AppendLine("업무 문서: 주문장/발주장/견적서/영수증 각 2건");

        // 7) 매입 수신함
        var inboxSeeds = new (int daysAgo, string sender, string file, string status, string detected)[]
        {
            (0, "사장님폰", "receipt_20261211_0830.jpg", "대기", ""),
            (1, "배송기사 김씨", "receipt_20261210_1745.jpg", "처리완료", "동방식자재마트 / 5품목 / 213,400원"),
            (3, "사장님폰", "statement_20261208.jpg", "처리완료", "천안농산물공판장 / 8품목 / 644,000원"),
        };
        // Items are timestamped at 08:00 on a day daysAgo days before today.
        foreach (var s in inboxSeeds)
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, today.AddDays(-s.daysAgo).AddHours(8), s.sender,
                s.file, s.status, s.detected, "샘플", "purchase", "telegram"));
        report.AppendLine($"매입 수신함: {inboxSeeds.Length}건");

        // Written only after all seven steps return, so a run that throws partway leaves the
        // marker unset and the next call seeds again.
        db.SaveSetting(MarkerKey, "1");
        return "샘플 데이터 생성 완료\n\n" + report;
    }

    // 거래처 정의 (이름, 대표, 사업자번호, 전화, 주소, 메모 순)
    static readonly (string name, string ceo, string reg, string phone, string addr, string memo)[] StoreDefs = new[]
    {
        ("농가마트 성환점","박성환","312-81-45678","041-581-1111","충남 천안시 서북구 성환읍 성환1로 10","주 2회 납품"),
        ("한솥기사식당","김순례","312-05-22334","041-552-2222","충남 천안시 동남구 만남로 21","현금 결제"),
        ("청기와손칼국수","이영자","129-14-55667","041-565-3333","충남 천안시 서북구 두정로 55","대파 위주"),
        ("그린급식(주)","최영선","215-86-77889","02-403-4444","서울 송파구 법원로 128","월말 일괄 정산"),
        ("바다회수산","정바다","409-21-33445","041-575-5555","충남 아산시 온천대로 88","야채 소량"),
        ("미소분식 두정점","한미소","312-25-66778","041-577-6666","충남 천안시 서북구 두정중10길 7",""),
        ("호두나무카페","조은별","312-86-99001","041-555-7777","충남 천안시 동남구 병천면 아우내순대길 12","과일 위주"),
        ("늘푸른요양원","서순자","312-82-11223","041-578-8888","충남 천안시 서북구 백석로 200","급식 식자재"),
        ("천안중앙시장 야채코너","오시장","312-09-44556","010-2222-3333","충남 천안시 동남구 중앙시장길 33","새벽 픽업"),
        ("불향중화요리","왕대인","312-17-88990","041-561-9999","충남 천안시 서북구 불당25로 146","양파/마늘 대량"),
    };

    // 공급처(매입처) 정의
    static readonly (string name, string ceo, string reg, string phone, string addr, string memo)[] SupplierDefs = new[]
    {
        ("천안농산물공판장","농협공판","312-82-00112","041-558-0001","충남 천안시 동남구 농수산물시장 1","경매 수수료 7%"),
        ("가락동중도매 김씨상회","김중도","215-09-10203","02-3435-0002","서울 송파구 양재대로 932","과일 전문"),
        ("성환양파농가 이씨","이양파","","010-3333-0003","충남 천안시 서북구 성환읍","산지 직거래"),
        ("의성마늘영농조합","박의성","508-86-20406","054-833-0004","경북 의성군 의성읍 충효로 88","6월~8월 햇마늘"),
        ("동방식자재마트","김공급","312-81-30507","041-579-0005","충남 천안시 서북구 백석공단1로 20","공산품 위주"),
        ("새벽버섯농장","한버섯","312-90-40608","010-4444-0006","충남 아산시 배방읍","느타리/팽이"),
        ("호남감자산지유통","정감자","408-81-50709","061-532-0007","전남 해남군 해남읍","봄감자 계약재배"),
        ("제주감귤직송","고제주","616-81-60810","064-722-0008","제주 서귀포시 남원읍","10월~2월"),
        ("강원고랭지채소","최고랭","223-81-70911","033-655-0009","강원 평창군 대관령면","여름 배추/무"),
        ("우리계란유통","양계란","312-86-81012","041-574-0010","충남 천안시 동남구 수신면","특란 일 200판"),
    };
}
