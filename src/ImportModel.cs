using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

/// <summary>선택한 파일·폴더 한 줄 — 사장님이 그대로 고칠 수 있는 자리.</summary>
internal sealed class ImportCandidate
{
    /// <summary>선택한 폴더 기준 상대 경로.</summary>
    public required string RelPath { get; init; }
    /// <summary>업무 종류. "" = 미지정.</summary>
    public string Folder { get; set; } = "";
    public string Title { get; set; } = "";
    public string Date { get; set; } = "";
    public string Person { get; set; } = "";
    /// <summary>같은 서류의 버전 수.</summary>
    public int Versions { get; set; } = 1;
    /// <summary>묶음에 담긴 원본 파일들.</summary>
    public IReadOnlyList<string> SourcePaths { get; init; } = System.Array.Empty<string>();
    public required string Path { get; init; }
    public required string Hash { get; init; }
    public required DocGuess Guess { get; init; }
    public System.DateTime Written { get; init; }
    /// <summary>
    /// Rows start checked, so each is imported unless unchecked.
    /// </summary>
    public bool Import { get; set; } = true;               // 체크 = 들여온다
    public int SkippedCopies { get; set; }
    public bool AlreadyStored { get; set; }
    /// <summary>
    /// Versions defaults to 1, so only a second version sets this.
    /// </summary>
    public bool OtherVersion => Versions > 1;             // 같은 서류 다른 버전
    /// <summary>
    /// AlreadyStored replaces the other notes. Empty parts are dropped before joining, so a single
    /// note shows without a separator and no notes give an empty string.
    /// </summary>
    public string NoteText => AlreadyStored
        ? "이미 서류함에 있음 — 넣지 않음"
        : string.Join(" · ",
            new[] { SkippedCopies > 0 ? $"같은 파일 {SkippedCopies}개 건너뜀" : "",
                    OtherVersion ? $"같은 서류 다른 버전 {Versions}개" : "" }.Where(s => s.Length > 0));
}

internal sealed record ImportPlan(
    List<ImportCandidate> Rows, int Files, int Duplicates, int Unsupported);
