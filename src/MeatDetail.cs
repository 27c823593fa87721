namespace JalvaTec;

/// <summary>
/// 축산물 정보 한 벌 — 매입 줄(meat_trade_details)이나 로트(meat_lot_details)에 붙는다.
/// Evidence는 확인한 원본, Hold는 보류 사유(비면 보류 아님), Revision은 읽을 때의 판.
/// </summary>
internal sealed record MeatDetail(string Species, string Part, string Grade, string Slaughterhouse,
    string Packer, string PackerPhone, decimal? VerifiedKg, string Evidence, string Hold, bool Confirmed, int Revision)
{
    public static readonly string[] SpeciesList = ["소", "돼지", "닭", "오리", "계란"];

    /// <summary>
    /// 저장 전 정리: 칸마다 앞뒤 공백을 떼고, 축종·실중량을 확인한다. 로트의 중량은 로트 자체가 가지므로
    /// 로트(lot)의 실중량은 비운다.
    /// </summary>
    public static MeatDetail Clean(MeatDetail d, bool lot)
    {
        var species = d.Species.Trim();
        if (species.Length > 0 && !SpeciesList.Contains(species))
            throw new ArgumentException("축종은 " + string.Join("·", SpeciesList) + " 중 하나로 적거나 비워 두세요.");
        if (d.VerifiedKg is <= 0) throw new ArgumentException("확인 실중량은 0보다 커야 합니다. 모르면 비워 두세요.");
        return d with
        {
            Species = species, Part = d.Part.Trim(), Grade = d.Grade.Trim(), Slaughterhouse = d.Slaughterhouse.Trim(),
            Packer = d.Packer.Trim(), PackerPhone = d.PackerPhone.Trim(), VerifiedKg = lot ? null : d.VerifiedKg,
            Evidence = d.Evidence.Trim(), Hold = d.Hold.Trim()
        };
    }

    /// <summary>
    /// 장부·영수증에 찍는 한 줄: 축종·부위·등급·도축장·포장처리. 연락처는 포장처리업소 전화, 없으면 supplierPhone.
    /// 적힌 정보가 없으면 빈 문자열.
    /// </summary>
    public string PrintText(string supplierPhone = "")
    {
        var parts = new List<string>();
        if (Species.Length > 0) parts.Add(Species);
        if (Part.Length > 0) parts.Add(Part);
        if (Grade.Length > 0) parts.Add("등급 " + Grade);
        if (Slaughterhouse.Length > 0) parts.Add("도축장 " + Slaughterhouse);
        if (Packer.Length > 0) parts.Add("포장처리 " + Packer);
        if (parts.Count == 0) return "";
        var phone = PackerPhone.Length > 0 ? PackerPhone : (supplierPhone ?? "").Trim();
        if (phone.Length > 0) parts.Add("연락처 " + phone);
        return string.Join(" · ", parts);
    }
}
