using System;
using System.Collections.Generic;

namespace JalvaTec;

// 시장거래가 행 — 구분·분류·품목·품종·등급별 코드와 이름, 단위, 가격·단가, 일·주·월·연 변동.
internal sealed record MarketPriceRow(
    string Se, string SeCd, string Ctgry, string CtgryCd, string Item, string ItemCd,
    string Vrty, string VrtyCd, string Grd, string GrdCd, string Unit, string UnitSz,
    decimal? Price, decimal? UnitPrice,
    double? D1, double? W1, double? M1, double? Y1)
{
    // 표준 단위 텍스트 = strip(unit_sz) + strip(unit).
    internal string UnitText => (UnitSz.Trim() + Unit.Trim()).Trim();
}

// 시장 평균가 1회 조회 결과 — Preparing=true는 아직 준비 중인 결과.
internal sealed record MarketNewsData(DateTime? Date, string Source, List<MarketPriceRow> Rows, DateTime Fetched, bool Preparing = false);

// 가게 재고 한 줄(품목·품종·금액·수량·가게명).
internal sealed record MarketStoreItem(string Item, string Variety, decimal Amount, decimal Quantity, string StoreName);

// 시세 카드 한 줄 — Row = 원천 행, Text = Lead + Change, Direction = 변동 방향, PriceText = 가격 표시.
internal sealed record MarketCardLine(MarketPriceRow Row, string Lead, string Change, int? Direction, string PriceText)
{
    /// <summary>
    /// Only the end is trimmed, so Lead keeps its leading spaces, and an empty Change drops Lead's
    /// trailing padding. For example, Lead "A " with Change "" gives "A".
    /// </summary>
    internal string Text => (Lead + Change).TrimEnd();
}
