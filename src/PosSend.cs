// 포스 보내기 — 전표의 품목 행을 포스의 핸드터미널 수신 테이블(purhht)에 직접 INSERT 합니다.
// 보낸 행은 포스 매입전표 화면 아래 '핸드터미널 수신리스트'에서 확인한 뒤 그 화면에서 매입전표로 저장합니다.
//   - 매입(P)·반품(R) 행 모두 pht_unitinqty=1, pht_unitname=''로 들어갑니다.
//   - 보내는 값: 공급사=거래처에 연결된 포스 공급사 코드, 바코드=연결한 포스 바코드,
//     수량=낱개 정수, 금액=행의 실제 매입금액, 판매가=포스 마스터의 현재값.
//   - 연결되지 않은 공급사·품목은 보내지 않고 막습니다.
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace JalvaTec;

/// <summary>포스로 보낼 행 하나 — 보내기 전에 미리 보여 줄 수 있는 형태로 분리했습니다.</summary>
/// <param name="InOut">'P' 매입 / 'R' 반품.</param>
internal sealed record PosSendRow(string InOut, long SupplierCode, string Barcode, int Qty, decimal LineAmount,
                                  int SellPrice, string ProductName);

/// <summary>보내기 묶음 — 행이 없으면 보낼 수 없는 이유가 Blockers에 담깁니다(화면이 그대로 보여 줍니다).</summary>
internal sealed record PosSendPlan(List<PosSendRow> Rows, List<string> Blockers, List<string> Notes);

/// <summary>보낸 결과.</summary>
internal sealed record PosSendResult(bool Ok, int Rows, long SeqFrom, long SeqTo, string Message);

internal static class PosSend
{
    /// <summary>보낼 묶음을 만듭니다. 서버에 쓰지 않습니다 — 보여 주기 전에는 아무 일도 일어나지 않습니다.</summary>
    /// <param name="posByBarcode">포스 바코드 → 포스 품목(판매가를 읽을 때). null이면 판매가 0.</param>
    /// <param name="groupMap">기준명 → 포스 바코드 — 품목 연결이 없을 때 같은 계열의 연결을 이어받습니다.</param>
    /// <param name="productById">products를 ID로 찾은 표 — 품목 연결이 없을 때 PosMatch.ResolveBarcode로 바코드를 찾는 데 씁니다.</param>
    /// <param name="kind">어느 부호의 행만 넣을지 — 기본 All은 전부.</param>
    public static PosSendPlan BuildPlan(TransactionDraft tx, IReadOnlyDictionary<long, string> itemMap, IReadOnlyDictionary<long, long> partnerMap,
                                        IReadOnlyDictionary<string, PosItem>? posByBarcode = null, IReadOnlyDictionary<string, string>? groupMap = null,
                                        IReadOnlyDictionary<long, Product>? productById = null, PosSendKind kind = PosSendKind.All)
    {
        var rows = new List<PosSendRow>();
        var blockers = new List<string>();
        var notes = new List<string>();

        // On failure supplierCode stays 0 and the loop still runs, so all line problems are listed
        // at once. Those rows are never sent, because any blocker stops SendMany.
        if (!partnerMap.TryGetValue(tx.PartnerId, out var supplierCode))
            blockers.Add($"거래처 '{tx.PartnerName}'가 포스 공급사와 연결되지 않았습니다 — [포스 품목 연결] 화면에서 연결하세요.");

        foreach (var l in tx.Lines)
        {
            var name = (l.ProductName ?? "").Trim();
            if (name.Length == 0 || ReceiptCharges.IsChargeName(name)) continue; // 추가금(배송비·운반비)는 포스로 보내지 않습니다
            var isReturn = l.Quantity < 0m;
            // 한쪽 부호만 모을 때 빠지는 행은 막음이 아니라 건너뜀이라 메시지가 뜨지 않습니다.
            if (kind == PosSendKind.Purchase && isReturn) continue;
            if (kind == PosSendKind.Return && !isReturn) continue;
            // Quantity is sent as a positive whole number, and direction rides on InOut. For
            // example, -2.5 becomes 3 and 0.4 becomes 0, which is then blocked below.
            var qty = (int)Math.Round(Math.Abs(l.Quantity), MidpointRounding.AwayFromZero);
            // When Amount is 0 the value is rebuilt from quantity and price. For example, -2 ×
            // 1500 gives 3000.
            var amount = Math.Abs(l.Amount != 0m ? l.Amount : l.Quantity * l.UnitPrice);

            if (qty <= 0)    { blockers.Add($"'{name}' 수량이 0입니다 — 포스는 낱개 단위 정수 수량만 받습니다."); continue; }
            if (amount <= 0m) { blockers.Add($"'{name}' 매입금액이 0입니다 — 단가를 채운 뒤 보내세요."); continue; }

            // Lines without a product ID skip the item map and can only inherit a barcode by base
            // name.
            var bc = l.ProductId > 0 ? itemMap.GetValueOrDefault(l.ProductId, "").Trim() : "";
            if (bc.Length == 0 && groupMap != null)
            {
                // 품목 연결이 없으면 PosMatch.ResolveBarcode(품목을 알 때) 또는 기준명으로 같은 계열의 연결을 이어받습니다.
                var product = l.ProductId > 0 && productById != null ? productById.GetValueOrDefault(l.ProductId) : null;
                bc = product != null
                    ? PosMatch.ResolveBarcode(product, itemMap, groupMap)
                    : groupMap.GetValueOrDefault(PosMatch.BaseName(name), "").Trim();
                if (bc.Length > 0) notes.Add($"{name} → 같은 계열({PosMatch.BaseName(name)}) 연결을 물려받아 보냅니다");
            }
            if (bc.Length == 0) { blockers.Add($"'{name}' 품목에 포스 바코드가 연결되지 않았습니다."); continue; }

            var sell = 0;
            if (posByBarcode != null && posByBarcode.TryGetValue(bc, out var posItem))
            {
                sell = (int)Math.Round(posItem.SellPrice, MidpointRounding.AwayFromZero);
                // A differing POS name is only a note, not a block. Ordinal comparison means any
                // difference in case or spacing also counts.
                if (posItem.Name.Trim().Length > 0 && !posItem.Name.Trim().Equals(name, StringComparison.Ordinal))
                    notes.Add($"{name} → 포스에서는 '{posItem.Name.Trim()}'로 들어갑니다");
            }

            // The barcode from ResolveBarcode isn't trimmed above, so it is trimmed here.
            rows.Add(new PosSendRow(isReturn ? "R" : "P", supplierCode, bc.Trim(), qty, amount, sell, name));
        }

        // This also catches a receipt where every line was a charge, or where every line was
        // dropped by the kind filter.
        if (rows.Count == 0 && blockers.Count == 0) blockers.Add("보낼 품목이 없습니다.");
        return new PosSendPlan(rows, blockers, notes);
    }

