/*
 * Run builds sample purchase and sale records from exported purchase TSV files, an optional OCR
 * match list, the names of receipt PDF folders and a legacy MDB sales source. It picks a capped
 * number of records per month in a repeatable hash order. When apply is true it writes them
 * through AppDb as tagged transactions, then adds monthly settlement payments and one month-end
 * tax invoice per month. Before that writing starts, two repair passes on separate SQLite
 * connections merge or rename tagged partners and remove duplicate tagged payments. Every run
 * writes a JSON report beside the database, and AuditDatabase reads the tagged rows back by their
 * RunTag prefix.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 원본 DB와 영수증을 대조해 만든 2026-07-12 시뮬레이션 거래를 주입/감사한다.
/// 실제 프로그램과 동일한 AppDb/서비스 계층을 사용하며, 이 클래스는 데이터 입력 전용이다.
/// [실데이터시뮬레이션 20260712] 표식으로 운영 원거래와 구분한다.
/// </summary>
internal static class RealBusinessSimulation
{
    /// <summary>
    /// The SQL here matches this prefix with LIKE 'tag%', so a record counts as simulated only when
    /// its memo or notes start with it. The same literal is also written inline in the sale memo,
    /// the tax invoice memo and several SQL parameters, and all of these spellings have to stay
    /// identical for the filters to match.
    /// </summary>
    internal const string RunTag = "[실데이터시뮬레이션 20260712]";
    /// <summary>
    /// Each source name is passed to the SaveImported calls together with a per-record key.
    /// PaymentSource is also the source whose import_source_refs rows RepairSimulationArtifacts
    /// deletes and rebuilds.
    /// </summary>
    private const string PurchaseSource = "simulation:receipt-purchase:20260712";
    private const string SaleSource = "simulation:narasarang-sale:20260712";
    private const string PaymentSource = "simulation:payments:20260712";

    /// <summary>
    /// With apply false, all reading, selection and the report still happen, but no table is
    /// written. A missing export file or MDB throws FileNotFoundException before any work, while
    /// matched.tsv is optional.
    /// </summary>
    public static Result Run(string dbPath, string receiptRoot, string mdbPath, bool apply)
    {
        var warnings = new List<string>();
        var exportDir = Path.Combine(receiptRoot, "스캐너학습용", "스캐너학습용", "db_export");
        var workDir = Path.Combine(receiptRoot, "스캐너학습용", "스캐너학습용", "work_output");
        RequireFile(Path.Combine(exportDir, "purchase_with_supplier.tsv"));
        RequireFile(Path.Combine(exportDir, "purdetail_with_goods.tsv"));
        RequireFile(Path.Combine(exportDir, "goods.tsv"));
        RequireFile(mdbPath);
        // Takes the name of each folder that directly holds a PDF and normalizes it with Norm.
        // Names shorter than two characters are dropped, because HasReceiptSupplier does substring
        // matching and a one-character name would match far too many suppliers.
        var receiptFolders = Directory.EnumerateFiles(receiptRoot, "*.pdf", SearchOption.AllDirectories)
            .Select(x => Path.GetFileName(Path.GetDirectoryName(x)) ?? "")
            .Where(x => x.Length > 0).Select(Norm).Where(x => x.Length >= 2).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var matched = ReadMatched(Path.Combine(workDir, "matched.tsv"));
        // Keeps only headers inside a fixed date window that have a positive total and a non-blank
        // supplier name.
        var purchases = ReadPurchaseHeaders(Path.Combine(exportDir, "purchase_with_supplier.tsv"))
            .Where(x => x.Date >= new DateTime(2024,1,1) && x.Date < new DateTime(2026,8,1) && x.Total > 0 && x.SupplierName.Trim().Length > 0).ToList();
        var selected = new Dictionary<string, List<PurchaseHeader>>();
        // Within each month, candidates with an OCR match sort first (descending on a bool puts
        // true first), then suppliers that have a receipt folder, then a repeatable hash order. At
        // most 260 candidates per month go on to the detail stage.
        foreach (var month in Months(new DateTime(2024,1,1), new DateTime(2026,7,1)))
        {
            var key = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var picks = purchases.Where(x => x.Date.Year==month.Year && x.Date.Month==month.Month)
                .OrderByDescending(x => matched.ContainsKey(x.Code)).ThenByDescending(x => HasReceiptSupplier(x.SupplierName, receiptFolders))
                .ThenBy(x => StableOrder(x.Code)).Take(260).ToList();
            selected[key] = picks;
        }
        // Only lines and goods belonging to these candidate codes are loaded, which keeps the
        // large detail and goods files out of memory.
        var allHeaders = selected.Values.SelectMany(x=>x).Select(x=>x.Code).ToHashSet(StringComparer.Ordinal);
        var details = ReadPurchaseDetails(Path.Combine(exportDir, "purdetail_with_goods.tsv"), allHeaders);
        var goodsCodes = details.Values.SelectMany(x=>x).Select(x=>x.GoodsCode).ToHashSet(StringComparer.Ordinal);
        var goods = ReadGoods(Path.Combine(exportDir, "goods.tsv"), goodsCodes);
        var actualPurchases = new List<(PurchaseHeader Header, List<PurchaseDetail> Lines, string? OcrMemo)>();
        foreach (var (month, headers) in selected)
        {
            foreach (var h in headers)
            {
                // A candidate is kept only if it has detail lines with a name, a non-zero quantity
                // and a non-zero amount, and those lines have a positive sum. Its header total
                // must also lie within 65% to 135% of that sum: a total of 10,000 against lines of
                // 8,000 gives 1.25 and passes, while lines of 7,000 give about 1.43 and the
                // candidate is skipped.
                if (!details.TryGetValue(h.Code, out var lines)) continue;
                var clean = lines.Where(x => x.Name.Trim().Length > 0 && x.Quantity != 0 && x.Amount != 0).ToList();
                if (clean.Count == 0) continue;
                var rowTotal = clean.Sum(x => x.Amount);
                if (rowTotal <= 0) continue;
                var ratio = h.Total / rowTotal;
                if (ratio < .65M || ratio > 1.35M) continue;
                var ocr = matched.TryGetValue(h.Code, out var memo) ? memo : null;
                // Without an OCR match, the supplier must still match a receipt folder name.
                if (ocr == null && !HasReceiptSupplier(h.SupplierName, receiptFolders)) continue;
                // Reconcile moves any difference onto the last line, so the stored lines add up to
                // the header total.
                actualPurchases.Add((h, Reconcile(clean, h.Total), ocr));
                // Stops a month at 40 accepted purchases. The count rescans the whole list,
                // matching on the month string of the header date.
                if (actualPurchases.Count(x => x.Header.Date.ToString("yyyy-MM")==month) >= 40) break;
            }
            var count = actualPurchases.Count(x => x.Header.Date.ToString("yyyy-MM")==month);
            if (count < 40) warnings.Add($"{month} 매입은 안전 조건을 통과한 {count}건만 선정(요청 40건)");
        }
        using var legacy = new NarasarangMdbSource(mdbPath);
        // The sale window ends at the legacy data's latest date, or today when the summary has
        // none. It starts 35 months before the first of that month, so Months yields 36 months: a
        // latest date of 15 March in year Y gives to = 1 March Y and saleFrom = 1 April Y-3.
        var maxDate = legacy.ReadSummary().MaxDate?.Date ?? DateTime.Today;
        var to = new DateTime(maxDate.Year, maxDate.Month, 1);
        var saleFrom = to.AddMonths(-35);
        // When product or store codes repeat, only the first row per code is kept.
        var products = legacy.GetProducts().GroupBy(x => x.Code).ToDictionary(x => x.Key, x => x.First());
        var partnersLegacy = legacy.GetStores().GroupBy(x => x.SourceCode).ToDictionary(x => x.Key, x => x.First());
        // Partner names are cleaned before grouping, so a trailing phone number or date does not
        // split one partner into several keys for lookups and sums.
        var sales = legacy.GetSales(saleFrom, maxDate).Select(x=>x with { PartnerName = CleanPartnerName(x.PartnerName) }).ToList();
        var voucherGroups = sales.GroupBy(x => $"{x.Date:yyyyMMdd}\u0001{x.PartnerCode}\u0001{x.Serial}").Select(g=>g.ToList()).Where(g=>g.Count>0 && g.Sum(x=>x.Amount)>0).ToList();
        var actualSales = new List<List<LegacyTxRow>>();
        foreach (var month in Months(saleFrom, to))
        {
            // Takes up to 30 vouchers per month in hash order. Given the same source data, every
            // run picks the same vouchers.
            var picks = voucherGroups.Where(g=>g[0].Date.Year==month.Year && g[0].Date.Month==month.Month)
                .OrderBy(g=>StableOrder(g[0].PartnerCode+"|"+g[0].Serial+"|"+g[0].Date.ToString("O"))).Take(30).ToList();
            actualSales.AddRange(picks);
            if (picks.Count < 30) warnings.Add($"{month:yyyy-MM} 매출 원본 전표가 {picks.Count}건뿐임(요청 30건)");
        }
        // These report totals are computed before the apply branch, so a dry run reports the same
        // figures an applied run would.
        var purchaseCounts = actualPurchases.GroupBy(x=>x.Header.Date.ToString("yyyy-MM")).ToDictionary(x=>x.Key,x=>x.Count());
        var saleCounts = actualSales.GroupBy(x=>x[0].Date.ToString("yyyy-MM")).ToDictionary(x=>x.Key,x=>x.Count());
        var purchaseAmounts = actualPurchases.GroupBy(x=>x.Header.SupplierName).ToDictionary(x=>x.Key,x=>x.Sum(y=>y.Header.Total));
        var saleAmounts = actualSales.GroupBy(x=>x[0].PartnerName).ToDictionary(x=>x.Key,x=>x.Sum(y=>y.Sum(z=>z.Amount)));
        int inserted=0, inputSales=0, createdPartners=0, createdProducts=0, paymentInserted=0, taxInserted=0;
        if (apply)
        {
            var db = new AppDb(dbPath);
            // Both repairs run before the caches below are built, so the caches already see merged
            // or renamed partners.
            RepairSimulationPartnerNames(dbPath);
            RepairSimulationArtifacts(dbPath);
            // Cache keys are the kind plus the normalized name. EnsurePartner adds every partner
            // it creates, so later purchases, sales and SaveSettlements find partners created
            // earlier in this run.
            var partnerCache = db.GetPartners().GroupBy(x=>PartnerKey(x.Kind,x.Name)).ToDictionary(x=>x.Key,x=>x.First(),StringComparer.OrdinalIgnoreCase);
            var productCache = db.GetProducts().GroupBy(ProductKey).ToDictionary(x=>x.Key,x=>x.First(),StringComparer.OrdinalIgnoreCase);
            foreach (var purchase in actualPurchases)
            {
                var header=purchase.Header;
                // Rereads supplier.tsv from the start for every purchase. A null result leaves the
                // new partner's contact fields empty.
                var supplierMeta = ReadSupplierMeta(exportDir, header.SupplierCode);
                var supplierId=EnsurePartner(db,partnerCache,PartnerKind.Supplier,header.SupplierName,header.BusinessNumber,supplierMeta,ref createdPartners);
                var lines=new List<TransactionLine>();
                foreach (var d in purchase.Lines)
                {
                    goods.TryGetValue(d.GoodsCode, out var g);
                    // Prefers the goods master name and falls back to the detail line name when
                    // the goods row is missing or blank.
                    var name=Clean(g?.Name).Length>0?Clean(g.Name):Clean(d.Name);
                    var spec=LegacyNormalize.Spec(Clean(g?.Spec));
                    // An empty normalized unit becomes "개", so every line and product key has a
                    // unit.
                    var unit=LegacyNormalize.Unit(Clean(d.Unit)); if (unit.Length==0) unit="개";
                    // The detail unit price becomes the new product's purchase price. The sale
                    // price keeps its default of zero.
                    var pid=EnsureProduct(db,productCache,name,"",spec,unit,d.UnitPrice,g?.Taxable??false,ref createdProducts,header.SupplierName);
                    lines.Add(new TransactionLine(pid,"",name,"",spec,unit,d.Quantity,d.UnitPrice,d.Amount,Clean(d.Memo),"",0,0,0,"",0,"",""));
                }
                // The memo records whether the purchase came from an OCR/POS match or from a
                // folder-plus-detail check, and keeps the legacy purchase code.
                var ocr=purchase.OcrMemo==null?"영수증 업체폴더+POS 상세 대조":"OCR/POS 일치 영수증: "+purchase.OcrMemo;
                var draft=new TransactionDraft(0,header.Date,TransactionKind.Purchase,supplierId,header.SupplierName,$"{RunTag} {ocr} · 원본매입 {header.Code}",lines);
                // The legacy purchase code is the source key. A purchase counts as inserted only
                // when the out flag is true.
                db.SaveImportedTransaction(draft,PurchaseSource,header.Code,out var inserted0); if(inserted0) inserted++;
            }
            foreach (var rows in actualSales)
            {
                var first=rows[0];
                partnersLegacy.TryGetValue(first.PartnerCode, out var storeMeta);
                // When the store code is not in the legacy store list, storeMeta is null and the
                // partner is created with an empty business number and no contact data.
                var partnerId=EnsurePartner(db,partnerCache,PartnerKind.Store,first.PartnerName,storeMeta?.BusinessNumber??"",storeMeta,ref createdPartners);
                var lines=new List<TransactionLine>();
                // Rows with a blank product name or zero quantity are skipped. A zero amount is
                // rebuilt from quantity times unit price, so 3 × 1,200 gives 3,600.
                foreach (var row in rows.Where(x=>x.ProductName.Trim().Length>0 && x.Quantity!=0))
                {
                    products.TryGetValue(row.ProductCode, out var p);
                    var name=Clean(p?.Name).Length>0?Clean(p.Name):Clean(row.ProductName);
                    var origin=LegacyNormalize.Origin(Clean(row.Origin));
                    var spec=LegacyNormalize.Spec(Clean(row.Spec));
                    var unit=LegacyNormalize.Unit(Clean(row.Unit)); if (unit.Length==0) unit="개";
                    // The sale price prefers the product master's SalePrice and falls back to the
                    // row's unit price.
                    var pid=EnsureProduct(db,productCache,name,origin,spec,unit,p?.PurchasePrice??0,p?.IsTaxable??false,ref createdProducts,first.PartnerName, p?.SalePrice ?? row.UnitPrice);
                    var amount=row.Amount!=0?row.Amount:row.Quantity*row.UnitPrice;
                    lines.Add(new TransactionLine(pid,"",name,origin,spec,unit,row.Quantity,row.UnitPrice,amount,Clean(row.Memo),"",0,0,0,"",0,"",""));
                }
                // The store partner has already been ensured before this check, so it exists even
                // if its voucher ends up with no lines.
                if (lines.Count==0) continue;
                // The key adds a hash of the line names and amounts to the date, partner code and
                // serial. A voucher whose lines differ therefore gets a different key.
                var serial=$"{first.Date:yyyyMMdd}|{first.PartnerCode}|{first.Serial}|{StableOrder(string.Join('|',lines.Select(x=>x.ProductName+x.Amount)))}";
                var draft=new TransactionDraft(0,first.Date,TransactionKind.Sale,partnerId,first.PartnerName,"[실데이터시뮬레이션 20260712] 판매틀 일일 거래명세서 · 원본 "+first.Serial,lines);
                db.SaveImportedTransaction(draft,SaleSource,serial,out var inserted0); if(inserted0) inputSales++;
            }
            // Payments are summed per partner and month, and each purchase or sale group becomes
            // one payment. The key format kind|partnerId|month must match what
            // RepairSimulationArtifacts rebuilds.
            paymentInserted += SaveSettlements(db,partnerCache,actualPurchases.Select(x=>(PartnerKind.Supplier,x.Header.SupplierName,x.Header.Date,x.Header.Total)),"지급");
            paymentInserted += SaveSettlements(db,partnerCache,actualSales.Select(x=>(PartnerKind.Store,x[0].PartnerName,x[0].Date,x.Sum(y=>y.Amount))),"수금");
            foreach (var month in actualSales.GroupBy(x=>x[0].Date.ToString("yyyy-MM")))
            {
                // Picks the store with the largest summed sale amount in each month and issues one
                // invoice for it.
                var top=month.GroupBy(x=>x[0].PartnerName).OrderByDescending(x=>x.Sum(g=>g.Sum(y=>y.Amount))).FirstOrDefault();
                if (top==null) continue;
                var supply=Math.Round(top.Sum(g=>g.Sum(y=>y.Amount)),0);
                if (supply<=0) continue;
                var y=month.First()[0].Date.Year; var m=month.First()[0].Date.Month;
                // The invoice is dated on the last day of the voucher month.
                var issue=new DateTime(y,m,DateTime.DaysInMonth(y,month.First()[0].Date.Month));
                // The number comes from the month and the name hash as eight hex digits, so a
                // rerun produces the same number and TaxInvoiceExists can catch it.
                var nts=$"SIM-{issue:yyyyMM}-{StableOrder(top.Key):X8}";
                // The business number comes from the first legacy store whose normalized name
                // matches, or is empty when none does.
                var biz=partnersLegacy.Values.FirstOrDefault(x=>Norm(x.Name)==Norm(top.Key))?.BusinessNumber??"";
                // The supply amount is treated as including VAT. 110,000 splits into 100,000 plus
                // 10,000, and 100,001 gives round(90,910.09) = 90,910 plus 9,091.
                var tax=Math.Round(supply/1.1M,0); var vat=supply-tax;
                if (!db.TaxInvoiceExists(nts, issue, "매출", biz, tax))
                {
                    db.SaveTaxInvoice(new TaxInvoiceRecord(0,issue,"매출",top.Key,biz,tax,vat,"발행","[실데이터시뮬레이션 20260712] 월말 세금계산서 표본",nts,false,false,"","청구","과세","",0,0,"","","",""),false);
                    taxInserted++;
                }
            }
        }
        // The report goes to a backups folder beside the database, or under AppPaths.DataDir when
        // dbPath has no directory part. The folder is created when missing.
        var report=Path.Combine(Path.GetDirectoryName(dbPath)??AppPaths.DataDir,"backups");Directory.CreateDirectory(report);
        var reportPath=Path.Combine(report,$"real_business_simulation_{(apply?"applied":"dryrun")}_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        // The purchase range is DateTime.MinValue at both ends when no purchase was selected.
        var result=new Result(apply,actualPurchases.Count==0?DateTime.MinValue:actualPurchases.Min(x=>x.Header.Date),actualPurchases.Count==0?DateTime.MinValue:actualPurchases.Max(x=>x.Header.Date),saleFrom,maxDate,actualPurchases.Count,inserted,actualSales.Count,inputSales,createdPartners,createdProducts,paymentInserted,taxInserted,purchaseCounts,saleCounts,purchaseAmounts,saleAmounts,warnings,reportPath);
        File.WriteAllText(reportPath,JsonSerializer.Serialize(result,new JsonSerializerOptions{WriteIndented=true}),Encoding.UTF8);
        return result;
    }

    /// <summary>
    /// Every figure is read with the RunTag prefix filter, so untagged data is never counted.
    /// InvalidLines uses the same condition RepairSimulationArtifacts deletes on, and
    /// OrphanProductLines counts tagged lines with no product.
    /// </summary>
    public static Audit AuditDatabase(string dbPath)
    {
        using var db=new Microsoft.Data.Sqlite.SqliteConnection("Data Source="+dbPath+";Mode=ReadOnly");db.Open();
        var tag="[실데이터시뮬레이션 20260712]%";
        return new Audit(
            Count(db,"select count(*) from transactions where memo like @tag",("@tag",tag)),
            Count(db,"select count(*) from transactions where kind='Purchase' and memo like @tag",("@tag",tag)),
            Count(db,"select count(*) from transactions where kind='Sale' and memo like @tag",("@tag",tag)),
            Count(db,"select count(*) from payments where memo like @tag",("@tag",tag)),
            Count(db,"select count(*) from tax_invoices where memo like @tag",("@tag",tag)),
            Count(db,"select count(*) from partners where notes like @tag",("@tag",tag)),
            Count(db,"select count(distinct ti.product_id) from transaction_items ti join transactions t on t.id=ti.transaction_id where t.memo like @tag and ti.product_id is not null",("@tag",tag)),
            Count(db,"select count(*) from transaction_items ti join transactions t on t.id=ti.transaction_id where t.memo like @tag and ti.product_id is null",("@tag",tag)),
            Count(db,"select count(*) from transaction_items ti join transactions t on t.id=ti.transaction_id where t.memo like @tag and (trim(ti.product_name)='' or ti.quantity=0 or ti.amount=0)",("@tag",tag)),
            Monthly(db,"Purchase"),Monthly(db,"Sale"),
            DecimalScalar(db,"select coalesce(sum(ti.amount),0) from transaction_items ti join transactions t on t.id=ti.transaction_id where t.kind='Purchase' and t.memo like @tag",("@tag",tag)),
            DecimalScalar(db,"select coalesce(sum(ti.amount),0) from transaction_items ti join transactions t on t.id=ti.transaction_id where t.kind='Sale' and t.memo like @tag",("@tag",tag)));
    }

    /// <summary>
    /// For each tagged partner whose cleaned name differs, an existing partner of the same kind
    /// with the same normalized name takes over its transactions and payments, and the tagged row
    /// is deleted. Otherwise the tagged row is renamed. Each partner is handled in its own
    /// transaction, and the in-memory active list is updated so later partners in the loop see
    /// earlier merges and renames.
    /// </summary>
    private static void RepairSimulationPartnerNames(string dbPath)
    {
        using var db=new Microsoft.Data.Sqlite.SqliteConnection("Data Source="+dbPath);db.Open();
        var partners=new List<(long Id,string Kind,string Name)>();
        using (var command=db.CreateCommand())
        {
            command.CommandText="select id, kind, name from partners where notes like @tag";
            command.Parameters.AddWithValue("@tag","[실데이터시뮬레이션 20260712]%");
            using var reader=command.ExecuteReader();
            while(reader.Read()) partners.Add((reader.GetInt64(0),reader.GetString(1),reader.GetString(2)));
        }
        var active=new List<(long Id,string Kind,string Name)>();
        using (var command=db.CreateCommand())
        {
            command.CommandText="select id, kind, name from partners";
            using var reader=command.ExecuteReader();
            while(reader.Read()) active.Add((reader.GetInt64(0),reader.GetString(1),reader.GetString(2)));
        }
        foreach (var row in partners)
        {
            // Skips names that cleaning leaves unchanged, and names that cleaning would empty.
            var clean=CleanPartnerName(row.Name); if (clean==row.Name||clean.Length==0) continue;
            // When nothing matches, FirstOrDefault on a value tuple returns a default tuple with
            // Id 0, which the Id > 0 test below treats as no target.
            var target=active.FirstOrDefault(x=>x.Id!=row.Id&&x.Kind==row.Kind&&Norm(x.Name)==Norm(clean));
            using var tx=db.BeginTransaction();
            if (target.Id>0)
            {
                foreach (var table in new[]{"transactions","payments"})
                    using (var command=db.CreateCommand()){command.Transaction=tx;command.CommandText=$"update {table} set partner_id=@target where partner_id=@old";command.Parameters.AddWithValue("@target",target.Id);command.Parameters.AddWithValue("@old",row.Id);command.ExecuteNonQuery();}
                using var delete=db.CreateCommand();delete.Transaction=tx;delete.CommandText="delete from partners where id=@id";delete.Parameters.AddWithValue("@id",row.Id);delete.ExecuteNonQuery();
                active.RemoveAll(x=>x.Id==row.Id);
            }
            else
            {
                using var update=db.CreateCommand();update.Transaction=tx;update.CommandText="update partners set name=@name where id=@id";update.Parameters.AddWithValue("@name",clean);update.Parameters.AddWithValue("@id",row.Id);update.ExecuteNonQuery();
                var index=active.FindIndex(x=>x.Id==row.Id); if (index>=0) active[index]=(row.Id,row.Kind,clean);
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Keeps the newest tagged payment per partner, kind and month and deletes the rest. It then
    /// rebuilds the PaymentSource refs with the kind|partnerId|month keys SaveSettlements uses, and
    /// deletes tagged lines with a blank name, zero quantity or zero amount, all in one
    /// transaction.
    /// </summary>
    private static void RepairSimulationArtifacts(string dbPath)
    {
        using var db=new Microsoft.Data.Sqlite.SqliteConnection("Data Source="+dbPath);db.Open();
        var rows=new List<(long Id,long PartnerId,string Kind,string Date,decimal Amount,string Memo)>();
        using (var command=db.CreateCommand())
        {
            command.CommandText="select id, partner_id, kind, pay_date, amount, memo from payments where memo like @tag order by id";
            command.Parameters.AddWithValue("@tag","[실데이터시뮬레이션 20260712]%");
            using var reader=command.ExecuteReader();
            while(reader.Read()) rows.Add((reader.GetInt64(0),reader.GetInt64(1),reader.GetString(2),reader.GetString(3),reader.GetDecimal(4),reader.GetString(5)));
        }
        // The month comes from the first yyyy-MM in the memo. Memos without one get an empty
        // month, so all of them for a partner and kind collapse into a single group.
        var keep=rows.GroupBy(x=>{var d=System.Text.RegularExpressions.Regex.Match(x.Memo,@"\b20\d{2}-\d{2}\b").Value;return $"{x.PartnerId}|{x.Kind}|{d}";})
            .Select(x=>x.OrderByDescending(y=>y.Id).First()).ToList();
        var remove=rows.Select(x=>x.Id).Except(keep.Select(x=>x.Id)).ToList();
        using var tx=db.BeginTransaction();
        foreach (var id in remove)
        {
            using var delete=db.CreateCommand();delete.Transaction=tx;delete.CommandText="delete from payments where id=@id";delete.Parameters.AddWithValue("@id",id);delete.ExecuteNonQuery();
        }
        // Clears every ref of this source first, so refs that pointed to deleted payments do not
        // remain.
        using (var clear=db.CreateCommand()){clear.Transaction=tx;clear.CommandText="delete from import_source_refs where source=@source";clear.Parameters.AddWithValue("@source",PaymentSource);clear.ExecuteNonQuery();}
        foreach (var row in keep)
        {
            var match=System.Text.RegularExpressions.Regex.Match(row.Memo,@"\b20\d{2}-\d{2}\b").Value;
            // Falls back to the first seven characters of pay_date, which are the year and month
            // when the date is stored as ISO text.
            if (match.Length==0) match=row.Date[..Math.Min(7,row.Date.Length)];
            var key=$"{row.Kind}|{row.PartnerId}|{match}";
            using var insert=db.CreateCommand();insert.Transaction=tx;
            insert.CommandText="insert or ignore into import_source_refs(source,source_key,transaction_id) values(@source,@key,@id)";
            insert.Parameters.AddWithValue("@source",PaymentSource);insert.Parameters.AddWithValue("@key",key);insert.Parameters.AddWithValue("@id",row.Id);insert.ExecuteNonQuery();
        }
        using (var clean=db.CreateCommand())
        {
            clean.Transaction=tx;
            clean.CommandText=@"delete from transaction_items where id in (
    select ti.id from transaction_items ti join transactions t on t.id=ti.transaction_id
    where t.memo like @tag and (trim(ti.product_name)='' or ti.quantity=0 or ti.amount=0)
)";
            clean.Parameters.AddWithValue("@tag","[실데이터시뮬레이션 20260712]%");clean.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Groups rows by kind, name and month and returns how many payments were newly saved. Groups
    /// whose partner is not in the cache are skipped.
    /// </summary>
    private static int SaveSettlements(AppDb db, Dictionary<string,Partner> partners, IEnumerable<(PartnerKind Kind,string Name,DateTime Date,decimal Amount)> rows, string kind)
    {
        int inserted=0;
        foreach (var g in rows.GroupBy(x=>(x.Kind,x.Name,Month:x.Date.ToString("yyyy-MM"))))
        {
            if (!partners.TryGetValue(PartnerKey(g.Key.Kind,g.Key.Name), out var p)) continue;
            var latest=g.Max(x=>x.Date).Date;
            // The due date is the group's latest date plus 35 or 50 days, chosen by the parity of
            // a name-and-month hash, so reruns pick the same date.
            var lag=StableOrder(g.Key.Name+g.Key.Month)%2==0?35:50; var due=latest.AddDays(lag);
            // Amounts are rounded to whole units, and groups whose total is not positive get no
            // payment.
            var amount=Math.Round(g.Sum(x=>x.Amount),0); if (amount<=0) continue;
            var key=$"{kind}|{p.Id}|{g.Key.Month}";
            db.SaveImportedPayment(new PaymentRecord(0,p.Id,kind,due,amount,$"{RunTag} {g.Key.Month} 거래대금 {kind}",0,0),PaymentSource,key,out var ins0);
            if(ins0)inserted++;
        }
        return inserted;
    }
    /// <summary>
    /// Returns the cached id when the kind plus normalized name is already known. Otherwise it
    /// saves a partner with tagged notes, caches it and increments created.
    /// </summary>
    private static long EnsurePartner(AppDb db,Dictionary<string,Partner> cache,PartnerKind kind,string name,string bizNo,LegacyPartnerRow? meta,ref int created)
    {
        var key=PartnerKey(kind,name); if(cache.TryGetValue(key,out var existing))return existing.Id;
        var p=new Partner(0,kind,Clean(name),Clean(bizNo),Clean(meta?.Representative),Clean(meta?.Phone),Clean(meta?.Address),"[실데이터시뮬레이션 20260712] 실제 원본에서 신규등록",true);
        var id=db.SavePartner(p); p=p with{Id=id};cache[key]=p;created++;return id;
    }
    /// <summary>
    /// The key uses only name, origin, spec and unit. The first product saved for a key keeps its
    /// prices and taxable flag, and later calls with other prices reuse it.
    /// </summary>
    private static long EnsureProduct(AppDb db,Dictionary<string,Product> cache,string name,string origin,string spec,string unit,decimal purchasePrice,bool taxable,ref int created,string context,decimal salePrice=0)
    {
        var p=new Product(0,"",Clean(name),Clean(origin),Clean(spec),Clean(unit),purchasePrice,salePrice,true,"","","",taxable,0);
        var key=ProductKey(p); if(cache.TryGetValue(key,out var existing))return existing.Id;
        var id=db.SaveProduct(p,"실데이터 시뮬레이션","[실데이터시뮬레이션 20260712] "+context);p=p with{Id=id};cache[key]=p;created++;return id;
    }
    private static string PartnerKey(PartnerKind kind,string name)=>$"{kind}|{Norm(name)}";
    private static string ProductKey(Product p)=>$"{Norm(p.Name)}|{Norm(p.Origin)}|{Norm(p.Spec)}|{Norm(p.Unit)}";
    private static string Clean(string? value)=>(value??"").Replace("\0","").Trim();
    /// <summary>
    /// Keeps only lowercased letters and digits, so "ABC-Mart " and "abc mart" both give "abcmart".
    /// </summary>
    private static string Norm(string? value)=> new(Clean(value).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Replaces mobile-style numbers starting with 01 by a space, then removes a trailing date,
    /// empty parentheses and repeated spaces. It also trims leading and trailing spaces, hyphens
    /// and underscores.
    /// </summary>
    internal static string CleanPartnerName(string? value)
    {
        var s=Clean(value);
        s=System.Text.RegularExpressions.Regex.Replace(s,@"\s*01[016789][\s-]?\d{3,4}[\s-]?\d{4}\s*"," ");
        s=System.Text.RegularExpressions.Regex.Replace(s,@"\s*20\d{2}[.\-/]\d{1,2}[.\-/]\d{1,2}\s*$","");
        s=System.Text.RegularExpressions.Regex.Replace(s,@"\(\s*\)","");
        s=System.Text.RegularExpressions.Regex.Replace(s,@"\s{2,}"," ").Trim(' ','-','_');
        return s;
    }
    /// <summary>
    /// Turns the first four bytes of the SHA-256 digest into an Int32 with the sign bit masked. The
    /// result is non-negative and the same for the same text in every process, unlike
    /// string.GetHashCode.
    /// </summary>
    private static int StableOrder(string text)=>BitConverter.ToInt32(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)),0)&int.MaxValue;
    /// <summary>
    /// Returns 0 when the text cannot be parsed. NumberStyles.Any also accepts thousands separators
    /// and currency symbols.
    /// </summary>
    private static decimal Dec(string? v)=>decimal.TryParse(Clean(v),NumberStyles.Any,CultureInfo.InvariantCulture,out var d)?d:0;
    /// <summary>
    /// Returns DateTime.MinValue on failure, and ReadPurchaseHeaders skips rows with that value.
    /// </summary>
    private static DateTime Date(string? v)=>DateTime.TryParse(Clean(v),CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d:DateTime.MinValue;
    /// <summary>
    /// Starts at the first of from's month and includes to itself when to is a month start.
    /// </summary>
    private static IEnumerable<DateTime> Months(DateTime from,DateTime to){for(var d=new DateTime(from.Year,from.Month,1);d<=to;d=d.AddMonths(1))yield return d;}
    private static void RequireFile(string p){if(!File.Exists(p))throw new FileNotFoundException("시뮬레이션 원본 파일 없음",p);}
    /// <summary>
    /// Reads matched.tsv as UTF-8 and skips its header line. It keeps rows with confidence of at
    /// least 95, amount of at least 20 and all the reason markers, mapping the purchase code in
    /// column 2 to the text in column 1. A later duplicate code overwrites an earlier one.
    /// </summary>
    private static Dictionary<string,string> ReadMatched(string path)
    {
        var result=new Dictionary<string,string>(StringComparer.Ordinal);
        if(!File.Exists(path))return result;
        using var r=new StreamReader(path,Encoding.UTF8,true);r.ReadLine();
        while(r.ReadLine() is{} line){var c=line.Split('\t');if(c.Length<11)continue;var conf=Dec(c[7]);var amt=Dec(c[8]);var reason=c[10];
            if(conf>=95&&amt>=20&&reason.Contains("금액")&&reason.Contains("±0")&&reason.Contains("±0일"))result[Clean(c[2])]=Clean(c[1]);}
        return result;
    }
    /// <summary>
    /// Reads UTF-16 text with BOM detection. A zero unit price is rebuilt from amount divided by
    /// quantity, so 12,000 over 4 gives 3,000.
    /// </summary>
    private static Dictionary<string,List<PurchaseDetail>> ReadPurchaseDetails(string path,HashSet<string> codes)
    {
        var result=new Dictionary<string,List<PurchaseDetail>>(StringComparer.Ordinal);
        using var r=new StreamReader(path,Encoding.Unicode,true);
        while(r.ReadLine() is{} line){var c=line.Split('\t');if(c.Length<9)continue;var code=Clean(c[0]);if(!codes.Contains(code))continue;
            var qty=Dec(c[5]);var amount=Dec(c[7]);var unitPrice=Dec(c[6]);if(unitPrice==0&&qty!=0)unitPrice=amount/qty;
            var item=new PurchaseDetail(code,Clean(c[2]),Clean(c[3]),qty,unitPrice,amount,c.Length>11?Clean(c[11]):"",c.Length>13?Clean(c[13]):"");
            if(!result.TryGetValue(code,out var list))result[code]=list=new List<PurchaseDetail>();list.Add(item);}
        return result;
    }
    private static Dictionary<string,Goods> ReadGoods(string path,HashSet<string> codes)
    {
        var result=new Dictionary<string,Goods>(StringComparer.Ordinal);
        using var r=new StreamReader(path,Encoding.Unicode,true);
        // A goods row is taxable only when column 5 is exactly "1".
        while(r.ReadLine() is{} line){var c=line.Split('\t');if(c.Length<6)continue;var code=Clean(c[0]);if(codes.Contains(code))result[code]=new Goods(code,Clean(c[1]),c.Length>8?Clean(c[8]):"",Clean(c[5])=="1");}
        return result;
    }
    /// <summary>
    /// Scans the file linearly and returns the first row with at least eight columns and a matching
    /// code, or null when none matches.
    /// </summary>
    private static LegacyPartnerRow? ReadSupplierMeta(string exportDir,string supplierCode)
    {
        using var reader=new StreamReader(Path.Combine(exportDir,"supplier.tsv"),Encoding.Unicode,true);
        while(reader.ReadLine() is{} line){var c=line.Split('\t');if(c.Length>=8&&Clean(c[0])==supplierCode)
            return new LegacyPartnerRow(Clean(c[1]),c.Length>2?Clean(c[2]):"",c.Length>5?Clean(c[5]):"",c.Length>6?Clean(c[6]):"",c.Length>7?Clean(c[7]):"",RunTag,supplierCode);}
        return null;
    }
    /// <summary>
    /// Yields rows lazily, so the file stays open until enumeration ends. Rows with fewer than
    /// eight columns or an unparseable date are skipped.
    /// </summary>
    private static IEnumerable<PurchaseHeader> ReadPurchaseHeaders(string path)
    {
        using var r=new StreamReader(path,Encoding.Unicode,true);
        while(r.ReadLine() is{} line){var c=line.Split('\t');if(c.Length<8)continue;var date=Date(c[1]);if(date==DateTime.MinValue)continue;
            yield return new PurchaseHeader(Clean(c[0]),date,Clean(c[2]),Clean(c[3]),Clean(c[4]),Dec(c[7]),c.Length>10?Clean(c[10]):"");}
    }
    /// <summary>
    /// Matches when either normalized string contains the other, which lets a folder named after
    /// part of a supplier name still count.
    /// </summary>
    private static bool HasReceiptSupplier(string supplier,HashSet<string> folders)
    {
        var s=Norm(supplier);if(s.Length<2)return false;
        return folders.Any(f=>f.Length>=2&&(f.Contains(s,StringComparison.OrdinalIgnoreCase)||s.Contains(f,StringComparison.OrdinalIgnoreCase)));
    }
    private static List<PurchaseDetail> Reconcile(List<PurchaseDetail> lines,decimal total)
    {
        var sum=lines.Sum(x=>x.Amount);if(sum==total||sum==0)return lines;
        var result=lines.ToList();var last=result[^1]; var newAmount=last.Amount+(total-sum);
        if(newAmount>0) result[^1]=last with{Amount=newAmount,UnitPrice=last.Quantity==0?last.UnitPrice:newAmount/last.Quantity};
        return result;
    }
    private static int Count(Microsoft.Data.Sqlite.SqliteConnection db,string sql,params (string,object)[] ps)=>Convert.ToInt32(Scalar(db,sql,ps),CultureInfo.InvariantCulture);
    private static decimal DecimalScalar(Microsoft.Data.Sqlite.SqliteConnection db,string sql,params (string,object)[] ps)=>Convert.ToDecimal(Scalar(db,sql,ps),CultureInfo.InvariantCulture);
    /// <summary>
    /// A null scalar becomes 0, so Count and DecimalScalar never receive null.
    /// </summary>
    private static object Scalar(Microsoft.Data.Sqlite.SqliteConnection db,string sql,(string,object)[] ps){using var cmd=db.CreateCommand();cmd.CommandText=sql;foreach(var(n,v)in ps)cmd.Parameters.AddWithValue(n,v);return cmd.ExecuteScalar()??0;}
    /// <summary>
    /// Groups by the first seven characters of tx_date, which are the year and month for ISO-style
    /// dates.
    /// </summary>
    private static Dictionary<string,int> Monthly(Microsoft.Data.Sqlite.SqliteConnection db,string kind){using var cmd=db.CreateCommand();cmd.CommandText="select substr(tx_date,1,7), count(*) from transactions where kind=@kind and memo like @tag group by substr(tx_date,1,7) order by 1";
        cmd.Parameters.AddWithValue("@kind",kind);cmd.Parameters.AddWithValue("@tag","[실데이터시뮬레이션 20260712]%");using var r=cmd.ExecuteReader();var x=new Dictionary<string,int>();while(r.Read())x[r.GetString(0)]=r.GetInt32(1);return x;}
    internal sealed record Result(bool Applied, DateTime PurchaseFrom, DateTime PurchaseTo, DateTime SaleFrom, DateTime SaleTo, int PurchaseSelected, int PurchaseInserted, int SaleSelected, int SaleInserted, int PartnersCreated, int ProductsCreated, int PaymentsInserted, int TaxInvoicesInserted, Dictionary<string,int> PurchasesByMonth, Dictionary<string,int> SalesByMonth, Dictionary<string,decimal> PurchaseAmountByPartner, Dictionary<string,decimal> SaleAmountByPartner, List<string> Warnings, string ReportPath);
    internal sealed record Audit(int Transactions, int Purchases, int Sales, int Payments, int TaxInvoices, int TaggedPartners, int DistinctProductsUsed, int OrphanProductLines, int InvalidLines, Dictionary<string,int> PurchasesByMonth, Dictionary<string,int> SalesByMonth, decimal PurchaseTotal, decimal SaleTotal);
    private sealed record PurchaseHeader(string Code, DateTime Date, string SupplierCode, string SupplierName, string BusinessNumber, decimal Total, string Memo);
    private sealed record PurchaseDetail(string PurchaseCode, string GoodsCode, string Name, decimal Quantity, decimal UnitPrice, decimal Amount, string Unit, string Memo);
    private sealed record Goods(string Code, string Name, string Spec, bool Taxable);
}
