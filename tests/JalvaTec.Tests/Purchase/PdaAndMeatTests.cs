/*
 * Exercises the purchase side of PDA scans and meat trace numbers. It checks the default choice
 * PdaMatchDialog makes for each kind of difference between a slip and a PDA group. It follows the
 * AutoPurchasePage path that rewrites a POS SQLite table after a matched save. It also checks
 * MeatScan turning saved lines into lots or checks. Each test has its own SystemTestDb, and the
 * static dialog hook is cleared in a finally.
 */
namespace JalvaTec.Tests;

/// <summary>PDA 묶음과 명세서 맞춰 보기, 사진 매입 뒤 이력번호 로트 등록.</summary>
public class PdaAndMeatTests : IDisposable
{
    private readonly SystemTestDb _t = new();

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Builds a PDA row with the fields all tests here share: supplier code 12, time 93000,
    /// employee 1 and buy price 3000.
    /// </summary>
    private static PdaRow Row(long seq, string barcode, int qty, string inout = "P") =>
        new(seq, inout, 12, barcode, qty, 3000, 0, 20260302, 93000, 1, null);

    [Fact]
    public void MatchDialogOffersAChoicePerDifference()
    {
        var lines = new List<ReceiptMatchLine>
        {
            new(0, "양파", ["8801234567893"], 3, 36000, false),
            new(1, "대파", ["8800000000017"], 2, 10000, false),
        };
        // Against the slip, the onion row matches 3 for 3 (Same), the leek row has 1 against the
        // slip's 2 (QtyDiff), and the third barcode is on no slip line (PdaOnly).
        var group = new PdaGroup(12, 20260302, 93000, 1, [Row(1, "8801234567893", 3), Row(2, "8800000000017", 1), Row(3, "8809999999990", 2)]);
        // TimeText turns the packed time 93000 into hours and minutes.
        Assert.Equal("09:30", group.TimeText);
        using var dialog = new PdaMatchDialog(_t.Db, "가락상회", 12, new DateTime(2026, 3, 2), lines, [group]);
        // CollectForTest fills Decisions from the dialog as it stands, so the choices checked
        // below are the dialog's defaults.
        dialog.CollectForTest();
        var byState = dialog.Decisions.ToDictionary(d => d.Row.State, d => d.Choice);
        Assert.Same(group, dialog.Group);
        Assert.Equal("그대로", byState[PdaMatchState.Same]);
        Assert.Equal("PDA 수량", byState[PdaMatchState.QtyDiff]);
        // A line the slip does not have is not added unless asked for.
        Assert.Equal("무시", byState[PdaMatchState.PdaOnly]);
    }

