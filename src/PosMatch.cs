namespace JalvaTec;

// Matches an item in our catalog (products) to an item in the POS register.
// An exact match counts as sure, a partial match is only a suggestion.
// Sure matches may be picked without asking.
internal static class PosMatch
{
	// Score of an exact name match.
	public const double SureScore = 0.95;

	public sealed record Candidate(PosItem Item, double Score, string Reason);

	// Same name after punctuation, spaces, brackets and case are gone.
	public static string Normalize(string s)
	{
		// Only letters and digits survive, lowercased. For example, "Coca-Cola (1.5L)" becomes
		// "cocacola15l".
		var sb = new System.Text.StringBuilder();
		var t = s ?? "";
		for (var i = 0; i < t.Length; i++)
		{
			var c = t[i];
			if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
		}
		return sb.ToString();
	}

	public static List<Candidate> Suggest(Product product, System.Collections.Generic.IReadOnlyList<PosItem> posItems, int max = 8)
		=> SuggestSlow(product, posItems, max);

	// The same rules, using the index instead of reading every item.
	public static List<Candidate> Suggest(Product product, PosMatchIndex index, int max = 8)
	{
		var name = Normalize(product.Name);
		// A product whose name has no letters or digits gets no candidates at all, even when its
		// code equals an item's barcode.
		if (name.Length == 0) return new List<Candidate>();
		var code = (product.Code ?? "").Trim();

		var best = new Dictionary<int, Candidate>();
		void Offer(int itemIndex, double score, string reason)
		{
			// On a tie the item already in hand (the barcode match, which comes first) keeps the spot.
			if (!best.TryGetValue(itemIndex, out var prev) || score > prev.Score)
				best[itemIndex] = new Candidate(index.Items[itemIndex], score, reason);
		}

		if (code.Length > 0)
			foreach (var i in index.ByBarcode(code)) Offer(i, 1.0, "품목코드가 바코드와 같음");
		foreach (var i in index.ByName(name)) Offer(i, SureScore, "이름 같음");
		// Items already offered by barcode or exact name are not rescored here.
		foreach (var (i, gram) in index.Candidates(name))
			if (!best.ContainsKey(i))
			{
				var other = index.NormalizedName(i);
				if (other.Length > 2 && name.Length > 2 && (other.Contains(name, StringComparison.Ordinal) || name.Contains(other, StringComparison.Ordinal)))
					Offer(i, 0.85, "이름 포함");
				else if (other.StartsWith(name, StringComparison.Ordinal) || name.StartsWith(other, StringComparison.Ordinal))
					Offer(i, 0.85, "이름이 그대로 들어 있음");
				else if (gram >= 0.75)
					Offer(i, gram, "이름 비슷함");
			}

		// Ties go to the larger LastBuyDate by ordinal string order, then to the shorter name.
		return best.Values
			.OrderByDescending(x => x.Score)
			.ThenByDescending(x => x.Item.LastBuyDate, StringComparer.Ordinal)
			.ThenBy(x => x.Item.Name.Length)
			.Take(max).ToList();
	}

	private static List<Candidate> SuggestSlow(Product product, System.Collections.Generic.IReadOnlyList<PosItem> posItems, int max)
	{
		var name = Normalize(product.Name);
		var code = (product.Code ?? "").Trim();
		var list = new List<Candidate>();
		if (name.Length == 0) return list;

		foreach (var p in posItems)
		{
			var pname = Normalize(p.Name);
			double score;
			string reason;
			if (code.Length > 0 && p.Barcode.Trim() == code)
			{
				score = 1.0; reason = "품목코드가 바코드와 같음";
			}
			else if (pname.Length > 0 && pname == name)
			{
				score = SureScore; reason = "이름 같음";
			}
			else if (pname.Length > 2 && name.Length > 2 && (pname.Contains(name) || name.Contains(pname)))
			{
				score = 0.85; reason = "이름 포함";
			}
			else
			{
				score = GeminiScanService.NameSimilarity(product.Name, p.Name);
				if (score < 0.75) continue;
				reason = "이름 비슷함";
			}
			list.Add(new Candidate(p, score, reason));
		}

		return list
			.OrderByDescending(x => x.Score)
			.ThenBy(x => x.Item.Name.Length)
			.Take(max).ToList();
	}

	// A match we're sure of: the top score is SureScore or better and (when there are
	// several) clearly above the second one. Everything else is a suggestion left for
	// the user to confirm. Returns null when there's nothing sure.
	public static PosItem? AutoPick(Product product, System.Collections.Generic.IReadOnlyList<PosItem> posItems)
		=> Decide(Suggest(product, posItems, 2));

	public static PosItem? AutoPick(Product product, PosMatchIndex index)
		=> Decide(Suggest(product, index, 2));

