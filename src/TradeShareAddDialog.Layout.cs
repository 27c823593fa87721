/*
 * Adds the list's four columns, the last unlabeled one holding Fill's note, and fixes the list's
 * size and margin.
 */
namespace JalvaTec;

internal sealed partial class TradeShareAddDialog
{
    private void SetupListView()
    {
        _list.Columns.Add("구분", 70);
        _list.Columns.Add("이름", 230);
        _list.Columns.Add("사업자번호", 130);
        _list.Columns.Add("", 180);
        _list.Width = 640;
        _list.Height = 300;
        _list.Margin = new Padding(0, 6, 0, 0);
    }
}
