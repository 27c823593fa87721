/*
 * Shows pending scan items as a checkable list and hands back the checked ones through Selected
 * when the merge button is clicked. Rows are added in the same order as the items list, so a
 * checked row index points straight at its item. Each row summarizes up to three item names read
 * from the item's result JSON. Cancelling closes the dialog without touching Selected.
 */
using WinForms = System.Windows.Forms;
using System.Text.Json;

namespace JalvaTec;

/// <summary>대기 중인 촬영 더미들 선택 — 체크한 것을 하나의 명세로 합쳐 분석한다.</summary>
internal sealed class ScanMergeDialog : FitDialogForm
{
    private readonly WinForms.CheckedListBox _list;
    /// <summary>
    /// Kept in row order; Accept and AcceptForTest index it with CheckedIndices.
    /// </summary>
    private readonly List<AutoScanItem> _items;
    public List<AutoScanItem> Selected { get; private set; } = new();

    /// <summary>합칠 후보(같은 매입처가 위로)를 체크 목록으로 — 체크한 것을 [합치기]로 돌려준다.</summary>
    public ScanMergeDialog(List<AutoScanItem> items, string partnerName)
    {
        _items = items;
        Text = "다른 건 합치기" + (partnerName.Length > 0 ? " — " + partnerName : "");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(620, 440);
        MinimumSize = new Size(480, 320);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        var head = new WinForms.Label
        {
            Text = "지금 표에 이어 붙일 건을 체크하세요. 저장하면 체크한 건도 함께 처리완료가 됩니다.",
            Dock = WinForms.DockStyle.Top, Height = 36, Padding = new WinForms.Padding(12, 10, 12, 0),
        };
        _list = new WinForms.CheckedListBox { Dock = WinForms.DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        foreach (var item in items)
        {
            // A blank or whitespace-only partner name is shown as a placeholder, so no row starts
            // with an empty name.
            string who = item.PartnerName.Trim().Length > 0 ? item.PartnerName.Trim() : "(상호 못 읽음)";
            _list.Items.Add($"{item.ScanDate:MM-dd} {who} · {UiHelpers.Money(item.TotalAmount)}원 · {ItemSummary(item)}");
        }
        var bottom = new WinForms.FlowLayoutPanel { Dock = WinForms.DockStyle.Bottom, AutoSize = true, FlowDirection = WinForms.FlowDirection.RightToLeft, Padding = new WinForms.Padding(12, 8, 12, 10) };
        var ok = UiHelpers.PrimaryButton("합치기");
        var cancel = UiHelpers.OutlineButton("취소");
        ok.Click += Accept;
        cancel.Click += Cancel;
        bottom.Controls.Add(ok);
        bottom.Controls.Add(cancel);
        // Setting CancelButton lets Escape trigger the same Cancel handler.
        CancelButton = cancel;
        Controls.Add(_list);
        Controls.Add(head);
        Controls.Add(bottom);
    }

    /// <summary>항목 한 줄의 요약: "품목 N개 (이름1, 이름2, 이름3 외)".
    /// 파일명만으로는 어떤 영수증인지 알 수 없어 합칠 때 고르기 어려웠다.</summary>
    private static string ItemSummary(AutoScanItem item)
    {
        try
        {
            var r = JsonSerializer.Deserialize<GeminiScanResult>(item.ResultJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Only items with a non-blank name are counted, and the same filter picks the shown
            // names, so the count and the list agree.
            int n = r?.Items.Count(x => x.Name.Trim().Length > 0) ?? 0;
            if (n > 0)
            {
                var names = string.Join(", ", r!.Items.Where(x => x.Name.Trim().Length > 0)
                    .Take(3).Select(x => x.Name.Trim()));
                // With five named items a, b, c, d and e, this gives "품목 5개 (a, b, c 외)". With
                // exactly three items there is no "외".
                return $"품목 {n}개 ({names}{(n > 3 ? " 외" : "")})";
            }
        }
        catch (JsonException) { /* 파일명으로 대체한다 */ }
        // Reached on malformed JSON or when no item has a name.
        return Path.GetFileName(item.ImagePath);
    }

    // 테스트용 — 컨트롤 탐색 없이 목록을 조작한다.
    internal int CountForTest => _list.Items.Count;
    internal void CheckForTest(int index) => _list.SetItemChecked(index, true);

    /// <summary>
    /// Produces the same result as Accept but leaves DialogResult unset.
    /// </summary>
    internal void AcceptForTest()
        => Selected = _list.CheckedIndices.Cast<int>().Select(i => _items[i]).ToList();

    private void Accept(object? sender, EventArgs e)
    {
        Selected = _list.CheckedIndices.Cast<int>().Select(i => _items[i]).ToList();
        DialogResult = WinForms.DialogResult.OK;
    }

    private void Cancel(object? sender, EventArgs e)
    {
        DialogResult = WinForms.DialogResult.Cancel;
    }
}
