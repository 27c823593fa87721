/*
 * Builds the mail center's screen snapshot from one JSON object: From reads the root's flags,
 * address and note, and maps each element of the senders, held and log arrays into its record.
 * Every field is read through Str, Flag, Num or Time. A missing or mistyped property therefore
 * becomes an empty string, false, 0 or the Unix epoch instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalvaTec;

// 메일 센터 전체 상태.
internal sealed record MailState(
    bool Ready,                          // 메일 센터 준비 여부
    bool On,                             // 수신 진행 중 여부
    string Address,                      // 이 프로그램이 받는 주소 (예: me+BaroJangbu@example.com)
    List<MailSender> Senders,            // 보낸 이 목록
    List<MailHeld> Held,                 // 보류 중인 메일들
    List<MailLog> Log,                   // 메일 수신 로그
    string Note)                         // 화면에 보여줄 부가 메모
{
    // JSON → C# 레코드 변환. 시각은 유닉스 초 → 로컬 시각.
    public static MailState From(JsonElement r)
    {
        // A missing key or a non-array value gives an empty sequence, so each list comes out empty
        // rather than null.
        static IEnumerable<JsonElement> A(JsonElement e, string n) =>
            e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
        // A sender whose last is 0 or absent gets null instead of the epoch. The counts n and
        // files are truncated from double, so 2.9 becomes 2. Held and log entries without at get
        // the epoch in local time.
        return new MailState(
            Ready: Flag(r, "ready"),
            On: Flag(r, "on"),
            Address: Str(r, "address"),
            Senders: A(r, "senders").Select(x => new MailSender(
                Str(x, "addr"),
                Num(x, "last") > 0 ? Time(x, "last") : null,
                (int)Num(x, "n"))).ToList(),
            Held: A(r, "held").Select(x => new MailHeld(
                Str(x, "id"), Time(x, "at"), Str(x, "sender"),
                Flag(x, "verified"), Str(x, "subject"),
                (int)Num(x, "files"))).ToList(),
            Log: A(r, "log").Select(x => new MailLog(
                Time(x, "at"), Str(x, "sender"), Str(x, "result"))).ToList(),
            Note: Str(r, "note"));
    }

    // 문자열 값 — 없거나 문자열이 아니면 빈 문자열.
    internal static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    // 참/거짓 값 — true 일 때만 참.
    internal static bool Flag(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    // 숫자 값 — 없거나 숫자가 아니면 0.
    internal static double Num(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : 0d;

    // 유닉스 초 → 로컬 시각.
    internal static DateTime Time(JsonElement e, string n) =>
        DateTimeOffset.FromUnixTimeSeconds((long)Num(e, n)).LocalDateTime;
}
