using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalvaTec;

/// <summary>One 상품 row of a 거래처 card on the 발주 page.</summary>
internal sealed class PoBoardRow
{
    public long PartnerId;
    public long ProductId;
    public string Name = "";
    /// <summary>상품.별칭 — what the vendor calls it. "" when the vendor calls it the same as we do.</summary>
    public string Alias = "";
    public string Spec = "";
    public string Unit = "";
    /// <summary>The row's slot — from the day's saved line when there is one, else the vendor's default.</summary>
    public string Slot = "";
    /// <summary>The vendor's default slot for this 상품.</summary>
    public string DefaultSlot = "";
    public string Memo = "";
    /// <summary>Barcodes registered for this 상품.</summary>
    public string[] Barcodes = Array.Empty<string>();
    public System.Nullable<decimal> Stock;
    /// <summary>Current 현재고 for this 상품 from the stock ledger.</summary>
    public decimal LedgerStock;
    /// <summary>Order total for this 상품 (by name·규격). 0 when none.</summary>
    public decimal OrderQty;
    /// <summary>Null when nothing has been entered; a negative number means a return.</summary>
    public System.Nullable<decimal> Qty;
    /// <summary>The vendor's 이름 — falls back to <see cref="Name"/> when there is no alias.</summary>
    public string VendorName => Alias.Length > 0 ? Alias : Name;
    /// <summary>이름(규격) — the spec only when the name doesn't already contain it.</summary>
    public string DisplayName =>
        Spec.Length > 0 && !VendorName.Contains(Spec, StringComparison.Ordinal)
            ? VendorName + "(" + Spec + ")" : VendorName;
}

/// <summary>A pending full return for one (거래처, 상품), sent together with the 발주 for the date.</summary>
internal sealed class PoReturnRow
{
    public long PartnerId;
    public long ProductId;
    public string Name = "";
    /// <summary>상품.별칭 — in the message when the 거래처 calls it its own way.</summary>
    public string Alias = "";
    public string Spec = "";
    public string Unit = "";
    /// <summary>The 입고 day to return.</summary>
    public System.DateTime FromDate;
    public decimal Qty;
    /// <summary>The 거래 단가 for the return. Null when none is attached.</summary>
    public System.Nullable<decimal> Price;
    public string Memo = "";

    public string VendorName => Alias.Length > 0 ? Alias : Name;
    public string DisplayName =>
        Spec.Length > 0 && !VendorName.Contains(Spec, StringComparison.Ordinal)
            ? VendorName + "(" + Spec + ")" : VendorName;
    public string Key => PurchaseOrders.ReturnKey(ProductId, FromDate);
}

/// <summary>One 거래처 card on the 발주 page.</summary>
internal sealed class PoBoardVendor
{
    public long PartnerId;
    public string Name = "";
    public string Phone = "";
    public string BusinessNumber = "";
    public bool IncludeBalance = true;
    /// <summary>Balance as of BalanceAsOf.</summary>
    public decimal PayableBefore;
    public System.Nullable<System.DateTime> BalanceAsOf;
    public bool BalanceAsked;
    public System.Collections.Generic.List<PoBoardRow> Rows = new();
    public string Note = "";
    /// <summary>Full returns pending for the 발주 date (GetPoReturns).</summary>
    public System.Collections.Generic.List<PoReturnRow> Returns = new();
    /// <summary>Number of ordered rows. Returns don't count.</summary>
    public int OrderedCount => Rows.Count(r => PurchaseOrders.IsOrdered(r.Qty));
    public bool HasAnything => OrderedCount > 0 || Returns.Count > 0;
    /// <summary>카드·상단 표시 이름 — 이름(전화번호) when a phone number is known.</summary>
    public string Title => Phone.Length > 0 ? Name + "(" + Phone + ")" : Name;
}

internal static class PurchaseOrders
{
    public const string BoardKey = "po_board";
    public const string VendorsKey = "po_vendors";

    public const string SectionTitle = "10.발주·주문";
    public const string ColumnsSetting = "po.paper_columns";
    /// <summary>
    /// The card note is saved as a 발주 line with this product id. TryParseReturnKey rejects id 0, so
    /// a return key never points at the note line.
    /// </summary>
    public const long NoteProductId = 0;
    public const string NoteKey = "#note";
    public const int NoteMax = 200;
    public const string ReturnPrefix = "r:";
    public const int MaxColumns = 6;
    public const int MaxColumnChars = 5;
    public const string BrandLine = "— 바로장부로 보낸 발주 (ledger-app.example)";
    /// <summary>Ordered means a quantity that is set and not 0 (a negative one is a return).</summary>
    public static bool IsOrdered(System.Nullable<decimal> qty) => qty is { } v && v != 0;

