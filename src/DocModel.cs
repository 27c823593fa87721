using System.Collections.Generic;

namespace JalvaTec;

/// <summary>
/// One folder of the document archive. As a positional record, equality compares all six fields,
/// Sort and Builtin included.
/// </summary>
internal sealed record DocFolder(
    string Key, string Name, string Icon, string Color, int Sort, bool Builtin);

/// <summary>파일명을 가볍게 읽어 낸 추정값 — 가져오기 화면에 띄우고 사장님이 고칠 수 있다.</summary>
internal sealed record DocGuess(
    string Category, string Title, string Date, string Person, int Year, string BaseName);

/// <summary>필수 서류 칸 하나 — 묶음 이름, 서류, 설명, 경고 문구.</summary>
internal sealed record EssentialTile(
    string Group, MeatDocument Doc, string Caption, string Warning);

/// <summary>같은 서류의 여러 판을 묶은 한 벌.</summary>
internal sealed record DocGroup(
    string Key, string Folder, List<MeatDocument> Versions)
{
    /// <summary>묶음의 첫 판.</summary>
    public MeatDocument Top => Versions[0];
}
