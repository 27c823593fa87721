/*
 * Checks the meat rules on in-memory input only. MeatwatchRows.FromTable turns a pasted sheet into
 * purchase rows. MeatDetail.Clean trims and validates a detail record. PrintText builds the label
 * line, and MtraceSiteCheck.FromDump reads a JSON table dump. The tests share no state.
 */
namespace JalvaTec.Tests;

/// <summary>축산물 규칙: 사이트 표 읽기, 축산물 정보 정리.</summary>
public class MeatRulesTests
{
    [Fact]
    public void MeatwatchSheetRowsStartAfterTheTraceHeaderAndSkipTotals()
    {
        // Only the third row is expected back. The title and header rows come before the data, the
        // "합계" row is a total, and the last row, whose trace number is "short", is dropped as
        // well.
        var table = new List<string[]>
        {
            new[] { "입고이력 조회" },
            new[] { "입고일자", "이력 번호", "매입처명", "사업자번호", "부위명", "박스 수량", "중량(kg)", "거래구분" },
            new[] { "2025-03-04", "ab-1234 5678 90", "한우유통", "1234567890", "등심", "2", "1,234.5", "매입" },
            new[] { "합계", "123456789012", "", "", "", "2", "1234.5", "" },
            new[] { "20250305", "short", "x", "", "", "", "", "" },
        };
        var rows = MeatwatchRows.FromTable(table);
        var row = Assert.Single(rows);
        // "ab-1234 5678 90" comes back upper-cased with the hyphen and spaces removed, giving
        // "AB1234567890". The weight "1,234.5" loses its thousands separator and becomes 1234.5.
        Assert.Equal("AB1234567890", row.TraceNo);
        Assert.Equal(new DateTime(2025, 3, 4), row.Date);
        Assert.Equal("한우유통", row.Partner);
        Assert.Equal(2m, row.Boxes);
        Assert.Equal(1234.5m, row.Kg);
        Assert.Equal("매입", row.TradeType);
        // This table has no trace header ("이력 번호" and the rest), so nothing is read, even though
        // its second row holds a 12-digit number.
        Assert.Empty(MeatwatchRows.FromTable(new List<string[]> { new[] { "날짜", "품목" }, new[] { "2025-01-01", "123456789012" } }));
    }

    [Fact]
    public void MeatDetailRejectsUnknownSpeciesAndLotDetailsDropTheWeight()
    {
        var detail = new MeatDetail(" 돼지 ", "삼겹", "1+", "도드람", "", "", 12.5m, "", "", true, 3);
        // Clean trims " 돼지 " to "돼지". Passing true drops VerifiedKg (12.5 becomes null), while
        // false keeps 12.5, and the revision 3 passes through unchanged.
        var lot = MeatDetail.Clean(detail, true);
        Assert.Equal("돼지", lot.Species);
        Assert.Null(lot.VerifiedKg);
        Assert.Equal(12.5m, MeatDetail.Clean(detail, false).VerifiedKg);
        Assert.Equal(3, lot.Revision);
        // An unknown species such as "말" throws ArgumentException with a message starting "축종". A
        // verified weight of zero throws too.
        var bad = Assert.Throws<ArgumentException>(() => MeatDetail.Clean(detail with { Species = "말" }, false));
        Assert.StartsWith("축종", bad.Message);
        Assert.Throws<ArgumentException>(() => MeatDetail.Clean(detail with { VerifiedKg = 0m }, false));
    }

    [Fact]
    public void PrintTextUsesThePackerPhoneBeforeTheSuppliersAndIsEmptyWithoutDetails()
    {
        var detail = new MeatDetail("소", "안심", "", "", "한빛포장", "", null, "", "", false, 0);
        // With no packer phone, the phone passed in ("010-1") ends the line. Once PackerPhone is
        // "02-9", that number is used instead. A detail whose texts are all empty prints "".
        Assert.Equal("소 · 안심 · 포장처리 한빛포장 · 연락처 010-1", detail.PrintText("010-1"));
        Assert.Equal("소 · 안심 · 포장처리 한빛포장 · 연락처 02-9", (detail with { PackerPhone = "02-9" }).PrintText("010-1"));
        Assert.Equal("", new MeatDetail("", "", "", "", "", "", null, "", "", false, 0).PrintText("010-1"));
    }

    [Fact]
    public void SiteDumpRowsWithANullCellAreStillRead()
    {
        // The first row's last cell is JSON null, yet both rows are read. The first row maps to
        // trace number, date, part code and weight 12.5, and the remark column is not kept.
        var rows = MtraceSiteCheck.FromDump("""
            [{"name":"입고대기","cols":["이력번호","날짜","부위코드","중량","비고"],
              "rows":[["123456789012","2025-03-04","123456","12.5",null],["002012345678","2025-03-05","654321","8.0","메모"]]}]
            """);
        Assert.Equal(2, rows.Count);
        Assert.Equal(new MtraceSiteRow("123456789012", new DateTime(2025, 3, 4), "123456", 12.5m), rows[0]);
    }
}
