using System;
using System.Collections.Generic;

namespace JalvaTec;

/// <summary>
/// 지역재단(GB) 공용구매 모듈의 데이터 레코드.
/// </summary>
internal sealed record GbItem(int ItemNo, string Name, string Spec, string Unit, string Origin, decimal BasePrice, decimal Step, string Icon);
/// <summary>
/// Qty is decimal, so item totals can be fractional; Stores is a separate count and is not derived
/// from Qty.
/// </summary>
internal sealed record GbItemTotal(int ItemNo, string Name, string Unit, string Icon, decimal Qty, int Stores);
/// <summary>
/// Record equality compares every field, so two copies that differ only in Ver are unequal.
/// </summary>
internal sealed record GbCampaign(string Id, string Title, string Note, DateTime DeliveryDate, DateTime Deadline, string State, string PriceMode, int Ver);
// 캘린더 보드용 캠페인 요약 — 품목 합계 포함.
internal sealed record GbCalendarCampaign(string Id, string Title, string? Icon, DateTime DeliveryDate, DateTime Deadline, string State, List<GbItemTotal> Totals, int Stores);
