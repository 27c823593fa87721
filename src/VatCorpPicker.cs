namespace JalvaTec;

/// <summary>부가세·원천세 신고 화면용 업무 대상 선택기.
/// 부가세는 **사업자 단위**로 신고한다.
/// 두 폼이 같은 명단(메인+보관분)을 보는 단일 원천이라 드롭다운을 한 곳에 둔다.</summary>
internal static class VatCorpPicker
{
    /// <summary>사업자 이름표 + 드롭다운 한 줄.</summary>
    public static Control Row(ComboBox box, List<IssuerProfile> corps, string key, Action<string> changed)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
        row.Controls.Add(new StandardIconLabel
            { Text = "사업자:", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 6, 4, 0) });
        box.Items.AddRange(corps.Select(p => (object)p.DisplayName).ToArray());
        // A key that is not in the list selects index 0. corps must not be empty, or setting index
        // 0 throws.
        box.SelectedIndex = Math.Max(0, corps.FindIndex(p => p.Key == key));
        // The handler is attached after the initial selection, so the initial selection does not
        // call changed.
        box.SelectedIndexChanged += (_, _) =>
            { if (box.SelectedIndex >= 0 && box.SelectedIndex < corps.Count) changed(corps[box.SelectedIndex].Key); };
        row.Controls.Add(box);
        row.Controls.Add(new StandardIconLabel
            { Text = "← 부가세는 사업자마다 따로 신고합니다 — 선택한 사업자의 세금계산서만 집계합니다.",
              AutoSize = true, ForeColor = UiTheme.TextMuted, Font = new Font("맑은 고딕", 9f), Padding = new Padding(8, 7, 0, 0) });
        return row;
    }
}
