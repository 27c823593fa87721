/*
 * Immutable records for a supplier letter: each LetterItem derives its price change and a signed
 * one-decimal rate (1000→1052 gives "+5.2%", no change "0%", old price 0 or less ""), while
 * OfficialLetterData holds header, body, optional item table and sender details with preset
 * defaults.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>공문 품목 한 줄</summary>
internal sealed record LetterItem(string Name, string Spec, string Unit, decimal OldPrice, decimal NewPrice)
{
    /// <summary>증감액 (신규 - 이전)</summary>
    public decimal Diff => NewPrice - OldPrice;
    /// <summary>증감률 "+5.2%" (이전값이 0 이하이면 빈 문자열)</summary>
    public string Rate => OldPrice > 0 ? (Diff / OldPrice * 100m).ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture) + "%" : "";
}

/// <summary>거래처 공문 한 건</summary>
internal sealed record OfficialLetterData
{
    public long Id { get; init; }
    /// <summary>공문 종류 (기본 "일반 공문")</summary>
    public string Kind { get; init; } = "일반 공문";
    public string DocNo { get; init; } = ""; // 문서번호
    /// <summary>
    /// Dates stay plain strings with no format check.
    /// </summary>
    public string IssueDate { get; init; } = ""; // 발신일
    public string EffectiveDate { get; init; } = ""; // 변동일
    public string To { get; init; } = "거래처 대표님 귀하"; // 수신
    /// <summary>
    /// The lists start empty; init-only blocks reassignment, not adding items.
    /// </summary>
    public List<string> Recipients { get; init; } = new(); // 수신처 목록
    public string Cc { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>
    /// Defaults to false, so the table is off unless set.
    /// </summary>
    public bool ShowTable { get; init; }
    public List<LetterItem> Items { get; init; } = new();
    public string Company { get; init; } = "";
    public string BizNo { get; init; } = "";
    public string Ceo { get; init; } = "";
    public string Address { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Fax { get; init; } = "";
    public string Contact { get; init; } = "";
    public bool Stamp { get; init; } = true;
    public string Status { get; init; } = "작성 중";
}
