/*
 * Exposes a zip move package as a legacy import source. The constructor takes an opened archive
 * and its manifest. Each Get method loads its named JSON entry once, drops null elements, turns
 * null strings into empty ones, checks the row count against the manifest, caches the list and
 * then filters it by date. Summary counts come from the manifest alone, without opening any entry.
 * MoveImport turns the manifest into the screen's sections, labels and count lines, builds import
 * options from the ticked sections, and can rehearse an import on a throwaway copy of the
 * database. Cache access and archive reads share one lock, and Dispose closes the archive.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace JalvaTec;


internal sealed class MovePackageSource : ILegacySource, ILegacyCompanySource, ILegacySourceTag, IDisposable
{
  public string FilePath { get; }
  public MoveManifest Manifest { get; }
  public string DisplayName { get; }
  public IReadOnlyCollection<LegacyEntity> Available { get; }
  public string SourceBaseTag { get; }
  private readonly ZipArchive _zip;
  private readonly object _lock = new();
  /// <summary>
  /// Keys are entry names. Values are either a List&lt;T&gt; or the LegacyCompanyInfo, and each
  /// name is always read with the same type, so the cast on a cache hit holds.
  /// </summary>
  private readonly Dictionary<string, object> _cache = new(StringComparer.Ordinal);

  internal MovePackageSource(string path, ZipArchive zip, MoveManifest manifest)
  {
    FilePath = path;
    _zip = zip;
    Manifest = manifest;
    DisplayName = "이전 자료 파일 · " + Path.GetFileName(path);
    // Names that EntityFromName maps to null are skipped, and repeated names collapse, so
    // Available holds each entity kind at most once.
    Available = manifest.Available.Select(MovePackage.EntityFromName)
                .Where(e => e is not null).Select(e => e!.Value).Distinct().ToList();
    SourceBaseTag = MovePackage.CodeToTag(manifest.SourceTag);
  }

  public LegacySummary ReadSummary()
  {
    MoveManifest m = Manifest;
    // Counts are taken from the manifest, and only Available entities get a key, so a kind the
    // package lacks is absent from the summary rather than zero.
    Dictionary<LegacyEntity, int> counts = new();
    foreach (LegacyEntity e in Available)
      counts[e] = e switch
      {
        LegacyEntity.Store => m.Count("stores"),
        LegacyEntity.Supplier => m.Count("suppliers"),
        LegacyEntity.Product => m.Count("products"),
        LegacyEntity.Sale => m.Count("sales"),
        LegacyEntity.Purchase => m.Count("purchases"),
        LegacyEntity.TaxInvoice => m.Count("tax_invoices"),
        LegacyEntity.Collection => m.Count("collections"),
        LegacyEntity.Payment => m.Count("payments"),
        _ => 0,
      };
    return new LegacySummary(counts, m.MinDate, m.MaxDate);
  }

  public IReadOnlyList<LegacyPartnerRow> GetStores() => Load<LegacyPartnerRow>("stores.json", CleanPartner);
  public IReadOnlyList<LegacyPartnerRow> GetSuppliers() => Load<LegacyPartnerRow>("suppliers.json", CleanPartner);
  public IReadOnlyList<LegacyProductRow> GetProducts() => Load<LegacyProductRow>("products.json", CleanProduct);
  /// <summary>
  /// Date filtering runs after caching, so every range call reuses the same unfiltered list.
  /// </summary>
  public IReadOnlyList<LegacyTxRow> GetSales(DateTime? from, DateTime? to) => InRange(Load<LegacyTxRow>("sales.json", CleanTx), x => x.Date, from, to);
  public IReadOnlyList<LegacyTxRow> GetPurchases(DateTime? from, DateTime? to) => InRange(Load<LegacyTxRow>("purchases.json", CleanTx), x => x.Date, from, to);
  public IReadOnlyList<LegacyTaxInvoiceRow> GetTaxInvoices(DateTime? from, DateTime? to) => InRange(Load<LegacyTaxInvoiceRow>("tax_invoices.json", CleanTax), x => x.Date, from, to);
  public IReadOnlyList<LegacyPaymentRow> GetCollections(DateTime? from, DateTime? to) => InRange(Load<LegacyPaymentRow>("collections.json", CleanPayment), x => x.Date, from, to);
  public IReadOnlyList<LegacyPaymentRow> GetPayments(DateTime? from, DateTime? to) => InRange(Load<LegacyPaymentRow>("payments.json", CleanPayment), x => x.Date, from, to);

  public bool SupportsActivityFilter => false;
  /// <summary>
  /// There is no activity filter here, and each call returns a new empty set.
  /// </summary>
  public IReadOnlySet<string> GetActiveCodes(LegacyEntity masterEntity, DateTime? from, DateTime? to) => new HashSet<string>(StringComparer.Ordinal);

  /// 사업자 정보(company.json). 보낸 쪽이 '사업자 정보'를 고르지 않았으면 파일이 없으니 null.
  public LegacyCompanyInfo? ReadCompanyInfo()
  {
    // Checked before taking the lock: a missing entry gives null, while a listed entry that is
    // unreadable or holds JSON null throws instead.
    if (!Manifest.Entries.ContainsKey("company.json")) return null;
    lock (_lock)
    {
      if (_cache.TryGetValue("company.json", out object? hit)) return (LegacyCompanyInfo)hit;
      LegacyCompanyInfo c = Read<LegacyCompanyInfo>("company.json") ?? throw new MovePackageException(MovePackage.DamagedMessage("company.json"));
      // The with-copy replaces every null text field with "", so callers can read the fields
      // without null checks.
      c = c with
      {
        Name = c.Name ?? "",
        BusinessNumber = c.BusinessNumber ?? "",
        Representative = c.Representative ?? "",
        BusinessType = c.BusinessType ?? "",
        BusinessCategory = c.BusinessCategory ?? "",
        Address = c.Address ?? "",
        Phone = c.Phone ?? "",
        Fax = c.Fax ?? "",
        BankName = c.BankName ?? "",
        AccountNumber = c.AccountNumber ?? "",
        AccountHolder = c.AccountHolder ?? "",
        Email = c.Email ?? "",
      };
      _cache["company.json"] = c;
      return c;
    }
  }

  // ---------- 읽기·검증 ----------

  private static List<T> InRange<T>(List<T> rows, Func<T, DateTime> date, DateTime? from, DateTime? to)
  {
    // With no bounds, the cached list itself is returned rather than a copy.
    if (from is null && to is null) return rows;
    return rows.Where(x =>
    {
      DateTime d = date(x).Date;
      // Only the date parts are compared, and both ends are inclusive. A row stamped in the
      // evening of the `to` day still passes, because its time is dropped before the comparison.
      return (from is null || d >= from.Value.Date) && (to is null || d <= to.Value.Date);
    }).ToList();
  }

  private List<T> Load<T>(string name, Func<T, T> clean)
  {
    lock (_lock)
    {
      // Cached results, including empty lists for absent entries, come back without touching the
      // archive.
      if (_cache.TryGetValue(name, out object? hit)) return (List<T>)hit;
      List<T> rows;
      if (!Manifest.Entries.TryGetValue(name, out MoveEntryInfo? info))
        rows = [];   // 없는 묶음. 보낸 쪽에서 고르지 않았다.
      else
      {
        // Null elements are removed before counting. A file the manifest lists at 120 rows that
        // holds one null element yields 119 and fails the check. A whole-file JSON null becomes an
        // empty list and passes only if Rows is 0.
        rows = (Read<List<T>>(name) ?? []).Where(x => x is not null).Select(clean).ToList();
        // The throw comes before caching, so a later call reads the entry again.
        if (rows.Count != info.Rows) throw new MovePackageException(MovePackage.DamagedMessage($"행 수 불일치: {name}"));
      }
      _cache[name] = rows;
      return rows;
    }
  }

  private T? Read<T>(string name)
  {
    // An entry the manifest lists but the archive lacks is reported as damage.
    ZipArchiveEntry entry = _zip.GetEntry(name) ?? throw new MovePackageException(MovePackage.DamagedMessage($"{name} 없음"));
    try
    {
      using Stream s = entry.Open();
      return JsonSerializer.Deserialize<T>(s, MovePackage.Json);
    }
    catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or NotSupportedException)
    {
      throw new MovePackageException(MovePackage.DamagedMessage(name));
    }
  }

  /// <summary>
  /// Each Clean method returns a copy in which every listed string field is non-null.
  /// </summary>
  private static LegacyPartnerRow CleanPartner(LegacyPartnerRow r) => r with
  {
    Name = r.Name ?? "", BusinessNumber = r.BusinessNumber ?? "", Representative = r.Representative ?? "",
    Phone = r.Phone ?? "", Address = r.Address ?? "", Notes = r.Notes ?? "", SourceCode = r.SourceCode ?? "",
    BusinessType = r.BusinessType ?? "", BusinessItem = r.BusinessItem ?? "", Email = r.Email ?? "",
    Email2 = r.Email2 ?? "", Fax = r.Fax ?? "", Mobile = r.Mobile ?? "", ZipCode = r.ZipCode ?? "",
    ManagerName = r.ManagerName ?? "", SubBusinessNo = r.SubBusinessNo ?? ""
  };
  private static LegacyProductRow CleanProduct(LegacyProductRow r) => r with
  {
    Code = r.Code ?? "", Name = r.Name ?? "", Origin = r.Origin ?? "", Spec = r.Spec ?? "", Unit = r.Unit ?? "", SourceCode = r.SourceCode ?? "",
  };
  private static LegacyTxRow CleanTx(LegacyTxRow r) => r with
  {
    PartnerName = r.PartnerName ?? "", PartnerCode = r.PartnerCode ?? "", ProductName = r.ProductName ?? "",
    ProductCode = r.ProductCode ?? "", Origin = r.Origin ?? "", Spec = r.Spec ?? "", Unit = r.Unit ?? "",
    Memo = r.Memo ?? "", Serial = r.Serial ?? "", Grade = r.Grade ?? "", Shipper = r.Shipper ?? ""
  };
  private static LegacyTaxInvoiceRow CleanTax(LegacyTaxInvoiceRow r) => r with
  {
    PartnerName = r.PartnerName ?? "", BusinessNumber = r.BusinessNumber ?? "", ApprovalNo = r.ApprovalNo ?? "",
    Memo = r.Memo ?? "", SourceKey = r.SourceKey ?? "", PartnerCode = r.PartnerCode ?? "", TaxType = r.TaxType ?? "", ItemsJson = r.ItemsJson ?? ""
  };
  private static LegacyPaymentRow CleanPayment(LegacyPaymentRow r) => r with
  {
    PartnerName = r.PartnerName ?? "", PartnerCode = r.PartnerCode ?? "", Memo = r.Memo ?? "", Serial = r.Serial ?? ""
  };

  public void Dispose()
  {
    // Taking the lock makes Dispose wait for any Load or Read already in progress before the
    // archive closes.
    lock (_lock)
    {
      _cache.Clear();
      _zip.Dispose();
    }
  }
}


internal static class MoveImport
{
  /// 가져오기 묶음(화면에 보이는 순서)
  public static readonly MoveSection[] AllSections =
    [MoveSection.Partners, MoveSection.Products, MoveSection.Trades, MoveSection.Money, MoveSection.TaxInvoices, MoveSection.Company];

  /// 한 묶음에 드는 자료 종류
  public static LegacyEntity[] Entities(MoveSection s) => s switch
  {
    MoveSection.Partners => [LegacyEntity.Store, LegacyEntity.Supplier],
    MoveSection.Products => [LegacyEntity.Product],
    MoveSection.Trades => [LegacyEntity.Sale, LegacyEntity.Purchase],
    MoveSection.Money => [LegacyEntity.Collection, LegacyEntity.Payment],
    MoveSection.TaxInvoices => [LegacyEntity.TaxInvoice],
    _ => [],
  };

  /// 이 파일에 든 묶음(화면 순서) — 사업자 정보는 company.json 이 있을 때만
  public static List<MoveSection> SectionsIn(MovePackageSource package) =>
    AllSections.Where(s => s == MoveSection.Company
        ? package.Manifest.Entries.ContainsKey("company.json")
        : Entities(s).Any(package.Available.Contains)).ToList();

  /// 고른 묶음으로 가져오기 선택값을 만든다 — 기준일이 있으면 그 전은 이월 잔액 한 줄로, 없으면 잔액 검산만
  public static LegacyImportOptions BuildOptions(MovePackageSource package, IEnumerable<MoveSection> chosen)
  {
    // The chosen sections are materialised once because they are enumerated several times below.
    var sections = chosen.ToList();
    var manifest = package.Manifest;
    var options = new LegacyImportOptions
    {
      ProductsAsReference = manifest.Options.ProductsAsReference,
      FillCompanyInfo = sections.Contains(MoveSection.Company),
      VerifyBalances = true,
    };
    // Only entities the package holds are selected. For example, choosing Trades on a package with
    // sales but no purchases adds Sale alone.
    foreach (var e in sections.SelectMany(Entities).Where(package.Available.Contains)) options.Selected.Add(e);
    // The cutoff applies only when Trades or Money is chosen, so choosing Partners alone leaves
    // From unset and OpeningBalance false.
    if (manifest.Cutoff is { } cutoff && (sections.Contains(MoveSection.Trades) || sections.Contains(MoveSection.Money)))
    {
      options.From = cutoff;
      options.OpeningBalance = true;
    }
    // Corner partners are copied from the manifest whatever sections were chosen.
    foreach (var name in manifest.Options.CornerPartners) options.CornerPartners.Add(name);
    return options;
  }

  /// 체크상자 문구
  public static string Label(MoveSection s) => s switch
  {
    MoveSection.Partners => "거래처",
    MoveSection.Products => "품목",
    MoveSection.Trades => "매출·매입 거래",
    MoveSection.Money => "수금·지급(입금·출금)",
    MoveSection.TaxInvoices => "세금계산서 기록",
    MoveSection.Company => "우리 가게 사업자 정보",
    _ => s.ToString(),
  };

  /// 체크상자 옆에 보일 건수 한 줄
  public static string CountText(MoveManifest m, MoveSection s) => s switch
  {
    MoveSection.Partners => $"{m.Count("stores") + m.Count("suppliers"):N0}곳 (매출처 {m.Count("stores"):N0} · 매입처 {m.Count("suppliers"):N0})",
    MoveSection.Products => $"{m.Count("products"):N0}개",
    MoveSection.Trades => $"{m.Count("sale_slips") + m.Count("purchase_slips"):N0}건 (매출 {m.Count("sale_slips"):N0} · 매입 {m.Count("purchase_slips"):N0})",
    MoveSection.Money => $"{m.Count("collections") + m.Count("payments"):N0}건",
    MoveSection.TaxInvoices => $"{m.Count("tax_invoices"):N0}장",
    _ => "",
  };

  /// 칸 아래에 보일 도움말
  public static string Description(MoveManifest m, MoveSection s) => s switch
  {
    MoveSection.Partners => "물건을 파는 곳·사는 곳의 이름, 사업자번호, 대표자, 연락처입니다.",
    MoveSection.Products => m.Options.ProductsAsReference
      ? "예전 품목 목록입니다. '참고용'으로 들어와 지난 거래를 볼 때만 쓰고, 새로 입력할 때 후보에는 나오지 않습니다."
      : "파는 물건 목록과 매입·매출 단가입니다.",
    MoveSection.Trades => m.Cutoff is { } c
      ? $"{c:yyyy-MM-dd}부터의 거래 전표(품목·수량·단가·금액)입니다. 그 이전 거래는 거래처별 잔액 한 줄로 들어갑니다."
      : "날짜별 거래 전표(품목·수량·단가·금액)입니다.",
    MoveSection.Money => "받은 돈·준 돈, 깎아 준 금액(에누리), 예전 외상 잔액입니다. 미수금·미지급금을 맞추려면 함께 가져오세요.",
    MoveSection.TaxInvoices => "지난 세금계산서 기록입니다. 국세청에 다시 발행되지 않습니다.",
    MoveSection.Company => "환경설정의 사업자 정보 중 비어 있는 칸만 채웁니다. 이미 적은 내용은 바꾸지 않습니다.",
    _ => "",
  };

  /// 시범 가져오기 — 임시 사본에 돌려보고 지운다.
  public static LegacyResult Rehearse(
    AppDb db, ILegacySource source, LegacyImportOptions options, CancellationToken ct = default)
  {
    // A new Guid per call keeps concurrent rehearsals from sharing a file.
    string path = Path.Combine(Path.GetTempPath(), $"bjb_move_rehearsal_{Guid.NewGuid():N}.db");
    try
    {
      // The engine runs against the backup copy, not against the db passed in.
      db.BackupTo(path);
      return LegacyImportEngine.Run(new AppDb(path), source, options, null, ct);
    }
    finally
    {
      // Pooled SQLite connections can keep the copy open, which would make the deletes below fail.
      Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
      // Removes the database along with its WAL and shared-memory side files. Each failed delete
      // is swallowed so it cannot replace the result or the exception from the try block.
      foreach (string f in new[] { "", "-wal", "-shm" })
        try { File.Delete(path + f); } catch { }
    }
  }
}
