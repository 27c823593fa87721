/*
 * Drives which parts of the recommendation column (price, rate, cost) are shown, stored as an
 * integer flag set in the app settings. Load and Save read and write that setting, and Save raises
 * Changed so every open grid and options panel can follow. Header and Text build the column
 * caption and each cell string from the chosen flags. SuggestedWidth and ApplyColumn size and show
 * or hide a grid column. CreateOptions builds the check-box panel, which saves on each click and
 * re-syncs itself when Changed fires.
 */
namespace JalvaTec;

/// <summary>
/// «추천매출단가» 칸에 무엇을 보여줄지. 추천가/이익률/원가 셋을 체크박스로
/// 골라 칸 머리글과 내용을 바꾼다. 저장값이 없으면 셋 다 보인다.
/// 값은 설정 저장칸('pricing.recommend_display'), 적용 시 <see cref="Changed"/>.
/// </summary>
internal static class RecommendDisplay
{
    public const string SettingKey = "pricing.recommend_display";
    public const string DefaultHeader = "추천매출단가";
    public static event Action<RecommendParts>? Changed;

    /// <summary>
    /// A missing or non-numeric setting falls back to All; a parsed number keeps only its low three
    /// bits, so stray higher bits never become flags.
    /// </summary>
    public static RecommendParts Load(AppDb db)
    {
        var raw = db.GetSetting(SettingKey, "");
        return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? (RecommendParts)(value & 7)
            : RecommendParts.All;
    }

    public static void Save(AppDb db, RecommendParts parts)
    {
        // Masking before the write means the stored value and the value passed to Changed handlers
        // agree.
        parts &= RecommendParts.All;
        db.SaveSetting(SettingKey, ((int)parts).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Changed?.Invoke(parts);
    }

    public static string Header(RecommendParts parts)
    {
        var labels = new List<string>(3);
        if (parts.HasFlag(RecommendParts.Price)) labels.Add("추천가");
        if (parts.HasFlag(RecommendParts.Rate)) labels.Add("이익률");
        if (parts.HasFlag(RecommendParts.Cost)) labels.Add("원가");
        // With no flags, the default caption is returned instead of an empty header.
        return labels.Count == 0 ? DefaultHeader : string.Join("·", labels);
    }

    public static string Text(MarginRecommendation value, RecommendParts parts)
    {
        // A row with no positive recommended price shows nothing, unless its cost source equals
        // the literal compared here, in which case the cost can still be shown.
        if (value.RecommendedPrice <= 0m && value.CostSource != "이 매출의 직접 입력 원가") return "";
        var values = new List<string>(4);
        // The warning marker is added ahead of the chosen values whenever the recommendation
        // carries a cost notice and at least one part is selected.
        if (parts != RecommendParts.None && value.CostNotice.Length > 0)
            values.Add("원가확인");
        if (parts.HasFlag(RecommendParts.Price))
            values.Add(UiHelpers.Money(value.RecommendedPrice));
        if (parts.HasFlag(RecommendParts.Rate))
        {
            // decimal.MinValue marks "no actual rate yet", so the target rate is shown instead;
            // 12.34 prints as "12.3%".
            var rate = value.ActualRate == decimal.MinValue ? value.TargetRate : value.ActualRate;
            values.Add($"{rate:0.0}%");
        }
        if (parts.HasFlag(RecommendParts.Cost) && (value.Cost > 0m || value.CostSource == "이 매출의 직접 입력 원가"))
            values.Add((value.CostSource == "품목별 고정 원가" ? "고정원가" : "원가") + " " + value.Cost.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture));
        return string.Join(" · ", values);
    }

    public static int SuggestedWidth(DataGridViewColumn column, RecommendParts parts)
    {
        // Placeholder text stands in for the widest likely value of each selected part, and the
        // warning marker is always included so a flagged row still fits.
        var samples = new List<string>(4) { "원가확인" };
        if (parts.HasFlag(RecommendParts.Price)) samples.Add("000,000");
        if (parts.HasFlag(RecommendParts.Rate)) samples.Add("-00.0%");
        if (parts.HasFlag(RecommendParts.Cost)) samples.Add("고정원가 000,000.5");
        var font = column.DefaultCellStyle.Font ?? column.DataGridView?.DefaultCellStyle.Font ?? UiHelpers.BaseFont;
        var measured = TextRenderer.MeasureText(string.Join(" · ", samples), font).Width;
        var dpi = column.DataGridView?.DeviceDpi ?? 96;
        // Padding is 14 px at 96 DPI, scaled up: at 144 DPI it becomes 21.
        var cellPadding = (int)Math.Ceiling(14f * ((float)dpi / 96f));
        return measured + cellPadding;
    }

