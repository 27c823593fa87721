namespace JalvaTec;

// 검색 입력란의 한글 조합(IME) 중 변경마다 전체 재검색을 돌리던 부담을 없앤다.
// 변경이 멈춘 뒤 지연 시간이 지나면 마지막 변경에 대해서만 한 번 실행한다.
#pragma warning disable CA1416 // WinForms 타이머는 Windows 전용

sealed class ImeInputDebouncer : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Action _action;
    private bool _disposed;

    public ImeInputDebouncer(Control owner, Action action, int delayMilliseconds = 120)
    {
        _action = action;
        _timer = new System.Windows.Forms.Timer();
        _timer.Interval = delayMilliseconds;     // 배정은 이것 하나

        _timer.Tick += (_, _) => Flush();
        owner.Disposed += (_, _) => Dispose();
    }

    /// 소유 컨트롤 없이 만들 때 — 실행할 일은 Changed로 받는다.
    public event Action? Changed;

    public ImeInputDebouncer(int delayMilliseconds = 120)
    {
        _action = () => Changed?.Invoke();
        _timer = new System.Windows.Forms.Timer { Interval = delayMilliseconds };
        _timer.Tick += (_, _) => Flush();
    }

    /// 입력·조합 갱신마다 호출 — 이전 대기는 버리고 마지막 변경만 실행한다.
    public void Restart()
    {
        if (_disposed) return;
        _timer.Stop();
        _timer.Start();
    }

    /// 예약된 실행 없이 대기만 접는다(필터 바인딩 갱신 재진입 차단용).
    public void Cancel()
    {
        if (!_disposed) _timer.Stop();
    }

    private void Flush()
    {
        _timer.Stop();
        if (!_disposed) _action();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
    }
}
