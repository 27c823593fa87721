using WinForms = System.Windows.Forms;
using System.Text.Json;

namespace JalvaTec;

/// <summary>대기 중인 촬영 더미들 선택 — 체크한 것을 하나의 명세로 합쳐 분석한다.</summary>
internal sealed class ScanMergeDialog : FitDialogForm
{
    private readonly WinForms.CheckedListBox _list;
    private readonly List<AutoScanItem> _items;
    public List<AutoScanItem> Selected { get; private set; } = new();

    /// <summary>항목 한 줄의 요약: "품목 N개 (이름1, 이름2, 이름3 외)".
    /// 파일명만으로는 어떤 영수증인지 알 수 없어 합칠 때 고르기 어려웠다.</summary>
    private static string ItemSummary(AutoScanItem item)
    {
        try
        {
            var r = JsonSerializer.Deserialize<GeminiScanResult>(item.ResultJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Blank names are not counted, so a receipt with only unnamed items falls back to the
            // file name.
            int n = r?.Items.Count(x => x.Name.Trim().Length > 0) ?? 0;
            if (n > 0)
            {
                var names = string.Join(", ", r!.Items.Where(x => x.Name.Trim().Length > 0)
                    .Take(3).Select(x => x.Name.Trim()));
                // For example, five named items show the first three names followed by "외".
                return $"품목 {n}개 ({names}{(n > 3 ? " 외" : "")})";
            }
        }
        catch (JsonException) { /* 파일명으로 대체한다 */ }
        // Used when the JSON fails to parse, is null or lists no named items.
        return Path.GetFileName(item.ImagePath);
    }

    // 테스트용 — 컨트롤 탐색 없이 목록을 조작한다.
    internal int CountForTest => _list.Items.Count;
    internal void CheckForTest(int index) => _list.SetItemChecked(index, true);

    internal void AcceptForTest()
        => Selected = _list.CheckedIndices.Cast<int>().Select(i => _items[i]).ToList();

    private void Accept(object? sender, EventArgs e)
    {
        // Checked row indexes map straight into _items, so rows must keep _items' order. An empty
        // check list still yields OK.
        Selected = _list.CheckedIndices.Cast<int>().Select(i => _items[i]).ToList();
        DialogResult = WinForms.DialogResult.OK;
    }

    private void Cancel(object? sender, EventArgs e)
    {
        DialogResult = WinForms.DialogResult.Cancel;
    }
}
