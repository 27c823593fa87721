namespace JalvaTec.Tests;

/// <summary>PDA 묶음과 명세서 맞춰 보기, 사진 매입 뒤 이력번호 로트 등록.</summary>
public class PdaAndMeatTests : IDisposable
{
    private readonly SystemTestDb _t = new();

    public void Dispose() => _t.Dispose();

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
        var group = new PdaGroup(12, 20260302, 93000, 1, [Row(1, "8801234567893", 3), Row(2, "8800000000017", 1), Row(3, "8809999999990", 2)]);
        Assert.Equal("09:30", group.TimeText);
        using var dialog = new PdaMatchDialog(_t.Db, "가락상회", 12, new DateTime(2026, 3, 2), lines, [group]);
        dialog.CollectForTest();
        var byState = dialog.Decisions.ToDictionary(d => d.Row.State, d => d.Choice);
        Assert.Same(group, dialog.Group);
        Assert.Equal("그대로", byState[PdaMatchState.Same]);
        Assert.Equal("PDA 수량", byState[PdaMatchState.QtyDiff]);
        // A line the slip does not have is not added unless asked for.
        Assert.Equal("무시", byState[PdaMatchState.PdaOnly]);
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
        var result = MeatScan.RegisterAfterPurchase(db, tx, DateTime.Today, "한우상회",
        [
            new MeatScan.SaveLine(0, "한우 등심", "002112345678", 12.5m, 1m, "등심", "한우", "1+", "냉장"),
            new MeatScan.SaveLine(1, "한우 목심", "0021123", 8m, 1m, "목심", "한우", "1", "냉장"),
        ], []);
        Assert.Equal((1, 1), (result.Lots, result.Checks));
        Assert.Single(db.GetMeatTraceChecks());
    }
}
