/*
 * Starts a background read of the inbox groups for a supplier code and day, then hands the list
 * back to the UI thread, where the banner is filled only if the request token still matches. Read
 * failures collapse to an empty list, so the banner is simply left as it was.
 */
using System.Linq;
using Microsoft.Data.SqlClient;

namespace JalvaTec;

#nullable disable

// 🔥 포스(PDA) 수신리스트에 이 매입처 줄이 와 있으면 알림 띠로 보여 준다 — AutoPurchasePage 의 일부.
//    수신리스트 읽기는 DB 에 손대지 않는다. 늦게 온 이전 결과(표시 토큰이 바뀐 뒤)는 버린다.

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    private enum IssueKind
    {
        Unlinked,
        Fuzzy,
        QtyZero,
        PriceZero,
        MathError,
        PriceJump,
        LowConfidence,
        BadBarcode,
        UnitDiff,
    }

    internal enum ScanView
    {
        Both,
        Photo,
        Table,
    }

    // 수신리스트는 뒤에서 읽고, 화면에는 UI 스레드로 돌아와 띄운다.
    void ShowPdaResult(int token, long code, int day)
    {
        void Show(List<PdaGroup> groups)
        {
            // An empty list never hides a banner that is already showing; it only skips the
            // update.
            if (token != _pdaToken || IsDisposed || groups.Count == 0) return;
            // Total lines across all groups, e.g. groups of 3 and 2 rows give 5.
            int lineCount = groups.Sum(g => g.Rows.Count);
            string times = string.Join(", ", groups.Select(g => g.TimeText));
            _pdaText.Text = $"📟 포스 수신리스트에 이 매입처 PDA 줄 {lineCount}개({times})가 와 있습니다 — 명세서와 맞춰 보세요.";
            _pdaBanner.Visible = true;
        }

        Task.Run(() =>
        {
            try
            {
                return PosPdaInbox.ReadGroups(_db, code, day);
            }
            catch (SqlException ex)
            {
                PosLink.DescribeForSend(ex);
                return new List<PdaGroup>();
            }
            catch (InvalidOperationException)
            {
                return new List<PdaGroup>();
            }
        }).ContinueWith(t =>
        {
            // The continuation runs on a pool thread, and BeginInvoke needs a live window handle,
            // so both are checked before posting back.
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(() => Show(t.Result)));
        });
    }
}
