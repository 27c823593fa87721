using System;

namespace JalvaTec;

#region PayDcTerms

/// <summary>결제할인 조건 — rate, rounding, name, the raw words and the chosen item ids.</summary>
internal sealed record PayDcTerms(decimal Rate = 0, int Round = 0, string Name = "결제할인", string Words = "",
    long[]? Items = null);

/// <summary>A sale slip that a payment discount can apply to.</summary>
internal sealed record PayDcSlip(long Id, DateTime Date, string What, string Memo, decimal Amount,
    bool WholeExempt, decimal ExemptAmount);

/// <summary>A line of a sale slip: product, name, quantity, amount and reason.</summary>
internal sealed record PayDcItem(long ProductId, string Name, decimal Qty, decimal Amount, string Reason);

#endregion
