namespace JalvaTec;

/// <summary>구장부 <c>mdsangho.txt</c>(매출처·매입처).</summary>
internal sealed record LegacyPartnerRow(string Name, string BusinessNumber, string Representative,
    string Phone, string Address, string Notes, string SourceCode, string BusinessType = "", string BusinessItem = "", string Email = "", string Email2 = "", string Fax = "", string Mobile = "", string ZipCode = "", string ManagerName = "", string SubBusinessNo = "");
