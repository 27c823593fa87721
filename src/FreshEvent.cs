/*
 * Immutable event record with a sequence number, day, optional Pid and Partner, JSON line text and
 * a Cancelled flag; callers may omit Warn.
 */
using System;

namespace JalvaTec;

internal sealed record FreshEvent(string Id, long Seq, DateTime Day, string Kind,
                                  string? Pid, string? Partner, string RetMode,
                                  string LinesJson, bool Cancelled, DateTime At,
                                  string Warn = "");
