using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 여러 대 연결에서 다른 PC가 장부를 고치면 이 PC 화면을 새로 읽게 한다 — 장부의 변경 번호(lan_changes)를
/// 몇 초마다 읽어, 바뀌었으면 알린다. 알림을 받은 쪽이 false 를 돌려주면(사용자가 입력 중) 다음 차례에 다시 알린다.
/// </summary>
internal sealed class LanChangeWatcher : IDisposable
{
    internal const int IntervalMs = 3000;

    private readonly AppDb _db;
    private readonly Func<bool> _onChanged;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = IntervalMs };
    private long? _seen;
    private bool _pending;
    private bool _busy;

    public LanChangeWatcher(AppDb db, Func<bool> onChanged)
    {
        _db = db;
        _onChanged = onChanged;
        _seen = db.ReadLanChangeSeq();
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
    }

    private async Task TickAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var now = await Task.Run(() => _db.ReadLanChangeSeq());
            if (now != null && now != _seen)
            {
                _seen = now;
                _pending = true;
            }
            if (_pending && _onChanged()) _pending = false;
        }
        finally { _busy = false; }
    }

    /// <summary>그 화면 안에서 사용자가 글을 고치는 중인지 — 입력 칸에 초점이 있거나 표 칸을 편집 중이면 true.</summary>
    public static bool IsUserEditing(Control page)
    {
        var focused = page.ContainsFocus ? FindFocused(page) : null;
        for (var c = focused; c != null && c != page.Parent; c = c.Parent)
        {
            if (c is DataGridView grid && grid.IsCurrentCellInEditMode) return true;
            if (c is TextBoxBase box && !box.ReadOnly) return true;
            if (c is ComboBox { DropDownStyle: not ComboBoxStyle.DropDownList }) return true;
        }
        return false;
    }

    private static Control? FindFocused(Control c)
    {
        while (c is ContainerControl { ActiveControl: { } inner }) c = inner;
        if (c.Focused) return c;
        foreach (Control child in c.Controls)
            if (child.ContainsFocus) return FindFocused(child);
        return c;
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
