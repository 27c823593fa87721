/*
 * Reads and writes several feature areas on the shared AppDb class: slip and payment amounts per
 * partner for aging reports, negative-amount refunds and their links to return slips, a catalog of
 * scales with imported original files and PLU rows, per-product line counts and shipper filling,
 * and display order for stock areas and their items. Each method except the static
 * LinkReturnRefunds opens its own connection through Open and disposes it before returning. Every
 * scale-catalog method calls EnsureScaleCatalogSchema before its query runs, so those tables exist
 * on first use. Public write methods other than SaveRefund call AppMode.EnsureWritable before
 * writing, and multi-row writes run inside one transaction that commits only at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

sealed partial class AppDb
{
    // 회전기한 보고서용: 업체별 전표 날짜·금액.
    internal Dictionary<long, List<(DateTime, decimal)>> GetAgingTransactions(TransactionKind kind, DateTime to)
    {
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        // 전표 금액은 품목 금액의 합.
        command.CommandText = @"select t.partner_id, t.tx_date, coalesce(sum(i.amount), 0)
from transactions t
join partners p on p.id = t.partner_id
left join transaction_items i on i.transaction_id = t.id
where t.kind = @kind and t.tx_date <= @to
group by t.id";
        // The query groups by slip id, so each row is one slip whose amount is the sum of its item
        // amounts. A slip with no items survives the left join and reports 0 through coalesce. The
        // inner join to partners drops slips whose partner row is gone. kind is matched by the
        // enum name's text.
        AddParam(command, "@kind", kind.ToString());
        AddParam(command, "@to", D(to));
        Dictionary<long, List<(DateTime, decimal)>> map = new();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            long partner = reader.GetInt64(0);
            // A list is created the first time a partner appears, so only partners with at least
            // one slip on or before the date are keys. No order by is given, so list order is
            // whatever order SQLite returns.
            if (!map.TryGetValue(partner, out List<(DateTime, decimal)>? list))
                map[partner] = list = new List<(DateTime, decimal)>();
            // Dates are parsed with the invariant culture, so the stored text is read the same way
            // whatever the machine's locale.
            list.Add((DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture), reader.GetDecimal(2)));
        }
        return map;
    }

    /// <summary>
    /// Payment counterpart of GetAgingTransactions, with the same partner-keyed shape and one entry
    /// per payment row. kind is matched as raw text. Refunds saved by SaveRefund arrive here as
    /// negative entries and offset that partner's other amounts.
    /// </summary>
    internal Dictionary<long, List<(DateTime, decimal)>> GetAgingPayments(string kind, DateTime to)
    {
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "select partner_id, pay_date, amount from payments where kind = @kind and pay_date <= @to";
        AddParam(command, "@kind", kind);
        AddParam(command, "@to", D(to));
        Dictionary<long, List<(DateTime, decimal)>> map = new();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            long partner = reader.GetInt64(0);
            if (!map.TryGetValue(partner, out List<(DateTime, decimal)>? list))
                map[partner] = list = new List<(DateTime, decimal)>();
            list.Add((DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture), reader.GetDecimal(2)));
        }
        return map;
    }

    // 환불 저장: 금액 음수로 저장해 회전기한·미수·잔액에서 자동 차감되게 한다.
    public long SaveRefund(long partnerId, string payKind, DateTime date, decimal amount, string method, string note = "", long returnSlipId = 0)
    {
        // Callers pass a positive refund amount, and the sign is flipped once below, so 30000 is
        // stored as -30000. Zero or a negative amount throws.
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "환불 금액은 0보다 커야 합니다.");
        // Only the two payment kinds are accepted; any other text throws before anything is
        // written.
        if (payKind != "수금" && payKind != "지급") throw new ArgumentOutOfRangeException(nameof(payKind));
        return SavePayment(new PaymentRecord(0, partnerId, payKind, date.Date, -amount,
            Refunds.MemoText(method, note), returnSlipId, 0));
    }

    // 메모에 '반품 전표 번호'가 적힌 기존 환불에, 같은 업체의 그 전표가 있으면 전표 참조를 채운다.
    static void LinkReturnRefunds(SqliteConnection db)
    {
        using SqliteCommand command = db.CreateCommand();
        // The marker '반품 전표 ' is six characters long, so substr from its position plus 6 starts
        // right after it, and the integer cast keeps the leading digits: a memo '환불 카드 반품 전표 57'
        // gives 57. Only unlinked refunds are touched: transaction_id 0, a negative amount and a
        // memo starting with 환불. The exists clause requires that slip id to belong to the same
        // partner, so a number that matches no slip of that partner leaves the row at 0.
        command.CommandText = @"update payments set transaction_id = cast(substr(memo, instr(memo, '반품 전표 ') + 6) as integer)
where transaction_id = 0 and amount < 0 and memo like '환불%' and instr(memo, '반품 전표 ') > 0
  and exists(select 1 from transactions t
             where t.id = cast(substr(payments.memo, instr(payments.memo, '반품 전표 ') + 6) as integer)
               and t.partner_id = payments.partner_id)";
        // A second run changes nothing already linked, because linked rows no longer have
        // transaction_id 0.
        command.ExecuteNonQuery();
    }

    // 저울 표준코드(PLU) 목록: 가져온 원본·표준코드를 DB에 보관.
    void EnsureScaleCatalogSchema(SqliteConnection db) => ExecuteSchema(db, @"create table if not exists scale_devices (
    id integer primary key, name text not null unique, model text not null, note text not null default '',
    created_at text not null default (datetime('now','localtime')));
create table if not exists scale_imports (
    id integer primary key, device_id integer not null references scale_devices(id) on delete cascade,
    file_name text not null, sha256 text not null, encoding text not null default '', content blob not null,
    total integer not null default 0, applied integer not null default 0, note text not null default '',
    created_at text not null default (datetime('now','localtime')));
create table if not exists scale_plu (
    id integer primary key, device_id integer not null references scale_devices(id) on delete cascade,
    plu text not null, plu_key text not null, name text not null, section text not null default '',
    unit text not null default '', price text not null default '', barcode text not null default '',
    active integer not null default 1, product_id integer, import_id integer not null default 0,
    source text not null default '', imported_at text not null default '',
    unique(device_id, plu_key));
create index if not exists ix_scale_plu_device on scale_plu(device_id);");

    /// <summary>
    /// Each device comes with its PLU count, active and inactive alike, and the latest import time
    /// as text. That time is an empty string when the device has never been imported. Devices are
    /// sorted by name.
    /// </summary>
    public List<ScaleDevice> GetScaleDevices()
    {
        using SqliteConnection db = Open();
        EnsureScaleCatalogSchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = @"select d.id,d.name,d.model,d.note,
       (select count(*) from scale_plu p where p.device_id=d.id),
       coalesce((select max(created_at) from scale_imports i where i.device_id=d.id),'')
from scale_devices d order by d.name";
        using SqliteDataReader reader = command.ExecuteReader();
        var list = new List<ScaleDevice>();
        while (reader.Read()) list.Add(new ScaleDevice(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
            reader.GetString(3), reader.GetInt32(4), reader.GetString(5)));
        return list;
    }
    /// <summary>
    /// An id above 0 updates that device and returns the same id; otherwise a row is inserted and
    /// its new rowid is returned. Inputs are trimmed first, so a name of only spaces counts as
    /// empty.
    /// </summary>
    public long SaveScaleDevice(long id, string name, string model, string note)
    {
        AppMode.EnsureWritable();
        name = name.Trim(); model = model.Trim(); note = note.Trim();
        if (name.Length == 0) throw new ArgumentException("저울 이름을 입력해 주세요. 예: 정육 CL5500");
        if (model.Length == 0) throw new ArgumentException("모델을 선택해 주세요.");
        using SqliteConnection db = Open();
        EnsureScaleCatalogSchema(db);
        using SqliteCommand command = db.CreateCommand();
        // Uniqueness is checked only against other rows (id<>@id), so re-saving a device under its
        // own name passes. For a new device with id 0, every existing row is compared.
        command.CommandText = "select count(*) from scale_devices where name=@n and id<>@id";
        AddParam(command, "@n", name); AddParam(command, "@id", id);
        if (Convert.ToInt64(command.ExecuteScalar()!) > 0) throw new ArgumentException($"'{name}' 이름의 저울이 이미 있습니다.");
        // @n and @id stay on the command from the check above and are reused by the update or
        // insert that follows.
        AddParam(command, "@m", model); AddParam(command, "@note", note);
        if (id > 0)
        {
            command.CommandText = "update scale_devices set name=@n,model=@m,note=@note where id=@id";
            // Zero affected rows means the device no longer exists under that id.
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("저울을 찾지 못했습니다. 화면을 새로 고쳐 주세요.");
            return id;
        }
        command.CommandText = "insert into scale_devices(name,model,note) values(@n,@m,@note); select last_insert_rowid();";
        return Convert.ToInt64(command.ExecuteScalar()!);
    }
    // 삭제는 저울+원본+표준코드 연쇄 삭제.
    public void DeleteScaleDevice(long id)
    {
        AppMode.EnsureWritable();
        using SqliteConnection db = Open();
        EnsureScaleCatalogSchema(db);
        using SqliteTransaction tx = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand(); command.Transaction = tx;
        AddParam(command, "@id", id);
        // PLU rows and import records are deleted before the device, and all three statements run
        // in one transaction, so a failure commits none of them.
        command.CommandText = "delete from scale_plu where device_id=@id; delete from scale_imports where device_id=@id; delete from scale_devices where id=@id;";
        command.ExecuteNonQuery();
        tx.Commit();
    }
    /// <summary>
    /// Rows are joined with their device's name and model. A deviceId of 0 means all devices, and
    /// inactive rows are left out unless includeInactive is true. No order is applied here.
    /// </summary>
    public List<ScalePlu> GetScalePlus(long deviceId = 0, bool includeInactive = false)
    {
        using SqliteConnection db = Open();
        EnsureScaleCatalogSchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = @"select p.id,p.device_id,d.name,d.model,p.plu,p.name,p.section,p.unit,p.price,p.barcode,p.active,p.source,p.imported_at
from scale_plu p join scale_devices d on d.id=p.device_id
where (@d=0 or p.device_id=@d) and (@all=1 or p.active=1)";
        AddParam(command, "@d", deviceId); AddParam(command, "@all", includeInactive ? 1 : 0);
        using SqliteDataReader reader = command.ExecuteReader();
        var list = new List<ScalePlu>();
        while (reader.Read()) list.Add(new ScalePlu(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3),
            reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8),
            reader.GetString(9), reader.GetInt64(10) == 1, reader.GetString(11), reader.GetString(12)));
        return list;
    }
    // 검색: 표준코드·이름(초성만 입력해도)으로 찾는다.
    public List<ScalePlu> SearchScalePlu(string query, long deviceId = 0, string section = "", bool includeInactive = false, int limit = 300)
    {
        // The section filter is an ordinal comparison; an empty section means no filter.
        IEnumerable<ScalePlu> all = GetScalePlus(deviceId, includeInactive)
            .Where(p => section.Length == 0 || string.Equals(p.Section, section, StringComparison.Ordinal));
        string q = ScaleCatalog.Norm(query);
        // When the normalized query is empty, the filtered list is returned sorted by device name,
        // then PLU sort key, then raw PLU, capped at limit.
        if (q.Length == 0)
            return all.OrderBy(p => p.DeviceName).ThenBy(p => PluSortKey(p.Plu)).ThenBy(p => p.Plu).Take(limit).ToList();
        string qKey = ScaleCatalog.PluKey(q);
        // U+3131 to U+314E is the Hangul compatibility consonant range ㄱ through ㅎ. A query made
        // only of these, such as 'ㅅㄱ', sets chosungOnly for MatchRank.
        bool chosungOnly = q.All(c => c >= '\u3131' && c <= '\u314E');
        // Rows with a negative rank are dropped. The rest sort by rank ascending, then device
        // name, PLU sort key and raw PLU text, and only the first limit rows are kept.
        return all.Select(p => (P: p, R: ScaleCatalog.MatchRank(q, qKey, p.Plu, p.Name, chosungOnly)))
            .Where(x => x.R >= 0).OrderBy(x => x.R).ThenBy(x => x.P.DeviceName).ThenBy(x => PluSortKey(x.P.Plu)).ThenBy(x => x.P.Plu)
            .Take(limit).Select(x => x.P).ToList();
    }
    public List<string> GetScaleSections(long deviceId = 0)
    {
        List<ScalePlu> all = GetScalePlus(deviceId, true);
        // Inactive PLUs count here, names are distinct and sorted ordinally, and '미분류' is appended
        // after them only when some row has an empty section.
        List<string> list = all.Select(p => p.Section).Where(s => s.Length > 0).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
        if (all.Any(p => p.Section.Length == 0)) list.Add("미분류");
        return list;
    }
    // 표준코드는 삭제하지 않고 사용/미사용만 바꾼다.
    public void SetScalePluActive(IEnumerable<long> ids, bool active)
    {
        AppMode.EnsureWritable();
        using SqliteConnection db = Open();
        EnsureScaleCatalogSchema(db);
        using SqliteTransaction tx = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "update scale_plu set active=@a where id=@id";
        command.Parameters.AddWithValue("@a", active ? 1 : 0);
        SqliteParameter p = command.Parameters.Add("@id", SqliteType.Integer);
        // One command and one @id parameter are reused for every id inside one transaction. An id
        // that matches no row changes nothing, and a repeated id just sets the same value again.
        foreach (long id in ids) { p.Value = id; command.ExecuteNonQuery(); }
        tx.Commit();
    }
    internal List<byte[]> GetScaleImportContentsForTest(long deviceId)
    { using SqliteConnection db = Open(); EnsureScaleCatalogSchema(db);
      using SqliteCommand command = db.CreateCommand();
      // Returns one device's stored original files in ascending id order, which is the order they
      // were imported.
      command.CommandText = "select content from scale_imports where device_id=@d order by id"; AddParam(command, "@d", deviceId);
      using SqliteDataReader reader = command.ExecuteReader(); List<byte[]> list = new(); while (reader.Read()) list.Add((byte[])reader.GetValue(0)); return list; }
    // 같은 해시의 원본을 이 저울에 이미 가져왔는지 확인.
    internal bool ScaleImportExists(long deviceId, string sha)
    { using SqliteConnection db = Open(); EnsureScaleCatalogSchema(db);
      using SqliteCommand command = db.CreateCommand();
      // sha is compared exactly as given. ApplyScaleImport stores Convert.ToHexString output,
      // which is uppercase hex, so a match needs the hash in that form.
      command.CommandText = "select count(*) from scale_imports where device_id=@d and sha256=@s";
      AddParam(command, "@d", deviceId); AddParam(command, "@s", sha);
      return Convert.ToInt64(command.ExecuteScalar()!) > 0; }
    /// <summary>
    /// One transaction records the original file, upserts every applying row as a PLU of the
    /// device, and optionally turns off PLUs the preview lists as missing.
    /// </summary>
    public (int Added, int SkippedDuplicate, int Deactivated) ApplyScaleImport(ScaleImportPreview preview, bool deactivateMissing)
    {
        AppMode.EnsureWritable();
        using SqliteConnection db = Open();
        EnsureScaleCatalogSchema(db);
        using SqliteTransaction tx = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand(); command.Transaction = tx;
        command.CommandText = "select count(*) from scale_devices where id=@d";
        AddParam(command, "@d", preview.DeviceId);
        // The device check runs inside the transaction, so nothing is recorded for a device that
        // no longer exists.
        if (Convert.ToInt64(command.ExecuteScalar()!) == 0) throw new InvalidOperationException("저울을 찾지 못했습니다. 화면을 새로 고쳐 주세요.");
        // One local timestamp at minute precision is shared by every PLU row written in this
        // import.
        string at = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        List<ScaleImportRow> apply = preview.Rows.Where(r => r.Applies).ToList();
        // The import record is written even when no row applies. It reuses the @d parameter added
        // for the device check above.
        command.CommandText = @"insert into scale_imports(device_id,file_name,sha256,encoding,content,total,applied)
values(@d,@f,@s,@e,@c,@t,@a); select last_insert_rowid();";
        AddParam(command, "@f", preview.FileName);
        AddParam(command, "@s", Convert.ToHexString(SHA256.HashData(preview.Content)));
        AddParam(command, "@e", preview.EncodingName);
        command.Parameters.Add("@c", SqliteType.Blob).Value = preview.Content;
        AddParam(command, "@t", preview.Rows.Count); AddParam(command, "@a", apply.Count);
        long importId = Convert.ToInt64(command.ExecuteScalar()!);
        using SqliteCommand up = db.CreateCommand(); up.Transaction = tx;
        // Conflicts are found on (device_id, plu_key), so two PLU spellings with the same key
        // update one row, and the newer spelling replaces plu. product_id is not in the update
        // list, so an existing product link survives a re-import.
        up.CommandText = @"insert into scale_plu(device_id,plu,plu_key,name,section,unit,price,barcode,active,import_id,source,imported_at)
values(@d,@plu,@key,@name,@sec,@unit,@price,@bar,@act,@imp,@src,@at)
on conflict(device_id,plu_key) do update set plu=excluded.plu,name=excluded.name,section=excluded.section,unit=excluded.unit,
    price=excluded.price,barcode=excluded.barcode,active=excluded.active,import_id=excluded.import_id,source=excluded.source,imported_at=excluded.imported_at";
        up.Parameters.AddWithValue("@d", preview.DeviceId);
        up.Parameters.AddWithValue("@imp", importId);
        up.Parameters.AddWithValue("@src", preview.FileName);
        up.Parameters.AddWithValue("@at", at);
        // The text and active parameters are added once and their values are replaced for each row
        // in the loop.
        foreach (string name in new[] { "@plu", "@key", "@name", "@sec", "@unit", "@price", "@bar" }) up.Parameters.Add(name, SqliteType.Text);
        up.Parameters.Add("@act", SqliteType.Integer);
        foreach (ScaleImportRow row in apply)
        {
            up.Parameters["@plu"].Value = row.Plu; up.Parameters["@key"].Value = ScaleCatalog.PluKey(row.Plu);
            up.Parameters["@name"].Value = row.Name; up.Parameters["@sec"].Value = row.Section; up.Parameters["@unit"].Value = row.Unit;
            up.Parameters["@price"].Value = row.Price; up.Parameters["@bar"].Value = row.Barcode; up.Parameters["@act"].Value = row.Active ? 1 : 0;
            up.ExecuteNonQuery();
        }
        int deactivated = 0;
        // Only rows of this device that are still active are turned off, and the affected-row
        // counts are summed. A missing PLU that is already inactive adds 0.
        if (deactivateMissing && preview.Missing.Count > 0)
        {
            using SqliteCommand dummy = db.CreateCommand(); dummy.Transaction = tx;
            dummy.CommandText = "update scale_plu set active=0 where id=@id and device_id=@d and active=1";
            dummy.Parameters.AddWithValue("@d", preview.DeviceId);
            SqliteParameter pp = dummy.Parameters.Add("@id", SqliteType.Integer);
            foreach (ScalePlu m in preview.Missing) { pp.Value = m.Id; deactivated += dummy.ExecuteNonQuery(); }
        }
        tx.Commit();
        // Added counts applied rows, whether inserted or updated; the second number counts rows
        // not applied. With 120 rows of which 100 apply, the result is (100, 20, deactivated).
        return (apply.Count, preview.Rows.Count - apply.Count, deactivated);
    }

    // 품목 분석 후속.
    internal string DatabaseFilePath => _databasePath;
    // 품목별 거래 줄 건수 한 번에.
    public Dictionary<long, int> CountLinesByProduct()
    {
        var map = new Dictionary<long, int>();
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        // Products without lines are absent from the map, not present with 0.
        command.CommandText = "select product_id, count(*) from transaction_items where product_id is not null group by product_id";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read()) map[reader.GetInt64(0)] = reader.GetInt32(1);
        return map;
    }
    // 미입력(공백) 유통사만 채운다. 기존 값·빈칸 입력은 손대지 않는다. 건수 반환.
    public int FillEmptyShipperForProduct(long productId, string shipper)
    {
        string value = (shipper ?? "").Trim();
        // A null or blank shipper, or a product id of 0 or less, returns 0 without writing.
        if (productId <= 0 || value.Length == 0) return 0;
        AppMode.EnsureWritable();
        // BumpDataVersion runs before and after the update, and the second call happens even when
        // no line changed.
        BumpDataVersion();
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        // Only lines whose shipper is null, empty or only spaces after SQLite's trim are filled.
        // Lines that already have a value keep it.
        command.CommandText = "update transaction_items set shipper=@s where product_id=@pid and trim(coalesce(shipper, '')) = ''";
        // Values longer than 60 characters are cut to their first 60.
        AddParam(command, "@s", value.Length > 60 ? value[..60] : value);
        AddParam(command, "@pid", productId);
        int n = command.ExecuteNonQuery();
        BumpDataVersion();
        return n;
    }

    // 재고 위치 순서: 위치 순서·위치 안 품목 순서 — 저장 전에 현재 목록과 대조한다.
    // 전체 목록의 순서 — 한 트랜잭션. 저장된 목록과 다르면 중단(두 곳에서 바꾼 경합 방지).
    public void SaveStockAreaOrder(IEnumerable<string> order)
    {
        AppMode.EnsureWritable();
        using SqliteConnection db = Open();
        EnsureStockAreasSchema(db);
        using SqliteTransaction tx = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = tx;
        // Stored ids are read inside the same transaction that writes the new order.
        command.CommandText = "select id from stock_areas";
        var current = new HashSet<string>();
        using (SqliteDataReader reader = command.ExecuteReader())
            while (reader.Read()) current.Add(reader.GetString(0));
        var list = order.ToList();
        // The order must be a permutation of the stored ids, with the same count, no duplicates
        // and the same set. With stored {A,B,C}, [C,A,B] passes, while [A,A,B] or [A,B] throws and
        // nothing is written.
        if (list.Count != current.Count || list.Distinct().Count() != list.Count || !current.SetEquals(list))
            throw new InvalidOperationException("위치 목록이 변경되었습니다. 새로고침 후 다시 이동하세요.");
        command.CommandText = "update stock_areas set sort_no=@n where id=@a";
        // sort_no is the list position, starting at 0, so [C,A,B] gives C 0, A 1 and B 2.
        // Parameters are cleared each pass so each value is added fresh.
        for (int i = 0; i < list.Count; i++)
        {
            command.Parameters.Clear();
            AddParam(command, "@n", i);
            AddParam(command, "@a", list[i]);
            command.ExecuteNonQuery();
        }
        tx.Commit();
        // The data version is bumped only after a successful commit; a rejected order leaves it
        // unchanged.
        BumpDataVersion();
    }

    // 한 위치 안의 품목 순서 — 저장된 품목 집합이 그대로여야 한다.
    public void SaveStockAreaItemOrder(string area, IEnumerable<long> order)
    {
        AppMode.EnsureWritable();
        using SqliteConnection db = Open();
        EnsureStockAreasSchema(db);
        using SqliteTransaction tx = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = tx;
        // Only this area's products are read, and the same permutation rule then applies to
        // product ids.
        command.CommandText = "select product_id from stock_area_items where area_id=@a";
        AddParam(command, "@a", area);
        var current = new HashSet<long>();
        using (SqliteDataReader reader = command.ExecuteReader())
            while (reader.Read()) current.Add(reader.GetInt64(0));
        var list = order.ToList();
        if (list.Count != current.Count || list.Distinct().Count() != list.Count || !current.SetEquals(list))
            throw new InvalidOperationException("품목 목록이 변경되었습니다. 새로고침 후 다시 이동하세요.");
        // area_id is in the where clause, so only this area's rows are renumbered, even if the
        // product appears in another area.
        command.CommandText = "update stock_area_items set sort_no=@n where area_id=@a and product_id=@p";
        for (int i = 0; i < list.Count; i++)
        {
            command.Parameters.Clear();
            AddParam(command, "@n", i);
            AddParam(command, "@a", area);
            AddParam(command, "@p", list[i]);
            command.ExecuteNonQuery();
        }
        tx.Commit();
        BumpDataVersion();
    }
}
