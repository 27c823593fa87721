namespace JalvaTec.Tests;

public class UiNumberTests
{
    [Fact]
    public void DecimalFromReadsCellsAndTypedText()
    {
        Assert.Equal(1234m, UiHelpers.DecimalFrom("1,234원"));
        Assert.Equal(-12000m, UiHelpers.DecimalFrom(" ₩ -12,000 "));
        Assert.Equal(12.5m, UiHelpers.DecimalFrom("１２.５"));
        Assert.Equal(0m, UiHelpers.DecimalFrom("abc"));
        Assert.Equal(0m, UiHelpers.DecimalFrom(DBNull.Value));
        Assert.Equal(7m, UiHelpers.DecimalFrom(7L));
        Assert.Equal(0m, UiHelpers.DecimalFrom(double.NaN));
    }

    [Fact]
    public void MoneyGroupsThousandsAndDropsTrailingZeros()
    {
        Assert.Equal("1,234,567", UiHelpers.Money(1234567m));
        Assert.Equal("1,234.5", UiHelpers.Money(1234.50m));
        Assert.Equal("-3", UiHelpers.Money(-3m));
        Assert.Equal("0", UiHelpers.Money(-0.001m));
        Assert.Equal('3', UiHelpers.ToAsciiDigit('３'));
        Assert.Equal("123-45-67890", InputFormat.BusinessNumber("１２３４５６７８９０"));
    }

    [Fact]
    public void UnitPriceFromAmountRoundsToTwoPlaces()
    {
        Assert.Equal(3333.33m, UiHelpers.UnitPriceFromAmount(10000m, 3m));
        Assert.Equal("2.5", UiHelpers.UnitPriceFromAmount(5m, 2m).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("1.5", UiHelpers.NormalizeDecimal(1.500m).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
