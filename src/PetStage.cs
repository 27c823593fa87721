/*
 * Hosts an animated pet on a WinForms window: a chip on the status strip that opens a context menu
 * or plays a tap, plus an overlay window placed in a free spot above the strip, where scenes are
 * drawn frame by frame. Scenes start from save and moment events, window activation, arrival after
 * the window is shown, departure on close, taps and voice commands. Each trigger checks the mode,
 * loads the bundle, checks CanShow, places the overlay, restarts the clock and lets the frame
 * timer drive OnFrame until PetScene stops. Window changes and settings changes all lead into
 * StopScene, which stamps the save cooldown, hides the overlay and runs any pending close action.
 * Clip decoding runs on background tasks, and the results return to the UI thread through
 * BeginInvoke.
 */
using System.Diagnostics;
using System.Text.Json;

namespace JalvaTec;

/// <summary>앱 하단 상태줄에 얹는 수달 무대. 부모(상태줄·창)가 사라지면 모든 타이머를 멈추고 자신을 치운다.</summary>
internal sealed class PetStage : IDisposable
{
    /// <summary>
    /// Default frame period of 33 ms, about 30 ticks per second; OnFrameCore lowers it to 15 ms
    /// while a clip of 40 fps or more is showing.
    /// </summary>
    internal const int FrameIntervalMs = 33;
    /// <summary>
    /// Passed to PetSettings.SetMode as where a mode change came from when it is picked in this
    /// menu.
    /// </summary>
    private const string RightClickWhere = "수달 오른쪽 클릭";

    /// <summary>
    /// Constructing the stage attaches it right away: items go onto the strip and handlers onto
    /// static PetEvents and PetSettings events, and they stay until Dispose, which also runs when
    /// the owner is disposed.
    /// </summary>
    public static PetStage Attach(Form owner, StatusStrip strip, string? bundleDirForTest = null, Control? area = null)
        => new(owner, strip, bundleDirForTest, area);

    /// <summary>창 활성화 때 미뤄 둔 장면을 재생할 수 있는 최대 대기 시간(기본 60초).</summary>
    internal static readonly TimeSpan PendingLimit = TimeSpan.FromSeconds(60);