	private static PosItem? Decide(List<Candidate> cands)
	{
		if (cands.Count == 0 || cands[0].Score < SureScore) return null;
		// Two items with the same exact name both score 0.95. The gap is 0, so nothing is picked.
		if (cands.Count > 1 && cands[0].Score - cands[1].Score < 0.05) return null;
		return cands[0].Item;
	}

	// The name up to the first bracket, so variants of one product fall into one group.
	public static string BaseName(string? name)
	{
		var s = (name ?? "").Trim();
		var cut = s.IndexOfAny(new[] { '[', '(', '{', '<' });
		// A name that starts with a bracket (cut at 0) is kept whole.
		if (cut > 0) s = s[..cut];
		return s.Trim();
	}

	// The row a hand match is filed under: the product's standard name, or else its base name.
	public static string GroupKey(Product product)
		=> product.StandardName.Trim().Length > 0 ? product.StandardName.Trim() : BaseName(product.Name);

	// A group link is safe only when no product sharing the base name has barcodes of its own
	// and the group has at most one distinct spec.
	public static bool IsGroupLinkSafe(AppDb db, System.Collections.Generic.IReadOnlyList<Product> all, Product product)
	{
		var baseName = BaseName(product.Name);
		if (baseName.Length == 0) return false;
		var siblings = all.Where(p => BaseName(p.Name).Equals(baseName, StringComparison.OrdinalIgnoreCase)).ToList();
		// If the product isn't in the list, it is judged on its own.
		if (siblings.Count == 0) siblings = new List<Product> { product };
		if (siblings.Any(p => db.GetProductBarcodes(p.Id).Count > 0)) return false;
		// Blank specs are ignored, so a group whose specs are all blank, or which has a single
		// spec, counts as one spec.
		var specs = siblings.Select(p => p.Spec.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		return specs.Count <= 1;
	}

	// The barcode a product's orders should write: its own hand match first, then the hand
	// match filed under its group key, then one filed under its base name.
	public static string ResolveBarcode(Product product,
		System.Collections.Generic.IReadOnlyDictionary<long, string> itemMap,
		System.Collections.Generic.IReadOnlyDictionary<string, string>? groupMap)
	{
		// A blank own mapping falls through to the group mappings.
		if (itemMap.TryGetValue(product.Id, out var own) && own.Trim().Length > 0) return own.Trim();
		if (groupMap == null) return "";
		if (groupMap.TryGetValue(GroupKey(product), out var bc) && bc.Trim().Length > 0) return bc.Trim();
		var baseName = BaseName(product.Name);
		// A base-name entry is returned trimmed, even when it is blank.
		return baseName.Length > 0 && groupMap.TryGetValue(baseName, out var sib) ? sib.Trim() : "";
	}

	// A supplier we're sure of: the only one with the same 사업자번호 (digits only), or else
	// the only one with the same normalized name.
	public static PosSupplier? AutoPickSupplier(Partner partner, System.Collections.Generic.IReadOnlyList<PosSupplier> suppliers)
	{
		var biz = new string((partner.BusinessNumber ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
		// Fewer than 10 digits, or a number shared by several suppliers, falls through to the name
		// match.
		if (biz.Length >= 10)
		{
			var hit = suppliers.Where(s => s.BizNo == biz).ToList();
			if (hit.Count == 1) return hit[0];
		}
		var name = Normalize(partner.Name);
		var byName = suppliers.Where(s => Normalize(s.Name) == name).ToList();
		return byName.Count == 1 ? byName[0] : null;
	}
}

// POS items indexed once by normalized name, barcode and 2-grams of the name, so matching
// a product doesn't have to read every item.
internal sealed class PosMatchIndex
{
	public IReadOnlyList<PosItem> Items { get; }
	private readonly string[] _norm;
	private readonly Dictionary<string, List<int>> _byName = new(StringComparer.Ordinal);
	private readonly Dictionary<string, List<int>> _byBarcode = new(StringComparer.Ordinal);
	private readonly Dictionary<string, List<int>> _byGram = new(StringComparer.Ordinal);
	private readonly int[] _gramCount;
	// Per-pass hit counters stamped with the pass number, so each name is scored once.
	private readonly int[] _hit;
	private readonly int[] _stamp;
	private int _round;

	PosMatchIndex(IReadOnlyList<PosItem> items)
	{
		Items = items;
		_norm = new string[items.Count];
		_gramCount = new int[items.Count];
		_hit = new int[items.Count];
		_stamp = new int[items.Count];
		for (var i = 0; i < items.Count; i++)
		{
			var n = PosMatch.Normalize(items[i].Name);
			_norm[i] = n;
			Add(_byBarcode, items[i].Barcode.Trim(), i);
			// The barcode is indexed before this skip, so items with no usable name can still be
			// found by barcode.
			if (n.Length == 0) continue;
			Add(_byName, n, i);
			var grams = Grams(n);
			_gramCount[i] = grams.Count;
			foreach (var g in grams) Add(_byGram, g, i);
			// The first letter is also stored as a key, so a one-letter query, whose only gram is
			// itself, finds names starting with that letter.
			if (n.Length > 1) Add(_byGram, n[..1], i);
		}
	}

	public static PosMatchIndex Build(IReadOnlyList<PosItem> items) => new(items);

	public string NormalizedName(int itemIndex) => _norm[itemIndex];
	public IReadOnlyList<int> ByName(string normalizedName) => _byName.TryGetValue(normalizedName, out var l) ? l : Empty;
	public IReadOnlyList<int> ByBarcode(string barcode) => barcode.Length > 0 && _byBarcode.TryGetValue(barcode, out var l) ? l : Empty;
	private static readonly List<int> Empty = new();

	// Items sharing a 2-gram with the name, with their gram-overlap score; only those scoring
	// 0.75 or more, or holding every gram of the shorter name, are returned.
	public IEnumerable<(int Index, double Score)> Candidates(string normalizedName)
	{
		var grams = Grams(normalizedName);
		if (grams.Count == 0) yield break;
		_round++;
		var seen = new List<int>();
		foreach (var g in grams)
		{
			if (!_byGram.TryGetValue(g, out var bucket)) continue;
			foreach (var i in bucket)
			{
				// The first hit in this pass resets the counter, so the arrays never need clearing
				// between calls. Because the counters live on the instance, two passes must not be
				// enumerated at the same time.
				if (_stamp[i] != _round) { _stamp[i] = _round; _hit[i] = 0; seen.Add(i); }
				_hit[i]++;
			}
		}
		foreach (var i in seen)
		{
			// This is a Dice overlap of distinct 2-grams. For example, "abcd" (ab, bc, cd) against
			// "abcde" (ab, bc, cd, de) gives 3 shared, so the score is 2*3/(3+4) ≈ 0.86.
			var common = Math.Min(_hit[i], Math.Min(grams.Count, Math.Max(_gramCount[i], 1)));
			var score = 2.0 * common / (grams.Count + Math.Max(_gramCount[i], 1));
			// A short name fully held in a long one passes even with a low score. For example,
			// "ab" in a five-gram name scores 2/6 ≈ 0.33.
			if (score >= 0.75 || common >= Math.Min(grams.Count, Math.Max(_gramCount[i], 1)))
				yield return (i, score);
		}
	}

	// Filter for the manual search box: barcode prefix, then name prefix, then name
	// contains, then fuzzy; ties go newest first, then shorter name first.
	public List<PosItem> Search(string query, int max = 12)
	{
		var raw = (query ?? "").Trim();
		if (raw.Length == 0) return new List<PosItem>();
		var q = PosMatch.Normalize(raw);
		// A barcode prefix is tried only for all-digit input, against the raw text rather than the
		// normalized text.
		var digits = raw.All(char.IsDigit);
		// rank 0 = barcode prefix, 1 = name prefix, 2 = name contains, (3 = fuzzy, only when nothing else hit).
		var found = new List<(PosItem Item, int Rank, string Date, int Length)>();
		for (var i = 0; i < Items.Count; i++)
		{
			var it = Items[i];
			int rank;
			if (digits && it.Barcode.StartsWith(raw, StringComparison.Ordinal)) rank = 0;
			else if (q.Length > 0 && _norm[i].StartsWith(q, StringComparison.Ordinal)) rank = 1;
			else if (q.Length > 0 && _norm[i].Contains(q, StringComparison.Ordinal)) rank = 2;
			else continue;
			found.Add((it, rank, it.LastBuyDate, it.Name.Length));
		}
		// Nothing contains the text at all: fall back to the fuzzy candidates from the index.
		if (found.Count == 0 && q.Length > 1)
			foreach (var (i, score) in Candidates(q))
				if (score >= 0.5) found.Add((Items[i], 3, Items[i].LastBuyDate, Items[i].Name.Length));
		return found
			.OrderBy(x => x.Rank)
			.ThenByDescending(x => x.Date, StringComparer.Ordinal)
			.ThenBy(x => x.Length)
			.ThenBy(x => x.Item.Name, StringComparer.CurrentCulture)
			.Take(max).Select(x => x.Item).ToList();
	}

	private static List<string> Grams(string s)
	{
		var list = new List<string>();
		// A one-letter string is its own gram. An empty string has none.
		if (s.Length == 1) { list.Add(s); return list; }
		var seen = new HashSet<string>(StringComparer.Ordinal);
		for (var i = 0; i + 1 < s.Length; i++)
		{
			var g = s.Substring(i, 2);
			if (seen.Add(g)) list.Add(g);
		}
		return list;
	}

	private static void Add(Dictionary<string, List<int>> map, string key, int value)
	{
		// Blank keys are never stored, so an empty barcode or name matches nothing.
		if (key.Length == 0) return;
		if (!map.TryGetValue(key, out var l)) map[key] = l = new List<int>();
		l.Add(value);
	}
}
