using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

internal sealed record ScalePlu(
    long Id, long DeviceId, string DeviceName, string Model,
    string Plu, string Name, string Section,
    string Unit, string Price, string Barcode, bool Active,
    string Source, string ImportedAt)
{
    public string SectionText
    {
        get
        {
            // Section must not be null; an empty one shows "미분류".
            if (Section.Length > 0)
                return Section;
            return "미분류";
        }
    }
}

// 한 줄을 읽은 결과 — 들어갈지, 바꿀지, 안 들어갈지, 못 알아볼지
internal sealed record ScaleImportRow(
    int Line, string Plu, string Name, string Section, string Unit, string Price, string Barcode, bool Active,
    string Status, string Detail)
{
    /// <summary>
    /// "같음" rows apply too; any other status, even unrecognised text, is left out.
    /// </summary>
    public bool Applies => Status is "새로" or "바뀜" or "같음";
}

// "확인" 단계가 만드는 것 — 적용은 이것을 그대로 쓴다. 같은 파일 두 번 읽는 일은 없다
internal sealed record ScaleImportPreview(
    long DeviceId, string FileName, byte[] Content, string EncodingName,
    List<ScaleImportRow> Rows, List<ScalePlu> Missing, bool SameFileBefore)
{
    /// <summary>
    /// Exact string match; a status with no rows gives 0.
    /// </summary>
    public int Count(string status) => Rows.Count(r => r.Status == status);
}
