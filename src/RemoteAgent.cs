using System;

namespace JalvaTec;

/// <summary>
/// One row in the RemoteAgent table — a known remote computer,
/// identified by its slot number, with a configurable name and remote id.
/// </summary>
internal sealed record RemoteAgent(
    int SlotNo,
    string Name,
    string RemoteId,
    string Status,
    DateTime UpdatedAt);
