namespace JalvaTec.Tests;

public class QuotationTests
{
    [Fact]
    public void FormalAmountSkipsZeroGroups() => Assert.Equal("일금 일억이천원정", KoreanMoney.Formal(100_002_000m));
}
