using System;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 게시판 자동 공유의 상태.
/// </summary>
sealed class BoardShareState
{
    /// <summary>보드 반영 확인 중 — 다시 넣지 않고 기다린다.</summary>
    public bool Busy;
    public string SentFp = "", PendingFp = "";           // 보낸 모양 / 보낸 뒤 봐 온 모양
    /// <summary>
    /// MinValue means nothing has been sent yet.
    /// </summary>
    public DateTime SentAt = DateTime.MinValue;
    public DateTime FirstChange = DateTime.MinValue, LastChange = DateTime.MinValue;
    public DateTime RetryAfter = DateTime.MinValue;      // 실패 시 재시도 허용 시각
    /// <summary>
    /// -1 is kept apart from 0, which is a known count of no phones.
    /// </summary>
    public int Phones = -1;          // 보드에 몇 대 붙었나(-1 = 아직 모름)
}
