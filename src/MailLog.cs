namespace JalvaTec;

// 메일 수신 로그 한 줄 — 보낸이·시각·결과.
internal sealed record MailLog(
    System.DateTime At,
    string Sender,
    string Result);
