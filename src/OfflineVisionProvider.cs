/*
 * Produces fake scan results without any network call, repeatable for the same file name or text.
 * ScanAsync seeds a Random from the file name and returns early for money-helper and business-card
 * purposes. For inbox-auto it routes by file-name keywords to a business card, a deposit, an order
 * or a receipt, then builds lines from active products in the database. ScanTextAsync seeds from
 * the first 40 characters, returns a deposit for inbox-auto text that mentions deposit or
 * transfer, and otherwise parses each line into a name and a quantity. Both return
 * already-completed tasks.
 */
namespace JalvaTec;

/// <summary>
/// 오프라인 모의 공급자 (문서 27.7.3). 파일명으로 장면을 고르고, 품목은 실제 품목 마스터에서 뽑아 만든다(문서 27.9.12).
/// 파일명이 실제 영수증·명함·입금과 달라도 흐름 검증이 되도록 데이터는 항상 현실적으로 채운다.
/// </summary>
internal sealed class OfflineVisionProvider : IAiVisionProvider
{
    public string Name => "offline";
    public bool IsPaid => false;

    public Task<GeminiScanResult> ScanAsync(AppDb db, string imagePath, AiScanPurpose purpose)
    {
        // 파일 이름으로 시드를 만들어 같은 파일은 늘 같은 결과를 낸다
        var seed = 17; foreach (var ch in Path.GetFileName(imagePath)) unchecked { seed = seed * 31 + ch; }
        // The seed is 17, then seed*31+char for each character, with wraparound; for example, the
        // name "a" gives 17*31+97 = 624, and the same name always gives the same draws.
        var rng = new Random(Math.Abs(seed));

        // Money-helper and business-card purposes return before any draws, so their output never
        // depends on the seed.
        if (purpose == AiScanPurpose.MoneyHelper)
            return Task.FromResult(new GeminiScanResult { SceneType = "other" });
        if (purpose == AiScanPurpose.BusinessCard)
            return Task.FromResult(MockPersonCard());

        // 받은 자료함 자동: 파일명으로 장면을 고른다(명함·입금·주문, 그 밖은 영수증)(문서 24.2.3).
        if (purpose == AiScanPurpose.InboxAuto)
        {
            var name = Path.GetFileName(imagePath).ToLowerInvariant();
            // Keywords are checked in the order card, deposit, order; a name that matches several
            // takes the first match, and any other name becomes a purchase receipt.
            if (name.Contains("명함") || name.Contains("card") || name.Contains("사업자"))
                return Task.FromResult(MockBusinessCard(rng));
            if (name.Contains("입금") || name.Contains("deposit"))
                return Task.FromResult(MockDeposit(db, rng));
            // The rewritten purpose then drives the scene type, the partner pool and the line
            // count below.
            purpose = name.Contains("주문") || name.Contains("order") ? AiScanPurpose.SaleOrder : AiScanPurpose.PurchaseReceipt;
        }

        // Only active products feed the lines; with none, each line gets a numbered placeholder
        // name.
        var products = db.GetProducts().Where(p => p.IsActive).ToList();
        var res = new GeminiScanResult
        {
            Date = DateTime.Today.ToString("yyyy-MM-dd"),
            SceneType = purpose switch
            {
                AiScanPurpose.ProducePhoto => "produce",
                AiScanPurpose.PosProduct => "product",
                AiScanPurpose.SaleOrder => "order",
                _ => "receipt"
            }
        };
        if (purpose is AiScanPurpose.PurchaseReceipt or AiScanPurpose.SaleOrder)
        {
            // Sale orders draw from store partners and receipts from suppliers, after
            // PartnerEntryFilter.ForNewEntry; an empty pool gives a fixed mock name, and other
            // purposes leave the partner unset.
            var pool = PartnerEntryFilter.ForNewEntry(
                db.GetPartners(purpose == AiScanPurpose.SaleOrder ? PartnerKind.Store : PartnerKind.Supplier));
            res.PartnerName = pool.Count > 0 ? pool[rng.Next(pool.Count)].Name : "모의 거래처";
        }

        // rng.Next(3) is 0–2 and rng.Next(4) is 0–3, so product scans get 1–3 lines and the others
        // 2–5.
        var lines = purpose == AiScanPurpose.PosProduct ? 1 + rng.Next(3) : 2 + rng.Next(4);
        for (var i = 0; i < lines; i++)
        {
            var p = products.Count > 0 ? products[rng.Next(products.Count)] : null;
            // Quantity is 1–20 for produce photos and 1–10 otherwise.
            var qty = purpose == AiScanPurpose.ProducePhoto ? 1 + rng.Next(20) : 1 + rng.Next(10);
            // Produce photos always price at 0, so their amounts and total are 0; others use the
            // product's default purchase price when it is positive, else 1,000 to 30,000 in steps
            // of 1,000.
            var price = purpose == AiScanPurpose.ProducePhoto
                ? 0m
                : (p is { DefaultPurchasePrice: > 0 } ? p.DefaultPurchasePrice : (decimal)(1000 * (1 + rng.Next(30))));
            // 첫 줄만 신뢰도를 의도적으로 낮춰 확인 필요 표시를 실감나게 한다
            var conf = i == 0 && lines > 1 ? 0.45 + rng.NextDouble() * 0.2 : 0.75 + rng.NextDouble() * 0.23;
            // Confidence is rounded to two places, e.g. the first of several lines falls between
            // 0.45 and 0.65 and the rest between 0.75 and 0.98; the product fields fall back to
            // placeholders when no product was drawn.
            var line = new GeminiScanLine
            {
                Name = p?.Name ?? $"모의품목{i + 1}",
                Origin = p?.Origin ?? "국내산",
                Spec = p?.Spec ?? (purpose == AiScanPurpose.ProducePhoto ? "10kg" : ""),
                Unit = p?.Unit ?? "박스",
                Quantity = qty,
                UnitPrice = price,
                Amount = qty * price,
                Confidence = Math.Round(conf, 2),
                Memo = "오프라인 모의"
            };
            // Product scans add an expiry 30–209 days ahead, a manufacture date 0–59 days back, a
            // five-digit lot and a barcode of 880 followed by ten zero-padded digits.
            if (purpose == AiScanPurpose.PosProduct)
            {
                line.ExpiryDate = DateTime.Today.AddDays(30 + rng.Next(180)).ToString("yyyy-MM-dd");
                line.MfgDate = DateTime.Today.AddDays(-rng.Next(60)).ToString("yyyy-MM-dd");
                line.LotNo = $"L{rng.Next(100000):00000}";
                line.Barcode = $"880{rng.Next(1000000000):0000000000}";
            }
            res.Items.Add(line);
        }
        // The total is the sum of the line amounts, so it always agrees with the lines.
        res.TotalAmount = res.Items.Sum(x => x.Amount);
        return Task.FromResult(res);
    }

