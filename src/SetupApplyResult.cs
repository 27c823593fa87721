/*
 * Carries the outcome of applying the setup wizard; callers fill the properties, and Text builds
 * the shown message, adding Error only on failure, each entry of Lines as a bullet, and the backup
 * folder only when BackupDir is not empty.
 */
using System.Linq;

namespace JalvaTec;

/// <summary>마법사 완료 시 적용한 결과.</summary>
internal sealed class SetupApplyResult
{
    public bool Ok { get; set; }
    public bool OpenLanSetup { get; set; }

    /// <summary>화면에 보여 줄 결과 문구.</summary>
    public string Text =>
        (Ok ? "적용을 마쳤습니다.\n\n" : "적용하지 못했습니다.\n\n" + Error + "\n\n")
        + string.Join("\n", Lines.Select(l => "· " + l))
        + (BackupDir.Length > 0 ? "\n\n적용 전 백업: " + BackupDir : "");

    public string KitId { get; set; } = "";
    public string Store { get; set; } = "";
    public string AppliedAt { get; set; } = "";
    public string PcName { get; set; } = Environment.MachineName;
    public string Version { get; set; } = "1.37.0";
    public string BackupDir { get; set; } = "";
    public List<string> Lines { get; set; } = new();
    public string Error { get; set; } = "";
}
