#nullable enable
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>시스템 트레이 상주 — 창을 닫아도 숨기기만 하고 계속 돌려,
/// 폰 사진·PDA 자료가 장부 창이 열려 있는지와 상관없이 받아지게 한다.</summary>
static class TrayMode
{
    /// <summary>설정 키 — "1"일 때 Windows 로그인 시 숨김 모드로 시작한다.</summary>
    public const string SettingKey = "app.tray_autostart";

    /// <summary>Run 키 값 꼬리에 붙이는 모드 표식(실행인자 --tray).</summary>
    public const string Arg = "--tray";

    /// <summary>트레이 안내 말풍선을 이미 띄웠는지 기록하는 설정 키 — 처음 한 번만 띄운다.</summary>
    internal const string HintShownKey = "app.tray_hint_shown";

    /// <summary>말풍선이 뜨고 정해진 시간이 지나면 트레이 아이콘을 껐다 켠다.</summary>
    internal const int BalloonMs = 2000;
    const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValueName = "BaroJangbu";

    /// <summary>Run 키 대신 끼우는 쓰기 함수 — 테스트에서 실제 Run 키를 건드리지 않게 하려는 것.</summary>
    internal static Action<string?>? RunEntryWriterForTest;
    /// <summary>
    /// Only exactly "1" counts as on. A missing or different value means off.
    /// </summary>
    public static bool Enabled(AppDb db) => db.GetSetting(SettingKey) == "1";

    /// <summary>로그인 시 자동 시작을 켜거나 끈다 — HKCU Run 키에 값을 쓰거나 지우고 설정을 저장한다.
    /// 레지스트리에 쓰지 못하면 설정은 바꾸지 않고 false를 돌려준다.</summary>
    public static bool Set(AppDb db, bool on)
    {
        // The path is quoted so a path containing spaces still runs. A null command means remove
        // the entry.
        var cmd = on ? "\"" + Application.ExecutablePath + "\" " + Arg : null;
        try
        {
            if (RunEntryWriterForTest is { } writer)
            {
                writer(cmd);
            }
            else
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
                // Passing false means a missing value is not an error.
                if (cmd is null) key.DeleteValue(RunValueName, false);
                else key.SetValue(RunValueName, cmd);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Only these three failures become false. Any other exception propagates and leaves
            // the setting unchanged.
            return false;
        }
        // The setting is saved only after the Run entry was written or removed.
        db.SaveSetting(SettingKey, on ? "1" : "0");
        return true;
    }

    /// <summary>창 X 버튼으로 닫을 때는 끄지 않고 숨기고, 트레이에 남겨 계속 돌린다.
    /// 메뉴의 종료와 그 밖의 닫기 사유는 그대로 닫는다.
    /// <c>startHidden=true</c>(--tray로 시작)에서는 창을 띄우지 않고 트레이에 숨긴 채 시작한다.
    /// 숨길 때 안내 말풍선을 띄우며, db가 있으면 처음 한 번만 띄운다.</summary>
    public static void Attach(MainForm form, bool startHidden, AppDb? db = null)
    {
        var reallyExit = false;
        var icon = form.Icon ?? SystemIcons.Application;
        var tray = new NotifyIcon { Icon = icon, Text = "바로장부 — 폰 사진·PDA 받는 중", Visible = true };
        var menu = new ContextMenuStrip();
        // 말풍선 표시 시간이 지나면 아이콘을 껐다 켜서 말풍선을 걷어 낸다.
        var balloonTimer = new System.Windows.Forms.Timer { Interval = BalloonMs };
        balloonTimer.Tick += (_, _) =>
        {
            balloonTimer.Stop();
            // Hiding and showing the icon removes the balloon. This is skipped once the icon is no
            // longer visible.
            if (tray.Visible) { tray.Visible = false; tray.Visible = true; }
        };
        menu.Items.Add("바로장부 열기", null, (_, _) => AppInstance.Reveal(form));
        menu.Items.Add("종료", null, (_, _) =>
        {
            AppInstance.Reveal(form);
            reallyExit = true;
            form.Close();
        });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => AppInstance.Reveal(form);

        form.HideInsteadOfClose = e =>
        {
            // Returning false lets the close go ahead for menu exit and for any reason other than
            // the user closing the window.
            if (reallyExit || e.CloseReason != CloseReason.UserClosing) return false;
            form.Hide();
            if (db is not null)
            {
                // Without a db, the balloon shows on every hide.
                if (db.GetSetting(HintShownKey) == "1") return true;
                db.SaveSetting(HintShownKey, "1");
            }
            tray.ShowBalloonTip(BalloonMs, "바로장부는 계속 켜져 있어요",
                "폰 사진·PDA를 계속 받습니다. 끝내려면 오른쪽 아래 아이콘을 오른쪽 클릭 → [종료].",
                ToolTipIcon.Info);
            // Restarting the timer gives a repeated hide the full BalloonMs before the icon is
            // toggled.
            balloonTimer.Stop();
            balloonTimer.Start();
            return true;
        };
        // Removes the icon on close so it does not stay behind in the tray.
        form.FormClosed += (_, _) =>
        {
            balloonTimer.Dispose();
            tray.Visible = false;
            tray.Dispose();
        };
        if (!startHidden) return;
        form.WindowState = FormWindowState.Minimized;
        form.Shown += (_, _) => form.Hide();
    }
}
