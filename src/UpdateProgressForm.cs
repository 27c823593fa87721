/*
 * Shows a dialog with no close box while an update downloads. The bar runs as a marquee until
 * SetProgress gets a positive total, and then shows whole percent. The top label is rebuilt on
 * every call by UpdateService.ProgressText from the bytes received, the total and a smoothed
 * speed. SetNote changes the lower line and restarts the speed sampling, which is timed by one
 * stopwatch started at construction.
 */
namespace JalvaTec;

using System.Diagnostics;

/// <summary>업데이트 다운로드 진행률 창(마퀴막대+진행문구).</summary>
internal sealed class UpdateProgressForm : FitDialogForm
{
    private readonly ProgressBar _bar;
    private readonly Label _label;
    private readonly Label _note;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Bytes and stopwatch seconds at the last speed sample, and the smoothed bytes-per-second.
    /// Only SetNote and SetProgress change them.
    /// </summary>
    private long _lastBytes;
    private double _lastSec;
    private double _speed;

    public UpdateProgressForm()
    {
        Text = "업데이트 다운로드";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ControlBox = false;
        ClientSize = new Size(420, 118);
        Font = new Font("맑은 고딕", 9.5f);
        _label = new StandardIconLabel { Location = new Point(16, 14), AutoSize = true, Text = "새 버전을 받고 있습니다..." };
        _bar = new ProgressBar { Location = new Point(16, 44), Size = new Size(388, 22), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        _note = new StandardIconLabel { Location = new Point(16, 76), AutoSize = true, ForeColor = UiTheme.TextMuted, Text = "" };
        Controls.Add(_label);
        Controls.Add(_bar);
        Controls.Add(_note);
    }

    /// <summary>단계가 바뀌면 문구를 바꾸고 속도 측정을 처음부터 다시 잰다.</summary>
    public void SetNote(string note)
    {
        _note.Text = note;
        _lastBytes = 0;
        _lastSec = _clock.Elapsed.TotalSeconds;
        _speed = 0;
    }

    /// <remarks>0.5초쯤마다 한 번씩, 직전 구간의 평균 속도를 이전 값과 0.6:0.4로 섞어 문구에 싣는다.
    /// 바이트가 뒤로 가면 측정을 다시 시작한다 → 파일이 바뀌어 처음부터 받을 때도 무해하다.</remarks>
    public void SetProgress(long got, long total)
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (got < _lastBytes) _lastBytes = 0;
        if (now - _lastSec >= 0.5)
        {
            // Rate over the interval just ended. For example, going from 0 bytes at 0 s to
            // 1,000,000 bytes at 0.5 s gives 2,000,000 B/s.
            var raw = (got - _lastBytes) / (now - _lastSec);
            // Right after a reset the raw rate is taken as is. After that, a previous 1,000,000
            // blended with a raw 2,000,000 gives 1,400,000.
            _speed = _speed <= 0 ? raw : _speed * 0.6 + raw * 0.4;
            _lastBytes = got;
            _lastSec = now;
        }
        if (total > 0)
        {
            if (_bar.Style != ProgressBarStyle.Continuous) { _bar.Style = ProgressBarStyle.Continuous; _bar.Maximum = 100; }
            // Integer percent, capped at 100 in case got exceeds total. For example, 150 of 400
            // bytes gives 37.
            _bar.Value = (int)Math.Min(100, got * 100 / total);
        }
        _label.Text = UpdateService.ProgressText(got, total, _speed);
    }
}