    public Task<GeminiScanResult> ScanTextAsync(AppDb db, string text, AiScanPurpose purpose)
    {
        // Only the first 40 characters seed the generator, so texts sharing that prefix get the
        // same confidences.
        var seed = 17; foreach (var ch in text.Length > 40 ? text[..40] : text) unchecked { seed = seed * 31 + ch; }
        var rng = new Random(Math.Abs(seed));
        if (purpose == AiScanPurpose.MoneyHelper)
            return Task.FromResult(new GeminiScanResult { SceneType = "other" });
        // 텍스트에 '입금' 신호가 있으면 입금 응답을 돌려준다(받은 자료함 자동 분류 시험 — 문서 24.2.3)
        var low = text.ToLowerInvariant();
        // Deposit detection applies only to inbox-auto; other purposes still parse such text as
        // order lines.
        if (purpose == AiScanPurpose.InboxAuto && (low.Contains("입금") || low.Contains("이체")))
            return Task.FromResult(MockDeposit(db, rng));
        // 줄 단위로 '품목명 수량단위' 형태를 읽고, 맞지 않는 줄은 줄 전체를 품목명으로 둔다
        var res = new GeminiScanResult { Date = DateTime.Today.ToString("yyyy-MM-dd"), SceneType = "order" };
        // The split is on \n only; a trailing \r is removed by Trim below.
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var ln = raw.Trim().TrimStart('ㄴ', '-', '·', '*', ' ');
            if (ln.Length == 0) continue;
            // Takes a shortest-possible name, an integer or decimal quantity, optional unit
            // characters and an optional closing parenthesis at the end; for example, "apple 3kg"
            // gives name apple and quantity 3, while a line with no trailing number becomes the
            // whole name with quantity 1.
            var m = System.Text.RegularExpressions.Regex.Match(ln, @"^(.+?)[\s(]*(\d+(?:\.\d+)?)\s*[개봉박스판팩모단kg]*\)?$");
            res.Items.Add(new GeminiScanLine
            {
                Name = m.Success ? m.Groups[1].Value.Trim().TrimEnd('(', ' ') : ln,
                Quantity = m.Success && decimal.TryParse(m.Groups[2].Value, out var q) ? q : 1,
                Unit = "개",
                Confidence = Math.Round(0.7 + rng.NextDouble() * 0.28, 2),
                Memo = "오프라인 모의(텍스트)"
            });
        }
        return Task.FromResult(res);
    }

    /// <summary>
    /// Only the registration number and phone vary with the seed; for example, the registration
    /// parts fall in 100–999, 10–99 and 10000–99999.
    /// </summary>
    private static GeminiScanResult MockBusinessCard(Random rng) => new()
    {
        SceneType = "business_card",
        PartnerName = "모의상사",
        BizNo = $"{100 + rng.Next(900)}-{10 + rng.Next(90)}-{10000 + rng.Next(90000)}",
        Representative = "홍길동",
        Address = "서울특별시 송파구 가락동 600",
        Phone = $"010-{1000 + rng.Next(9000)}-{1000 + rng.Next(9000)}",
        Email = "mock@example.com",
        BizType = "도소매",
        BizItem = "농산물",
        Date = DateTime.Today.ToString("yyyy-MM-dd")
    };

    /// <summary>개인(사원) 명함 모의 스캔: 명함 틀 찾기 시험을 위해 bbox도 채운다(문서 27.18.1 3단계).</summary>
    private static GeminiScanResult MockPersonCard() => new()
    {
        SceneType = "business_card",
        PartnerName = "모의상사",
        PersonName = "홍길동",
        Title = "영업팀장",
        Phone = "02-123-4567",
        Mobile = "010-1234-5678",
        Fax = "02-123-4568",
        Email = "mock@example.com",
        Address = "서울특별시 송파구 가락동 600",
        CardBox = System.Text.Json.JsonSerializer.SerializeToElement(new[] { 100, 200, 900, 200, 900, 700, 100, 700 })
    };

    /// <summary>
    /// Picks a store partner, or a fixed mock name when there is none; the amount is 10,000 to
    /// 1,000,000 in steps of 10,000.
    /// </summary>
    private static GeminiScanResult MockDeposit(AppDb db, Random rng)
    {
        var stores = PartnerEntryFilter.ForNewEntry(db.GetPartners(PartnerKind.Store));
        return new GeminiScanResult
        {
            SceneType = "deposit",
            PartnerName = stores.Count > 0 ? stores[rng.Next(stores.Count)].Name : "모의입금자",
            TotalAmount = 10000 * (1 + rng.Next(100)),
            Date = DateTime.Today.ToString("yyyy-MM-dd")
        };
    }
}
