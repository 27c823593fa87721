namespace JalvaTec;

/// <summary>매입 줄 계산 — 수량×단가=금액, 금액에서 단가, 수수료를 얹은 실부담 단가.</summary>
internal static class PurchaseMath
{
    /// <summary>
    /// 수량×단가를 원 단위로 반올림한 금액. 지금 적힌 금액이 수량×단가와 1원 안쪽으로만 다르면
    /// (금액에서 단가를 거꾸로 구한 줄) 적힌 금액을 그대로 둔다.
    /// </summary>
    internal static decimal LineAmount(decimal quantity, decimal unitPrice, decimal currentAmount)
    {
        var exact = quantity * unitPrice;
        if (currentAmount != 0 && Math.Abs(currentAmount - exact) < 1m) return currentAmount;
        return Math.Round(exact, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>금액÷수량(소수 둘째 자리까지). 수량이 0이면 0.</summary>
    internal static decimal UnitFromAmount(decimal quantity, decimal amount) =>
        quantity == 0 ? 0m : Math.Round(amount / quantity, 2, MidpointRounding.AwayFromZero);

    /// <summary>수량×단가와 금액이 1원 안쪽으로 맞는지.</summary>
    internal static bool IsConsistent(decimal quantity, decimal unitPrice, decimal amount) =>
        Math.Abs(quantity * unitPrice - amount) < 1m;

    /// <summary>수수료(금액이나 율)가 붙은 줄인지.</summary>
    internal static bool HasCommission(decimal commissionAmount, decimal commissionRate) =>
        commissionAmount != 0 || commissionRate > 0;

    /// <summary>
    /// 수수료를 얹은 실부담 단가. 수수료 금액이 있으면 수량으로 나눠 단가에 더하고, 금액 없이 율만 있으면 단가에 율을 얹는다.
    /// 예: 단가 10,000원 10개에 수수료 4,000원이면 10,400원.
    /// </summary>
    internal static decimal EffectiveUnitCost(decimal unitPrice, decimal quantity, decimal commissionAmount, decimal commissionRate = 0m)
    {
        if (commissionAmount != 0 && quantity != 0) return unitPrice + Math.Abs(commissionAmount) / Math.Abs(quantity);
        if (commissionRate > 0) return unitPrice * (1m + commissionRate / 100m);
        return unitPrice;
    }
}
