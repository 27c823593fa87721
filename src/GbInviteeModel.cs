/*
 * Declares immutable data records with no logic of their own. One holds an invitee with lock and
 * revoke flags and int-keyed price and quantity maps. Others hold a sheet combining a campaign
 * with item, invitee and total lists and a store count, an invite, and a view of past items.
 * Record equality compares the dictionaries and lists inside them by reference, not by contents.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace JalvaTec;

/// <summary>공구서 초대명단의 한 명 (품목별 가격/수량).</summary>
internal sealed record GbInvitee(string Id, string Kind, string Label, string MemberBiz,
                                 bool Revoked, bool Locked, bool HardLocked,
                                 Dictionary<int, decimal> Prices, Dictionary<int, decimal> Qty,
                                 string Actor);

/// <summary>정리표(명단별 구매내역)와 합계행 모델.</summary>
internal sealed record GbSheet(GbCampaign Campaign, List<GbItem> Items, List<GbInvitee> Invitees,
                               List<GbItemTotal> Totals, int Stores);

/// <summary>공구 초대 정보.</summary>
internal sealed record GbInvite(string CampaignId, string Title, string Organizer,
                                bool Verified, DateTime Deadline, string DeliveryDate);

/// <summary>지난 공구서 품목 — 이름/규격/출처/단위 + 가격/수량.</summary>
internal sealed record GbViewItem(int ItemNo, string Name, string Spec, string Unit,
                                  string Origin, string Icon,
                                  decimal Step, decimal Price, decimal Qty);
/// <summary>
/// Pairs a campaign and organizer with its item rows. A with-expression copies only the Items list
/// reference, so edits to that list show in every copy.
/// </summary>
internal sealed record GbView(GbCampaign Campaign, string Organizer, List<GbViewItem> Items);
