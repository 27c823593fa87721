namespace JalvaTec;

/// <summary>입력 칸 밑에 뜨는 후보 목록 — 눌러도 입력 칸의 포커스를 빼앗지 않는다.
/// 항목을 누르면 그 줄을 고르고 ItemPressed를 울린다(선택만으로는 확정하지 않는다).</summary>
internal sealed class PopupListView : ListView
{
    private const int WmMouseActivate = 0x21;
    private const int MaNoActivate = 3;

    /// <summary>항목 하나를 마우스로 눌렀다.</summary>
    public event Action? ItemPressed;

    public PopupListView()
    {
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
    }

    protected override void WndProc(ref Message m)
    {
        // 눌러도 창이 활성화되지 않게 — 입력 중인 칸이 포커스를 지킨다.
        if (m.Msg == WmMouseActivate) { m.Result = (IntPtr)MaNoActivate; return; }
        base.WndProc(ref m);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || GetItemAt(e.X, e.Y) is not { } item) return;
        SelectedIndices.Clear();
        item.Selected = true;
        ItemPressed?.Invoke();
    }
}
