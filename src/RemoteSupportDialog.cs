/*
 * Runs the customer's remote support flow through three pieces: a modal dialog that moves through
 * stages, a top-most banner shown while a session exists, and a menu page that opens the dialog.
 * The dialog redraws one flow panel at each stage. BeginAsync checks availability, an unfinished
 * current session, a blocking reason and the saved consent setting, then fetches agents;
 * StartAsync starts a session for the chosen agent and hands it to the banner. Both the cancel
 * button and form closing cancel the same CancellationTokenSource. The banner keeps one live
 * instance in a static field, polls the session every 20 seconds and closes when the session
 * raises Finished.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ui = JalvaTec.UiHelpers;

namespace JalvaTec
{
    /// <summary>원격지원 — 고객이 누르는 창. 처음이면 도구를 준비하고, 두 번째부터는 바로 상담원 목록을 보여준다.</summary>
    internal sealed class RemoteSupportDialog : FitDialogForm
    {
        private readonly AppDb _db;
        /// <summary>
        /// Created fresh for each start attempt in StartAsync and null before the first one, so
        /// every cancel call uses the null-conditional form.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>고객 창에서 연다.</summary>
        public static void Open(IWin32Window owner, AppDb db)
        {
            // The using disposes the dialog once the modal ShowDialog call returns.
            using var d = new RemoteSupportDialog(db);
            d.ShowDialog(owner);
        }

        public RemoteSupportDialog(AppDb db)
        {
            _db = db;
            Text = "원격지원";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 480);
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            BackColor = Color.White;
            Font = UiHelpers.BaseFont;
            Controls.Add(_body);
            // Closing cancels a pending start; StartAsync then lands in its
            // OperationCanceledException handler, which checks IsDisposed before drawing anything.
            FormClosing += (_, _) => _cts?.Cancel();
            // The first stage is drawn only after the window is on screen, so the agent fetch
            // never blocks the dialog from opening.
            Shown += async (_, _) => await BeginAsync();
        }

        /// <summary>본문은 단계가 바뀔 때마다 지우고 다시 그린다.</summary>
        private readonly FlowLayoutPanel _body = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(20)
        };

        /// <summary>줄 하나 — 안내나 오류 문장.</summary>
        private Label Say(string text, bool big = false, Color? color = null)
        {
            // Each call appends to _body, so the order of Say and AddButton calls is the
            // top-to-bottom order on screen. MaximumSize with height 0 wraps text at 500 pixels
            // while the height grows freely.
            var l = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                Font = big ? new Font("맑은 고딕", 13f, FontStyle.Bold) : new Font("맑은 고딕", 11f),
                ForeColor = color ?? UiTheme.TitleColor,
                // 빈 줄을 따로 넣지 않고 줄 사이로 벌린다.
                Margin = new Padding(0, 0, 0, 12)
            };
            _body.Controls.Add(l);
            return l;
        }

        /// <summary>누르면 다음으로 넘어가는 단추.</summary>
        private Button AddButton(string text, EventHandler onClick, bool primary = true)
        {
            var b = primary ? Ui.PrimaryButton(text) : Ui.SoftButton(text);
            b.AutoSize = false;
            // The fixed 500 pixel width matches the label wrap width, so buttons and text line up
            // in the panel.
            b.Size = new Size(500, 52);
            b.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
            b.Margin = new Padding(0, 0, 0, 10);
            b.Click += onClick;
            _body.Controls.Add(b);
            return b;
        }

        /// <summary>버튼과 안내 글자를 모두 치우고 새로 시작한다.</summary>
        private void Reset()
        {
            // Every stage starts here, so buttons from the previous stage and their click handlers
            // no longer appear.
            _body.Controls.Clear();
        }

        /// <summary>
        /// The single entry point for the flow: Shown, consent, a cancelled start and "retry" all
        /// call it, so each check reruns from the top every time.
        /// </summary>
        private async Task BeginAsync()
        {
            Reset();

            // 원격지원을 쓸 수 없으면 전화로 안내한다.
            if (!RemoteSupport.Available(_db))
            {
                Say("원격지원은 준비 중입니다.", big: true);
                Say("지금은 전화로 연락 주시면 도와드리겠습니다.");
                AddButton("닫기", (_, _) => Close(), primary: false);
                return;
            }

            // 이미 원격지원 중이면 하나를 더 띄우지 않는다.
            var running = RemoteSupport.Current;
            // A session that is still stored in Current but has Ended counts as no session, and a
            // new one may be started.
            if (running is not null && !running.Ended)
            {
                Say("원격지원 중입니다.", big: true);
                Say(running.AgentName + " 상담원과 연결되어 있거나 연결을 기다리고 있습니다.");
                // Ends with tellServer true so the server learns of it, then closes the dialog.
                AddButton("원격지원 종료", (_, _) => { running.End("고객이 종료함", tellServer: true); Close(); });
                AddButton("닫기", (_, _) => Close(), primary: false);
                return;
            }

            // 지금 원격지원을 시작할 수 없는 이유 — 준비물보다 먼저 확인한다.
            var blocker = RemoteSupport.CurrentBlocker();
            // An empty string means nothing blocks; any text is shown as the reason.
            if (blocker.Length > 0)
            {
                Say("원격지원을 시작할 수 없습니다.", big: true);
                Say(blocker);
                AddButton("닫기", (_, _) => Close(), primary: false);
                return;
            }

            // Only the stored value "1" skips this stage; the empty default or any other value
            // shows the consent text.
            if (_db.GetSetting("remote.consent", "") != "1")
            {
                Say("원격지원 도구를 준비합니다", big: true);
                Say($"처음 한 번만 원격지원 도구(약 {24}MB)를 받습니다. 설치하지 않고, 컴퓨터를 켤 때 저절로 켜지지도 않습니다.");
                Say("상담원이 연결하면 화면에 [허락] 창이 뜹니다. 사장님이 [허락]을 눌러야만 상담원이 화면을 볼 수 있습니다.");
                Say("원격지원을 종료하면 도구도 함께 닫힙니다.");
                // After saving consent, BeginAsync reruns every earlier check before reaching the
                // agent list.
                AddButton("준비하고 계속", async (_, _) => { _db.SaveSetting("remote.consent", "1"); await BeginAsync(); });
                AddButton("취소", (_, _) => Close(), primary: false);
                return;
            }

            Say("지원받을 상담원을 선택하세요", big: true);
            var wait = Say("상담원 목록을 불러오는 중…", color: UiTheme.TextSecondary);

            List<RemoteSupport.Agent> agents;
            // Only these three exception types turn into a message in the dialog; any other type
            // propagates out of the Shown handler.
            try { agents = await RemoteSupport.GetAgentsAsync(_db); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
            {
                wait.Text = "상담원 목록을 받지 못했습니다: " + ex.Message + "\n전화로 연락 주세요.";
                AddButton("닫기", (_, _) => Close(), primary: false);
                return;
            }
            // The dialog may have been closed while the list was loading; nothing is drawn on a
            // disposed form.
            if (IsDisposed) return;

            if (agents.Count == 0)
            {
                wait.Text = "지금 받을 수 있는 상담원이 없습니다. 전화로 연락 주세요.";
                AddButton("닫기", (_, _) => Close(), primary: false);
                return;
            }

            // The loading label is removed only on success; on error or an empty list it is reused
            // for the message.
            _body.Controls.Remove(wait);
            foreach (var a in agents)
            {
                // Busy agents still get a button; the busy flag changes only the label. Each
                // lambda captures its own loop variable, so every button starts its own agent.
                AddButton($"{a.No}번 {a.Name} · {(a.Busy ? "다른 분 지원 중" : "대기 중")}", async (_, _) => await StartAsync(a));
            }
            AddButton("취소", (_, _) => Close(), primary: false);
        }

        private async Task StartAsync(RemoteSupport.Agent agent)
        {
            Reset();

            Say($"{agent.No}번 {agent.Name} 상담원에게 연결합니다", big: true);
            var status = Say("준비 중…", color: UiTheme.TextSecondary);
            // Created before _cts is assigned; clicking it cancels the token that is passed to
            // RemoteSupport.StartAsync.
            var cancel = AddButton("취소", (_, _) => _cts?.Cancel(), primary: false);
            // Replaces any earlier source, so only the current attempt can be cancelled.
            _cts = new CancellationTokenSource();
            try
            {
                // Progress created on the UI thread posts reports back to that thread; the
                // IsDisposed check drops reports that arrive after the dialog has closed.
                var progress = new Progress<string>(s => { if (!status.IsDisposed) status.Text = s; });
                RemoteSupport.Session session;
                try
                {
                    session = await RemoteSupport.StartAsync(_db, agent, progress, _cts.Token);
                    // The banner is shown before the IsDisposed check, so a started session gets
                    // its banner even if the dialog closed meanwhile.
                    RemoteSupportBanner.Show(_db, session);
                    if (IsDisposed) return;
                    Reset();
                    Say("상담원에게 연결 요청을 보냈습니다.", big: true);
                    Say("상담원이 연결하면 화면에 [허락] 창이 뜹니다. [허락]을 눌러 주세요.");
                    Say("원격지원을 끝내려면 화면 위 띠의 [원격지원 끝내기]를 누르세요.", color: UiTheme.TextSecondary);
                    AddButton("확인", (_, _) => Close());
                }
                catch (OperationCanceledException) { if (!IsDisposed) await BeginAsync(); }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                    or IOException or UnauthorizedAccessException or ArgumentException
                    or System.ComponentModel.Win32Exception)
                {
                    // Errors of the listed kinds show their message with a retry that goes back to
                    // BeginAsync. A cancel, including a TaskCanceledException, is caught by the
                    // earlier handler and returns straight to the first stage.
                    if (IsDisposed) return;
                    Reset();
                    Say("원격지원을 시작하지 못했습니다.", big: true);
                    Say(ex.Message);
                    AddButton("다시 시도", async (_, _) => await BeginAsync());
                    AddButton("닫기", (_, _) => Close(), primary: false);
                }
            }
            finally
            {
                // 창이 닫히는 동안이면 취소 단추는 이미 사라졌을 수 있다.
                cancel.Enabled = false;
            }
        }
    }

    /// <summary>원격지원 중 화면 맨 위에 뜨는 띠 — 끝내기는 고객만 할 수 있다.</summary>
    internal sealed class RemoteSupportBanner : Form
    {
        /// <summary>
        /// Holds the one visible banner. Show closes the previous banner first; that banner's
        /// FormClosed clears this field only while it still points at itself, so a newer banner is
        /// never forgotten.
        /// </summary>
        private static RemoteSupportBanner? _shown;
        private readonly AppDb _db;
        private readonly RemoteSupport.Session _session;
        /// <summary>
        /// Keeps a slow poll and the next timer tick from overlapping.
        /// </summary>
        private bool _polling;

        public static void Show(AppDb db, RemoteSupport.Session session)
        {
            _shown?.Close();                  // 한 번에 하나만
            _shown = new RemoteSupportBanner(db, session);
            _shown.Show();
        }

        private readonly Label _text = new()
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            Padding = new Padding(12, 0, 0, 0)
        };

        /// <summary>
        /// A WinForms timer ticks on the UI thread every 20 seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 20_000 };

        private RemoteSupportBanner(AppDb db, RemoteSupport.Session session)
        {
            _db = db;
            _session = session;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;                   // 다른 창이 앞에 와도 항상 보인다
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(180, 83, 9);

            // Falls back to a fixed 1280x800 area when there is no primary screen.
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            Size = new Size(560, 44);
            // Centred along the top edge of the working area; for example, a 1920 wide area at
            // left 0 puts the banner at x = (1920 - 560) / 2 = 680.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top);

            var stop = new Button
            {
                Text = "원격지원 종료",
                Dock = DockStyle.Right,
                Width = 150,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(180, 83, 9),
                Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold)
            };
            // The button only ends the session and does not close the banner itself; the banner
            // closes in OnFinished, on the session's Finished event.
            stop.Click += (_, _) => _session.End("고객이 종료함", tellServer: true);

            Controls.Add(_text);
            Controls.Add(stop);
            UpdateText();

            // Unsubscribed again in FormClosed, so a closed banner no longer receives Finished.
            _session.Finished += OnFinished;
            _timer.Tick += async (_, _) => await PollAsync();
            _timer.Start();
            FormClosed += (_, _) => { _timer.Dispose(); _session.Finished -= OnFinished; if (ReferenceEquals(_shown, this)) _shown = null; };
        }

        private void UpdateText()
        {
            // Only the exact state "connected" shows the agent's name; any other state shows the
            // waiting text.
            _text.Text = _session.State == "connected"
                ? $"🛟 원격지원 중 — {_session.AgentName} 상담원"
                : "🛟 원격지원 — 상담원 연결을 기다리는 중";
        }

        private void OnFinished(string reason)
        {
            if (IsDisposed) return;
            // Finished may be raised off the UI thread, so the call is marshalled back. The
            // disposed check comes first because a disposed form cannot invoke.
            if (InvokeRequired) { BeginInvoke(new Action(() => OnFinished(reason))); return; }
            Close();
        }

        private async Task PollAsync()
        {
            // Skips the tick while a previous poll is still running or once the session has ended.
            if (_polling || _session.Ended) return;
            _polling = true;
            try
            {
                // 도구가 닫힌 경우 — 여기서 서버에 끝을 알린다
                if (_session.ProcessExited) { _session.End("원격지원 도구가 닫힘", tellServer: true); return; }

                // An exited tool ends the session and tells the server before any network poll. A
                // finished state from the server ends it locally without telling the server.
                // Failures of the caught kinds are ignored, and finally resets _polling so the
                // next tick tries again.
                var state = await RemoteSupport.PollAsync(_db, _session);
                if (RemoteSupport.IsFinished(state)) { _session.End("상담원이 종료함", tellServer: false); return; }
                _session.State = state;
                UpdateText();
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException)
            {
                // 한 번 실패해도 다음 20초에 다시 본다.
            }
            finally { _polling = false; }
        }
    }

    /// <summary>원격지원 메뉴 화면 — 요청 단추만 있는 빈 화면.</summary>
    internal sealed class RemoteSupportLauncherPage : UserControl
    {
        public RemoteSupportLauncherPage(AppDb db)
        {
            BackColor = UiTheme.PanelBg;
            Padding = new Padding(24);

            var wrap = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            wrap.Controls.Add(Ui.Title("원격지원"));
            wrap.Controls.Add(new Label
            {
                Text = "상담원을 선택하면 원격지원 요청이 갑니다. 상담원이 연결하면 화면에 [허락] 창이 뜨고, [허락]을 눌러야만 연결됩니다.",
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Font = new Font("맑은 고딕", 11f),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 10, 0, 16)
            });
            // 빈 화면에 단추가 외로이 떠 있지 않도록 크게 만든다.
            var go = UiHelpers.PrimaryButton("🛟 원격지원 요청하기");
            go.AutoSize = false;
            go.Size = new Size(320, 56);
            go.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
            // Uses the page's containing form as the owner, or the page itself when it is not yet
            // placed on a form.
            go.Click += (_, _) => RemoteSupportDialog.Open((IWin32Window?)FindForm() ?? this, db);
            wrap.Controls.Add(go);
            Controls.Add(wrap);
        }
    }
}
