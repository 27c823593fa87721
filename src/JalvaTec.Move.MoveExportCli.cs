/*
 * Exports a legacy data source into a .bjbmove package from the command line. Run wraps RunCore so
 * that any exception becomes exit code 1, and it clears SQLite pools in every case. RunCore reads
 * the source and output paths and folds the trailing flags into a MoveExportOptions. It then picks
 * a source type from --type or the file extension, opens the matching ILegacySource and hands it
 * to MovePackage.Export. Last, it prints the file size and per-kind counts from the returned
 * manifest.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

static class MoveExportCli
{
    const string Usage = "usage: JalvaTec.exe --export-move <source> <out.bjbmove> [--type mdb|iquest|itopseed|excel] [--entity store|supplier|product|sale|purchase|tax|collection|payment] [--cutoff yyyy-MM-dd] [--active-only] [--products-reference] [--corner-partners code,code] [--no-company] [--no-products]";

    /// <summary>
    /// 인계 내보내기 — <c>--export-move &lt;source&gt; &lt;out.bjbmove&gt; …</c>. source 의 종류는 <c>--type</c>,
    /// 없으면 확장자로 고른다(.mdb → mdb, .bak/.mdf/.iquest → iquest, .xls/.csv/.xlsx → excel).
    /// 종료 코드: 0 성공, 1 실패.
    /// </summary>
    public static int Run(string[] args)
    {
        // Only the exception's type name is printed, never its message, so an unsupported --type
        // shows as "FAIL: ArgumentException". The finally empties all Microsoft.Data.Sqlite
        // connection pools whether the export returned or threw.
        try { return RunCore(args); }
        catch (Exception ex) { Console.WriteLine("FAIL: " + ex.GetType().Name); return 1; }
        finally { SqliteConnection.ClearAllPools(); }
    }

    static int RunCore(string[] args)
    {
        // args[0] is the --export-move switch and is not checked here. Source and output must sit
        // at positions 1 and 2.
        if (args.Length < 3) { Console.WriteLine(Usage); return 1; }
        var source = Path.GetFullPath(args[1]);
        var dest = Path.GetFullPath(args[2]);

        // An empty type means the type is guessed from the extension later. The entity defaults to
        // Store and is only passed on to ExcelLegacySource.
        var type = "";
        var entity = LegacyEntity.Store;
        var options = new MoveExportOptions();
        for (var i = 3; i < args.Length; i++)
        {
            // Option names match case-insensitively. Each handled case ends with continue. An
            // option that needs a value but has none following breaks out of the switch and is
            // reported as unknown below.
            switch (args[i].ToLowerInvariant())
            {
                case "--type":
                    if (i + 1 < args.Length) { type = args[++i].ToLowerInvariant(); continue; }
                    break;
                case "--entity":
                    if (i + 1 < args.Length)
                    {
                        if (ParseEntity(args[++i]) is LegacyEntity foundEntity) entity = foundEntity;
                        else { Console.WriteLine("unknown entity"); return 1; }
                        continue;
                    }
                    break;
                case "--cutoff":
                    if (i + 1 < args.Length)
                    {
                        if (!DateTime.TryParseExact(args[++i], "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var cutoff))
                        { Console.WriteLine("bad --cutoff (yyyy-MM-dd)"); return 1; }
                        // Days that do not exist, such as a 30th of February, fail parsing and
                        // exit with 1.
                        options.Cutoff = cutoff.Date;
                        continue;
                    }
                    break;
                case "--active-only": options.ActiveMastersOnly = true; continue;
                case "--products-reference": options.ProductsAsReference = true; continue;
                case "--corner-partners":
                    if (i + 1 < args.Length)
                    {
                        // Repeated --corner-partners flags append to one list. "A, ,B" adds A and
                        // B, because pieces are trimmed and empty ones are dropped.
                        options.CornerPartners.AddRange(args[++i].Split(
                            ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                        continue;
                    }
                    break;
                case "--no-company": options.IncludeCompany = false; continue;
                case "--no-products": options.ExcludeProducts = true; continue;
            }
            // Characters at or above 128 are stripped before echoing, so "--typé" prints as
            // "--typ".
            Console.WriteLine("unknown option: " + new string(args[i].Where(c => c < 128).ToArray()));
            Console.WriteLine(Usage);
            return 1;
        }

        if (!File.Exists(source)) { Console.WriteLine("source file not found"); return 1; }
        if (!dest.EndsWith(".bjbmove", StringComparison.OrdinalIgnoreCase))
        { Console.WriteLine("output must end with .bjbmove"); return 1; }

        // Guessing never yields itopseed; that type is only reachable through --type.
        if (type.Length == 0) type = GuessType(source);
        if (type.Length == 0) { Console.WriteLine("cannot guess --type from extension (use --type mdb|iquest|itopseed|excel)"); return 1; }

        var src = OpenSource(type, source, entity);
        // The source is disposed at the end of the method only if it implements IDisposable;
        // otherwise owned is null and the using does nothing.
        using var owned = src as IDisposable;
        var manifest = MovePackage.Export(src, dest, options);
        // N0 with the invariant culture groups thousands and drops decimals, so 1234567 bytes
        // prints as 1,234,567.
        Console.WriteLine("OK: wrote " + new FileInfo(dest).Length.ToString("N0", CultureInfo.InvariantCulture) + " bytes");
        // Every listed key is printed even when the manifest lacks it, and then shows 0 through
        // Count.
        foreach (var key in new[] { "stores", "suppliers", "products", "sales", "sale_slips",
                                    "purchases", "purchase_slips", "tax_invoices", "collections", "payments", "company" })
            Console.WriteLine("  " + key + ": " + manifest.Count(key).ToString("N0", CultureInfo.InvariantCulture));
        Console.WriteLine($"  range: {manifest.DateMin ?? "-"} ~ {manifest.DateMax ?? "-"}  cutoff: {manifest.CutoffDate ?? "-"}");
        return 0;
    }

    /// <summary>파일 확장자 → 원본 종류 이름(.mdb/.bak/.mdf/.iquest/.xls/.csv/.xlsx). 못 고르면 ""</summary>
    internal static string GuessType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mdb" => "mdb",
        ".bak" or ".mdf" or ".iquest" => "iquest",
        ".xls" or ".csv" or ".xlsx" => "excel",
        _ => "",
    };

    /// <summary>CLI 의 entity 이름 → <see cref="LegacyEntity"/>. 모르는 이름이면 null.</summary>
    internal static LegacyEntity? ParseEntity(string text) => text.ToLowerInvariant() switch
    {
        "store" => LegacyEntity.Store,
        "supplier" => LegacyEntity.Supplier,
        "product" => LegacyEntity.Product,
        "sale" => LegacyEntity.Sale,
        "purchase" => LegacyEntity.Purchase,
        "tax" or "tax_invoice" => LegacyEntity.TaxInvoice,
        "collection" => LegacyEntity.Collection,
        "payment" => LegacyEntity.Payment,
        _ => null,
    };

    /// <summary>
    /// Each type string maps to one source class, and only Excel receives the entity. Any other
    /// string throws ArgumentException, which Run reports as exit code 1.
    /// </summary>
    internal static ILegacySource OpenSource(string type, string path, LegacyEntity excelEntity) => type switch
    {
        "mdb" => new NarasarangMdbSource(path),
        "iquest" => new EolmaeyoBakSource(path),
        "itopseed" => new ITopSeedMdbSource(path),
        "excel" => new ExcelLegacySource(path, excelEntity),
        _ => throw new ArgumentException("unknown type"),
    };
}
