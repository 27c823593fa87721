/*
 * Reads and saves partner and product master rows in SQLite. The list queries build an optional
 * where clause from a kind filter and a trimmed substring search that is bound once as @q and
 * reused in every like. Rows are read through fixed column lists that the positional readers
 * depend on. Each save runs one command that either inserts and returns last_insert_rowid or
 * updates and echoes the id, then writes logs on the same connection and calls BumpDataVersion.
 * SaveProduct also re-reads the stored row, records a change row for each differing field, and
 * syncs label items only after its connection is disposed.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 거래처·품목 기본 정보 — 읽기와 저장. 저장은 활동 기록(거래처·품목)과 품목 변경이력을 함께 남긴다.
internal sealed partial class AppDb
{
    // ReadPartner reads columns by position, so this list must keep its order.
    private const string PartnerColumns = "id, kind, name, business_number, representative, phone, address, notes, is_active,\r\n" +
        "       mobile, fax, email, manager_name, manager_phone, business_type, business_item,\r\n" +
        "       zipcode, address_detail, license_image, sub_business_no, corners, email2";

    // ReadProduct reads columns by position, so this list must keep its order.
    private const string ProductColumns = "id, code, name, origin, spec, unit, default_purchase_price, default_sale_price, is_active,\r\n" +
        "       category, standard_name, grade, is_taxable, nominal_qty_in_base, base_unit";

    /// <summary>거래처 목록(사용 안 함 포함). kind가 null이면 매출처·매입처 모두.
    /// search는 이름·사업자번호·대표자·전화·휴대폰에서 찾는다.</summary>
    public List<Partner> GetPartners(PartnerKind? kind = null, string search = "")
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        var where = new List<string>();
        // The kind is bound as the enum member's name, so the kind column must hold those same
        // names.
        if (kind is { } k)
        {
            where.Add("kind = @kind");
            AddParam(cmd, "@kind", k.ToString());
        }
        // Input "  kim " is bound as "%kim%" and matches anywhere in any of the five columns.
        if (!string.IsNullOrWhiteSpace(search))
        {
            where.Add("(name like @q or business_number like @q or representative like @q or phone like @q or mobile like @q)");
            AddParam(cmd, "@q", "%" + search.Trim() + "%");
        }
        // The conditions are joined with and, so a kind filter together with a search narrows the
        // result to rows that pass both.
        cmd.CommandText = $"select {PartnerColumns}\r\nfrom partners"
            + (where.Count > 0 ? "\r\nwhere " + string.Join(" and ", where) : "")
            + "\r\norder by name, id";
        using var r = cmd.ExecuteReader();
        var list = new List<Partner>();
        while (r.Read()) list.Add(ReadPartner(r));
        return list;
    }

    public Partner? GetPartner(long id)
    {
        using var db = Open();
        // Without a transaction the lookup runs as its own statement on a fresh connection.
        return ReadPartnerById(db, id, null);
    }

    /// <summary>
    /// Taking an optional transaction lets callers inside a transaction reuse the same lookup; the
    /// result is null when no row has the id.
    /// </summary>
    private static Partner? ReadPartnerById(SqliteConnection db, long id, SqliteTransaction? tx)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"select {PartnerColumns}\r\nfrom partners where id = @id";
        AddParam(cmd, "@id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadPartner(r) : null;
    }

    /// <summary>거래처 저장 — Id가 0이면 새로 만든다. 저장한 거래처 번호를 돌려준다.</summary>
    public long SavePartner(Partner partner)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        // The old values are read before the update so the saved-partner log can compare them with
        // the new ones; a new partner has no old values.
        var old = partner.Id > 0 ? ReadPartnerForLog(db, partner.Id) : null;
        using var cmd = db.CreateCommand();
        // Both branches end in a select, so ExecuteScalar returns the row id for an insert and for
        // an update alike.
        cmd.CommandText = partner.Id == 0
            ? """
              insert into partners(kind, name, business_number, representative, phone, address, notes, is_active,
                  mobile, fax, email, manager_name, manager_phone, business_type, business_item,
                  zipcode, address_detail, license_image, sub_business_no, corners, email2)
              values(@kind, @name, @business_number, @representative, @phone, @address, @notes, @is_active,
                  @mobile, @fax, @email, @manager_name, @manager_phone, @business_type, @business_item,
                  @zipcode, @address_detail, @license_image, @sub_business_no, @corners, @email2);
              select last_insert_rowid();
              """
            : """
              update partners set kind=@kind, name=@name, business_number=@business_number, representative=@representative,
                  phone=@phone, address=@address, notes=@notes, is_active=@is_active, mobile=@mobile, fax=@fax, email=@email,
                  manager_name=@manager_name, manager_phone=@manager_phone, business_type=@business_type,
                  business_item=@business_item, zipcode=@zipcode, address_detail=@address_detail,
                  license_image=@license_image, sub_business_no=@sub_business_no, corners=@corners, email2=@email2
              where id=@id;
              select @id;
              """;
        // @id is bound on both paths even though the insert text never uses it.
        AddParam(cmd, "@id", partner.Id);
        AddParam(cmd, "@kind", partner.Kind.ToString());
        // Only the name is trimmed; every other text field is stored as given, with null turned
        // into "".
        AddParam(cmd, "@name", (partner.Name ?? "").Trim());
        AddParam(cmd, "@business_number", partner.BusinessNumber ?? "");
        AddParam(cmd, "@representative", partner.Representative ?? "");
        AddParam(cmd, "@phone", partner.Phone ?? "");
        AddParam(cmd, "@address", partner.Address ?? "");
        AddParam(cmd, "@notes", partner.Notes ?? "");
        AddParam(cmd, "@is_active", partner.IsActive ? 1 : 0);
        AddParam(cmd, "@mobile", partner.Mobile ?? "");
        AddParam(cmd, "@fax", partner.Fax ?? "");
        AddParam(cmd, "@email", partner.Email ?? "");
        AddParam(cmd, "@manager_name", partner.ManagerName ?? "");
        AddParam(cmd, "@manager_phone", partner.ManagerPhone ?? "");
        AddParam(cmd, "@business_type", partner.BusinessType ?? "");
        AddParam(cmd, "@business_item", partner.BusinessItem ?? "");
        AddParam(cmd, "@zipcode", partner.ZipCode ?? "");
        AddParam(cmd, "@address_detail", partner.AddressDetail ?? "");
        AddParam(cmd, "@license_image", partner.LicenseImage ?? "");
        AddParam(cmd, "@sub_business_no", partner.SubBusinessNo ?? "");
        // Corners are stored in the one-per-line form that Partner.CornerList reads back.
        AddParam(cmd, "@corners", Partner.CornerText([partner.Corners ?? ""]));
        AddParam(cmd, "@email2", partner.Email2 ?? "");
        // An update whose id matches no row changes nothing, yet it still returns that id because
        // the trailing select just echoes @id.
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        // The copy carries the id that was just assigned, so a newly inserted partner is logged
        // with its real id rather than 0.
        LogPartnerSaved(db, id, old, partner with { Id = id });
        BumpDataVersion();
        return id;
    }

    /// <summary>품목 목록(사용 안 함 포함). search는 이름·코드·규격·원산지에서 찾는다.</summary>
    public List<Product> GetProducts(string search = "")
    {
        using var db = Open();
        return ReadProducts(db, search, activeOnly: false);
    }

    /// <summary>사용 중인 품목만.</summary>
    public List<Product> GetActiveProducts(string search = "")
    {
        using var db = Open();
        return ReadProducts(db, search, activeOnly: true);
    }

    private static List<Product> ReadProducts(SqliteConnection db, string search, bool activeOnly)
    {
        using var cmd = db.CreateCommand();
        var where = new List<string>();
        // GetActiveProducts relies on this condition; GetProducts leaves it out and so also
        // returns inactive rows.
        if (activeOnly) where.Add("is_active = 1");
        if (!string.IsNullOrWhiteSpace(search))
        {
            where.Add("(name like @q or code like @q or spec like @q or origin like @q)");
            AddParam(cmd, "@q", "%" + search.Trim() + "%");
        }
        // Sorting by name, then spec, then id gives a stable order even when several products
        // share a name and spec.
        cmd.CommandText = $"select {ProductColumns}\r\nfrom products"
            + (where.Count > 0 ? "\r\nwhere " + string.Join(" and ", where) : "")
            + "\r\norder by name, spec, id";
        using var r = cmd.ExecuteReader();
        var list = new List<Product>();
        while (r.Read()) list.Add(ReadProduct(r));
        return list;
    }

    public Product? GetProduct(long id)
    {
        using var db = Open();
        return ReadProductById(db, id, null);
    }

    private static Product? ReadProductById(SqliteConnection db, long id, SqliteTransaction? tx)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"select {ProductColumns}\r\nfrom products where id = @id";
        AddParam(cmd, "@id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadProduct(r) : null;
    }

    /// <summary>
    /// Fields are read by position in ProductColumns order; the two integer flags become true for
    /// any nonzero value.
    /// </summary>
    private static Product ReadProduct(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
        r.GetDecimal(6), r.GetDecimal(7), r.GetInt64(8) != 0,
        r.GetString(9), r.GetString(10), r.GetString(11), r.GetInt64(12) != 0, r.GetDecimal(13), r.GetString(14));

    /// <summary>품목 저장 — Id가 0이면 새로 만든다. source는 저장한 화면, context는 비고로 변경이력에 남는다.
    /// 고친 품목에 연결된 라벨 품목은 장부 값을 따른다(못 따른 것은 LastLabelSyncHolds).</summary>
    public long SaveProduct(Product product, string source = "", string context = "")
    {
        AppMode.EnsureWritable();
        // The list is cleared first, so after the call it holds only holds from this save.
        LastLabelSyncHolds.Clear();
        Product? old, now;
        long id;
        // The connection is scoped to this block, so it is disposed before BumpDataVersion and the
        // label sync run.
        using (var db = Open())
        {
            old = product.Id > 0 ? ReadProductById(db, product.Id, null) : null;
            using var cmd = db.CreateCommand();
            cmd.CommandText = product.Id == 0
                ? """
                  insert into products(code, name, origin, spec, unit, default_purchase_price, default_sale_price, is_active,
                      category, standard_name, grade, is_taxable, nominal_qty_in_base, base_unit)
                  values(@code, @name, @origin, @spec, @unit, @purchase, @sale, @is_active,
                      @category, @standard_name, @grade, @is_taxable, @nominal, @base_unit);
                  select last_insert_rowid();
                  """
                : """
                  update products set code=@code, name=@name, origin=@origin, spec=@spec, unit=@unit,
                      default_purchase_price=@purchase, default_sale_price=@sale, is_active=@is_active,
                      category=@category, standard_name=@standard_name, grade=@grade, is_taxable=@is_taxable,
                      nominal_qty_in_base=@nominal, base_unit=@base_unit
                  where id=@id;
                  select @id;
                  """;
            AddParam(cmd, "@id", product.Id);
            AddParam(cmd, "@code", product.Code ?? "");
            AddParam(cmd, "@name", (product.Name ?? "").Trim());
            AddParam(cmd, "@origin", product.Origin ?? "");
            AddParam(cmd, "@spec", product.Spec ?? "");
            AddParam(cmd, "@unit", product.Unit ?? "");
            AddParam(cmd, "@purchase", product.DefaultPurchasePrice);
            AddParam(cmd, "@sale", product.DefaultSalePrice);
            AddParam(cmd, "@is_active", product.IsActive ? 1 : 0);
            AddParam(cmd, "@category", product.Category ?? "");
            AddParam(cmd, "@standard_name", product.StandardName ?? "");
            AddParam(cmd, "@grade", product.Grade ?? "");
            AddParam(cmd, "@is_taxable", product.IsTaxable ? 1 : 0);
            AddParam(cmd, "@nominal", product.NominalQuantityInBase);
            AddParam(cmd, "@base_unit", product.BaseUnit ?? "");
            id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Re-reading the row means the logs compare against what SQLite actually stored; if no
            // row comes back, the input with the new id is used instead.
            now = ReadProductById(db, id, null) ?? product with { Id = id };
            // Field-level change rows are written only for updates; a new product passes null
            // diffs to LogProductSaved.
            var diffs = old == null ? null : LogProductChanges(db, old, now, source, context);
            LogProductSaved(db, id, old, now, source, diffs);
        }
        BumpDataVersion();
        // The label sync needs an earlier version to compare with, so it runs only for updates.
        if (old != null) SyncLabelItemsFromProduct(old, now);
        return id;
    }

    /// <summary>바뀐 칸마다 품목 변경이력(product_change_logs)에 한 줄씩 남기고, 바뀐 칸 목록을 돌려준다.</summary>
    private static List<(string Label, string Prev, string Cur)> LogProductChanges(SqliteConnection db, Product old, Product now, string source, string context)
    {
        // The format is fixed and culture-independent: 1234.5 becomes "1,234.5" and 1000 becomes
        // "1,000". Because 12.50 and 12.5 both format as "12.5", a change in scale alone is not
        // logged.
        static string Money(decimal v) => v.ToString("#,0.##", CultureInfo.InvariantCulture);
        var fields = new (string Label, string Prev, string Cur)[]
        {
            ("코드", old.Code, now.Code),
            ("품명", old.Name, now.Name),
            ("원산지", old.Origin, now.Origin),
            ("규격", old.Spec, now.Spec),
            ("단위", old.Unit, now.Unit),
            ("매입단가", Money(old.DefaultPurchasePrice), Money(now.DefaultPurchasePrice)),
            ("매출단가", Money(old.DefaultSalePrice), Money(now.DefaultSalePrice)),
            ("사용여부", old.IsActive ? "사용" : "중지", now.IsActive ? "사용" : "중지"),
            ("분류", old.Category, now.Category),
            ("표준품명", old.StandardName, now.StandardName),
            ("등급", old.Grade, now.Grade),
            ("과세", old.IsTaxable ? "과세" : "면세", now.IsTaxable ? "과세" : "면세"),
            ("기준수량", Money(old.NominalQuantityInBase), Money(now.NominalQuantityInBase)),
            ("표준단위", old.BaseUnit, now.BaseUnit),
        };
        // Values are compared after null becomes "" and both sides are trimmed, using an ordinal
        // comparison. So "abc " against "abc" is not logged, while "ABC" against "abc" is.
        var diffs = fields.Where(f => !string.Equals((f.Prev ?? "").Trim(), (f.Cur ?? "").Trim(), StringComparison.Ordinal)).ToList();
        foreach (var (label, prev, cur) in diffs)
        {
            using var cmd = db.CreateCommand();
            // One row is written per changed field on the caller's connection, with no transaction
            // of its own.
            cmd.CommandText = "insert into product_change_logs(product_id, source, field_name, old_value, new_value, context)\r\nvalues(@pid, @source, @field, @old, @new, @context)";
            AddParam(cmd, "@pid", now.Id);
            AddParam(cmd, "@source", source ?? "");
            AddParam(cmd, "@field", label);
            AddParam(cmd, "@old", prev ?? "");
            AddParam(cmd, "@new", cur ?? "");
            AddParam(cmd, "@context", context ?? "");
            cmd.ExecuteNonQuery();
        }
        // The returned list is the same set of rows that were logged, and SaveProduct passes it on
        // to LogProductSaved.
        return diffs;
    }
}
