using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// #2514 (v1.47.0) — 재고주문판을 라벨출력기에서 떼어 별도 창으로 띄운다(사용자 결정).
/// 한 번에 한 창만 뜨고, 창 자리와 열림 여부를 설정에 저장해 다음 실행에 되살린다.
/// </summary>
internal sealed class LabelBoardWindow : Form
{
    public const string BoundsKey = "label.board_window";
    public const string OpenKey = "label.board_window_open";
    /// <summary>
    /// The one open board window, shared across calls to Open.
    /// </summary>
    private static LabelBoardWindow? _open;
    private readonly AppDb _db;
    private bool _closingApp;
    /// <summary>줄이기를 막을 때 되돌릴 마지막 창 상태.</summary>
    private FormWindowState _lastState;
    /// <summary>용례 검산용 — 화면 밖에 두어 창이 떠도 가리지 않는다.</summary>
    internal static bool OffscreenForTest;

    internal LabelBoardPage Board { get; }

    /// <summary>이미 떠 있는 작업대 창. 없거나 닫혔으면 null.</summary>
    public static LabelBoardWindow? Current
    {
        get { var f = _open; return f is null || f.IsDisposed ? null : f; }
    }

    public static LabelBoardWindow Open(Form owner, AppDb db)
    {
        if (Current is { } open)
        {
            // Restoring goes to maximized, not to the state before minimizing.
            if (open.WindowState == FormWindowState.Minimized)
                open.WindowState = FormWindowState.Maximized; // 접힌 작업대를 펼친다
            open.Activate();
            return open;
        }
        var w = new LabelBoardWindow(db);
        w.Place(owner);
        w.Show();
        _open = w;
        // "1" marks the board as open so the next launch reopens it.
        db.SaveSetting(OpenKey, "1");
        return w;
    }

    public static void CloseForAppExit()
    {
        if (Current is not { } w) return;
        w._closingApp = true; // 앱 종료로 닫을 때는 열림 표지를 지우지 않는다
        w.Close();
    }

    private LabelBoardWindow(AppDb db)
    {
        _db = db;
        Text = "📋 재고주문판 — 바로장부 라벨출력기";
        Icon = Application.OpenForms.Count > 0 ? Application.OpenForms[0].Icon : null; // #2514 (v1.49.0)
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(700, 450);
        BackColor = Color.White;
        MinimizeBox = false; // 따로 줄이면 판만 남아 라벨출력기를 못 찾게 된다
        Resize += (_, _) =>
        {
            // A minimize is undone on a later message by returning to the last non-minimized
            // state. During app exit it is allowed.
            if (WindowState == FormWindowState.Minimized && !_closingApp)
                // 줄이기는 한 번 미뤄 이전 상태로 되돌린다.
                BeginInvoke(new Action(() => { if (!IsDisposed) WindowState = _lastState; }));
            else if (WindowState != FormWindowState.Minimized)
                _lastState = WindowState;
        };

        Board = new LabelBoardPage(db) { Dock = DockStyle.Fill };
        Board.SetDetached();
        Controls.Add(Board);

        Shown += (_, _) => Board.RefreshAll();
        // Bounds are saved on every close, including app exit, before the window is gone.
        FormClosing += (_, _) => SaveBounds();
        FormClosed += (_, e) =>
        {
            // Only a user close starts forgetting; app-exit and other close reasons keep the open
            // marker.
            if (!_closingApp && ShouldForget(e.CloseReason)) ForgetLater(_db);
            // Cleared only if this is still the tracked window, so a newer window is not lost.
            if (ReferenceEquals(_open, this)) _open = null;
        };
    }

    /// <summary>사용자가 창을 직접 닫았을 때만 열림 표지를 잊는다.</summary>
    internal static bool ShouldForget(CloseReason reason)
        => reason == CloseReason.UserClosing;

    /// <summary>
    /// 잠시 기다렸다가 작업대가 다시 열리지 않았고 라벨출력기가 떠 있으면 열림 표지를 지운다 —
    /// 앱 종료 중의 닫힘이면 표지를 남겨 다음 실행에 다시 연다.
    /// </summary>
    private static void ForgetLater(AppDb db)
    {
        // A Windows Forms timer ticks on the UI thread, so the Current and OpenForms checks below
        // run there.
        var t = new System.Windows.Forms.Timer { Interval = ForgetDelayMs };
        t.Tick += (_, _) =>
        {
            t.Stop();
            t.Dispose();
            // If the board was reopened within the delay, or no visible LabelMainForm remains, the
            // marker stays.
            if (Current is null
                && Application.OpenForms.OfType<LabelMainForm>().Any(f => !f.IsDisposed && !f.Disposing && f.Visible))
                db.SaveSetting(OpenKey, "");
        };
        t.Start();
    }

    /// <summary>
    /// Delay before ForgetLater checks, in milliseconds: 3000 is 3 s.
    /// </summary>
    internal static int ForgetDelayMs = 3000;

    private void Place(Form owner)
    {
        if (OffscreenForTest)
        {
            Bounds = new Rectangle(-3000, -3000, 1200, 800); // 용례 검산용
            ShowInTaskbar = false;
            return;
        }
        // 저장해 둔 이전 위치가 지금 화면에 걸치면 그대로 되살린다.
        var saved = _db.GetSetting(BoundsKey, "").Split('|');
        // The saved format is "device|x|y|w|h|max", where the last field is "max" or empty.
        if (saved.Length == 6)
        {
            var target = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == saved[0]);
            // Invariant culture matches how SaveBounds writes the numbers.
            if (target is not null && int.TryParse(saved[1], System.Globalization.CultureInfo.InvariantCulture, out var x)
                && int.TryParse(saved[2], System.Globalization.CultureInfo.InvariantCulture, out var y)
                && int.TryParse(saved[3], System.Globalization.CultureInfo.InvariantCulture, out var w)
                && int.TryParse(saved[4], System.Globalization.CultureInfo.InvariantCulture, out var h)
                && target.WorkingArea.IntersectsWith(new Rectangle(x, y, w, h)))
            {
                // 너무 작게 저장(·손상)된 값은 최소 크기로 올린다.
                Bounds = new Rectangle(x, y, Math.Max(w, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
                // Maximize after setting Bounds so the restored size is the saved rectangle.
                if (saved[5] == "max") WindowState = FormWindowState.Maximized;
                return;
            }
        }
        // 이전 위치가 없으면 라벨출력기와 다른 화면이 있을 때 그 화면에 최대화해서 연다.
        var mine = Screen.FromControl(owner);
        // The first screen other than the owner's; with one screen this falls back to the owner's.
        var main = Screen.AllScreens.FirstOrDefault(s => s.DeviceName != mine.DeviceName) ?? mine;
        var m = main.WorkingArea;
        // 40 px margins, size capped at 1280×800. A 1366×728 area gives 1280×648.
        Bounds = new Rectangle(m.X + 40, m.Y + 40, Math.Min(1280, m.Width - 80), Math.Min(800, m.Height - 80));
        if (main.DeviceName != mine.DeviceName) WindowState = FormWindowState.Maximized;
    }

    private void SaveBounds()
    {
        // When maximized or minimized, RestoreBounds holds the normal rectangle, so that is what
        // gets saved.
        var rect = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        var s = Screen.FromRectangle(rect);
        _db.SaveSetting(BoundsKey, string.Join("|", new[]
        {
            s.DeviceName, rect.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
            rect.Y.ToString(System.Globalization.CultureInfo.InvariantCulture),
            rect.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
            rect.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
            WindowState == FormWindowState.Maximized ? "max" : "",
        }));
    }
}
