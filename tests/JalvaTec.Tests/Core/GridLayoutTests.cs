namespace JalvaTec.Tests;

/// <summary>표준 표의 열 폭 — 보고서 화면의 값이 잘려 보이지 않는다.</summary>
public class GridLayoutTests
{
    [Fact]
    public void ReportColumnsFitTheirValues()
    {
        GridColumnStore.OverridePathForTest(Path.Combine(Path.GetTempPath(), $"grid_{Guid.NewGuid():N}.json"));
        using var t = new SystemTestDb();
        var db = t.Db;
        var store = db.SavePartner(new Partner(0, PartnerKind.Store, "한빛마트", "", "", "", "", "", true));
        db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Sale, store, "한빛마트", "",
            [new TransactionLine(0, "", "사과", "", "", "박스", 7_654, 41_000m, 313_814_000m, "")]));
        using var form = new Form { Size = new Size(1200, 600) };
        var page = new PurchaseSalesSummaryPage(db) { Dock = DockStyle.Fill };
        form.Controls.Add(page);
        form.Show();
        var grid = PartnerEditForm.EnumerateChildren(page).OfType<DataGridView>().Single();
        for (var end = DateTime.Now.AddSeconds(5); DateTime.Now < end && GridColumnStore.ContentPendingForTest(grid);)
            Application.DoEvents();
        Application.DoEvents();
        // 월("2026-12")처럼 표준 폭이 없는 칸도, 금액 칸도 값이 한 줄에 다 들어간다.
        foreach (DataGridViewRow row in grid.Rows)
            foreach (DataGridViewCell cell in row.Cells)
                Assert.True(cell.OwningColumn.Width >= TextRenderer.MeasureText(Convert.ToString(cell.Value), cell.InheritedStyle.Font).Width,
                    $"{cell.OwningColumn.Name} {cell.OwningColumn.Width}px: {cell.Value}");
    }
}