    [Fact]
    public void SendingAPdaMatchedPurchaseFixesThePdaRowsInThePos()
    {
        // The POS (stubs/possql) with what its PDA wrote: onions 2 (the slip says 3) and a leek the slip lacks.
        var pos = Path.Combine(_t.Dir, "pos.db");
        // pht_day is computed with PosPdaInbox.DayOf for today, while pht_date keeps a fixed text.
        // The two rows are onions 2 with bprice 24000 and leek 1 with bprice 5000.
        int day = PosPdaInbox.DayOf(DateTime.Today);
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + pos))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The schema script and the insert go in one command text, so one ExecuteNonQuery
            // creates and fills the table. The connection is disposed before the page opens the
            // file.
            cmd.CommandText = File.ReadAllText(Path.Combine(CentralStandIn.Root, "stubs/possql/schema.sql"))
                + "insert into purhht (pht_seq, pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice, pht_date, pht_day, pht_time, pht_emp) values "
                + $"(1, 'P', 12, '8801234567893', 2, 24000, 15000, '2026-03-02 09:30:00', {day}, 93000, 1), (2, 'P', 12, '8800000000017', 1, 5000, 0, '2026-03-02 09:30:00', {day}, 93000, 1);";
            cmd.ExecuteNonQuery();
        }
        // The POS settings point the ledger at the SQLite file by path. Supplier code 12 maps to
        // the new partner, and only the onion and garlic barcodes map to products.
        _t.Db.SaveSetting(PosSettings.EnabledKey, "1");
        _t.Db.SaveSetting(PosSettings.ServerKey, pos);
        _t.Db.SaveSetting(PosSettings.UserKey, "sa");
        long supplier = _t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "가락상회", "", "", "", "", "", true));
        _t.Db.SavePosPartnerMap(supplier, 12, "user");
        _t.Db.SavePosItemMap(_t.Db.SaveProduct(new Product(0, "", "양파", "국산", "15kg", "망", 0m, 0m, true)), "8801234567893", "user");
        _t.Db.SavePosItemMap(_t.Db.SaveProduct(new Product(0, "", "마늘", "국산", "1kg", "봉", 0m, 0m, true)), "8809999999990", "user");

        using var page = new AutoPurchasePage(_t.Db);
        page.SetPartnerForTest("가락상회");
        // Two slip lines: onions 3 at 12,000 and garlic 2 at 8,000.
        page.PasteTextForTest("양파 15kg 3 12,000\n마늘 1kg 2 8,000");
        // The hook answers the dialog by setting decision 0 to 명세서 수량. It is static, so the
        // finally sets it back to null for other tests.
        AutoPurchasePage.PdaDialogForTest = d => d.ChooseForTest(0, "명세서 수량");
        try { page.OpenPdaMatchForTest(); }
        finally { AutoPurchasePage.PdaDialogForTest = null!; }
        // 포스로 보낼까요? 예, then the result.
        SlipsFoundByUseTests.Answering(() => page.SaveManualForTest(),
            f => f.DialogResult = DialogResult.Yes, f => f.DialogResult = DialogResult.OK);

        // Expected bprice is quantity times unit price: 3 × 12,000 = 36,000 for onions and 2 ×
        // 8,000 = 16,000 for garlic. Garlic takes sequence 2 with the group's time 93000.
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + pos))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "select pht_seq, pht_barcode, pht_qty, pht_bprice, pht_time from purhht order by pht_seq";
            using var r = cmd.ExecuteReader();
            var rows = new List<(long, string, long, double, long)>();
            while (r.Read()) rows.Add((r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetDouble(3), r.GetInt64(4)));
            // The onion row carries the slip's 3, the leek row is gone and the garlic joins the PDA group.
            Assert.Equal([(1L, "8801234567893", 3L, 36000.0, 93000L), (2L, "8809999999990", 2L, 16000.0, 93000L)], rows);
        }
        // The save leaves exactly one PDA fix log entry.
        Assert.Equal(1, _t.Db.CountPosPdaFixLogs());
    }

    [Fact]
    public void SavedMeatLinesBecomeLotsOrChecks()
    {
        var db = _t.Db;
        long supplier = db.SavePartner(new Partner(0, PartnerKind.Supplier, "한우상회", "", "", "", "", "", true));
        long tx = db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Purchase, supplier, "한우상회", "",
            new List<TransactionLine>
            {
                new(0, "", "한우 등심", "국산", "", "kg", 12.5m, 50000, 625000),
                new(0, "", "한우 목심", "국산", "", "kg", 8m, 30000, 240000),
            }));
        // SaveLine indexes 0 and 1 point at the two transaction lines. One line carries a 12-digit
        // trace number and the other a 7-digit one, and the result expects one lot and one check.
        var result = MeatScan.RegisterAfterPurchase(db, tx, DateTime.Today, "한우상회",
        [
            new MeatScan.SaveLine(0, "한우 등심", "002112345678", 12.5m, 1m, "등심", "한우", "1+", "냉장"),
            new MeatScan.SaveLine(1, "한우 목심", "0021123", 8m, 1m, "목심", "한우", "1", "냉장"),
        ], []);
        Assert.Equal((1, 1), (result.Lots, result.Checks));
        Assert.Single(db.GetMeatTraceChecks());
    }
}