    /// <summary>표 한 칸에 선택 항목을 적용. 비면 칸을 숨긴다.</summary>
    public static void ApplyColumn(DataGridView grid, DataGridViewColumn column, RecommendParts parts, bool allowed = true)
    {
        var visible = allowed && parts != RecommendParts.None;
        var header = Header(parts);
        var headerChanged = column.HeaderText != header;
        column.HeaderText = header;
        // Visibility is only touched when it actually changes, and the suggested width goes along
        // for when the column reappears.
        if (column.Visible != visible)
            GridColumnStore.SetColumnVisible(grid, column, visible, SuggestedWidth(column, parts));
        // Width is reset only when the caption changed, so a width the user set survives repeated
        // calls with the same parts.
        if (visible && headerChanged)
            GridColumnStore.SetColumnWidth(grid, column, SuggestedWidth(column, parts));
    }

    /// <summary>«추천 항목:» 라벨 + 세 체크박스. 체크를 바꾸면 저장하고,
    /// 다른 곳에서 설정이 바뀌면 체크도 그에 맞춘다.</summary>
    public static FlowLayoutPanel CreateOptions(AppDb db, RecommendParts initial, int topInset = 8)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(10, 0, 0, 0), Padding = new Padding(0),
            Name = "RecommendDisplayOptions"
        };
        panel.Controls.Add(new StandardIconLabel { Text = "추천 항목:", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(0, topInset + 1, 0, 0) });
        var tip = new HelpTip();
        var boxes = new List<(CheckBox Box, RecommendParts Part)>();
        foreach (var (label, part, help) in new[]
        {
            ("추천가", RecommendParts.Price, "최근 매입원가와 목표 마진율로 계산한 추천 판매가"),
            ("이익률", RecommendParts.Rate, "넣은 단가 기준 이익률(단가를 넣기 전엔 목표 마진율)"),
            ("원가(수수료 포함)", RecommendParts.Cost, "최근 매입의 실매입단가(상장수수료 포함)")
        })
        {
            var box = new CheckBox
            {
                Text = label, AutoSize = true, Checked = initial.HasFlag(part),
                Margin = new Padding(6, topInset, 0, 0), Tag = part
            };
            tip.SetToolTip(box, help + "\n체크한 것만 추천매출단가 칸에 보입니다. 다 끄면 칸을 숨깁니다.");
            boxes.Add((box, part));
            panel.Controls.Add(box);
        }
        // While follow copies the saved value into the boxes one at a time, each CheckedChanged
        // would otherwise save a partial combination and raise Changed again mid-loop; this flag
        // suppresses that.
        var syncing = false;
        foreach (var (box, part) in boxes)
        {
            box.CheckedChanged += (_, _) =>
            {
                if (syncing) return;
                // The saved value is rebuilt from every box, not just the one that changed.
                var next = boxes.Where(b => b.Box.Checked).Aggregate(RecommendParts.None, (acc, b) => acc | b.Part);
                Save(db, next);
            };
        }
        System.Action<RecommendParts> follow = parts =>
        {
            if (panel.IsDisposed) return;
            syncing = true;
            try { foreach (var (box, part) in boxes) box.Checked = parts.HasFlag(part); }
            finally { syncing = false; }
        };
        // Changed is static, so subscribing ties this panel to it until the Disposed handler below
        // removes the subscription.
        Changed += follow;
        // 폼이 닫히면 연결을 떼고 도움말 툴팁도 해제한다.
        panel.Disposed += (_, _) => { Changed -= follow; tip.Dispose(); };
        return panel;
    }

    internal static bool SetCheckForTest(Control root, RecommendParts part, bool on)
    {
        var box = FindCheck(root, part);
        if (box == null) return false;
        box.Checked = on;
        return true;
    }

    internal static bool? CheckStateForTest(Control root, RecommendParts part) =>
        FindCheck(root, part)?.Checked;

    /// <summary>
    /// Depth-first search under parent; matching on the tag and the parent panel's name limits hits
    /// to boxes built by CreateOptions.
    /// </summary>
    private static CheckBox? FindCheck(Control parent, RecommendParts part)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is CheckBox box && child.Tag is RecommendParts tagged && tagged == part
                && box.Parent?.Name == "RecommendDisplayOptions")
                return box;
            var found = FindCheck(child, part);
            if (found != null) return found;
        }
        return null;
    }
}
