/*
 * Builds one activity-log line for a third-party import. It lists the added counts per entity
 * joined with " · ", adds totals of existing, suspected-duplicate and error rows, then appends
 * notes for cancellation and failure.
 */
using System.Linq;

namespace JalvaTec;

/// <summary>
/// Human-readable wording for activity-log entries.
/// </summary>
internal static class ActivityLogText
{
    /// <summary>타사 가져오기 한 줄.</summary>
    public static string LegacyImport(string sourceName, LegacyResult result)
    {
        var added = result.ByEntity.Where(x => x.Value.Added > 0).Select(x => $"{LegacyEntityInfo.Label(x.Key)} {x.Value.Added:N0}").ToList();
        int duplicate = result.ByEntity.Values.Sum(x => x.Duplicate);
        int suspect = result.ByEntity.Values.Sum(x => x.Suspect);
        int errors = result.ByEntity.Values.Sum(x => x.Error);
        // Entities with nothing added are dropped from the list. Suspected duplicates appear only
        // when nonzero, while the existing and error totals are always shown.
        string text = $"타사 가져오기({sourceName}): " + (added.Count > 0 ? string.Join(" · ", added) + " 새로" : "새로 들어온 것 없음") + $" · 이미 있음 {duplicate:N0}" + (suspect > 0 ? $" · 중복 의심 {suspect:N0}" : "") + $" · 오류 {errors:N0}";
        if (result.Canceled)
        {
            text += " — 중간에 취소함";
        }
        if (result.Failed)
        {
            text += " — 중단: " + result.FailureReason;
        }
        return text;
    }
}
