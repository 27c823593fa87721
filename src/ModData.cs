/*
 * Immutable records hold a plan of rows, each row's save outcome, and a result with a backup
 * string.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec;

internal sealed record DocWorkPlan(string CompanyBiz, List<DocWorkRow> Rows);

/// <summary>
/// Error defaults to empty when omitted.
/// </summary>
internal sealed record DocWorkSaved(int Line, string Action, long DocId, long LotId, bool Existing, string Error = "");

internal sealed record DocWorkResult(string Backup, List<DocWorkSaved> Rows, bool Preview = false);