    /// <summary>보냅니다 — purhht INSERT, 한 트랜잭션. 확인한 건수가 맞지 않으면 통째로 되돌립니다.</summary>
    public static PosSendResult Send(AppDb db, TransactionDraft tx, PosSendPlan plan)
    {
        return SendMany(db, new[] { (tx, plan) });
    }

    /// <summary>여러 전표를 한 트랜잭션, 한 식별값 범위로 보냅니다(묶음 보내기).</summary>
    public static PosSendResult SendMany(AppDb db, IReadOnlyList<(TransactionDraft Tx, PosSendPlan Plan)> batch)
    {
        // 묶음에도 막힘이 하나라도 있으면 보내지 않습니다 — 일부만 나가는 것보다 안 보내는 편이 안전합니다.
        var blockers = batch.SelectMany(x => x.Plan.Blockers).Distinct().ToList();
        // Distinct lists a message repeated across several receipts only once.
        if (blockers.Count > 0)
            return new PosSendResult(false, 0, 0, 0, "보내기 전에 해결할 것이 있습니다:\n - " + string.Join("\n - ", blockers));
        var rows = batch.SelectMany(x => x.Plan.Rows).ToList();
        if (rows.Count == 0) return new PosSendResult(false, 0, 0, 0, "보낼 품목이 없습니다.");
        if (PosLink.IsLockedOut) return new PosSendResult(false, 0, 0, 0, PosLink.LockReason);

        var site = PosSettings.Site(db);
        try
        {
            using var conn = new SqlConnection(PosLink.BuildConnectionString(db));
            conn.Open();
            // If anything throws before Commit, disposing the transaction rolls back every insert,
            // so no partial batch remains.
            using var tran = conn.BeginTransaction();

            long firstSeq;
            using (var idCmd = conn.CreateCommand())
            {
                // 식별값 예약 — 잠금을 건 채 max(pht_seq)+1부터 이어 매깁니다.
                idCmd.Transaction = tran;
                // With holdlock the range lock lasts until commit or rollback. A second sender
                // running this query waits, so two batches never share a seq range. On an empty
                // table this returns 1.
                idCmd.CommandText = "select isnull(max(pht_seq), 0) + 1 from purhht with (updlock, holdlock)";
                firstSeq = Convert.ToInt64(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            var seq = firstSeq;
            var logged = new List<(long TxId, long Supplier, int Count, decimal Amount, long From, long To)>();

            foreach (var (tx, plan) in batch)
            {
                if (plan.Rows.Count == 0) continue;
                // The day is the date's eight yyyyMMdd digits read as one integer.
                var day = int.Parse(tx.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                var from = seq;
                foreach (var r in plan.Rows)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = @"insert into purhht
    (pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice,
     pht_date, pht_seq, pht_site, pht_unitinqty, pht_unitname, pht_day, pht_time,
     pht_send, pht_emp, pht_headsheet)
values
    (@inout, @supplier, @barcode, @qty, @bprice, @sprice,
     getdate(), @seq, @site, 1, '', @day, 0,
     NULL, NULL, NULL)";
                    cmd.Parameters.Add("@inout", SqlDbType.Char, 1).Value = r.InOut;
                    cmd.Parameters.Add("@supplier", SqlDbType.Int).Value = (int)r.SupplierCode;
                    cmd.Parameters.Add("@barcode", SqlDbType.Char, 20).Value = r.Barcode;
                    cmd.Parameters.Add("@qty", SqlDbType.Int).Value = r.Qty;
                    cmd.Parameters.Add("@bprice", SqlDbType.Float).Value = (double)r.LineAmount;
                    cmd.Parameters.Add("@sprice", SqlDbType.Int).Value = r.SellPrice;
                    cmd.Parameters.Add("@seq", SqlDbType.Int).Value = (int)seq;
                    cmd.Parameters.Add("@site", SqlDbType.SmallInt).Value = (short)site;
                    cmd.Parameters.Add("@day", SqlDbType.Int).Value = day;
                    cmd.ExecuteNonQuery();
                    seq++;
                }
                // Rows[0] exists because empty plans were skipped above. Every row of one plan
                // carries the same supplierCode. For example, from=101 with 3 rows logs 101..103.
                logged.Add((tx.Id, plan.Rows[0].SupplierCode, plan.Rows.Count, plan.Rows.Sum(x => x.LineAmount), from, seq - 1));
            }
            var lastSeq = seq - 1;

            // 검증 — 읽은 행 수가 보낸 수와 다르면 되돌립니다.
            int verified;
            using (var ver = conn.CreateCommand())
            {
                ver.Transaction = tran;
                // Only this batch's rows can sit in firstSeq..lastSeq while the lock is held. They
                // were inserted with pht_send NULL, so the count should equal rows.Count exactly.
                ver.CommandText = "select count(*) from purhht where pht_seq between @from and @to and pht_send is null";
                ver.Parameters.Add("@from", SqlDbType.Int).Value = (int)firstSeq;
                ver.Parameters.Add("@to", SqlDbType.Int).Value = (int)lastSeq;
                verified = Convert.ToInt32(ver.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            if (verified != rows.Count)
            {
                tran.Rollback();
                return new PosSendResult(false, 0, 0, 0, $"보낸 뒤 확인했더니 건수가 맞지 않아 되돌렸습니다(보냄 {rows.Count} · 확인 {verified}). 다시 시도해 주세요.");
            }

            tran.Commit();
            // The lockout is cleared only after a committed send.
            PosLink.ResetLockout();
            foreach (var e in logged)
                db.SavePosSentLog(e.TxId, e.Supplier, e.Count, e.Amount, e.From, e.To);

            return new PosSendResult(true, rows.Count, firstSeq, lastSeq,
                $"포스로 매입 {logged.Count}건 · {rows.Count}품목을 보냈습니다.\n\n" +
                "포스 매입전표 화면 아래 '핸드터미널 수신리스트'에서 확인한 뒤,\n그 화면에서 매입전표로 저장하시면 됩니다. (가격 반영 여부는 포스에서 한 번 더 확인합니다)");
        }
        catch (SqlException se) { return new PosSendResult(false, 0, 0, 0, PosLink.DescribeForSend(se)); }
        catch (Exception e) { return new PosSendResult(false, 0, 0, 0, "보내지 못했습니다: " + e.Message); }
    }
}
