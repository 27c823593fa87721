using System.Globalization;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// 라벨에 인쇄되는 문구 5줄 + 영업사원 전화 — 설정에 저장돼 있다.
/// 판매처/전화가 비어 있으면 회사 기본정보에서 채워준다.
/// </summary>
internal sealed record LabelTexts(
    string Seller, string Phones, string Process, string Storage, string Return
) {
    public const string KeySeller = "label.seller";
    public const string KeyPhones = "label.phones";
    public const string KeyProcess = "label.process";
    public const string KeyStorage = "label.storage";
    public const string KeyReturn = "label.return";
    public const string KeyOffsetX = "label.offset_x";
    public const string KeyOffsetY = "label.offset_y";
    public const string PrinterKey = "printer_라벨";

    public const string DefaultProcess = "처리방법:비살균제품";
    public const string DefaultStorage = "보관방법:냉장보관";
    public const string DefaultReturn = "반품방법: 판매처 및 구매처";

    // 문구 5줄 외에 라벨지/레이아웃 치수(숨은 고급 설정)도 여기 묶는다.
    // 레코드의 일부로 두므로 Equals/with/복사가 모두 함께 옮긴다.
    public LabelLayout Layout { get; init; } = LabelLayout.Default;

    public static LabelTexts Load(AppDb db)
    {
        string sellerLine = db.GetSetting(KeySeller);
        if (sellerLine.Trim().Length == 0) sellerLine = DefaultSeller(db);
        string phoneLine = db.GetSetting(KeyPhones);
        if (phoneLine.Trim().Length == 0) phoneLine = db.GetSetting("company.phone");
        return new LabelTexts(
            sellerLine.Replace("\r", ""),
            phoneLine.Replace("\r", ""),
            Or(db.GetSetting(KeyProcess), DefaultProcess),
            Or(db.GetSetting(KeyStorage), DefaultStorage),
            Or(db.GetSetting(KeyReturn), DefaultReturn))
        { Layout = LabelLayout.Load(db) };
    }

    internal static string DefaultSeller(AppDb db)
    {
        string name = db.GetSetting("company.name").Trim();
        string addr = db.GetSetting("company.address").Trim();
        if (name.Length == 0 && addr.Length == 0) return "";
        // Name "A" with address "B" gives "판매처:A\nB"; with no address there is no second line.
        return "판매처:" + name + (addr.Length > 0 ? "\n" + addr : "");
    }

    internal static string Or(string v, string fallback) =>
        v.Trim().Length > 0 ? v.Trim() : fallback;

    /// <summary>
    /// 사용자가 라벨 프린터를 골라 저장했는가 — 저장된 값이 있고
    /// 설치된 프린터 목록에 그 이름이 있을 때만 참.
    /// </summary>
    public static bool PrinterChosen(AppDb db,
                                     System.Collections.Generic.IReadOnlyCollection<string> installed)
    {
        string saved = db.GetSetting(PrinterKey).Trim();
        return saved.Length > 0 && installed.Contains(saved);
    }

    /// <summary>
    /// 설치된 프린터 목록에서 라벨 프린터로 보이는 것을 고른다 — TSC·TTP·
    /// ZEBRA 등 라벨 업계 제조사 키워드. 없으면 null.
    /// </summary>
    public static string? GuessLabelPrinter(System.Collections.Generic.IEnumerable<string> installed)
    {
        string[] keys = ["TSC", "TTP", "ZEBRA", "GODEX", "BIXOLON", "SLP-", "ARGOX",
                         "XPRINTER", "XP-", "SATO", "DATAMAX", "LABEL", "라벨"];
        // The first installed name containing any keyword, ignoring case, wins.
        return installed.FirstOrDefault(n =>
            keys.Any(k => n.Contains(k, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// 프린터가 인쇄물을 종이 안에서 밀어 놓는 오차 보정값(mm) — 한쪽에
    /// 치우친 프린터를 한 번 맞추면 끝. 값은 설정에 저장한다.
    /// </summary>
    public static float OffsetMm(AppDb db, string key)
    {
        string s = db.GetSetting(key);
        // Invariant culture, so "1.5" reads the same on every locale. Unparsable, NaN or infinite
        // text gives no offset; "12.5" is clamped to 10.
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            || !float.IsFinite(v)) return 0f;
        return Math.Clamp(v, -10f, 10f);   // 말도 안 되는 값은 제한
    }
}

/// <summary>
/// 라벨지·문구 레이아웃 — 숨은 고급 설정, 설정에 한 줄로 저장.
/// 치수는 mm: 네 여백, 5줄 행 높이, 품명 열 비율, 글자 크기 비율.
/// </summary>
internal sealed record LabelLayout(
    float Top, float Left, float Right, float Bottom,
    float[] Rows,            // 5줄 행 높이(mm)
    float Split,             // 품명 열 비율(%)
    float TextPct,           // 품명 글자 크기(%, 줄 높이에 맞춰 곱한다)
    float StorePct           // 보관방법 글자 크기(%, 줄 높이에 맞춰 곱한다)
) {
    public const string Key = "label.layout";

    public static readonly LabelLayout Default =
        new(4.5f, 4f, 4f, 1.5f,
            [34f, 15f, 15f, 17f, 19f],
            55f, 100f, 100f);

    /// <summary>
    /// Compared through the serialized text because record equality compares the Rows array by
    /// reference, so equal layouts would not match.
    /// </summary>
    public bool IsDefault => ToSetting() == Default.ToSetting();

    /// <summary>값을 허용 범위 안으로 묶는다 — 행이 5줄이 아니면 기본 행 높이를 쓴다.</summary>
    public LabelLayout Clamp() =>
        new(Math.Clamp(Top, 0f, 15f), Math.Clamp(Left, 0f, 15f),
            Math.Clamp(Right, 0f, 15f), Math.Clamp(Bottom, 0f, 15f),
            Rows.Length == 5 ? Rows.Select(r => Math.Clamp(r, 5f, 60f)).ToArray()
                             : (float[])Default.Rows.Clone(),
            Math.Clamp(Split, 30f, 70f),
            Math.Clamp(TextPct, 60f, 150f), Math.Clamp(StorePct, 60f, 150f));

    public string ToSetting()
    {
        var c = CultureInfo.InvariantCulture;
        // Invariant culture keeps '.' as the decimal mark, so a ',' decimal cannot collide with
        // the rows separator; "0.##" rounds, e.g. 4.567 is stored as "4.57".
        return $"top={Top.ToString("0.##", c)};left={Left.ToString("0.##", c)}" +
               $";right={Right.ToString("0.##", c)};bottom={Bottom.ToString("0.##", c)}" +
               $";rows={string.Join(",", Rows.Select(r => r.ToString("0.##", c)))}" +
               $";split={Split.ToString("0.##", c)}" +
               $";text={TextPct.ToString("0.##", c)}" +
               $";store={StorePct.ToString("0.##", c)}";
    }

    /// <summary>깨진/빠진 값은 기본값으로 메우고 전부 지킨다.</summary>
    public static LabelLayout Parse(string? text)
    {
        var c = CultureInfo.InvariantCulture;
        LabelLayout bd = Default;
        float top = bd.Top, left = bd.Left, right = bd.Right, bottom = bd.Bottom;
        // Copied so a parsed layout never shares Default's array.
        float[] rows = bd.Rows.ToArray();
        float split = bd.Split, textPct = bd.TextPct, storePct = bd.StorePct;
        float Num(string v, float fallback) =>
            float.TryParse(v, NumberStyles.Float, c, out float f) && float.IsFinite(f)
                ? f : fallback;
        foreach (string part in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits. Unknown keys are ignored and a repeated key keeps its
            // last valid value.
            string[] kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            string v = kv[1].Trim();
            switch (kv[0].Trim())
            {
                case "top": top = Num(v, top); break;
                case "left": left = Num(v, left); break;
                case "right": right = Num(v, right); break;
                case "bottom": bottom = Num(v, bottom); break;
                case "split": split = Num(v, split); break;
                case "text": textPct = Num(v, textPct); break;
                case "store": storePct = Num(v, storePct); break;
                case "rows":
                    // Unreadable entries become NaN, so one bad value rejects the whole rows list
                    // and the previous five heights stay; parsed and default rows are never mixed.
                    float[] r = v.Split(',').Select(x => Num(x, float.NaN)).ToArray();
                    if (r.Length == 5 && r.All(float.IsFinite))
                        rows = r;
                    break;
            }
        }
        // Out-of-range values are pulled back into range rather than rejected, e.g. top=20 becomes
        // 15.
        return new LabelLayout(top, left, right, bottom, rows, split, textPct, storePct).Clamp();
    }

    public static LabelLayout Load(AppDb db) => Parse(db.GetSetting(Key));

    public void Save(AppDb db) =>
        db.SaveSetting(Key, IsDefault ? "" : Clamp().ToSetting());

    public static readonly string[] RowNames =
        ["품명·원산지", "생산일·처리방법", "중량·보관방법", "반품·전화번호", "판매처·납품처"];
}
