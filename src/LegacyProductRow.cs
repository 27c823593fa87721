namespace JalvaTec;

/// <summary>구장부 <c>myeze.txt</c>(품목).</summary>
internal sealed record LegacyProductRow(string Code, string Name, string Origin, string Spec, string Unit, decimal PurchasePrice, decimal SalePrice, bool IsTaxable, string SourceCode);
