namespace JalvaTec.Tests;

public class BulkImportTests
{
    static readonly ImportField[] Fields =
    [
        new("name", "거래처명", ["거래처명", "상호"], true),
        new("biz", "사업자번호", ["사업자번호"]),
        new("phone", "전화", ["전화", "연락처"]),
    ];

    [Fact]
    public void MapFileFindsHeaderBelowTitleAndMapsAliases()
    {
        var path = Path.Combine(Path.GetTempPath(), "jt-bulk-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path, "거래처 목록,,\n상 호,연락처,메모\n가나상회,010-1111-2222,x\n,,\n다라식품,,\n", new System.Text.UTF8Encoding(true));
        var rows = BulkImportDialog.MapFile(path, Fields).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal("가나상회", rows[0]["name"]);
        Assert.Equal("010-1111-2222", rows[0]["phone"]);
        Assert.Equal("", rows[0]["biz"]);
        Assert.Equal("다라식품", rows[1]["name"]);
    }

    [Fact]
    public void MapFileRefusesAFileWithoutTheRequiredColumn()
    {
        var path = Path.Combine(Path.GetTempPath(), "jt-bulk-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path, "사업자번호,전화\n1234567890,02-1234-5678\n");
        Assert.Throws<InvalidDataException>(() => BulkImportDialog.MapFile(path, Fields).ToList());
    }
}
