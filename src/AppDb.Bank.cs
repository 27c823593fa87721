/*
 * Reads and writes several SQLite tables for this partial class: it finds auto-scan items by image
 * hash or Telegram id, resolves and learns partner item-name aliases, merges transactions and
 * collections into one balance ledger, manages bank accounts and imported statement lines, and
 * stores card-mail receipts. Each method opens its own connection through Open() and disposes it
 * before returning. The bank and card-mail methods first call their Ensure method, which creates
 * tables and columns once and then sets a flag so later calls skip the work. Write methods call
 * AppMode.EnsureWritable before they touch the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace JalvaTec
{
    internal sealed partial class AppDb
    {
        // 정확히 같은 사진(해시) → 우리가 '항목으로 넣어둔' 문서 찾기
        // 항목 행의 image_hash 에 스캔·Telegram의 두 출처 식별자(해시/TG)가 함께 저장되므로, 어느 쪽이든 잡히게 instr 로 찾는다(해시는 앞부분 일치, TG는 포함).
        public AutoScanItem FindAutoScanByImageHash(string sha256, string telegramUniqueId = "")
        {
            // Null and blank inputs both become empty strings, and when neither identifier is left
            // the method returns null without querying.
            string hash = (sha256 ?? "").Trim();
            string tg = (telegramUniqueId ?? "").Trim();
            if (hash.Length == 0 && tg.Length == 0) return null;
            using (SqliteConnection cn = Open())
            using (SqliteCommand cmd = cn.CreateCommand())
            {
                // A SHA match must sit at the start of image_hash (instr = 1), while the Telegram
                // tag may appear anywhere in it; the "<> ''" guards keep an empty parameter out of
                // the match, and when several rows match, the newest id wins.
                cmd.CommandText = @"select id, mode, scan_date, partner_name, image_path, status, total_amount, result_json, memo, purpose, image_hash
from auto_scan_items
where image_hash <> ''
  and ((@sha <> '' and instr(image_hash, @sha) = 1)
       or (@tg <> '' and instr(image_hash, @tg) > 0))
order by id desc
limit 1";
                AddParam(cmd, "@sha", hash);
                // The Telegram id is searched with its "tg:" prefix, so an id "AgAD12" looks for
                // "tg:AgAD12" inside image_hash.
                AddParam(cmd, "@tg", tg.Length > 0 ? "tg:" + tg : "");
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // Columns are read in the select order; scan_date is parsed with the invariant
                    // culture and throws if the stored text is not a date.
                    return new AutoScanItem(
                        r.GetInt64(0), r.GetString(1), DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture),
                        r.GetString(3), r.GetString(4), r.GetString(5), r.GetDecimal(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10));
                }
            }
        }

        // 별칭(vendor_item_aliases) 조회 — 항목별 응답에 품명 출처(포함/학습/제안 — SKILL.md 단계 8형식)를 표시하기 위해.
        // 거래처별 별칭이 우선(partner_id 내림차순), 그래도 없으면 공통(0). 반환: 품목코드 + 학습시각 + 거래처별 별칭 여부.
        public (long productId, DateTime learnedAt, bool partnerSpecific)? FindAlias(long partnerId, string rawName)
        {
            // A null or blank raw name returns null before any connection is opened.
            rawName = (rawName ?? "").Trim();
            if (rawName.Length == 0) return null;
            using (SqliteConnection cn = Open())
            using (SqliteCommand cmd = cn.CreateCommand())
            {
                // The join ignores aliases whose product is inactive, and ordering by partner_id
                // descending puts a partner's own row ahead of the common row 0; for partner 7
                // with rows for 7 and 0, the row for 7 is returned.
                cmd.CommandText = @"select a.product_id, a.updated_at, a.partner_id from vendor_item_aliases a
join products p on p.id = a.product_id and p.is_active = 1
where a.raw_name=@raw_name and (a.partner_id=@partner_id or a.partner_id=0)
order by a.partner_id desc
limit 1";
                AddParam(cmd, "@raw_name", rawName);
                AddParam(cmd, "@partner_id", partnerId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    // An unparseable updated_at yields DateTime.MinValue instead of an exception,
                    // so one bad timestamp does not hide the alias.
                    var learnedAt = DateTime.TryParse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _la) ? _la : DateTime.MinValue;
                    // partnerSpecific is true only when the matched row belongs to a partner
                    // (partner_id > 0), not the common row.
                    return (r.GetInt64(0), learnedAt, r.GetInt64(2) > 0);
                }
            }
        }
        // AI/별칭을 통한 반복 학습.
        // includeGlobal=true  : 같은 거래처 + 공통 품명 별칭을 함께 저장(동일 이름 전체 반영)
        // includeGlobal=false : 해당 거래처 컨텍스트 한정으로 저장(다른 거래처 선택 시 우선 후보에서 제외되도록 분리 별칭)
        public void LearnItemAlias(long partnerId, string rawName, long productId, bool includeGlobal)
        {
            // The global case is handed to the three-argument overload and returns at once;
            // everything below runs only for the partner-only case.
            if (includeGlobal)
            {
                LearnItemAlias(partnerId, rawName, productId);
                return;
            }
            rawName = (rawName ?? "").Trim();
            // A partner id of 0 or less is rejected here, so this path never writes the common row
            // 0.
            if (partnerId <= 0 || rawName.Length == 0 || productId <= 0) return;
            using (SqliteConnection cn = Open())
            using (SqliteCommand cmd = cn.CreateCommand())
            {
                // The upsert relies on a unique (partner_id, raw_name) key; an existing alias is
                // repointed to the new product and its hit_count grows by one, e.g. 3 becomes 4.
                cmd.CommandText = @"insert into vendor_item_aliases(partner_id, raw_name, product_id, hit_count, updated_at)
values(@partner_id, @raw_name, @product_id, 1, @updated_at)
on conflict(partner_id, raw_name) do update set
    product_id=excluded.product_id,
    hit_count=vendor_item_aliases.hit_count + 1,
    updated_at=excluded.updated_at";
                AddParam(cmd, "@partner_id", partnerId);
                AddParam(cmd, "@raw_name", rawName);
                AddParam(cmd, "@product_id", productId);
                // The timestamp is local time in a fixed invariant format, the same text FindAlias
                // later parses back.
                AddParam(cmd, "@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }
        }

        // 통합 원장: from 이후 거래(매출/매입 units) + 수금을 시간순으로. 금액: 매출(+금액/반품은 −), 매입(−금액/반품 +), 수금 −금액
        public List<BalanceLedgerLine> GetBalanceLedgerSince(DateTime from)
        {
            List<BalanceLedgerLine> result = new List<BalanceLedgerLine>();
            using (SqliteConnection cn = Open())
            {
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // One row per transaction: the left join makes an item-less transaction give
                    // total 0, n 0 and an empty name, and min(product_name) picks the
                    // alphabetically smallest name, not the first entered.
                    cmd.CommandText = @"select t.partner_id, t.tx_date, t.kind,
       coalesce(sum(i.amount), 0) as total,
       count(i.id) as n,
       coalesce(min(i.product_name), '') as first_name
from transactions t
left join transaction_items i on i.transaction_id = t.id
where t.tx_date >= @from
group by t.id
order by t.tx_date, t.id";
                    // tx_date is compared as text against a yyyy-MM-dd string, so the filter works
                    // because that format sorts in date order.
                    AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Any kind other than "Sale" is handled as a purchase.
                            bool isSale = r.GetString(2) == "Sale";
                            decimal raw = r.GetDecimal(3);
                            int n = r.GetInt32(4);
                            string first = r.GetString(5);
                            // With three items and smallest name "볼트" the description becomes "볼트
                            // 외 2건"; a single item keeps just its name.
                            string desc = n > 1 ? first + " 외 " + (n - 1) + "건" : first;
                            // Only sales are split by sign into 반품 and 매출; a purchase is labelled
                            // 매입 even when its total is negative.
                            string ledgerKind = isSale ? (raw < 0 ? "반품" : "매출") : "매입";
                            // Sales keep their sign and purchases are negated: a 50000 purchase
                            // becomes −50000 and a −20000 purchase return becomes +20000.
                            result.Add(new BalanceLedgerLine(r.GetInt64(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture), ledgerKind, desc, isSale ? raw : -raw));
                        }
                    }
                }
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // Only payments of kind 수금 are read; the amount goes through Convert.ToDecimal
                    // on the raw value and is negated, so a 30000 collection lowers the balance by
                    // 30000.
                    cmd.CommandText = "select partner_id, pay_date, amount, memo from payments where kind = '수금' and pay_date >= @from order by pay_date, id";
                    AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            result.Add(new BalanceLedgerLine(r.GetInt64(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture), "수금", r.GetString(3), -Convert.ToDecimal(r.GetValue(2), CultureInfo.InvariantCulture)));
                    }
                }
                // OrderBy is stable, so on equal dates transaction lines come before 수금 lines, and
                // each group keeps its SQL order by date and id.
                return result.OrderBy(x => x.Date).ThenBy(x => x.Kind == "수금" ? 1 : 0).ToList();
            }
        }

        // v1.37.0 계좌 거래내역(엑셀 수입/지출/잔액) — v25 bank_reconcile.json 의 bank_accounts/bank_transactions 이전
        // db-change-guide 8절: 기존 테이블 스키마 변경 금지 → 추가는 ALTER TABLE 컬럼 / 신규 테이블만.
        // 여기서는 v25 대조 엔진이 쓰던 메모리 모델과 같은 이름의 명시적 거래 테이블을 신규 생성만 한다.
        private void EnsureBankSchema(SqliteConnection db)
        {
            // The ready flag is set only after every step below succeeds, so an exception partway
            // leaves it false and the next call retries the whole setup.
            if (_bankSchemaReady) return;
            using (SqliteCommand cmd = db.CreateCommand())
            {
                // create if not exists makes this harmless on a database that already has the
                // table.
                cmd.CommandText = @"create table if not exists bank_accounts (
    id integer primary key autoincrement,
    bank text not null default '',
    account_no text not null default '',
    alias text not null default '',
    holder text not null default '',
    is_active integer not null default 1,
    source_ref text not null default '',
    created_at text not null default current_timestamp
);";
                ExecuteSchema(db, cmd.CommandText);
            }
            // 기존 bank_transaction_raw 확장(테이블 자체는 이전 앱에서 이미 존재 — 도면/대사 신호는 v25 추가분)
            EnsureColumn(db, "bank_transaction_raw", "counterparty", "text not null default ''");
            EnsureColumn(db, "bank_transaction_raw", "kind", "text not null default ''");
            EnsureColumn(db, "bank_transaction_raw", "source", "text not null default ''");
            EnsureColumn(db, "bank_transaction_raw", "has_time", "integer not null default 1");
            EnsureColumn(db, "bank_transaction_raw", "seq", "integer not null default 0");
            using (SqliteCommand cmd = db.CreateCommand())
            {
                // The index follows the (account_id, transaction_at, seq) order that GetBankLines
                // and GetBankAccountStats sort by.
                cmd.CommandText = "create index if not exists ix_bank_raw_account_at on bank_transaction_raw(account_id, transaction_at, seq)";
                ExecuteSchema(db, cmd.CommandText);
            }
            _bankSchemaReady = true;
        }

        public List<BankAccount> GetBankAccounts()
        {
            using (SqliteConnection cn = Open())
            {
                EnsureBankSchema(cn);
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // Active accounts come first, then the rest by id; only a stored 1 is read as
                    // active.
                    cmd.CommandText = "select id, bank, account_no, alias, holder, is_active, source_ref from bank_accounts order by is_active desc, id";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        var list = new List<BankAccount>();
                        while (r.Read())
                            list.Add(new BankAccount(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetInt64(5) == 1, r.GetString(6)));
                        return list;
                    }
                }
            }
        }

        public long SaveBankAccount(BankAccount a)
        {
            AppMode.EnsureWritable();
            using (SqliteConnection cn = Open())
            {
                EnsureBankSchema(cn);
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // Id 0 means a new row, and the appended select returns its new rowid; the
                    // update branch returns the id it was given.
                    if (a.Id == 0)
                    {
                        cmd.CommandText = "insert into bank_accounts(bank, account_no, alias, holder, is_active, source_ref) values(@b, @n, @a, @h, @act, @s); select last_insert_rowid();";
                    }
                    else
                    {
                        cmd.CommandText = "update bank_accounts set bank=@b, account_no=@n, alias=@a, holder=@h, is_active=@act, source_ref=@s where id=@id; select @id;";
                        AddParam(cmd, "@id", a.Id);
                    }
                    // Text fields are trimmed before storing, so leading or trailing spaces from
                    // input never reach the table.
                    AddParam(cmd, "@b", a.Bank.Trim());
                    AddParam(cmd, "@n", a.AccountNo.Trim());
                    AddParam(cmd, "@a", a.Alias.Trim());
                    AddParam(cmd, "@h", a.Holder.Trim());
                    AddParam(cmd, "@act", a.IsActive ? 1 : 0);
                    AddParam(cmd, "@s", (a.SourceRef ?? "").Trim());
                    return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
            }
        }

        public bool DeleteBankAccount(long id)
        {
            AppMode.EnsureWritable();
            using (SqliteConnection cn = Open())
            {
                EnsureBankSchema(cn);
                // 거래내역이 있으면 삭제 금지(목업과 동일) — 먼저 개수 확인
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // An account that still has statement lines is kept and false is returned;
                    // otherwise the delete runs and true is returned even if no row had that id.
                    cmd.CommandText = "select count(*) from bank_transaction_raw where account_id=@id";
                    AddParam(cmd, "@id", id);
                    if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) return false;
                }
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "delete from bank_accounts where id=@id";
                    AddParam(cmd, "@id", id);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
        }

        // 거래내역 파일 파싱 결과 적재(중복 차단: dedup_key 충돌 시 건너뜀). dedup_key 는 호출 측이 계산해 넘긴다.
        internal (int inserted, int dup) InsertBankLines(long batchId, long accountId, string source,
            IReadOnlyList<(BankStatementRow row, string dedupKey, long seq)> rows)
        {
            AppMode.EnsureWritable();
            using (SqliteConnection cn = Open())
            {
                EnsureBankSchema(cn);
                // All rows go into one transaction, so a failure before Commit rolls back the
                // whole batch and the version bump never runs.
                using (SqliteTransaction tx = cn.BeginTransaction())
                {
                    using (SqliteCommand cmd = cn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // on conflict(dedup_key) do nothing makes ExecuteNonQuery return 1 for a
                        // new row and 0 for a duplicate; fee, raw_json, status 'New' and
                        // ledger_ref_id 0 are fixed for every imported line.
                        cmd.CommandText = @"insert into bank_transaction_raw(batch_id, account_id, transaction_at, description, deposit_amount, withdrawal_amount, fee_amount,
    balance_amount, branch, memo, raw_json, dedup_key, status, ledger_ref_id, counterparty, kind, source, has_time, seq)
values(@batch, @acc, @at, @desc, @in, @out, 0, @bal, @branch, @memo, '', @key, 'New', 0, @cp, @kind, @src, @ht, @seq)
on conflict(dedup_key) do nothing";
                        // The typed parameters are created once and only their values change per
                        // row, so one command serves the whole loop.
                        SqliteParameter pBatch = cmd.Parameters.Add("@batch", SqliteType.Integer);
                        SqliteParameter pAcc = cmd.Parameters.Add("@acc", SqliteType.Integer);
                        SqliteParameter pAt = cmd.Parameters.Add("@at", SqliteType.Text);
                        SqliteParameter pDesc = cmd.Parameters.Add("@desc", SqliteType.Text);
                        SqliteParameter pIn = cmd.Parameters.Add("@in", SqliteType.Real);
                        SqliteParameter pOut = cmd.Parameters.Add("@out", SqliteType.Real);
                        SqliteParameter pBal = cmd.Parameters.Add("@bal", SqliteType.Real);
                        SqliteParameter pBranch = cmd.Parameters.Add("@branch", SqliteType.Text);
                        SqliteParameter pMemo = cmd.Parameters.Add("@memo", SqliteType.Text);
                        SqliteParameter pKey = cmd.Parameters.Add("@key", SqliteType.Text);
                        SqliteParameter pCp = cmd.Parameters.Add("@cp", SqliteType.Text);
                        SqliteParameter pKind = cmd.Parameters.Add("@kind", SqliteType.Text);
                        SqliteParameter pSrc = cmd.Parameters.Add("@src", SqliteType.Text);
                        SqliteParameter pHt = cmd.Parameters.Add("@ht", SqliteType.Integer);
                        SqliteParameter pSeq = cmd.Parameters.Add("@seq", SqliteType.Integer);
                        // With 10 rows of which 7 are new, ins ends at 7 and the method returns
                        // (7, 3).
                        int ins = 0;
                        foreach (var row in rows)
                        {
                            BankStatementRow r = row.row;
                            string dedupKey = row.dedupKey;
                            pBatch.Value = batchId;
                            pAcc.Value = accountId;
                            // This exact format is what GetBankLines and GetBankAccountStats parse
                            // with ParseExact, and as text it sorts in time order.
                            pAt.Value = r.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            pDesc.Value = r.Description;
                            // Amounts are stored as REAL (double) and read back with GetDouble
                            // cast to decimal.
                            pIn.Value = (double)r.Deposit;
                            pOut.Value = (double)r.Withdrawal;
                            pBal.Value = (double)r.Balance;
                            pBranch.Value = r.Branch;
                            pMemo.Value = r.Memo;
                            pKey.Value = dedupKey;
                            pCp.Value = r.Counterparty;
                            pKind.Value = r.Kind;
                            pSrc.Value = source;
                            pHt.Value = r.HasTime ? 1 : 0;
                            pSeq.Value = row.seq;
                            ins += cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                        // The data version is bumped only after a successful commit.
                        BumpDataVersion();
                        return (ins, rows.Count - ins);
                    }
                }
            }
        }

        public List<BankLine> GetBankLines(long accountId, DateTime from, DateTime to, string search = "", int limit = 50000)
        {
            using (SqliteConnection cn = Open())
            {
                EnsureBankSchema(cn);
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // An accountId of 0 or less lists every account, and rows with account_id 0
                    // are always left out; the search clause is added only for non-blank text, and
                    // limit is an integer put straight into the SQL.
                    cmd.CommandText = $@"select id, account_id, transaction_at, has_time, description, counterparty, deposit_amount, withdrawal_amount, balance_amount,
       kind, branch, memo, source, seq
from bank_transaction_raw
where account_id <> 0 and transaction_at >= @from and transaction_at < @to
  {(accountId > 0 ? "and account_id = @acc" : "")}
  {(search.Trim().Length > 0 ? "and (description like @q or counterparty like @q or memo like @q or kind like @q)" : "")}
order by account_id, transaction_at, seq, id
limit {limit}";
                    AddParam(cmd, "@from", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    // The upper bound is the day after `to` with an exclusive "<", so every time
                    // on the `to` day, up to 23:59:59, is included.
                    AddParam(cmd, "@to", to.Date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    // @acc and @q are bound every time, even when the SQL text does not use them.
                    AddParam(cmd, "@acc", accountId);
                    // The trimmed search text is wrapped in % for a substring LIKE over
                    // description, counterparty, memo and kind.
                    AddParam(cmd, "@q", "%" + search.Trim() + "%");
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        var list = new List<BankLine>();
                        while (r.Read())
                        {
                            list.Add(new BankLine(
                                r.GetInt64(0), r.GetInt64(1),
                                DateTime.ParseExact(r.GetString(2), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                r.GetInt64(3) == 1,
                                r.GetString(4), r.GetString(5),
                                (decimal)r.GetDouble(6), (decimal)r.GetDouble(7), (decimal)r.GetDouble(8),
                                r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12), r.GetInt64(13)));
                        }
                        return list;
                    }
                }
            }
        }

        // 계좌 카드용 집계: 계좌별 행 수 + 첫/최근 거래일 + 최근 잔액
        public Dictionary<long, (int rows, DateTime firstAt, DateTime lastAt, decimal lastBalance)> GetBankAccountStats()
        {
            using (SqliteConnection cn = Open())
            {
                EnsureBankSchema(cn);
                using (SqliteCommand cmd = cn.CreateCommand())
                {
                    // The subquery takes the balance of the latest line per account, with seq and
                    // id breaking ties on equal timestamps, which matches the GetBankLines order.
                    cmd.CommandText = @"select account_id, count(*), min(transaction_at), max(transaction_at),
       (select balance_amount from bank_transaction_raw b2 where b2.account_id = b.account_id order by transaction_at desc, seq desc, id desc limit 1)
from bank_transaction_raw b where account_id <> 0 group by account_id";
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        var dict = new Dictionary<long, (int, DateTime, DateTime, decimal)>();
                        // The first and last dates come from text min/max, which is valid because
                        // of the fixed timestamp format; a null latest balance becomes 0.
                        while (r.Read())
                            dict[r.GetInt64(0)] = (r.GetInt32(1), DateTime.ParseExact(r.GetString(2), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                DateTime.ParseExact(r.GetString(3), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), r.IsDBNull(4) ? 0m : (decimal)r.GetDouble(4));
                        return dict;
                    }
                }
            }
        }
        // ── v1.1402.0 카드 매입 영수증(카드 메일) + 공급가/부가세 미확정 지출 ──
        // 테이블은 처음 사용할 때 지연 생성한다.
        private void EnsureCardMailTables(SqliteConnection db)
        {
            // The flag is set only at the end, so a failure partway repeats the setup on the next
            // call.
            if (_cardMailTablesReady) return;
            // 메일 본문 파싱 결과(승인/결제내역 영수증)
            ExecuteSchema(db, @"create table if not exists card_mail_receipts (
    dedup_key text primary key,
    pg text not null default '',
    paid_at text not null,
    vendor text not null default '',
    item text not null default '',
    amount integer not null default 0,
    card text not null default '',
    approval_no text not null default '',
    receipt_url text not null default '',
    account text not null default '',
    money_record_id integer not null default 0,
    added_at text not null default current_timestamp
);
create index if not exists ix_card_mail_receipts_paid on card_mail_receipts(paid_at);");
            // v1.1498.0: 원본 .eml 파일명
            EnsureColumn(db, "card_mail_receipts", "mail_file", "text not null default ''");
            // v1.1403.0 카드 메일 첨부 영수증의 금액 구성. 미확정 건은 -1, 확인된 값은 0 이상.
            EnsureColumn(db, "card_mail_receipts", "slip_supply", "integer not null default -1");
            EnsureColumn(db, "card_mail_receipts", "slip_tax", "integer not null default -1");
            EnsureColumn(db, "card_mail_receipts", "slip_free", "integer not null default -1");
            EnsureColumn(db, "card_mail_receipts", "slip_service", "integer not null default -1");
            EnsureColumn(db, "card_mail_receipts", "slip_total", "integer not null default -1");
            // slip_biz and slip_file default to empty text, unlike the numeric slip columns that
            // start at −1.
            EnsureColumn(db, "card_mail_receipts", "slip_biz", "text not null default ''");
            EnsureColumn(db, "card_mail_receipts", "slip_file", "text not null default ''");
            // 지출 행에 연결되는 증빙서류(영수증) 첨부 경로 — money_records 확장(신규 테이블 추가 아님).
            EnsureColumn(db, "money_records", "evidence_path", "text not null default ''");
            // Reaching this line means every table, index and column above now exists.
            _cardMailTablesReady = true;
        }

        // 파서가 채운 결과를 그대로 저장(중복 차단: 같은 키 INSERT OR IGNORE + 보강 UPDATE). 저장한 건수 반환.
        public int SaveCardMailReceipts(IReadOnlyList<CardMailReceipt> receipts)
        {
            AppMode.EnsureWritable();
            using (SqliteConnection cn = Open())
            {
                EnsureCardMailTables(cn);
                using (SqliteTransaction tx = cn.BeginTransaction())
                {
                    int saved = 0;
                    foreach (CardMailReceipt r in receipts)
                    {
                        // A fresh command is made per receipt, and all of them share one
                        // transaction so the batch commits together.
                        using (SqliteCommand cmd = cn.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // Two checks stop duplicates: insert or ignore on the dedup_key
                            // primary key, and the not-exists test that skips a row under a
                            // different key whose pg, time, amount, vendor, item and approval
                            // number all match.
                            cmd.CommandText = @"insert or ignore into card_mail_receipts(dedup_key, pg, paid_at, vendor, item, amount, card, approval_no, receipt_url, account, mail_file)
select @key, @pg, @paid, @vendor, @item, @amount, @card, @approval, @url, @account, @file
where not exists (select 1 from card_mail_receipts o where o.pg=@pg and o.paid_at=@paid and o.amount=@amount
                  and o.vendor=@vendor and o.item=@item and o.approval_no=@approval)";
                            AddParam(cmd, "@key", r.DedupKey);
                            AddParam(cmd, "@pg", r.Pg);
                            // Payment time is kept to the minute, so the not-exists test treats
                            // same-minute receipts with identical fields as one.
                            AddParam(cmd, "@paid", r.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                            AddParam(cmd, "@vendor", r.Vendor);
                            AddParam(cmd, "@item", r.Item);
                            AddParam(cmd, "@amount", r.Amount);
                            AddParam(cmd, "@card", r.Card);
                            AddParam(cmd, "@approval", r.ApprovalNo);
                            AddParam(cmd, "@url", r.ReceiptUrl);
                            AddParam(cmd, "@account", r.Account);
                            AddParam(cmd, "@file", r.MailFile);
                            // n is 1 when the row was inserted and 0 when either duplicate check
                            // skipped it.
                            int n = cmd.ExecuteNonQuery();
                            saved += n;
                            // A skipped receipt that carries a mail file only fills mail_file on a
                            // matching row where it is still empty; a stored file name is never
                            // overwritten, and this update does not add to saved.
                            if (n == 0 && r.MailFile.Length > 0)
                            {
                                using (SqliteCommand up = cn.CreateCommand())
                                {
                                    up.Transaction = tx;
                                    // 같은 키이거나 (거래처, 품명, 승인번호)까지 함께 일치해야만 "이미 같은 건"을 노린 보강으로 본다.
                                    // 파일명이 다른 행에 물려 있다는 이유만으로 보강하면 다른 건으로 파일명이 옮겨 붙는다.
                                    up.CommandText = @"update card_mail_receipts set mail_file=@file
where mail_file='' and (dedup_key=@key or (pg=@pg and paid_at=@paid and amount=@amount and vendor=@vendor and item=@item and approval_no=@approval))";
                                    AddParam(up, "@file", r.MailFile);
                                    AddParam(up, "@key", r.DedupKey);
                                    AddParam(up, "@pg", r.Pg);
                                    AddParam(up, "@paid", r.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                                    AddParam(up, "@amount", r.Amount);
                                    AddParam(up, "@vendor", r.Vendor);
                                    AddParam(up, "@item", r.Item);
                                    AddParam(up, "@approval", r.ApprovalNo);
                                    up.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    tx.Commit();
                    // The count covers only newly inserted rows, not rows that merely got a mail
                    // file filled in.
                    return saved;
                }
            }
        }
    }
}
