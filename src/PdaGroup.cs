using System.Globalization;

namespace JalvaTec;

/// <summary>포스 PDA 수신리스트(purhht) 한 줄. 열은 PosPdaInbox.ReadRow 의 select 순서 그대로.</summary>
internal sealed record PdaRow(long Seq, string InOut, long Supplier, string Barcode, int Qty, double BPrice,
    int SPrice, int Day, int Time, int Emp, DateTime? Date)
{
    /// <summary>pht_inout 'R' 이 반품, 나머지('P')는 매입.</summary>
    public bool IsReturn => InOut == "R";
}

/// <summary>같은 매입처·같은 날·같은 시각으로 찍힌 PDA 줄 묶음(PosPdaInbox.Group).</summary>
internal sealed record PdaGroup(long Supplier, int Day, int Time, int Emp, List<PdaRow> Rows)
{
    /// <summary>pht_time(HHmmss 또는 HHmm)을 "HH:mm" 으로.</summary>
    public string TimeText
    {
        get
        {
            string t = Time.ToString(CultureInfo.InvariantCulture);
            t = t.Length <= 4 ? t.PadLeft(4, '0') : t.PadLeft(6, '0');
            return t.Substring(0, 2) + ":" + t.Substring(2, 2);
        }
    }
}
