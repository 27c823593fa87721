namespace JalvaTec;

internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    // 미출고(백오더) 상태 — 주문 한 건과 그 거래처, 아직 남은 줄들.
    private sealed record BackorderState(long OrderId, long StoreId, List<BackorderLine> Lines);

    // 품목별 잔량 — 주문 수량에서 출고 수량을 뺀 나머지.
    internal sealed record Remainder(string Name, string Spec, string Unit, decimal Ordered, decimal Shipped)
    {
        /// <summary>
        /// Not clamped: 12 shipped of 10 ordered gives -2, while 4 shipped leaves 6.
        /// </summary>
        public decimal Left => Ordered - Shipped;
    }
}