    // ---- full returns
    public static string ReturnKey(long productId, System.DateTime from)
        => ReturnPrefix + productId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + from.ToString("yyyy-MM-dd");
    /// <summary>
    /// Accepts only "r:&lt;id&gt;:yyyy-MM-dd" with exactly two parts after the prefix.
    /// NumberStyles.None rejects a sign, spaces and group separators, so "r:-5:…" and "r:1,2:…"
    /// fail.
    /// </summary>
    public static bool TryParseReturnKey(string key, out long productId, out System.DateTime from)
    {
        productId = 0;
        from = default;
        if (!key.StartsWith(ReturnPrefix, System.StringComparison.Ordinal)) return false;
        var parts = key[ReturnPrefix.Length..].Split(':');
        return parts.Length == 2
            && long.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out productId)
            && productId > 0
            && System.DateTime.TryParseExact(parts[1], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out from);
    }

    /// <summary>The 거래 단가 of the (거래처, 상품) purchase on <paramref name="from"/>; null when there is none.</summary>
    public static System.Nullable<decimal> ReturnPrice(AppDb db, long partnerId, long productId, System.DateTime from)
        => db.GetTradePriceOn(TransactionKind.Purchase, partnerId, productId, from) is var p ? p?.Item1 : default;

    /// <summary>One message line for a full return, starting with "· ".</summary>
    public static string ReturnLineText(PoReturnRow r)
    {
        var sb = new System.Text.StringBuilder("· ").Append(r.DisplayName).Append(' ').Append(Num(r.Qty));
        if (r.Unit.Trim().Length > 0) sb.Append(r.Unit.Trim());
        sb.Append(" — ").Append(DayText(r.FromDate)).Append(" 받은 것");
        // "#,0" drops fractions; 12000 shows as "12,000원".
        if (r.Price is { } p) sb.Append(" · ").Append(p.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)).Append('원');
        if (r.Memo.Trim().Length > 0) sb.Append(" · ").Append(r.Memo.Trim());
        return sb.ToString();
    }

    public static System.Collections.Generic.List<string> Columns(AppDb db) =>
        ParseColumns(db.GetSetting(ColumnsSetting, ""));

    /// <summary>Up to 6 short column names. Unset gives the defaults; "none" gives no columns.</summary>
    internal static System.Collections.Generic.List<string> ParseColumns(string? text)
    {
        // Null or blank gives a fresh copy of DefaultColumns, so callers can change the list
        // without touching the shared array.
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return new System.Collections.Generic.List<string>(DefaultColumns);
        if (raw.Equals("none", System.StringComparison.OrdinalIgnoreCase))
            return new System.Collections.Generic.List<string>();
        var cols = new System.Collections.Generic.List<string>();
        // Space is a separator too, so a column name can never hold a space. "전송·앞 중" gives three
        // columns.
        foreach (var name in raw.Split(new[] { ',', '·', '/', '|', ' ', '\t', '\r', '\n' },
                     System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            // Names are clipped before the duplicate check, so two names sharing their first 5
            // characters become one column. The limit of 6 counts columns left after that.
            var clipped = name.Length > MaxColumnChars ? name.Substring(0, MaxColumnChars) : name;
            if (!cols.Contains(clipped)) cols.Add(clipped);   // duplicates (앞/앞) are kept as one
            if (cols.Count == MaxColumns) break;
        }
        return cols;
    }

    /// <summary>Saves in the compact form ("" for the defaults, "none" for none, else comma-separated) and returns what will be saved.</summary>
    public static System.Collections.Generic.List<string> SaveColumns(AppDb db, string? text)
    {
        // Blank input is saved as "none" here, not as the defaults; only the exact default list
        // saves as "". That keeps a stored default following DefaultColumns.
        var raw = (text ?? "").Trim();
        var cols = raw.Length == 0
            ? new System.Collections.Generic.List<string>()
            : ParseColumns(raw);
        var saved = cols.SequenceEqual(DefaultColumns) ? "" :
                    cols.Count == 0 ? "none" : string.Join(",", cols);
        db.SaveSetting(ColumnsSetting, saved);
        return cols;
    }

    public static string ColumnsText(System.Collections.Generic.IEnumerable<string> cols) => string.Join(", ", cols);

    /// <summary>Every slot the grid can show: empty, then the current columns.</summary>
    public static string[] Slots(AppDb db)
    {
        // Index 0 is always the empty "no column" slot.
        var fixed3 = new System.Collections.Generic.List<string> { "" };   // "" = no column
        fixed3.AddRange(Columns(db));
        return fixed3.ToArray();
    }

    /// <summary>Trims the slot and clips it to <see cref="MaxColumnChars"/>.</summary>
    public static string NormalizeSlot(string? slot)
    {
        // Uses the same 5-character clip as ParseColumns, so a saved slot still matches its
        // clipped column name.
        var s = (slot ?? "").Trim();
        return s.Length <= MaxColumnChars ? s : s.Substring(0, MaxColumnChars);
    }

    // ---- board

    public static string PhoneOf(Partner p) => (p.Mobile.Trim().Length > 0 ? p.Mobile : p.Phone).Trim();

    /// <summary>Case-insensitive lookup key for a name and spec.</summary>
    private static string Key(string name, string spec) => (name.Trim() + "\x1" + spec.Trim()).ToUpperInvariant();

    /// <summary>The vendor cards for 발주, in the order of the enabled 발주 vendors.
    /// <paramref name="today"/> defaults to the current date — tests pass a fixed date.</summary>
    public static System.Collections.Generic.List<PoBoardVendor> BuildBoard(
        AppDb db, System.DateTime date, System.DateTime? today = null)
    {
        var d = date.Date;
        // Null for a future 발주 date; BalanceLabel then shows the 전일 label.
        var balanceAsOf = BalanceAsOfFor(d, today ?? System.DateTime.Today);
        // ToDictionary throws on a repeated key, so partner ids, product ids, (partner, product)
        // lines and stock product ids must each be unique.
        var partners = db.GetPartners(PartnerKind.Supplier, "").ToDictionary(p => p.Id);
        var products = db.GetProducts("").ToDictionary(p => p.Id);
        var barcodes = db.PoEntryBarcodes();
        var configured = db.GetPoVendorItems().GroupBy(i => i.PartnerId)
                           .ToDictionary(g => g.Key, g => g.OrderBy(i => i.SortNo).ToList());
        var lines = db.GetPoLines(d).ToDictionary(l => (l.PartnerId, l.ProductId));
        var returns = db.GetPoReturns(d);
        var onHand = db.GetStockRows("", "", true).ToDictionary(s => s.ProductId, s => s.OnHand);
        // Order totals by (이름, 규격); rows without a 규격 are kept by name only.
        var ordered = new System.Collections.Generic.Dictionary<string, decimal>();
        // Both totals ignore case: this one through its comparer, the other through the
        // upper-cased Key.
        var orderedOld = new System.Collections.Generic.Dictionary<string, decimal>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (name, spec, qty) in db.GetPoOrderTotals(d))
        {
            if (spec.Trim().Length == 0) orderedOld[name.Trim()] = orderedOld.GetValueOrDefault(name.Trim()) + qty;
            else ordered[Key(name, spec)] = ordered.GetValueOrDefault(Key(name, spec)) + qty;
        }

        var cards = new System.Collections.Generic.List<PoBoardVendor>();
        // Cards keep GetPoVendors order. A vendor gets no card when it is disabled, unknown,
        // inactive or has no configured 상품.
        foreach (var v in db.GetPoVendors().Where(v => v.Enabled))
        {
            if (!partners.TryGetValue(v.PartnerId, out var p) || !p.IsActive) continue;
            if (!configured.TryGetValue(v.PartnerId, out var items)) continue;
            var card = new PoBoardVendor
            {
                PartnerId = p.Id, Name = p.Name, Phone = PhoneOf(p), BusinessNumber = p.BusinessNumber,
                IncludeBalance = v.IncludeBalance,
                PayableBefore = db.GetPoPayableBefore(p.Id, balanceAsOf is { } bao ? bao.AddDays(1) : d),
                BalanceAsOf = balanceAsOf,
            };
            foreach (var item in items)
            {
                if (!products.TryGetValue(item.ProductId, out var prod)) continue;   // the 상품 was deleted
                // line stays null when nothing was saved for the day; Stock, Qty and Memo are then
                // empty.
                lines.TryGetValue((p.Id, prod.Id), out var line);
                var oq = ordered.GetValueOrDefault(Key(prod.Name, prod.Spec));
                card.Rows.Add(new PoBoardRow
                {
                    PartnerId = p.Id, ProductId = prod.Id, Name = prod.Name, Alias = item.Alias, Spec = prod.Spec, Unit = prod.Unit,
                    Barcodes = barcodes.GetValueOrDefault(prod.Id) ?? System.Array.Empty<string>(),
                    Stock = line?.Stock, LedgerStock = onHand.GetValueOrDefault(prod.Id), OrderQty = oq, Qty = line?.Qty,
                    DefaultSlot = NormalizeSlot(item.Slot),
                    // A product that's already in the day's sheet keeps its saved slot; only new ones take the current default.
                    Slot = line is null ? NormalizeSlot(item.Slot) : NormalizeSlot(line.Slot),
                    Memo = line?.Memo ?? "",
                });
            }
            card.Note = lines.TryGetValue((p.Id, NoteProductId), out var noteLine) ? noteLine.Memo : "";
            // Full returns for this vendor, joined to the 상품 list so the vendor's alias shows on the card and in the message.
            var aliasByProduct = items.ToDictionary(i => i.ProductId, i => i.Alias);
            foreach (var r in returns.Where(x => x.PartnerId == p.Id))
            {
                // Returns for a deleted 상품 are dropped.
                if (!products.TryGetValue(r.ProductId, out var ret)) continue;
                card.Returns.Add(new PoReturnRow
                {
                    PartnerId = p.Id, ProductId = ret.Id,
                    Name = ret.Name,
                    Alias = aliasByProduct.GetValueOrDefault(ret.Id) ?? "",
                    Spec = ret.Spec, Unit = ret.Unit, FromDate = r.FromDate, Qty = r.Qty, Price = r.Price, Memo = r.Memo,
                });
            }
            // Totals recorded without a 규격 go to the row with that name, when exactly one row has it.
            foreach (var grp in card.Rows.GroupBy(r => r.Name.Trim(), System.StringComparer.OrdinalIgnoreCase))
                if (orderedOld.TryGetValue(grp.Key, out var oo) && grp.Count() == 1) grp.First().OrderQty += oo;
            cards.Add(card);
        }
        return cards;
    }

    /// <summary>Positive stock shortfall to fill — e.g. target 4, stock -2 gives 6 (숫자채우기). Null when the
    /// 재고 already covers the target (nothing to suggest: don't preload a negative qty).</summary>
    public static System.Nullable<decimal> Suggest(PoBoardRow r)
    {
        // A missing Stock counts as 0, so the whole OrderQty is suggested. With OrderQty 0 and
        // stock -3, the suggestion is 3.
        var gap = r.OrderQty - r.Stock.GetValueOrDefault();
        return gap > 0 ? gap : null;
    }

    /// <summary>
    /// Up to two decimals with invariant digits: 1234.5 gives "1,234.5" and 0.333 gives "0.33".
    /// Null gives "".
    /// </summary>
    public static string Num(System.Nullable<decimal> d) => d is { } v ? v.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) : "";

    // ---- message

    public static readonly string[] DefaultColumns = { "전송", "앞", "중", "뒤" };
    /// <summary>M/d(요일) in Korean, e.g. 6/23(화).</summary>
    public static string DayText(System.DateTime d) => d.ToString("M/d", CultureInfo.InvariantCulture) + "(" + CultureInfo.GetCultureInfo("ko-KR").DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek) + ")";

    /// <summary>The day the balance is counted to: today for today's and past 발주 dates, none for future ones.</summary>
    public static System.Nullable<System.DateTime> BalanceAsOfFor(System.DateTime poDate, System.DateTime today)
        => poDate.Date <= today.Date ? today.Date : null;

    /// <summary>
    /// With no BalanceAsOf (a future date), the label says 전일.
    /// </summary>
    public static string BalanceLabel(PoBoardVendor v)
        => v.BalanceAsOf is { } asOf ? $"{asOf:M월 d일}까지 미지급 잔액" : "전일까지 미지급 잔액";

    /// <summary>For a past 발주 date: the balance then, the balance now and today — null when the date isn't past or both are the same.</summary>
    public static System.Nullable<System.ValueTuple<decimal, decimal, System.DateTime>> PastDateBalance(
        AppDb db, long partnerId, System.DateTime poDate, System.DateTime today)
    {
        // Only past dates can differ. The date itself is the cutoff for the sent balance and
        // tomorrow for the current one.
        if (poDate.Date >= today.Date) return null;
        var sent = db.GetPoPayableBefore(partnerId, poDate.Date);
        var current = db.GetPoPayableBefore(partnerId, today.Date.AddDays(1));
        // Null when the two match, so no notice shows for an unchanged balance.
        return sent == current ? null : (sent, current, today.Date);
    }

    /// <summary>The 발주 message for one vendor: ordered rows grouped by slot, returns, note, balance and the reply link.</summary>
    public static string MessageText(string storeName, System.DateTime date, PoBoardVendor v, string link = "", string pin = "",
        System.Collections.Generic.IReadOnlyList<string>? slotOrder = null)
    {
        var sb = new System.Text.StringBuilder();
        // A blank store name falls back to "바로장부".
        sb.Append('[').Append(storeName.Trim().Length > 0 ? storeName.Trim() : "바로장부").Append(" 발주] 입고일 ").AppendLine(DayText(date));
        sb.AppendLine();
        var ordered = v.Rows.Where(r => IsOrdered(r.Qty)).ToList();
        if (ordered.Count == 0 && v.Returns.Count == 0) sb.AppendLine("(발주 품목 없음)");
        // Slots follow slotOrder, or the defaults, then any other row slots in row order. Only
        // slots with an ordered row stay. With the defaults and rows in 뒤 and "냉장", the groups are
        // 뒤 then 냉장. The empty slot is left out here and goes under "자리 없음".
        var slots = (slotOrder ?? DefaultColumns).Where(s => s.Length > 0)
            .Concat(ordered.Select(r => r.Slot).Where(s => s.Length > 0))
            .Distinct()
            .Where(s => ordered.Any(r => r.Slot == s))
            .ToList();

        void AppendRow(PoBoardRow r)
        {
            sb.Append("· ").Append(r.DisplayName).Append(' ').Append(Num(r.Qty));
            if (r.Unit.Trim().Length > 0) sb.Append(r.Unit.Trim());
            // A negative quantity prints as "-2" followed by "(반품)".
            if (r.Qty < 0) sb.Append(" (반품)");
            if (r.Memo.Trim().Length > 0) sb.Append(" — ").Append(r.Memo.Trim());
            sb.AppendLine();
        }

        // With no slotted rows, the list is flat with no headers. Every row is unslotted then, so
        // the "자리 없음" group is not repeated.
        if (slots.Count == 0)
            ordered.ForEach(AppendRow);
        else
        {
            for (var i = 0; i < slots.Count; i++)
            {
                // A blank line separates slot groups, not the first one.
                if (i > 0) sb.AppendLine();
                sb.Append("■ ").AppendLine(slots[i]);
                var slot = slots[i];
                ordered.Where(r => r.Slot == slot).ToList().ForEach(AppendRow);
            }
            var unslotted = ordered.Where(r => r.Slot.Length == 0).ToList();
            if (unslotted.Count > 0)
            {
                sb.AppendLine().AppendLine("■ 자리 없음");
                unslotted.ForEach(AppendRow);
            }
        }
        if (v.Returns.Count > 0)
        {
            // The blank line before [반품] is added only when ordered rows sit above it.
            if (ordered.Count > 0) sb.AppendLine();
            sb.AppendLine("[반품]");
            foreach (var r in v.Returns) sb.AppendLine(ReturnLineText(r));
        }
        sb.AppendLine();
        if (v.Note.Trim().Length > 0) sb.Append("💬 ").AppendLine(v.Note.Trim()).AppendLine();
        if (v.IncludeBalance)
            sb.Append(BalanceLabel(v)).Append(": ")
              .Append(v.PayableBefore.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture))
              .AppendLine("원 — 장부와 다르면 회신 메모나 연락 주세요.");
        // With a link, the reply block replaces the brand line. Without a link, the brand line
        // always ends the message.
        if (link.Length > 0)
        {
            if (v.IncludeBalance) sb.AppendLine();
            sb.AppendLine(LinkBlock(link, pin));
        }
        else
            sb.AppendLine(BrandLine);
        // AppendLine writes the platform newline, so CRLF is turned into "\n" and trailing blank
        // lines are cut.
        return sb.ToString().Replace("\r\n", "\n").TrimEnd();
    }

    /// <summary>
    /// The 확인번호 line appears only when a pin is given.
    /// </summary>
    public static string LinkBlock(string link, string pin)
        => "▼ 단가 넣어 회신하기 (바로장부)\n" + (pin.Length > 0 ? PinBadge.Line(pin) + "\n" : "") + link;
}

/// <summary>The 확인번호 shown with a 발주 message, so the vendor can check the message is meant for it.</summary>
internal static class PinBadge
{
    /// <summary>Each digit as a keycap emoji.</summary>
    public static string Keycaps(string pin) => string.Concat(pin.Select(c => char.IsDigit(c) ? $"{c}\uFE0F\u20E3" : c.ToString()));

    /// <summary>The 확인번호 line of a message.</summary>
    public static string Line(string pin) => "\uD83D\uDD34 확인번호 " + pin;

    /// <summary>Strips the keycap emoji from a rendered message, for plain-text fallbacks.</summary>
    public static string Plain(string text) => text.Replace("\uFE0F", "").Replace("\u20E3", "");
}
