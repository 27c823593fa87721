using System;

namespace JalvaTec;

/// <summary>축산물 장부 대상 거래 1행 — 거래 종류, 거래처(상호·사업자번호·대표자), 품목, 원산지, 수량, 단위중량(kg).</summary>
internal sealed record MeatScanRow(long TransactionId, DateTime Date, TransactionKind Kind, string PartnerName, string PartnerBizNo, string PartnerRep, string ItemName, string Origin, decimal Quantity, decimal UnitWeightKg);
