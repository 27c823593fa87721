using System.Globalization;

namespace JalvaTec;

/// <summary>폰 이력번호 스캔을 로트와 맞춰 확정 — 폰 화면(/api/trace-confirm)이 쓴다.</summary>
internal sealed partial class AppDb
{
    /// <summary>그 이력번호로 들어온 로트들.</summary>
    public List<MeatLot> FindMeatLotsByTrace(string traceNo)
    {
        var t = (traceNo ?? "").Trim();
        return t.Length == 0 ? new List<MeatLot>() : GetMeatLots().Where(l => l.TraceNo.Trim() == t).ToList();
    }

    /// <summary>같은 글자를 읽은 다른 스캔의 수 — 두 번 찍은 것을 알아보게 한다.</summary>
    public int CountSameRawScans(MeatTraceScan scan)
    {
        using var db = Open();
        EnsureMeatTraceScanSchema(db);
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from meat_trace_scans where raw=@r and id<>@id";
        AddParam(c, "@r", scan.Raw);
        AddParam(c, "@id", scan.Id);
        return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 사람이 고른 로트로 스캔을 확정한다. 그 사이 스캔이 바뀌었으면(updated_at 다름) 바꾸지 않고 알린다.
    /// </summary>
    public void ConfirmMeatTraceScan(long id, long lotId, string traceNo, string who, string updatedAt)
    {
        AppMode.EnsureWritable();
        var trace = (traceNo ?? "").Trim();
        if (!FindMeatLotsByTrace(trace).Any(l => l.Id == lotId))
            throw new ArgumentException("고른 로트에 그 이력번호가 없습니다. 다시 골라 주세요.");
        using var db = Open();
        EnsureMeatTraceScanSchema(db);
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "update meat_trace_scans set trace_no=@t, lot_id=@l, status=@s, " +
                        "updated_at=strftime('%Y-%m-%d %H:%M:%f','now','localtime') where id=@id and updated_at=@u";
        AddParam(c, "@t", trace);
        AddParam(c, "@l", lotId);
        AddParam(c, "@s", MeatTraceScans.Confirmed);
        AddParam(c, "@id", id);
        AddParam(c, "@u", updatedAt ?? "");
        if (c.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("다른 곳에서 이 스캔을 먼저 바꿨습니다. 새로 불러온 뒤 다시 확인해 주세요.");
        ScanLog(db, tx, id, (who ?? "").Trim(), "확인", $"로트 {lotId} · {trace}");
        tx.Commit();
    }
}
