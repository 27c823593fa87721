namespace JalvaTec;

// What 회사정보 gives the 라벨 QUICK label: the company's name, address and phone.
// 라벨 QUICK 라벨에 쓰이는 회사정보(상호, 주소, 전화번호).
internal sealed record LabelQuickCompany(string Name, string Address, string Phone)
{
    // Reads the three 설정값 straight off the DB, each trimmed. A missing setting reads as an empty string.
    // 설정값 3개를 DB에서 바로 읽고 각각 trim한다. 없는 설정값은 빈 문자열로 읽힌다.
    public static LabelQuickCompany Load(AppDb db) =>
        new(
            db.GetSetting("company.name", "").Trim(),
            db.GetSetting("company.address", "").Trim(),
            db.GetSetting("company.phone", "").Trim());
}
