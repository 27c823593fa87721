namespace JalvaTec;

internal sealed partial class IntegrationSettingsPage
{
    /// <summary>거래처 연결 칸을 보일지 — 시범 매장이거나, 서버가 명세서 주고받기를 열었거나, 신청·승인했을 때.</summary>
    private bool TradeLinkTabVisible =>
        TradeLink.PilotAllowed(_db) || PilotLink.XdocOpen(_db) || PilotLink.Status(_db, PilotLink.Xdoc) is "requested" or "approved";
}