    /// <summary>직전 저장 장면이 끝난 뒤 이 시간 안에는 저장 장면을 건너뛴다(기본 20초).</summary>
    internal TimeSpan Cooldown { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>저장 여부와 무관한 모든 트리거(저장·창 활성화·말 명령)의 공통 기준 시각. 호출부마다 받아 시차가 어긋나지 않게 한다.</summary>
    internal Func<DateTime> NowForTest { get; set; } = () => DateTime.Now;
    /// <summary>asset_prewarm 시작 지연(초). 예열이 첫인상을 빼앗지 않도록 분리.</summary>
    internal static TimeSpan PrewarmDelay { get; set; } = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// Static, so it is shared by every instance; it keeps the largest duration in milliseconds
    /// seen for each timing label.
    /// </summary>
    internal static readonly Dictionary<string, double> SlowestMsForTest = new(StringComparer.Ordinal);
    /// <summary>화면 표시 통계(간격·클립 장 수). 문자열 키로 조회·쓰기한다.</summary>
    internal static readonly Dictionary<string, double> DisplayStatsForTest = new(StringComparer.Ordinal);
    /// <summary>
    /// Base scale, before the DPI factor, of the painter chosen by the last successful
    /// PlaceOverlay.
    /// </summary>
    internal float LastBaseScaleForTest { get; private set; }

    /// <summary>
    /// Keeps only the maximum per label: runs of 4 ms, 9 ms and 6 ms leave 9.
    /// </summary>
    private static void Took(string what, Stopwatch sw)
    {
        var ms = sw.Elapsed.TotalMilliseconds;
        if (!SlowestMsForTest.TryGetValue(what, out var prev) || ms > prev) SlowestMsForTest[what] = ms;
    }

    /// <summary>
    /// The spring label takes up the spare strip width, which pushes the chip to the right edge;
    /// RefreshIcon keeps its visibility equal to the chip's.
    /// </summary>
    private readonly ToolStripStatusLabel _spring = new() { Spring = true };
    private readonly PetStatusChip _icon = new()
    {
        AutoSize = true,
        Margin = new Padding(0, 1, 10, 1),
        Padding = new Padding(7, 2, 7, 2),
    };

    private readonly Form _owner;
    private readonly StatusStrip _strip;
    /// <summary>
    /// Optional control that bounds FindSpot's search; when it is null, disposed or hidden, the
    /// owner's whole client area is used.
    /// </summary>
    private readonly Control? _area;
    private readonly ContextMenuStrip _menu = new();
    private readonly System.Windows.Forms.Timer _menuTimer = new() { Interval = 33 };
    /// <summary>
    /// Time since the menu opened; AnimateMenu turns it into a greet frame index.
    /// </summary>
    private readonly Stopwatch _menuClock = new();
    /// <summary>
    /// Reentrancy guard shared by OpenProductLinks and OpenRecognitionLinks, so neither action can
    /// start while either one is running.
    /// </summary>
    private bool _openingProductLinks;
    private Action? _productLinksAction;
    internal Action? RecognitionLinksAction { get; set; }
    internal Action? ProductLinksAction
    {
        get => _productLinksAction;
        // Updates the tooltip and the accessible name together, so both say whether a left click
        // opens the menu or plays a tap.
        set
        {
            _productLinksAction = value;
            _icon.ToolTipText = value == null ? "수달 — 누르면 톡, 오른쪽 클릭으로 설정" : "수달 — 클릭하여 품목 연결·발주 회신·수달 설정";
            _icon.AccessibleName = _icon.ToolTipText;
        }
    }
    internal int MenuAnimationFrameForTest { get; private set; }
    internal bool MenuAnimationRunningForTest => _menuTimer.Enabled;
    private PandaMenuHeader? _menuHeader;
    private ToolStripMenuItem? _voiceItem;
    private ToolStripMenuItem? _ownerItem;
    private ToolStripSeparator? _topSep;
    private System.Drawing.Bitmap? _menuFallbackImage;
    private PandaTrafficClip? _trafficClip;
    /// <summary>
    /// Drives every animated scene; SetInterval switches it between 33 ms and 15 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _frameTimer = new() { Interval = FrameIntervalMs };
    /// <summary>
    /// Serves two roles: it ends a simple-mode scene after its duration, and it clears a status
    /// note; in both cases its tick calls StopScene.
    /// </summary>
    private readonly System.Windows.Forms.Timer _simpleTimer = new();
    /// <summary>
    /// Waits 350 ms before a press counts as a hold; OnHoldTick then switches it to 100 ms polling
    /// until release.
    /// </summary>
    private readonly System.Windows.Forms.Timer _holdTimer = new() { Interval = 350 };
    /// <summary>
    /// Elapsed seconds feed PetScene.Advance; it is restarted at each scene start and reset in
    /// StopScene.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private readonly PetScene _scene = new();
    private PetBundle? _bundle;
    /// <summary>
    /// Painters cached by effective scale (base scale times DPI factor), so each size is built once
    /// per instance and disposed in Dispose.
    /// </summary>
    private readonly Dictionary<float, PetPainter> _painters = new();
    private PetPainter? _painter;
    private PetOverlayWindow? _overlay;
    /// <summary>
    /// Overlay position in owner client coordinates; it is converted to screen coordinates each
    /// time a frame is presented.
    /// </summary>
    private Point _overlayClientPos;
    /// <summary>
    /// The latest save that arrived while the window could not show a scene; only one is kept, and
    /// a newer save overwrites it.
    /// </summary>
    private (PetSaveKind kind, DateTime at)? _pending;
    private bool _loadFailed;
    private bool _disposed;
    /// <summary>
    /// Set while a posted OnSavedLater has not yet run; _postedKind holds the kind that run will
    /// use.
    /// </summary>
    private bool _posted;
    private PetSaveKind _postedKind;
    /// <summary>
    /// End time of the last save or simple scene; the basis for Cooldown in BeginSaveCore and
    /// PlayMoment.
    /// </summary>
    private DateTime? _lastSaveSceneEnd;
    /// <summary>
    /// Keeps prewarm tasks from overlapping; it is cleared on the UI thread when the last clip is
    /// adopted or a decode fails.
    /// </summary>
    private bool _prewarming;
    private Action? _ownerPhoneAction;
    private PetSceneDef? _voiceDef;
    private bool _holding;
    private bool _arrived;
    /// <summary>
    /// Time an arrival was deferred; OnOwnerActivated retries it if no more than 30 seconds have
    /// passed.
    /// </summary>
    private DateTime? _arrivalPendingAt;
    private System.Windows.Forms.Timer? _arrivalTimer;
    /// <summary>
    /// Close action given to PlayDeparture; RunAfterScene clears it before invoking, so close runs
    /// at most once.
    /// </summary>
    private Action? _afterScene;
    private DepartureFilter? _departureFilter;
    private bool _departing;
    private PetSceneDef? _saveDef;
    private PetSceneDef? _arriveDef;
    private string? _arriveName;
    private PetSceneDef? _departDef;
    private PetSceneDef? _momentDef;
    /// <summary>
    /// Moment that arrived while the window could not show it, with its arrival time; it is
    /// replayed on activation within PendingLimit.
    /// </summary>
    private (PetMoment moment, DateTime at)? _pendingMoment;
    /// <summary>
    /// Time of the first deactivation; ??= keeps the earliest one until activation clears it, which
    /// gives the away time used for the tea scene.
    /// </summary>
    private DateTime? _deactivatedAt;
    /// <summary>
    /// Limits the background decode for moment clips to one task at a time.
    /// </summary>
    private bool _momentLoading;
    /// <summary>
    /// Key of the last rendered frame; OnFrameCore skips Render while the key is unchanged, and it
    /// is nulled whenever a fresh draw is needed.
    /// </summary>
    private (PetFrame frame, System.Drawing.Bitmap? bmp, Rectangle at)? _lastDrawn;
    /// <summary>
    /// Last time each moment played; MomentCooldown is checked for each moment separately.
    /// </summary>
    private readonly Dictionary<PetMoment, DateTime> _momentShown = new();

    /// <summary>같은 순간 장면을 다시 보이기까지의 최소 간격(기본 10분).</summary>
    internal TimeSpan MomentCooldown { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>창을 이만큼 비웠다가 돌아오면 차 장면을 보인다(기본 60분).</summary>
    internal TimeSpan TeaAfter { get; set; } = TimeSpan.FromMinutes(60);

    /// <summary>테스트용 — 창이 활성이라고 가정한다.</summary>
    internal bool AssumeActiveForTest { get; set; }
    /// <summary>테스트용 — 창이 비활성이라고 가정한다.</summary>
    internal bool ForceInactiveForTest { get; set; }

    // 테스트가 지정한 꾸러미 폴더(null이면 설정의 수달).
    internal string? BundleDirForTest { get; private set; }

    public PetScene Scene => _scene;
    public bool FrameTimerEnabled => _frameTimer.Enabled;
    public bool SimpleTimerEnabled => _simpleTimer.Enabled;
    public long FrameCount { get; private set; }
    /// <summary>
    /// False when the overlay was never created, is disposed, or is hidden.
    /// </summary>
    public bool OverlayVisible => _overlay != null && !_overlay.IsDisposed && _overlay.Visible;
    public Rectangle OverlayScreenBounds => _overlay == null || _overlay.IsDisposed ? Rectangle.Empty : _overlay.Bounds;
    public bool IconVisible => _icon.Visible;
    public string StatusText => _icon.Text ?? "";
    /// <summary>
    /// Becomes true after a bundle load, decode or draw failure and never resets, because Mode then
    /// reports Off.
    /// </summary>
    public bool Disabled => _loadFailed;
    public int ImageDecodeCount => _bundle?.DecodeCount ?? 0;

    private PetStage(Form owner, StatusStrip strip, string? bundleDirForTest, Control? area)
    {
        _owner = owner;
        _area = area;
        BundleDirForTest = bundleDirForTest;
        _strip = strip;
        // Gives the chip a live view of whether the context menu is open.
        _icon.IsMenuOpen = () => _menu.Visible;
        _icon.ToolTipText = "수달 — 누르면 톡, 오른쪽 클릭으로 끄기·간단히";
        _icon.AccessibleName = "수달. 누르면 놀람 반응, 오른쪽 클릭으로 끄기 또는 간단히";
        // Only a left press with an available voice command, and no hold already running, arms the
        // hold timer; all other presses are handled on MouseUp.
        _icon.MouseDown += (_, e) =>
        {
            // 길게 누르기: 350ms 누르고 있으면 듣기 시작(짧게 누르면 기존 Tap). 말 명령이 없으면 무동작.
            if (e.Button == MouseButtons.Left && Voice is { Available: true } && !_holding)
            {
                // Stop and Start restart the countdown, and the interval is reset because
                // OnHoldTick changes it to 100 ms.
                _holdTimer.Stop(); _holdTimer.Interval = 350; _holdTimer.Start();
            }
        };
        _holdTimer.Tick += (_, _) => OnHoldTick();
        // If a hold has started listening, release only ends it and the click is swallowed;
        // otherwise the hold timer is stopped before it fires, so a short press never starts
        // listening.
        _icon.MouseUp += (_, e) =>
        {
            if (_holding) { EndHold(); return; }
            _holdTimer.Stop();
            if (e.Button == MouseButtons.Right) ShowMenu(Cursor.Position);
            else if (e.Button == MouseButtons.Left)
            {
                // When either link action is set, a left click opens the menu instead of playing a
                // tap.
                if (ProductLinksAction != null || RecognitionLinksAction != null) ShowMenu(Cursor.Position);
                else Tap();
            }
        };
        // The spring is added before the chip, so the chip sits to its right at the strip's end.
        _strip.Items.Add(_spring);
        _strip.Items.Add(_icon);
        _strip.ShowItemToolTips = true;
        // BuildMenu may load the bundle here to render the header's still image.
        BuildMenu();

        _frameTimer.Tick += (_, _) => OnFrame();
        _simpleTimer.Tick += (_, _) => StopScene("간단히 표시 종료");
        PetEvents.Saved += OnSaved;
        PetEvents.Moment += OnMoment;
        PetSettings.Changed += OnSettingsChanged;
        _owner.Activated += OnOwnerActivated;
        _owner.Deactivate += OnOwnerDeactivate;
        _owner.Resize += OnOwnerResize;
        _owner.VisibleChanged += OnOwnerVisibleChanged;
        _owner.Move += OnOwnerMove;
        _owner.FormClosing += OnOwnerClosing;
        // Disposing the owner disposes the stage, which unhooks the static event handlers.
        _owner.Disposed += (_, _) => Dispose();
        // 도착: 화면이 보이면 예열을 시작하고 잠시 뒤 등장.
        _owner.Shown += (_, _) => { StartPrewarm(PrewarmDelay); ScheduleArrival(); };
        // First visibility pass; this may load the bundle, and it hides the chip when the mode is
        // Off.
        RefreshIcon();
    }

    /// <summary>
    /// A load failure reports Off whatever the setting is, so every mode check treats a broken
    /// bundle as switched off.
    /// </summary>
    private PetMode Mode => _loadFailed ? PetMode.Off : PetSettings.Mode;

    /// <summary>
    /// Lazy load: at most one bundle per instance, and a failure is sticky because _loadFailed is
    /// never cleared.
    /// </summary>
    private bool EnsureBundle()
    {
        if (_bundle != null) return true;
        if (_loadFailed) return false;
        try
        {
            // 저장된 수달 꾸러미가 없으면 기본 otter로 돌아간다.
            var dir = BundleDirForTest ?? Path.Combine(PetBundle.RootDir, PetSettings.PetId);
            // A missing folder falls back to "otter"; if that folder also fails, Load throws and
            // the catch below disables the pet.
            if (!Directory.Exists(dir)) dir = Path.Combine(PetBundle.RootDir, "otter");
            _bundle = PetBundle.Load(dir);
            return true;
        }
        catch (Exception ex) when
            (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException or OutOfMemoryException or KeyNotFoundException)
        {
            _loadFailed = true; // 앱 본기능은 계속 돌아간다
            return false;
        }
    }

    /// <summary>
    /// Never below 1: 144 DPI gives 1.5, and 96 DPI or lower gives 1.
    /// </summary>
    private float DpiFactor => MathF.Max(1f, DashboardStyle.Dpi(_owner) / 96f);

    private void RefreshIcon()
    {
        // Because of short-circuiting, the bundle is only loaded when the mode is not Off.
        var show = Mode != PetMode.Off && EnsureBundle();
        _icon.Visible = show;
        _spring.Visible = show;
        // The icon is rendered only while the chip has no image: 30 px times the DPI factor, for
        // example 45 px at 1.5.
        if (show && _icon.Image == null && _bundle != null)
        {
            _icon.Image = PetPainter.RenderIcon(_bundle, (int)Math.Round(30f * DpiFactor));
            _icon.ImageScaling = ToolStripItemImageScaling.None;
        }
        // Hiding the chip also ends any running scene.
        if (!show) StopScene("끄기");
    }

    private void OnSaved(PetSaveKind kind)
    {
        if (_disposed || _owner.IsDisposed || Mode == PetMode.Off) return;
        // Without a handle BeginInvoke cannot be used, so the signal is dropped.
        if (!_owner.IsHandleCreated) { return; }

        // OnSavedLater가 아직 안 실행된 동안 또 들어온 저장 신호는 한 번의 실행으로 합친다(종류는 가장 나중 것).
        _postedKind = kind;
        // Three saves before the posted callback runs give one OnSavedLater with the third kind,
        // and CoalescedCountForTest rises by 2.
        if (_posted) { CoalescedCountForTest++; return; }
        _posted = true;
        // The flag is cleared inside the callback before OnSavedLater runs, so a save that arrives
        // during that call posts again.
        _owner.BeginInvoke(() => { _posted = false; OnSavedLater(_postedKind); });
    }
    internal int CoalescedCountForTest { get; private set; }

    private void OnSavedLater(PetSaveKind kind)
    {
        if (_disposed || _owner.IsDisposed || Mode == PetMode.Off) return;
        // While the window cannot show a scene, only the latest save and its time are kept for
        // OnOwnerActivated.
        if (!CanShow) { _pending = (kind, NowForTest()); return; }
        _pending = null;
        BeginSave(kind);
    }

    /// <summary>
    /// Priority on activation: a waiting moment when no save is pending, then tea after a long
    /// absence, then a pending save, then a pending arrival.
    /// </summary>
    private void OnOwnerActivated(object? sender, EventArgs e)
    {
        // 자리를 비운 시간을 재서, 미뤄 둔 장면이 없고 오래 비웠으면 차 장면을 보인다.
        var away = _deactivatedAt == null ? TimeSpan.Zero : NowForTest() - (DateTime)_deactivatedAt;
        _deactivatedAt = null;
        if (_pending == null && _pendingMoment is { } momentWaiting)
        {
            _pendingMoment = null;
            // A moment older than PendingLimit is discarded and the checks below continue: one
            // queued at 10:00:00 plays on activation at 10:00:45 but not at 10:01:30.
            if (NowForTest() - momentWaiting.at <= PendingLimit) { PlayMoment(momentWaiting.moment); return; }
        }
        // With TeaAfter at 60 minutes, an absence of 75 minutes plays tea unless a save or an
        // arrival is waiting.
        if (_pending == null && _arrivalPendingAt == null && away >= TeaAfter) { PlayMoment(PetMoment.Tea); return; }
        // A pending save is consumed even when stale; it plays only within PendingLimit and when
        // the mode is not Off.
        if (_pending is { } pend) { _pending = null; if (NowForTest() - pend.at <= PendingLimit && Mode != PetMode.Off) BeginSave(pend.kind); }
        else if (_arrivalPendingAt is { } fin) { if (!_scene.Playing) { _arrivalPendingAt = null; if (NowForTest() - fin <= TimeSpan.FromSeconds(30)) TryArrive(); } }
    }
    /// <summary>테스트 전용 — 실제 창 활성화 메시지 없이 그 활성화 때의 동작만 실행.</summary>
    internal void OwnerActivatedForTest() => OnOwnerActivated(this, EventArgs.Empty);
    /// <summary>테스트 전용 — 실제 창 비활성화 메시지 없이 그 비활성화 때의 동작만 실행.</summary>
    internal void OwnerDeactivatedForTest() { var w = ForceInactiveForTest; ForceInactiveForTest = true; try { OnOwnerDeactivate(this, EventArgs.Empty); } finally { ForceInactiveForTest = w; } }

    private void BeginSave(PetSaveKind kind)
    {
        var sw = Stopwatch.StartNew();
        try { BeginSaveCore(kind); } finally { Took("장면 시작", sw); }
    }

    private void BeginSaveCore(PetSaveKind kind)
    {
        if (!EnsureBundle()) return;
        var mode = Mode;
        var m = _bundle!.Manifest;
        // Cooldown only applies when nothing is playing; a save during a running scene goes
        // straight to StartSave.
        if (!_scene.Playing && _lastSaveSceneEnd is { } endedAt)
        {
            var since = NowForTest() - endedAt;
            // 시계가 뒤로 가 음수 차이가 나면 쿨다운으로 보지 않고 재생한다.
            if (since >= TimeSpan.Zero && since < Cooldown) { ShowStatusNote($"{PetEvents.KindName(kind)} 저장했어요"); return; }
        }
        var sceneName = SaveSceneName(m, kind);
        // The manifest must contain the chosen scene and "simple"; a missing key throws
        // KeyNotFoundException from the indexer.
        var def = m.Scenes[sceneName];
        // When PetScene refuses, the save is treated as finished: overlay hidden, cooldown stamped
        // and both timers stopped.
        if (!_scene.StartSave(kind, mode, def.Duration, m.Scenes["simple"].Duration))
        {
            HideOverlay(); _lastSaveSceneEnd = NowForTest(); _frameTimer.Stop(); _simpleTimer.Stop(); return;
        }
        // With no free spot, the scene is stopped and only the status note shows.
        if (!PlaceOverlay()) { _scene.Stop("빈자리 없음"); ShowStatusNote($"{PetEvents.KindName(kind)} 저장했어요"); return; }
        _saveDef = def;
        // EnsureClips returns false only after a recorded load failure; otherwise it starts
        // prewarming and the scene goes on.
        if (mode == PetMode.Full && !EnsureClips(def)) { _scene.Stop("클립 그림 손상"); ShowStatusNote($"{PetEvents.KindName(kind)} 저장했어요"); return; }
        // Reset so NoteDisplay records the first clip index shown in this scene.
        _clipShownFirst = -1;
        // Simple mode draws one still frame, and the simple timer ends it after the scene
        // duration, for example 2500 ms for 2.5 s.
        if (mode == PetMode.Simple)
        {
            Render();
            _simpleTimer.Interval = (int)(_scene.Duration * 1000);
            _simpleTimer.Start();
            return;
        }
        SetInterval(FrameIntervalMs);
        // Zero means no previous present, so the first frame adds no gap spanning two scenes.
        _lastPresent = 0; // 이전 장면과의 간격은 재지 않는다
        _lastClipShown = -1;
        _clock.Restart();
        Render();
        _frameTimer.Start();
    }

    private long _lastPresent;
    /// <summary>장면 프레임을 화면에 올린 시각과 프레임 사이 간격을 기록한다.</summary>
    private void NoteDisplay()
    {
        var now = Stopwatch.GetTimestamp();
        if (_lastPresent != 0)
        {
            // Timestamp ticks become milliseconds by dividing by Stopwatch.Frequency.
            var gap = (now - _lastPresent) * 1000.0 / Stopwatch.Frequency;
            DisplayStatsForTest["간격 합"] = DisplayStatsForTest.GetValueOrDefault("간격 합") + gap;
            DisplayStatsForTest["간격 수"] = DisplayStatsForTest.GetValueOrDefault("간격 수") + 1;
            DisplayStatsForTest["간격 최대"] = Math.Max(DisplayStatsForTest.GetValueOrDefault("간격 최대"), gap);
        }
        _lastPresent = now;
        // 화면에 그린 클립 장을 센다.
        var onScreen = _painter?.LastClipIndex ?? -1;
        if (onScreen >= 0)
        {
            // Counts each change of the clip index on screen, not each present.
            if (onScreen != _lastClipShown) DisplayStatsForTest["클립 장 표시"] = DisplayStatsForTest.GetValueOrDefault("클립 장 표시") + 1;
            // 장면의 첫 장을 건너뛴 것과 장 사이의 틈을 따로 센다.
            if (_clipShownFirst < 0) { _clipShownFirst = onScreen; if (onScreen > 0) DisplayStatsForTest["클립 장 건너뜀"] = DisplayStatsForTest.GetValueOrDefault("클립 장 건너뜀") + onScreen; }
            // Going from index 4 to index 7 adds 2 skipped frames (5 and 6).
            if (_lastClipShown >= 0 && onScreen > _lastClipShown + 1) DisplayStatsForTest["클립 장 건너뜀"] = DisplayStatsForTest.GetValueOrDefault("클립 장 건너뜀") + (onScreen - _lastClipShown - 1);
            _lastClipShown = onScreen;
        }
    }

    /// <summary>
    /// Does not wait for decoding; it only starts a prewarm when a step's clip is not ready yet.
    /// </summary>
    private bool EnsureClips(PetSceneDef scene)
    {
        if (_loadFailed) return false;
        // 아직 준비되지 않은 클립이 있으면 예열을 바로 시작한다.
        if (scene.Steps.Any(s => s.Clip.Length > 0 && !_bundle!.ClipReady(s.Clip))) StartPrewarm(TimeSpan.Zero);
        return true;
    }

    private int _clipShownFirst = -1, _lastClipShown = -1;

    /// <summary>테스트용 — 클립 복호화 횟수.</summary>
    internal int ClipDecodeCountForTest => _bundle?.ClipDecodeCount ?? 0;

    /// <summary>
    /// Assigns only when the value differs, so calling it on every frame leaves the timer alone
    /// while the interval is unchanged.
    /// </summary>
    private void SetInterval(int ms) { if (_frameTimer.Interval != ms) _frameTimer.Interval = ms; }

    /// <summary>장면 클립을 미리 풀어 둔다: 파일 읽기·복호화는 백그라운드, 꾸러미에 넣기는 UI 스레드.</summary>
    private void StartPrewarm(TimeSpan delay)
    {
        // Full mode only, and only one prewarm at a time.
        if (_prewarming || Mode != PetMode.Full || !EnsureBundle()) return;
        var bundle = _bundle!;
        // 도착 장면은 고른 하나만, 순간 장면은 빼고 예열한다.
        var arrive = ArriveName();
        // Every scene except moment-* scenes, and only the chosen arrive-* scene; clip names are
        // deduplicated, and clips already ready are left out.
        var clips = bundle.Manifest.Scenes.Where(kv => !kv.Key.StartsWith("moment-", StringComparison.Ordinal)
            && (!kv.Key.StartsWith("arrive-", StringComparison.Ordinal) || kv.Key == arrive))
            .SelectMany(kv => kv.Value.Steps).Select(s => s.Clip).Where(c => c.Length > 0 && !bundle.ClipReady(c)).Distinct().ToList();
        if (clips.Count == 0) return;
        // Clip infos and the folder are resolved on the UI thread, so the task only uses these
        // captured values and the static DecodeClip.
        var infos = clips.Select(bundle.Clip).ToList();
        var dir = bundle.Directory;
        _prewarming = true;
        _ = Task.Run(async () =>
        {
            // Waits the given delay, then decodes the clips one after another.
            await Task.Delay(delay).ConfigureAwait(false);
            foreach (var clip in infos)
            {
                (System.Drawing.Bitmap[] d, List<System.Drawing.Bitmap> s) result;
                try { result = PetBundle.DecodeClip(dir, clip); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or OutOfMemoryException)
                {
                    // A decode failure marks the pet failed on the UI thread and stops the loop;
                    // InvalidOperationException from BeginInvoke, such as when the handle is gone,
                    // is swallowed.
                    try
                    {
                        _owner.BeginInvoke(() =>
                        {
                            _prewarming = false;
                            _loadFailed = true;
                            StopScene("클립 그림 손상");
                            RefreshIcon();
                        });
                    }
                    catch (InvalidOperationException) { }
                    break;
                }
                // If the stage or owner has gone, the decoded images are disposed and the rest of
                // the list is skipped.
                if (_disposed || _owner.IsDisposed || !_owner.IsHandleCreated) { result.s.ForEach(b => b.Dispose()); break; }
                try
                {
                    _owner.BeginInvoke(() =>
                    {
                        // If the stage was disposed, or the bundle replaced, between posting and
                        // running, the result is discarded.
                        if (_disposed || _bundle != bundle) { result.s.ForEach(b => b.Dispose()); return; }
                        if (bundle.AdoptClip(clip.Role, result.d, result.s)) PrewarmedForTest++;
                        // The flag is cleared only when the callback for the last clip in the list
                        // runs.
                        if (clip == infos[^1]) _prewarming = false;
                    });
                }
                catch (InvalidOperationException) { result.s.ForEach(b => b.Dispose()); }
            }
        });
    }
    internal int PrewarmedForTest { get; private set; }

    private void Tap()
    {
        // 꾸러미를 불러오지 못했거나 창이 장면을 보일 수 없으면 시작하지 않는다.
        if (Mode != PetMode.Full || !EnsureBundle() || !CanShow) return;
        // If PetScene refuses the tap, nothing else changes.
        if (!_scene.StartTap(Mode, _bundle!.Manifest.Scenes["tap"].Duration)) return;
        if (!PlaceOverlay()) { _scene.Stop("빈자리 없음"); return; }
        SetInterval(FrameIntervalMs);
        _clock.Restart();
        Render();
        _frameTimer.Start();
    }
    internal void TapForTest() => Tap();

    // ── 말 명령 ── 길게 누르기는 수달 아이콘의 MouseDown/Up에 붙인다(기존 동작 보존).
    /// <summary>말 명령. null이면 길게 누르기는 없는 일이다(기존 Tap 그대로).</summary>
    internal VoiceCommand? Voice { get; set; }
    /// <summary>관리자 폰 연결 메뉴 동작. null이면 메뉴 항목을 숨긴다.</summary>
    internal Action? OwnerPhoneAction
    {
        get => _ownerPhoneAction;
        set { _ownerPhoneAction = value; SyncOptionalMenuItems(); }
    }
    internal bool HoldingForTest => _holding;
    internal string VoiceBubbleForTest => _voiceDef?.Steps[0].Bubble ?? "";
    internal string VoiceClipForTest => _voiceDef?.Steps[0].Clip ?? "";

    /// <summary>
    /// The first tick after 350 ms starts listening if the left button is still down, reading the
    /// global Control.MouseButtons so a release anywhere counts; later 100 ms ticks end the hold on
    /// release.
    /// </summary>
    private void OnHoldTick()
    {
        var down = (Control.MouseButtons & MouseButtons.Left) != 0;
        if (!_holding)
        {
            // Stopping first means a released button or an unavailable voice command leaves
            // everything idle until the next MouseDown.
            _holdTimer.Stop();
            if (down && Voice is { Available: true })
            {
                _holding = true;
                _holdTimer.Interval = 100; _holdTimer.Start();
                Voice.BeginListening();
            }
        }
        else
        {
            if (!down) EndHold();
        }
    }
    private void EndHold()
    {
        // Always restores the 350 ms interval and stops the timer, even when no hold is active, so
        // the next press starts clean.
        _holdTimer.Stop(); _holdTimer.Interval = 350;
        if (!_holding) return;
        _holding = false;
        Voice?.EndListening();
    }
    /// <summary>
    /// Sets holding state directly, without the timer, for tests.
    /// </summary>
    internal void BeginHoldForTest() { _holding = true; Voice?.BeginListening(); }
    internal void EndHoldForTest() => EndHold();

    /// <summary>말 명령 전용 — 준비된 클립으로 장면을 보인다. 보일 수 없으면 말풍선 글을 상태줄에 대신 적고 false.</summary>
    internal bool ShowVoice(string clip, string bubble, double seconds, bool persist)
    {
        // Each case that cannot show a voice scene falls back to writing the bubble text on the
        // status strip.
        if (Mode != PetMode.Full || !EnsureBundle() || !_bundle!.HasClip(clip) || !CanShow) { VoiceNote(bubble); return false; }
        // Loads the clip images synchronously here so a failure is caught before any scene is
        // built.
        try { _bundle.ClipImages(clip); } catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OutOfMemoryException) { VoiceNote(bubble); return false; }
        // Uses the height of the first step of "save", so the pet is drawn at that height; "save"
        // must exist in the manifest.
        var h = _bundle.Manifest.Scenes["save"].Steps[0].Height;
        // A one-step scene whose duration is at least 0.5 s (0.2 becomes 0.5); the bubble, clip
        // and persist flag pass through unchanged.
        _voiceDef = new PetSceneDef("", new[] { new PetStep(Math.Max(0.5, seconds), "wave", "wave", h, bubble, 0, clip, 0, persist) });
        // Stops running timers without StopScene, so there is no cooldown stamp and no after-scene
        // action; nulling _lastDrawn forces the first draw.
        _frameTimer.Stop(); _simpleTimer.Stop(); _lastDrawn = null;
        _scene.StartVoice(Math.Max(0.5, seconds));
        if (!PlaceOverlay()) { _scene.Stop("빈자리 없음"); HideOverlay(); VoiceNote(bubble); return false; }
        SetInterval(FrameIntervalMs); _lastClipShown = -1; _clipShownFirst = -1; _clock.Restart();
        Render(); _frameTimer.Start();
        return true;
    }
    /// <summary>
    /// Ends the scene only when the current scene is a voice scene.
    /// </summary>
    internal void HideVoice() { if (_scene.Playing && _scene.Kind == PetSceneKind.Voice) StopScene("말 명령 종료"); }
    /// <summary>
    /// Newlines become spaces for the one-line chip; empty text shows nothing.
    /// </summary>
    private void VoiceNote(string text) { if (text.Length > 0) ShowStatusNote(text.Replace("\n", " ")); }
    // ── 퇴근 인사 / 도착 ──
    internal bool DepartingForTest => _departing;
    /// <summary>
    /// True only while a close action is still waiting to run.
    /// </summary>
    internal bool Departing => _departing && _afterScene != null;
    internal bool ArrivedForTest => _arrived;
    internal void ResetArrivalForTest() => _arrived = false;
    internal void ResetDepartureForTest() => _departing = false;
    internal int FrameIntervalForTest => _frameTimer.Interval;

    /// <summary>도착 자동 등장 — 화면이 보인 뒤 ArrivalDelay만큼 기다렸다가 등장한다. 검증은 지연을 0으로 당긴다.</summary>
    private void ScheduleArrival()
    {
        // Creates no timer if the pet already arrived, auto-arrival is off, or the mode is not
        // Full.
        if (!AutoArrival || _arrived || Mode != PetMode.Full) return;
        // At least 1 ms: 1.5 s gives 1500, and zero gives 1.
        _arrivalTimer = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)ArrivalDelay.TotalMilliseconds) };
        // One-shot: the timer stops and disposes itself on its first tick.
        _arrivalTimer.Tick += (_, _) => { _arrivalTimer?.Stop(); _arrivalTimer?.Dispose(); _arrivalTimer = null; TryArrive(); };
        _arrivalTimer.Start();
    }
    /// <summary>재생 중이거나 보일 수 없으면 미루고, 다음 창 활성화 때 재생. 시각·Cooldown은 태우지 않는다.</summary>
    internal void TryArrive()
    {
        // _arrived is set before the scene starts, so the arrival is attempted once even if
        // BeginSpecial fails.
        if (_arrived || _disposed || _departing || Mode != PetMode.Full) return;
        // Deferring only records the time; OnOwnerActivated does the retry.
        if (!CanShow || _scene.Playing) { _arrivalPendingAt = NowForTest(); return; }
        _arrived = true;
        BeginSpecial(PetSceneKind.Arrive, ArriveName());
    }

    /// <summary>
    /// Shared start path for arrival, departure and moment scenes; false means nothing is playing.
    /// </summary>
    private bool BeginSpecial(PetSceneKind kind, string sceneName)
    {
        if (!EnsureBundle() || !_bundle!.Manifest.Scenes.TryGetValue(sceneName, out var def) || !EnsureClips(def)) return false;
        // Keeps the definition for each kind so CurrentDef draws the chosen variant.
        if (kind == PetSceneKind.Arrive) _arriveDef = def;
        else if (kind == PetSceneKind.Depart) _departDef = def; else if (kind == PetSceneKind.Moment) _momentDef = def;
        if (!_scene.StartSpecial(kind, Mode, def.Duration)) return false;
        if (!PlaceOverlay()) { _scene.Stop("빈자리 없음"); return false; }
        SetInterval(FrameIntervalMs);
        _lastClipShown = -1;
        _clipShownFirst = -1;
        _clock.Restart();
        Render();
        _frameTimer.Start();
        return true;
    }

    /// <summary>
    /// EnsureBundle is evaluated only after the cheaper checks pass, because of short-circuiting.
    /// </summary>
    internal bool WantsDeparture(CloseReason reason) => reason == CloseReason.UserClosing
        && !_disposed && !_departing && Mode == PetMode.Full && EnsureBundle()
        && _bundle!.Manifest.Scenes.ContainsKey("depart") && _owner.Visible && _owner.WindowState != FormWindowState.Minimized;

    /// <summary>장면이 끝나거나 멈추면 close를 한 번만 부른다. 시간 초과 안전장치 포함.</summary>
    internal void PlayDeparture(Action close)
    {
        // Set before StopScene so CanShow ignores the active-window test during the farewell.
        _departing = true;
        // Stopping before _afterScene is assigned keeps RunAfterScene from closing right away.
        StopScene("퇴근");
        _afterScene = close;
        // If the scene cannot start, close runs at once.
        if (!BeginSpecial(PetSceneKind.Depart, DepartSceneName(_bundle!.Manifest, NowForTest())))
        { RunAfterScene(); return; }
        // Any listed press calls StopScene, which leads to RunAfterScene and the close.
        _departureFilter = new(() => StopScene("눌러서 바로 닫음"));
        Application.AddMessageFilter(_departureFilter);
        // Fallback of scene duration plus 600 ms, for example 3800 ms for 3.2 s; if close already
        // ran, RunAfterScene finds no action and does nothing.
        var guard = new System.Windows.Forms.Timer { Interval = (int)(_scene.Duration * 1000) + 600 };
        guard.Tick += (_, _) => { guard.Stop(); guard.Dispose(); StopScene("퇴근 시간 초과"); };
        guard.Start();
    }

    private void RunAfterScene()
    {
        // Removes the message filter first, so it is gone once any scene stops.
        if (_departureFilter is { } filter) { Application.RemoveMessageFilter(filter); _departureFilter = null; }
        if (_afterScene is not { } action) return;
        _afterScene = null;
        // BeginInvoke defers close until the current handler has returned; without a usable handle
        // it runs directly.
        if (_owner.IsHandleCreated && !_owner.IsDisposed) _owner.BeginInvoke(action);
        else action();
    }

    private void ShowStatusNote(string text)
    {
        // Reuses the simple timer, so its tick clears the text via StopScene; the note's duration
        // comes from UiHelpers with 8000 as the given value.
        _icon.Text = text;
        _simpleTimer.Stop();
        _simpleTimer.Interval = UiHelpers.ReadableNoticeMilliseconds(text, 8000);
        _simpleTimer.Start();
    }

    private void OnFrame()
    {
        var sw = Stopwatch.StartNew();
        try { OnFrameCore(); } finally { Took("한 장 처리", sw); }
    }

    private void OnFrameCore()
    {
        FrameCount++;
        // Checked on every frame, so losing focus or leaving the screen ends the scene.
        if (!CanShow) { StopScene("창 비활성 또는 화면 밖"); return; }
        // Read before Advance because Advance can end the scene, and StopScene needs the ended
        // kind to stamp the cooldown.
        var ended = _scene.Kind; // 끝나기 전 장면 종류를 기억해 둔다.
        _scene.Advance(_clock.Elapsed.TotalSeconds);
        if (!_scene.Playing) { StopScene("재생 완료", ended); return; }
        if (_painter != null && _bundle != null)
        {
            // Simple scenes are sampled at time 0, which gives a still pose.
            var advanceFrame = PetMotion.At(CurrentDef(), _scene.Kind == PetSceneKind.Simple ? 0 : _scene.Elapsed, PetEvents.KindName(_scene.SaveKind));
            // A ready clip of 48 fps sets 15 ms ticks; a 24 fps clip keeps 33 ms.
            var fastClip = advanceFrame.Clip.Length > 0 && _bundle.ClipReady(advanceFrame.Clip)
                && _bundle.Clip(advanceFrame.Clip).Fps >= 40;
            SetInterval(fastClip ? 15 : FrameIntervalMs);
            var key = DrawKey(advanceFrame);
            // On an unchanged key, rendering is skipped but the clip index is still tracked, so
            // StopScene's end-of-clip count stays right.
            if (_lastDrawn is { } last && last.Equals(key))
            {
                if (advanceFrame.Clip.Length > 0 && _bundle.ClipReady(advanceFrame.Clip))
                    _lastClipShown = _painter.ClipIndex(advanceFrame);
                SkippedSameForTest++;
                return;
            }
        }
        Render();
    }

    /// <summary>
    /// Falls back to the manifest's base names when no chosen definition is stored; Save, and
    /// Moment or Voice without a definition, use the save branch.
    /// </summary>
    private PetSceneDef CurrentDef() => _scene.Kind switch
    {
        PetSceneKind.Tap => _bundle!.Manifest.Scenes["tap"],
        PetSceneKind.Simple => _bundle!.Manifest.Scenes["simple"],
        PetSceneKind.Arrive => _arriveDef ?? _bundle!.Manifest.Scenes["arrive"],
        PetSceneKind.Depart => _departDef ?? _bundle!.Manifest.Scenes["depart"],
        PetSceneKind.Moment when _momentDef != null => _momentDef,
        PetSceneKind.Voice when _voiceDef != null => _voiceDef,
        _ => _saveDef ?? _bundle!.Manifest.Scenes["save"],
    };

    // ── 저장 장면·도착 장면 선택(순수 함수 — 테스트가 직접 호출) ──
    internal static string SaveSceneName(PetManifest m, PetSaveKind kind)
        => kind == PetSaveKind.Purchase && m.Scenes.ContainsKey("save-purchase") ? "save-purchase" : "save";
    /// <summary>
    /// An update wins first, then dawn from 03:00 to 05:59, otherwise "arrive": 04:30 without an
    /// update gives "arrive-dawn" if the manifest has it.
    /// </summary>
    internal static string ArriveSceneName(PetManifest m, DateTime now, bool updated)
    {
        if (updated && m.Scenes.ContainsKey("arrive-update")) return "arrive-update";
        return now.Hour is >= 3 and < 6 && m.Scenes.ContainsKey("arrive-dawn") ? "arrive-dawn" : "arrive";
    }

    /// <summary>지난번 도착 때 기록한 버전이 지금과 다른가. 기록이 없거나 읽기·쓰기에 실패하면 false. 지금 버전을 새로 기록한다.</summary>
    internal static bool UpdatedSinceLastArrive()
    {
        // The marker file sits in the settings folder.
        var vFile = Path.Combine(PetSettings.Dir, "pet_arrive_version.txt"); bool updated;
        updated = false;
        try
        {
            // True only when the file exists with non-empty text that differs from the fixed
            // string written below; on a first run it is false.
            if (File.Exists(vFile)) { var last = File.ReadAllText(vFile).Trim(); updated = last.Length > 0 && last != "1.37.0"; }
            // Rewrites the marker every call, so a second call in a row returns false.
            Directory.CreateDirectory(PetSettings.Dir);
            File.WriteAllText(vFile, "1.37.0");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // After an I/O failure it returns whatever was found before the failure.
        return updated;
    }
    /// <summary>도착 자동 등장 전 지연(기본 1.5초). 검증은 0으로 당겨 자동 도착 확인.</summary>
    internal static TimeSpan ArrivalDelay { get; set; } = TimeSpan.FromSeconds(1.5);
    /// <summary>창이 보인 뒤 도착 장면을 자동으로 보일지.</summary>
    internal static bool AutoArrival { get; set; } = true;

    /// <summary>퇴근 장면 이름 — 저녁(18시~3시)이면 depart-evening이 있을 때 그것을 쓴다.</summary>
    internal static string DepartSceneName(PetManifest m, DateTime now)
    {
        var h = now.Hour;
        // Evening covers 18:00 to 02:59: 22:10 gives "depart-evening" if present, while 03:00
        // gives "depart".
        return h is >= 18 or < 3 && m.Scenes.ContainsKey("depart-evening") ? "depart-evening" : "depart";
    }

    /// <summary>
    /// For example, Tea maps to "moment-tea".
    /// </summary>
    internal static string MomentSceneName(PetMoment moment) => "moment-" + moment.ToString().ToLowerInvariant();
    internal PetMoment? LastMomentPlayedForTest { get; private set; }

    private void OnMoment(PetMoment moment)
    {
        // Marshals to the UI thread; without a handle the moment is dropped.
        if (_disposed || _owner.IsDisposed || !_owner.IsHandleCreated || Mode != PetMode.Full) return;
        _owner.BeginInvoke(() =>
        {
            if (_disposed || Mode != PetMode.Full) return;
            // While the window cannot show it, only the latest moment is kept, with its time.
            if (!CanShow) { _pendingMoment = (moment, NowForTest()); return; }
            PlayMoment(moment);
        });
    }

    /// <summary>
    /// True only when the scene starts now; false both when refused and when a background decode
    /// was started instead.
    /// </summary>
    internal bool PlayMoment(PetMoment moment)
    {
        if (_disposed || Mode != PetMode.Full || _scene.Playing || !EnsureBundle()) return false;
        var sceneName = MomentSceneName(moment);
        if (!_bundle!.Manifest.Scenes.TryGetValue(sceneName, out var def)) return false;
        var now = NowForTest();
        // Per-moment cooldown, ignored when the clock moved back: with 10 minutes, a moment shown
        // 7 minutes ago is refused.
        if (_momentShown.TryGetValue(moment, out var lastShown) && now - lastShown >= TimeSpan.Zero && now - lastShown < MomentCooldown) return false;
        // Moments also wait out the save Cooldown after a save scene ends.
        if (_lastSaveSceneEnd is { } saved && now - saved >= TimeSpan.Zero && now - saved < Cooldown) return false;
        // 클립이 아직 준비되지 않았으면 백그라운드에서 풀고, 준비되면 다시 시도한다.
        var role = def.Steps.Select(s => s.Clip).FirstOrDefault(c => c.Length > 0);
        if (role == null || _bundle.ClipReady(role))
        {
            if (!BeginSpecial(PetSceneKind.Moment, sceneName)) return false;
            _momentShown[moment] = now; LastMomentPlayedForTest = moment; return true;
        }
        // At most one background decode; a failed bundle never retries.
        if (_momentLoading || _loadFailed) return false;
        _momentLoading = true;
        // Captures the bundle so the callback can tell if it was replaced.
        var current = _bundle; var clip = current.Clip(role); var dir = current.Directory;
        _ = Task.Run(() =>
        {
            (System.Drawing.Bitmap[] d, List<System.Drawing.Bitmap> s)? result = null;
            try { result = PetBundle.DecodeClip(dir, clip); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or OutOfMemoryException) { }
            // The callback clears the loading flag, drops a failed decode, adopts the images and
            // calls PlayMoment again, which rechecks cooldowns and playback.
            try { _owner.BeginInvoke(() =>
                {
                    _momentLoading = false; if (result is not { } value) return;
                    if (_disposed || _bundle != current) { value.s.ForEach(b => b.Dispose()); return; }
                    current.AdoptClip(role, value.d, value.s);
                    if (CanShow) PlayMoment(moment);
                }); }
            catch (InvalidOperationException) { result?.s.ForEach(b => b.Dispose()); }
        });
        return false;
    }

    /// <summary>
    /// Computed once per instance; the first call also rewrites the version marker.
    /// </summary>
    private string ArriveName() => _arriveName ??= ArriveSceneName(_bundle!.Manifest, NowForTest(), UpdatedSinceLastArrive());

    /// <summary>'이 프레임을 이미 보였는가' 판정용 키: 움직임·보이는 클립 한 장·그림 자리.</summary>
    private (PetFrame frame, System.Drawing.Bitmap? bmp, Rectangle at) DrawKey(PetFrame frame)
    {
        System.Drawing.Bitmap? bmp = null;
        // The key holds the exact clip image on screen, so two frames showing the same image
        // compare equal.
        if (frame.Clip.Length > 0 && _bundle!.ClipReady(frame.Clip)) bmp = _bundle.ClipImages(frame.Clip)[_painter!.ClipIndex(frame)];
        frame.ClipTime = 0; // 클립 안 시각은 키에서 뺀다 — 같은 장이면 같은 키.
        // Position and pixel size are part of the key, so a move or a scale change forces a
        // redraw.
        return (frame, bmp, new Rectangle(_overlayClientPos, _painter?.PixelSize ?? Size.Empty));
    }
    internal int SkippedSameForTest { get; private set; }

    private void Render()
    {
        // Nothing is drawn until PlaceOverlay has set a painter and an overlay.
        if (_painter == null || _overlay == null || _bundle == null) return;
        var def = CurrentDef();
        var frame = PetMotion.At(def, _scene.Kind == PetSceneKind.Simple ? 0 : _scene.Elapsed, PetEvents.KindName(_scene.SaveKind));
        // The key is stored before drawing; after a draw failure StopScene nulls it.
        _lastDrawn = DrawKey(frame);
        try
        {
            var paint = Stopwatch.StartNew();
            _painter.Draw(_overlay.Surface(_painter.PixelSize), def, frame);
            Took("그리기", paint);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OutOfMemoryException or KeyNotFoundException)
        {
            // A draw failure disables the pet for good, like a load failure.
            _loadFailed = true; StopScene("그림 오류"); RefreshIcon(); return;
        }
        var present = Stopwatch.StartNew();
        // Client position becomes screen coordinates at present time.
        _overlay.PresentSurface(_owner.PointToScreen(_overlayClientPos));
        Took("화면에 올리기", present);
        NoteDisplay();
    }

    /// <summary>
    /// Safe to call when nothing plays; it still clears state, the note and any waiting close
    /// action.
    /// </summary>
    public void StopScene(string reason, PetSceneKind? endedKind = null)
    {
        // endedKind supplies the kind when Advance already stopped the scene; otherwise the enum's
        // default value is used.
        var kind = _scene.Playing ? _scene.Kind : endedKind.GetValueOrDefault();
        // Simple scenes stamp the cooldown too, and so does StopScene when the simple timer clears
        // a status note after a save.
        if (kind is PetSceneKind.Save or PetSceneKind.Simple) _lastSaveSceneEnd = NowForTest();
        // After a natural end, frames never reached are counted: a 30-frame clip last shown at
        // index 26 adds 3.
        if (kind == PetSceneKind.Save && reason == "재생 완료" && _lastClipShown >= 0 && _bundle != null)
        {
            var role = (_saveDef ?? _bundle.Manifest.Scenes["save"]).Steps.Select(s => s.Clip).FirstOrDefault(c => c.Length > 0 && _bundle.ClipReady(c));
            if (role != null) { var lost = _bundle.Clip(role).Frames.Length - 1 - _lastClipShown; if (lost > 0) DisplayStatsForTest["클립 장 건너뜀"] = DisplayStatsForTest.GetValueOrDefault("클립 장 건너뜀") + lost; }
        }
        _frameTimer.Stop();
        _simpleTimer.Stop();
        _clock.Reset();
        _scene.Stop(reason);
        _lastDrawn = null;
        HideOverlay();
        // Also clears any status note on the chip.
        if (!string.IsNullOrEmpty(_icon.Text)) _icon.Text = "";
        // Runs last, so close happens after the overlay is hidden.
        RunAfterScene();
    }

    private void HideOverlay()
    {
        if (_overlay is { IsDisposed: false, Visible: true }) _overlay.Hide();
    }

    /// <summary>퇴근 장면 중 마우스나 키를 누르면 장면을 건너뛴다. 메시지는 그대로 흘려보낸다.</summary>
    private sealed class DepartureFilter(Action skip) : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Only the listed message codes trigger the skip; returning false leaves every message
            // to be delivered as usual.
            if (m.Msg is 0x00A1 or 0x00A4 or 0x0100 or 0x0104 or 0x0201 or 0x0204 or 0x0207) skip();
            return false;
        }
    }

    /// <summary>장면을 허용하는 조건: 창이 보이고, 활성이며, 창이 화면 안에 있다.</summary>
    private bool CanShow
    {
        get
        {
            // A hidden, minimized or handle-less owner can never show a scene.
            if (_disposed || _owner.IsDisposed || !_owner.Visible || _owner.WindowState == FormWindowState.Minimized
                || !_owner.IsHandleCreated) return false;
            // Departure is exempt from the active-window test so the farewell can play while the
            // window closes; the test flags override it.
            if (ForceInactiveForTest || (!AssumeActiveForTest && !_departing && Form.ActiveForm != _owner)) return false;
            var rect = _owner.RectangleToScreen(_owner.ClientRectangle);
            // 창이 어느 화면의 일터와도 겹치지 않으면 보이지 않는다.
            return Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect));
        }
    }


    private void OnOwnerDeactivate(object? sender, EventArgs e)
    {
        // Under AssumeActiveForTest, deactivation is ignored unless ForceInactiveForTest is also
        // set.
        if (AssumeActiveForTest && !ForceInactiveForTest) return; // 테스트가 활성으로 가정하면 멈추지 않는다
        if (_menu.Visible) return; // 수달 메뉴가 열려 활성 창이 바뀐 것은 비활성으로 보지 않는다
        // ??= keeps the earliest time across repeated deactivations.
        _deactivatedAt ??= NowForTest();
        StopScene("창 비활성");
    }

    private void OnOwnerResize(object? sender, EventArgs e)
    {
        // 메인 창 크기·최소화가 바뀌면 받침점이 틀어질 수 있으므로 장면을 멈춘다.
        if (_owner.WindowState == FormWindowState.Minimized) { StopScene("최소화"); return; }
        // Other size changes stop only a running scene.
        if (_scene.Playing) StopScene("창 크기 바뀜");
    }

    private void OnOwnerVisibleChanged(object? sender, EventArgs e)
    {
        if (!_owner.Visible) StopScene("창 숨김");
    }

    private void OnOwnerMove(object? sender, EventArgs e)
    {
        if (_scene.Playing) StopScene("창 옮김");
    }

    private void OnOwnerClosing(object? sender, FormClosingEventArgs e)
    {
        // If an earlier handler already cancelled the close, the scene keeps playing.
        if (e.Cancel) return;
        StopScene("창 닫기");
    }

    /// <summary>수달 영역 오른쪽 아래에 그림 자리 하나를 잡는다. 장애물과 겹치면 더 작은 배율로 다시 본다.</summary>
    private bool PlaceOverlay()
    {
        // The DPI factor is read once for all candidate scales.
        var factor = DpiFactor;
        Rectangle? spot = null;
        var swFind = Stopwatch.StartNew();
        // Scales are tried in AutoScales order; the first one that finds a free on-screen spot
        // wins.
        foreach (var baseScale in PetPainter.AutoScales)
        {
            // Cache key, for example base 1.0 times factor 1.5 gives 1.5.
            var effective = baseScale * factor;
            if (!_painters.TryGetValue(effective, out var painter))
            {
                painter = new PetPainter(_bundle!, factor, baseScale);
                _painters[effective] = painter;
            }
            spot = FindSpot(painter.PixelSize);
            // A spot must lie fully inside a working area; otherwise the next scale is tried.
            if (spot is { } candidate && !SpotOnScreen(candidate)) spot = null; // 화면 일터 밖이면 더 작은 배율로
            if (spot != null) { _painter = painter; LastBaseScaleForTest = baseScale; break; }
        }
        Took("자리 찾기", swFind);
        if (spot == null) return false;
        // Position and painter change only on success.
        _overlayClientPos = spot.Value.Location;
        // The overlay is created once and reused, and created again if it was disposed.
        if (_overlay == null || _overlay.IsDisposed)
        {
            _overlay = new PetOverlayWindow { Owner = _owner };
            // Hit testing uses the current painter's pixel test, and is false without a painter.
            _overlay.IsHit = p => _painter?.IsPetPixel(p) ?? false;
            _overlay.MouseUp += (_, e) =>
            {
                // 수달을 직접 누르면 우클릭은 상태줄과 같은 메뉴, 연결 기능이 있으면 좌클릭도 메뉴를 연다. 그 밖의 클릭은 장면을 닫는다.
                if (e.Button == MouseButtons.Right) { ShowMenu(Cursor.Position); return; }
                if (e.Button == MouseButtons.Left && (ProductLinksAction != null || RecognitionLinksAction != null)) { ShowMenu(Cursor.Position); return; }
                StopScene("눌러서 닫음");
            };
        }
        return true;
    }

    /// <summary>고른 그림 자리가 화면 일터 안에 온전히 들어가는지.</summary>
    internal bool SpotOnScreen(Rectangle clientSpot)
    {
        // Requires full containment, unlike CanShow, which accepts an intersection.
        var screenRect = _owner.RectangleToScreen(clientSpot);
        var screens = ScreensForTest ?? Screen.AllScreens.Select(x => x.WorkingArea).ToArray();
        return screens.Any(w => w.Contains(screenRect));
    }

    /// <summary>테스트 전용 ── null이면 Screen.AllScreens(기기 화면)를 쓴다.</summary>
    internal Rectangle[]? ScreensForTest { get; set; }

    /// <summary>오른쪽 아래부터 오른쪽→왼쪽, 아래에서 위로 훑어 겹치지 않는 첫 자리. 수달 영역이 주어지면 그 영역 안으로 한정한다.</summary>
    internal Rectangle? FindSpot(Size size)
    {
        Rectangle area;
        var whole = _owner.ClientRectangle;
        if (_area is { IsDisposed: false, Visible: true })
        {
            // The control's screen rectangle is converted to owner client coordinates.
            area = _owner.RectangleToClient(_area.RectangleToScreen(_area.ClientRectangle));
        }
        else
        {
            area = whole;
        }
        // The lower limit is the strip's top when the strip is the owner's direct child, never
        // below the area's bottom.
        var stripTop = _strip.Visible && _strip.Parent == _owner
            ? Math.Min(area.Bottom, _strip.Top) : area.Bottom;
        // 8 px scaled by DPI, for example 12 px at 1.5.
        var margin = (int)(8 * DpiFactor);
        // Strip top 700, height 180 and margin 8 give a first row at 512.
        var floor = stripTop - size.Height - margin;
        // Null when even one row cannot fit vertically, or the width plus both margins exceeds the
        // area.
        if (floor < area.Top + margin || size.Width + 2 * margin > area.Width) return null;

        // 장애물은 보이는 입력 컨트롤·숫자가 든 라벨·표의 보이는 줄, 그리고 보이는 소유 창이다.
        var obstacles = new List<Rectangle>();
        CollectObstacles(_owner, obstacles);
        // Visible owned windows other than the overlay are obstacles, in client coordinates.
        foreach (var f in _owner.OwnedForms.Where(f => f.Visible && f != _overlay)) obstacles.Add(_owner.RectangleToClient(f.Bounds));
        // Steps are a third of the width and half of the height, at least 20: a 150×180 pet steps
        // 50 and 90.
        var stepX = Math.Max(20, size.Width / 3);
        var stepY = Math.Max(20, size.Height / 2);
        // Bottom row first, each row from right to left; the first clear rectangle is returned.
        for (int y = floor; y >= area.Top + margin; y -= stepY)
        {
            for (int x = area.Right - size.Width - margin; x >= area.Left + margin; x -= stepX)
            {
                var r = new Rectangle(x, y, size.Width, size.Height);
                // 그림 둘레에 4px 여유를 둔다.
                var padded = Rectangle.Inflate(r, 4, 4);
                if (obstacles.Any(o => o.IntersectsWith(padded))) continue;
                return r;
            }
        }
        return null;
    }

    /// <summary>테스트·진단용 — 상태줄 바로 위 띠에서 그림 자리를 막는 컨트롤을 사람이 읽을 글로 돌려준다.</summary>
    internal List<string> BottomObstaclesForTest(int height)
    {
        var list = new List<string>();
        // Same lower limit as FindSpot, except it is not clamped to an area.
        var stripTop = _strip.Visible && _strip.Parent == _owner ? _strip.Top : _owner.ClientRectangle.Bottom;
        // Band of height + 12 px directly above the strip, across the full client width.
        var band = new Rectangle(0, stripTop - height - 12, _owner.ClientSize.Width, height + 12);
        void Walk(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (!c.Visible || c == _strip) continue;
                var cr = _owner.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
                // Grids report edit state and row count; other controls report their text.
                if (c is ButtonBase or TextBoxBase or ComboBox or DateTimePicker or NumericUpDown or ListBox or TrackBar or LinkLabel or DataGridView
                    && cr.IntersectsWith(band)) list.Add($"{c.GetType().Name}:{c.Name}:{(c is DataGridView g ? (g.ReadOnly ? "읽기전용" : "편집") + g.Rows.Count : c.Text)}:{cr}");
                // Grids are not walked into.
                if (c.HasChildren && c is not DataGridView) Walk(c);
            }
        }
        Walk(_owner);
        return list;
    }

    private void CollectObstacles(Control parent, List<Rectangle> into)
    {
        foreach (Control c in parent.Controls)
        {
            // Hidden or zero-size controls are skipped along with their children.
            if (!c.Visible || c.Width <= 0 || c.Height <= 0 || c == _strip) continue;
            if (c is ButtonBase or TextBoxBase or ComboBox or DateTimePicker or NumericUpDown
                or ListBox or TrackBar or LinkLabel or TreeView or ListView or ToolStrip)
            {
                // Input-like controls block their whole rectangle, and their children are not
                // walked.
                into.Add(_owner.RectangleToClient(c.RectangleToScreen(c.ClientRectangle)));
                continue;
            }
            // 라벨은 숫자가 든 것만 피한다.
            if (c is Label lb && lb.Text.Any(char.IsDigit))
            {
                // Labels without digits are left free to overlap.
                into.Add(_owner.RectangleToClient(c.RectangleToScreen(c.ClientRectangle)));
                continue;
            }
            // 표는 머리줄과 보이는 줄 영역만 피한다.
            if (c is DataGridView grid) AddGridRows(grid, into);
            // Children of a grid are walked as well after its rows are added.
            if (c.HasChildren) CollectObstacles(c, into);
        }
    }

    private void AddGridRows(DataGridView grid, List<Rectangle> into)
    {
        // The header band is added even when no rows are displayed.
        if (grid.ColumnHeadersVisible)
            into.Add(_owner.RectangleToClient(grid.RectangleToScreen(new Rectangle(0, 0, grid.Width, grid.ColumnHeadersHeight))));
        // A negative index means no rows are displayed.
        var first = grid.FirstDisplayedScrollingRowIndex;
        if (first < 0) return;
        var visibleRows = grid.DisplayedRowCount(true);
        var bottom = -1;
        // One row past the displayed count covers a partial row, capped at the row count: first 10
        // with 5 displayed checks rows 10 to 15.
        for (int i = first; i < Math.Min(grid.Rows.Count, first + visibleRows + 1); i++)
        {
            var rr = grid.GetRowDisplayRectangle(i, false);
            if (rr.Height > 0) bottom = Math.Max(bottom, rr.Bottom);
        }
        if (bottom > 0)
            into.Add(_owner.RectangleToClient(grid.RectangleToScreen(new Rectangle(0, 0, grid.Width, bottom))));
        var h = grid.Controls.OfType<HScrollBar>().FirstOrDefault(s => s.Visible);
        // A visible horizontal scrollbar child is also an obstacle.
        if (h != null) into.Add(_owner.RectangleToClient(h.RectangleToScreen(h.ClientRectangle)));
    }

    private static ToolStripMenuItem MakePetMenuItem(string text, EventHandler? onClick = null)
    {
        var item = new ToolStripMenuItem(text)
        {
            Padding = new Padding(12, 6, 12, 6),
            Margin = new Padding(0, 1, 0, 1),
            ForeColor = UiTheme.TextPrimary,
        };
        // Items without a handler, such as the submenu parent, only open their dropdown.
        if (onClick != null) item.Click += onClick;
        return item;
    }

    private void BuildMenu()
    {
        var renderer = new PetMenuRenderer();
        _menu.Font = UiHelpers.MenuFont;
        _menu.Renderer = renderer;
        _menu.ShowImageMargin = false;
        _menu.ShowCheckMargin = false;
        _menu.Padding = new Padding(3, 3, 3, 6);

        // 메뉴 머리 — 수달 그림 카드
        if (EnsureBundle()) _menuFallbackImage = PandaTrafficClip.Still(_bundle!, 128);
        var header = _menuHeader = new PandaMenuHeader(_menuFallbackImage);
        _menu.Items.Add(header);
        // On open: match the header width, repaint the chip, restart the menu clock, prewarm now
        // so greet becomes ready, and start animating.
        _menu.Opened += (_, _) =>
        {
            header.SyncToOwnerWidth();
            _icon.Invalidate();
            _menuClock.Restart();
            StartPrewarm(TimeSpan.Zero);
            _menuTimer.Start();
            AnimateMenu();
        };
        _menu.Closed += (_, _) =>
        {
            _menuTimer.Stop(); _menuClock.Stop();
            _icon.Invalidate();
        };
        _menuTimer.Tick += (_, _) => AnimateMenu();

        // 말 명령·관리자 폰 연결 항목은 쓸 수 있을 때만 SyncOptionalMenuItems가 끼워 넣는다.
        _voiceItem = MakePetMenuItem("말로 시키기 안내", (_, _) => Voice?.ShowHelp());
        // Stops any scene before running the owner phone action.
        _ownerItem = MakePetMenuItem("관리자 폰 연결", (_, _) =>
        {
            StopScene("관리자 폰 연결"); OwnerPhoneAction?.Invoke();
        });
        // Shared separator, inserted only together with the optional items.
        _topSep = new ToolStripSeparator { Margin = new Padding(0, 3, 0, 3) };

        // These two items are always present; the Open methods do nothing while the matching
        // action is null.
        _menu.Items.Add(MakePetMenuItem("매출·매입 품목 연결", (_, _) => OpenRecognitionLinks()));
        _menu.Items.Add(MakePetMenuItem("발주 회신 연결", (_, _) => OpenProductLinks()));
        _menu.Items.Add(new ToolStripSeparator { Margin = new Padding(0, 3, 0, 3) });

        // 끄기·간단히 선택지는 하위 메뉴에 둔다.
        var settings = MakePetMenuItem("수달 설정");
        if (settings.DropDown is ToolStripDropDownMenu settingsMenu)
        {
            settingsMenu.Font = UiHelpers.MenuFont;
            settingsMenu.Renderer = renderer;
            settingsMenu.ShowImageMargin = false;
            settingsMenu.ShowCheckMargin = true;
            settingsMenu.Padding = new Padding(3, 4, 3, 5);
        }
        var greet = MakePetMenuItem("수달 인사 보기", (_, _) => Tap());
        greet.Padding = new Padding(8, 5, 12, 5);
        settings.DropDownItems.Add(greet);
        settings.DropDownItems.Add(new ToolStripSeparator { Margin = new Padding(0, 3, 0, 3) });
        // Each mode item carries its mode in Tag, so Opening can check the one that matches the
        // current setting.
        foreach (var (mode, label) in new[] {
                    (PetMode.Full, "전체 움직임"),
                    (PetMode.Simple, "간단히 (그림과 글만)"),
                    (PetMode.Off, "수달 사용 안 함")})
        {
            var item = MakePetMenuItem(label, (_, _) => ChooseMode(mode, RightClickWhere));
            item.Padding = new Padding(8, 5, 12, 5);
            item.Tag = mode;
            settings.DropDownItems.Add(item);
        }
        settings.DropDownItems.Add(new ToolStripSeparator { Margin = new Padding(0, 3, 0, 3) });
        // Disabled hint that shows where the pet can be turned back on.
        var theme = new ToolStripMenuItem("다시 사용: 환경설정 > 화면 테마") { Enabled = false };
        theme.Padding = new Padding(8, 4, 12, 4);
        theme.ForeColor = UiTheme.TextMuted;
        settings.DropDownItems.Add(theme);
        _menu.Items.Add(settings);
        // Rechecks the optional items and the mode checkmarks on every open.
        _menu.Opening += (_, _) =>
        {
            SyncOptionalMenuItems();
            foreach (var item in settings.DropDownItems.OfType<ToolStripMenuItem>())
                item.Checked = item.Tag is PetMode m && m == PetSettings.Mode;
        };
        SyncOptionalMenuItems();
    }

    private void SyncOptionalMenuItems()
    {
        // Does nothing until BuildMenu has created the parts.
        if (_menuHeader == null || _voiceItem == null || _ownerItem == null || _topSep == null) return;
        var voice = Voice is { Available: true };
        var owner = OwnerPhoneAction != null;
        _menuHeader.VoiceAvailable = voice;
        // Wanted order right after the header: voice item, owner item, then the separator if
        // either is present.
        var want = new List<ToolStripItem>(3);
        if (voice) want.Add(_voiceItem);
        if (owner) want.Add(_ownerItem);
        if (want.Count > 0) want.Add(_topSep);
        var actual = new List<ToolStripItem>(3);
        foreach (ToolStripItem item in _menu.Items)
            if (item == _voiceItem || item == _ownerItem || item == _topSep) actual.Add(item);
        // SequenceEqual also compares order, so the menu is rebuilt only when the set or the order
        // differs.
        if (actual.SequenceEqual(want)) return;
        _menu.SuspendLayout();
        try
        {
            foreach (var item in actual) _menu.Items.Remove(item);
            // Inserting at 1 + i keeps the header first, for example header, voice, separator.
            for (int i = 0; i < want.Count; i++) _menu.Items.Insert(1 + i, want[i]);
        }
        finally { _menu.ResumeLayout(true); }
    }

    private void ShowMenu(Point screen)
    {
        SyncOptionalMenuItems();
        // Both rectangles are captured before StopScene hides the overlay.
        var iconBounds = _strip.RectangleToScreen(_icon.Bounds);
        var spotAtShow = _overlay?.Bounds;
        StopScene("메뉴 열기");
        // Picks the anchor: the chip, the pet image, or the cursor point as a last resort.
        if (iconBounds.Contains(screen))
            // 상태줄 아이콘에서 열면 아이콘 자리에 붙여 연다.
            UiHelpers.ShowMenuSmart(_menu, _strip, _icon.Bounds);
        else if (spotAtShow is { } spot && spot.Contains(screen)) // 수달 그림 위를 누르면 그림 자리에 붙여 연다.
            UiHelpers.ShowMenuSmart(_menu, _owner, _owner.RectangleToClient(spot));
        else
            UiHelpers.ShowMenuSmart(_menu, screen);
    }

    private void OpenProductLinks()
    {
        // Ignored while either link action is already running, when unset, or after the owner is
        // disposed.
        if (_openingProductLinks || ProductLinksAction == null || _owner.IsDisposed) return;
        _openingProductLinks = true;
        StopScene("품목 매칭 열기");
        // The flag resets even if the action throws.
        try { ProductLinksAction(); }
        finally { _openingProductLinks = false; }
    }

    /// <summary>매출·매입 품목 연결 화면을 연다.</summary>
    private void OpenRecognitionLinks()
    {
        if (_openingProductLinks || RecognitionLinksAction == null || _owner.IsDisposed) return;
        _openingProductLinks = true;
        StopScene("품목 연결 열기");
        try { RecognitionLinksAction(); }
        finally { _openingProductLinks = false; }
    }

    private void AnimateMenu()
    {
        // Stops itself once the menu closes, the stage is disposed, or the mode turns Off.
        if (_disposed || !_menu.Visible || Mode == PetMode.Off) { _menuTimer.Stop(); return; }
        // greet 클립이 예열로 준비되기 전에는 머리 그림을 바꾸지 않는다 — 메뉴에서 동기로 풀면 멈춘다.
        if (_bundle == null || !_bundle.ClipReady("greet")) return;
        try
        {
            // The clip wrapper is built on the first tick after greet is ready and reused
            // afterwards.
            _trafficClip ??= new (_bundle.Clip("greet"), _bundle.ClipImages("greet"),
                128, PandaTrafficClip.IsPanda(_bundle));
            // At 12 fps with 10 frames, 1.5 s gives 18 % 10 = 8; simple mode always uses frame 0.
            var index = Mode == PetMode.Simple ? 0
                : (int)(_menuClock.Elapsed.TotalSeconds * _trafficClip.Fps) % _trafficClip.Count;
            MenuAnimationFrameForTest = index;
            if (_menuHeader != null) _menuHeader.Frame = _trafficClip.Frame(index);
            if (Mode == PetMode.Simple) _menuTimer.Stop(); // 간단히 모드에서는 움직임을 멈추고 첫 장만 보인다.
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OutOfMemoryException)
        {
            _menuTimer.Stop();
        }
    }

    /// <summary>테스트 전용 — 우클릭 메뉴를 그리지 않고 같은 경로만 탄다.</summary>
    internal void ChooseModeForTest(PetMode mode) => ChooseMode(mode, RightClickWhere);
    internal ContextMenuStrip MenuForTest => _menu;

    private void ChooseMode(PetMode mode, string @where)
    {
        PetSettings.SetMode(mode, @where);
        // A toast is shown only when turning off while the owner is visible.
        if (mode == PetMode.Off && !_owner.IsDisposed && _owner.Visible)
            UiHelpers.ShowToast(_owner, "수달을 껐어요. 환경설정 > 화면 테마에서 다시 켤 수 있어요.", null, 8000);
        // 설정 변경 이벤트가 즉시 상태줄·장면을 갱신한다.
    }

    private void OnSettingsChanged()
    {
        if (_disposed || _owner.IsDisposed) return;
        // Reposts itself to the UI thread when raised from another thread.
        if (_owner.InvokeRequired) { _owner.BeginInvoke(OnSettingsChanged); return; }
        StopScene("설정 바뀜");
        // A save deferred under the old settings is dropped.
        _pending = null;
        RefreshIcon();
    }

    public void Dispose()
    {
        // Guarded by the flag, so repeated calls, including the one from the owner's Disposed
        // event, do nothing.
        if (_disposed) return;
        _disposed = true;
        // Timers are stopped before the resources their ticks use are released.
        _menuTimer.Stop(); _menuTimer.Dispose();
        _holdTimer.Stop(); _holdTimer.Dispose();
        PetEvents.Saved -= OnSaved;
        PetEvents.Moment -= OnMoment;
        _arrivalTimer?.Dispose();
        // Removes the departure filter if a farewell is still running.
        if (_departureFilter is { } pending) Application.RemoveMessageFilter(pending);
        PetSettings.Changed -= OnSettingsChanged;
        _frameTimer.Stop();
        _simpleTimer.Stop();
        _frameTimer.Dispose();
        _simpleTimer.Dispose();
        _overlay?.Dispose();
        foreach (var p in _painters.Values) p.Dispose();
        _painters.Clear();
        _bundle?.Dispose();
        _menu.Dispose();
        // Optional items may be out of the menu's collection, so they are disposed separately.
        if (_voiceItem != null && !_voiceItem.IsDisposed) _voiceItem.Dispose();
        if (_ownerItem != null && !_ownerItem.IsDisposed) _ownerItem.Dispose();
        if (_topSep != null && !_topSep.IsDisposed) _topSep.Dispose();
        _trafficClip?.Dispose();
        _menuFallbackImage?.Dispose();
        _icon.Image?.Dispose();
    }
}
