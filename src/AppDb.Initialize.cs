/*
 * Creates and upgrades the SQLite schema for every role except Sub, then runs data cleanups,
 * seeding and version stamping on the same connection. A Sub role is sent to InitializeSub and
 * returns. Any other role opens one connection, sets the journal mode and runs one large
 * create-if-missing script. It then adds columns, further tables and indexes, and calls the
 * Initialize* helpers. Because each create uses if not exists, a column added to a table later has
 * to be added through EnsureColumn as well, or it never reaches a database that already has the
 * table. Data fixups and seeding come only after all schema steps, and BumpDataVersion is the last
 * call.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// The body is one ordered sequence on one connection. The schema comes first, then column
    /// additions that later index statements depend on, then data steps that run once all schema
    /// steps are done. Moving an index or fixup above the column it names would run it against a
    /// table that, on an older database, may still lack that column. The Sub check comes before
    /// Open, so a Sub role never opens a connection here.
    /// </summary>
    private void Initialize()
    {
        // 보조 PC(LAN)는 DB를 직접 만들지 않는다 — 본체에서만 만든다. 여기서 만들면
        // 본체와 다른 판으로 만들어져 저장·조회가 다른 판에서 갈라진다.
        if (_lanRole == LanRole.Sub) { InitializeSub(); return; }
        // This connection is disposed only when Initialize returns, after BumpDataVersion. Every
        // helper below receives this same connection instead of opening its own.
        using var conn = Open();
        // Only LanRole.Main gets the rollback journal in delete mode; every other role that
        // reaches this line gets WAL. WAL keeps its index in shared memory, which processes on
        // different machines cannot share, so WAL does not suit a file that other PCs open over a
        // network. Delete mode works in that case, at the cost of readers and writers waiting on
        // each other more often.
        Execute(conn, _lanRole == LanRole.Main ? "pragma journal_mode=delete" : "pragma journal_mode=wal");
        // The script runs as one batch, and each table and index is guarded by if not exists. On
        // an existing database only missing objects are created, and existing tables keep their
        // old column set. Inserts elsewhere must respect the uniqueness rules set here:
        // bank_transaction_raw rejects a second row with the same dedup_key, and
        // import_source_refs allows one row per source and source_key. vendor_item_aliases allows
        // one row per partner_id and raw_name, with partner_id defaulting to 0. The on delete
        // cascade clauses act only on connections with SQLite foreign key enforcement turned on.
        Execute(conn, """
            create table if not exists partners (
                id integer primary key autoincrement,
                kind text not null,
                name text not null,
                business_number text not null default '',
                representative text not null default '',
                phone text not null default '',
                address text not null default '',
                notes text not null default '',
                is_active integer not null default 1,
                created_at text not null default current_timestamp
            );
            create index if not exists ix_partners_kind_name on partners(kind, name);

            create table if not exists products (
                id integer primary key autoincrement,
                code text not null default '',
                name text not null,
                origin text not null default '',
                spec text not null default '',
                unit text not null default '개',
                default_purchase_price real not null default 0,
                default_sale_price real not null default 0,
                is_active integer not null default 1,
                category text not null default '',
                standard_name text not null default '',
                grade text not null default '',
                is_taxable integer not null default 0,
                nominal_qty_in_base real not null default 0,
                base_unit text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_products_name on products(name);

            create table if not exists transactions (
                id integer primary key autoincrement,
                tx_date text not null,
                kind text not null,
                partner_id integer not null references partners(id),
                memo text not null default '',
                created_at text not null default current_timestamp
            );

            create table if not exists transaction_items (
                id integer primary key autoincrement,
                transaction_id integer not null references transactions(id) on delete cascade,
                product_id integer references products(id),
                product_code text not null default '',
                product_name text not null,
                origin text not null default '',
                spec text not null default '',
                unit text not null default '개',
                quantity real not null default 0,
                unit_price real not null default 0,
                amount real not null default 0,
                memo text not null default ''
            );

            create table if not exists payments (
                id integer primary key autoincrement,
                partner_id integer not null references partners(id),
                kind text not null,
                pay_date text not null,
                amount real not null default 0,
                memo text not null default ''
            );

            create table if not exists remote_agents (
                slot_no integer primary key,
                name text not null default '',
                remote_id text not null default '',
                status text not null default '대기',
                updated_at text not null
            );

            create table if not exists money_records (
                id integer primary key autoincrement,
                kind text not null,
                record_date text not null,
                category text not null default '',
                partner_name text not null default '',
                amount real not null default 0,
                payment_method text not null default '',
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_money_records_kind_date on money_records(kind, record_date);

            create table if not exists tax_invoices (
                id integer primary key autoincrement,
                issue_date text not null,
                direction text not null,
                partner_name text not null default '',
                business_number text not null default '',
                supply_amount real not null default 0,
                tax_amount real not null default 0,
                status text not null default '',
                memo text not null default '',
                approval_no text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_tax_invoices_date on tax_invoices(issue_date);

            create table if not exists business_documents (
                id integer primary key autoincrement,
                doc_type text not null,
                doc_date text not null,
                partner_name text not null default '',
                title text not null default '',
                total_amount real not null default 0,
                status text not null default '',
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_business_documents_type_date on business_documents(doc_type, doc_date);

            create table if not exists delivery_orders (
                id integer primary key autoincrement,
                store_name text not null,
                delivery_date text not null,
                product_name text not null,
                spec text not null default '',
                origin text not null default '',
                quantity real not null default 0,
                unit text not null default '',
                source_page text not null default '',
                sent_at text not null default current_timestamp,
                is_printed integer not null default 0,
                memo text not null default ''
            );
            create index if not exists ix_delivery_orders_date on delivery_orders(delivery_date, store_name);

            create table if not exists shared_statements (
                id integer primary key autoincrement,
                token text not null unique,
                transaction_id integer not null references transactions(id) on delete cascade,
                created_at text not null default current_timestamp,
                view_count integer not null default 0
            );

            create table if not exists customer_orders (
                id integer primary key autoincrement,
                store_id integer not null default 0,
                store_name text not null default '',
                order_date text not null,
                contact_name text not null default '',
                contact_phone text not null default '',
                raw_text text not null default '',
                status text not null default '대기',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_customer_orders_date on customer_orders(order_date);

            create table if not exists app_settings (
                key text primary key,
                value text not null default '',
                updated_at text not null default current_timestamp
            );

            create table if not exists telegram_inbox (
                id integer primary key autoincrement,
                received_at text not null,
                sender text not null default '',
                file_name text not null default '',
                status text not null default '',
                result_summary text not null default '',
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_telegram_inbox_received on telegram_inbox(received_at);

            create table if not exists auto_scan_items (
                id integer primary key autoincrement,
                mode text not null,
                scan_date text not null,
                partner_name text not null default '',
                image_path text not null default '',
                status text not null default '',
                total_amount real not null default 0,
                result_json text not null default '',
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_auto_scan_items_mode_date on auto_scan_items(mode, scan_date);

            create table if not exists vendor_item_aliases (
                id integer primary key autoincrement,
                partner_id integer not null default 0,
                raw_name text not null,
                product_id integer not null references products(id) on delete cascade,
                hit_count integer not null default 1,
                updated_at text not null default current_timestamp,
                unique(partner_id, raw_name)
            );
            create index if not exists ix_vendor_item_aliases_raw on vendor_item_aliases(raw_name);

            create table if not exists receipt_files (
                id integer primary key autoincrement,
                received_at text not null,
                source text not null default 'manual',
                partner_name text not null default '',
                amount real not null default 0,
                file_path text not null,
                original_name text not null default '',
                transaction_id integer not null default 0,
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_receipt_files_received on receipt_files(received_at);
            create index if not exists ix_receipt_files_tx on receipt_files(transaction_id);

            create table if not exists partner_prices (
                id integer primary key autoincrement,
                partner_id integer not null,
                product_id integer not null default 0,
                product_name text not null default '',
                spec text not null default '',
                grade text not null default '',
                unit text not null default '',
                unit_price real not null default 0,
                kind text not null default 'Sale',
                memo text not null default '',
                updated_at text not null default current_timestamp,
                unique(partner_id, product_id, grade, kind)
            );
            create index if not exists ix_partner_prices on partner_prices(partner_id, kind);

            -- 2026-11-22 거래처 품목코드(가나상사 10111 = 다라스토어 201011) — 명세표 엑셀 복사·CSV에만 쓴다. 전표·재고·잔액과 무관
            create table if not exists partner_item_codes (
                partner_id integer not null,
                product_id integer not null,
                code text not null default '',
                updated_at text not null default '',
                primary key(partner_id, product_id)
            );

            create table if not exists import_batches (
                id integer primary key autoincrement,
                source text not null,
                profile_id integer not null default 0,
                period_from text,
                period_to text,
                file_name text not null default '',
                file_hash text not null default '',
                status text not null default 'Collected',
                collected_count integer not null default 0,
                new_count integer not null default 0,
                duplicate_count integer not null default 0,
                error_count integer not null default 0,
                created_at text not null default current_timestamp
            );
            create index if not exists ix_import_batches_source_created on import_batches(source, created_at);
            create index if not exists ix_import_batches_status on import_batches(status);

            create table if not exists bank_transaction_raw (
                id integer primary key autoincrement,
                batch_id integer not null references import_batches(id) on delete cascade,
                account_id integer not null default 0,
                transaction_at text not null,
                description text not null default '',
                deposit_amount real not null default 0,
                withdrawal_amount real not null default 0,
                fee_amount real not null default 0,
                balance_amount real not null default 0,
                branch text not null default '',
                memo text not null default '',
                raw_json text not null default '',
                dedup_key text not null,
                status text not null default 'New',
                ledger_ref_id integer not null default 0,
                created_at text not null default current_timestamp,
                unique(dedup_key)
            );
            create index if not exists ix_bank_transaction_raw_batch on bank_transaction_raw(batch_id, status);
            create index if not exists ix_bank_transaction_raw_tx_at on bank_transaction_raw(transaction_at);

            create table if not exists import_errors (
                id integer primary key autoincrement,
                batch_id integer not null references import_batches(id) on delete cascade,
                row_number integer not null default 0,
                raw_text text not null default '',
                error_code text not null default '',
                message text not null default '',
                retry_status text not null default 'Pending',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_import_errors_batch on import_errors(batch_id, retry_status);

            create table if not exists ai_usage_log (
                id integer primary key autoincrement,
                at text not null,
                provider text not null default '',
                purpose text not null default '',
                image_path text not null default '',
                success integer not null default 1,
                duration_ms integer not null default 0,
                paid integer not null default 0,
                note text not null default ''
            );
            create index if not exists ix_ai_usage_log_at on ai_usage_log(at);

            create table if not exists stock_lots (
                id integer primary key autoincrement,
                product_id integer not null default 0,
                product_name text not null default '',
                transaction_id integer not null default 0,
                intake_date text not null,
                expiry_date text not null default '',
                mfg_date text not null default '',
                lot_no text not null default '',
                barcode text not null default '',
                quantity real not null default 0,
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_stock_lots_expiry on stock_lots(expiry_date);
            create index if not exists ix_stock_lots_product on stock_lots(product_id);

            create table if not exists employees (
                id integer primary key autoincrement,
                name text not null,
                position text not null default '',
                hire_date text not null default '',
                phone text not null default '',
                account text not null default '',
                base_pay real not null default 0,
                is_active integer not null default 1,
                memo text not null default ''
            );

            create table if not exists payrolls (
                id integer primary key autoincrement,
                employee_id integer not null,
                year_month text not null,
                base_pay real not null default 0,
                allowance real not null default 0,
                deduction real not null default 0,
                net_pay real not null default 0,
                pay_date text not null default '',
                memo text not null default '',
                unique(employee_id, year_month)
            );
            create index if not exists ix_payrolls_ym on payrolls(year_month);

            -- POS(투게더포스) 연동: POS 상품·공급사를 읽어 온 캐시 + 바로장부 품목↔바코드 연결.
            -- ★POS DB에는 절대 쓰지 않는다(읽기 전용). 매입 전송은 수신함(purhht)에만 넣고
            --   품목 매칭·가격 반영·전표 확정은 POS가 한다. 바코드가 매칭 키다(품목코드 아님).
            create table if not exists pos_items (
                barcode text primary key,
                goods_code integer not null default 0,
                name text not null default '',
                spec text not null default '',
                supplier_code integer not null default 0,
                buy_price real not null default 0,
                sell_price real not null default 0,
                status integer not null default 0,
                synced_at text not null default '',
                last_buy_date text not null default ''   -- 포스에서 마지막으로 매입한 날 (후보 고를 때 판단 근거)
            );
            create index if not exists ix_pos_items_name on pos_items(name);

            create table if not exists pos_suppliers (
                sup_code integer primary key,
                name text not null default '',
                biz_no text not null default '',
                synced_at text not null default ''
            );

            -- 바로장부 품목 1개 ↔ POS 바코드 1개. matched_by: auto(사업자번호·이름 자동) / user(사람이 고름)
            create table if not exists pos_item_map (
                product_id integer primary key,
                barcode text not null,
                matched_by text not null default '',
                updated_at text not null default ''
            );
            create index if not exists ix_pos_item_map_barcode on pos_item_map(barcode);

            -- ★바코드 ↔ 품목은 여러 대 여러 관계다 (핸드터미널·매입 명세서용).
            --   ① 품목 하나에 바코드 여럿: 리뉴얼·행사팩으로 포장이 바뀌어도 옛 물건이 창고에 남는다.
            --   ② 바코드 하나에 품목 여럿: 참이슬 24병들이·20병들이 박스는 <같은 낱병>이 들어 있어
            --      낱병 바코드가 같다. 담배(보루/갑)도 마찬가지다. 재고는 낱병으로 잡으려고
            --      묶음에도 낱병 바코드를 쓰는 일이 흔하다(실사용 설명 2026-08-31).
            --      → barcode 를 기본키로 두면 24입을 배울 때 20입 연결이 지워진다. 반드시 복합키.
            --   qty_per_scan: 이 품목 하나에 낱병이 몇 개 들었나 (24입 박스면 24, 낱병이면 1).
            create table if not exists product_barcodes (
                barcode text not null,
                product_id integer not null,
                qty_per_scan real not null default 1,
                kind text not null default '낱개',   -- 낱개 / 박스
                source text not null default '',
                updated_at text not null default '',
                primary key (barcode, product_id)
            );
            create index if not exists ix_product_barcodes_product on product_barcodes(product_id);
            create index if not exists ix_product_barcodes_code on product_barcodes(barcode);

            -- 바로장부 거래처(매입처) ↔ POS 공급사 코드
            create table if not exists pos_partner_map (
                partner_id integer primary key,
                sup_code integer not null,
                matched_by text not null default '',
                updated_at text not null default ''
            );

            -- ★품목'그룹' 단위 연결 — 1차상품(농산물)은 바코드가 없고 품목명이 매번 달라진다.
            --   "복숭아[조치원]" "복숭아[김천]"처럼 새 품목이 계속 생겨도 같은 포스 코드로 가야 한다.
            --   (품목별 연결이 없으면 이 그룹 연결을 물려받는다 → 포스에 신규 코드가 늘지 않는다)
            create table if not exists pos_group_map (
                group_key text primary key,
                barcode text not null,
                updated_at text not null default ''
            );

            -- 포스로 보낸 기록 — 같은 매입을 두 번 보내는 사고를 막고, 원장에 '전송됨'을 표시한다.
            create table if not exists pos_sent_logs (
                id integer primary key autoincrement,
                transaction_id integer not null,
                sup_code integer not null default 0,
                line_count integer not null default 0,
                total_amount real not null default 0,
                seq_from integer not null default 0,
                seq_to integer not null default 0,
                sent_at text not null default ''
            );
            create index if not exists ix_pos_sent_tx on pos_sent_logs(transaction_id);

            -- 임시저장(가매출/가매입): 단가가 아직 안 나온 주문을 그대로 담아 두는 자리.
            -- ★실제 전표(transactions)와 분리한 이유 — 매출합계·미수·부가세·재고·유통이력 어디에도
            --   섞이면 안 되기 때문. 확정 저장할 때 비로소 transactions로 옮겨지고 이 행은 지워진다.
            create table if not exists draft_transactions (
                id integer primary key autoincrement,
                tx_date text not null,
                kind text not null,
                partner_id integer not null default 0,
                partner_name text not null default '',
                memo text not null default '',
                items_json text not null default '',
                created_at text not null default current_timestamp,
                updated_at text not null default ''
            );
            create index if not exists ix_draft_tx_kind_date on draft_transactions(kind, tx_date);

            create table if not exists import_source_refs (
                id integer primary key autoincrement,
                source text not null,
                source_key text not null,
                transaction_id integer not null default 0,
                created_at text not null default current_timestamp,
                unique(source, source_key)
            );
            create index if not exists ix_import_source_refs_source on import_source_refs(source);

            -- 타사 마스터(거래처/품목) 원본코드 → 바로장부 id 매핑.
            -- 병행 사용 중 사용자가 이름을 바꿔도 재이식이 같은 항목을 알아보게 하는 열쇠
            -- (이름 매칭만으로는 "마바농산 → 마바농산(가락동)" 개명 시 유령 중복이 생긴다).
            create table if not exists import_master_refs (
                id integer primary key autoincrement,
                source text not null,
                entity text not null,
                source_code text not null,
                local_id integer not null,
                created_at text not null default current_timestamp,
                unique(source, entity, source_code)
            );

            create table if not exists stock_adjustments (
                id integer primary key autoincrement,
                product_id integer not null references products(id),
                adj_date text not null,
                quantity real not null default 0,
                reason text not null default '실사',
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_stock_adjustments_product on stock_adjustments(product_id);
            """);

        // EnsureMoneyExtraColumns and the EnsureColumn calls run after the script because the
        // create statements above leave an existing table unchanged. These calls are how an older
        // database gains later columns. Every not null definition passed below carries a default,
        // which SQLite requires when ALTER TABLE adds a not null column to a table that already
        // has rows.
        EnsureMoneyExtraColumns(conn);
        // 고객 주문 → 판매전표 연결 (0 = 미전송)
        EnsureColumn(conn, "customer_orders", "sale_tx", "integer not null default 0");
        // approval_no is also in the tax_invoices create statement. This call covers a
        // tax_invoices table that already exists without that column.
        EnsureColumn(conn, "tax_invoices", "approval_no", "text not null default ''");
        // Rows present when items_json is added read back an empty string. Code that reads this
        // column has to accept empty as well as stored content.
        EnsureColumn(conn, "tax_invoices", "items_json", "text not null default ''");
        // 세금계산서 청구/영수 구분
        EnsureColumn(conn, "tax_invoices", "claim_type", "text not null default '청구'");
        // 신용카드매출전표 여부
        EnsureColumn(conn, "tax_invoices", "is_card", "integer not null default 0");
        // 급여 비과세 금액
        EnsureColumn(conn, "payrolls", "nontax", "real not null default 0");
        // 고정자산 매입분 표시 — 부가세 신고서 고정자산 매입란으로 따로 모은다
        EnsureColumn(conn, "tax_invoices", "is_fixed_asset", "integer not null default 0");
        // 과세/면세 구분 — 세금계산서: 과세/영세율/면세/계산서 · 현금영수증: 소비자/사업자
        EnsureColumn(conn, "tax_invoices", "tax_type", "text not null default '과세'");
        // The tax_invoices columns from here through paper_no all default to an empty string or 0.
        // Invoices present when a column is added therefore read back blank keys and a zero
        // partner_id and modify_code.
        EnsureColumn(conn, "tax_invoices", "mgt_key", "text not null default ''");
        // partner_id defaults to 0 rather than null. Autoincrement partner ids start at 1, so 0
        // matches no automatically numbered partner row.
        EnsureColumn(conn, "tax_invoices", "partner_id", "integer not null default 0");
        // modify_code is an integer column whose rows start at 0, separate from the text-typed
        // org_approval_no on the next line.
        EnsureColumn(conn, "tax_invoices", "modify_code", "integer not null default 0");
        EnsureColumn(conn, "tax_invoices", "org_approval_no", "text not null default ''");
        // nts_state and own_corp are free text with an empty default, so code that reads them must
        // treat '' as a state that has not been set.
        EnsureColumn(conn, "tax_invoices", "nts_state", "text not null default ''");
        EnsureColumn(conn, "tax_invoices", "own_corp", "text not null default ''");
        EnsureColumn(conn, "tax_invoices", "paper_no", "text not null default ''");
        // 일괄 세금계산서 ↔ 전표 연결
        using (var cmd = conn.CreateCommand())
        {
            // This uses a raw command instead of Execute. Microsoft.Data.Sqlite runs both
            // statements of the text, one after the other, in a single ExecuteNonQuery. The
            // composite primary key lets one invoice link to many transactions and one transaction
            // to many invoices, while storing each pair once. The key's index leads with
            // invoice_id, so the extra index on transaction_id serves lookups from the transaction
            // side.
            cmd.CommandText = """
            create table if not exists tax_invoice_links (
                invoice_id integer not null,
                transaction_id integer not null,
                primary key (invoice_id, transaction_id)
            );
            create index if not exists ix_tax_invoice_links_tx on tax_invoice_links(transaction_id);
            """;
            // The using block disposes this command right after the call, before the next Execute
            // reuses the connection.
            cmd.ExecuteNonQuery();
        }
        // 월말 일괄 계산서 장부 고정 — 되돌릴 수 없음 (대표님 2026-11-26)
        Execute(conn, """
            create table if not exists tax_invoice_fixed (
                invoice_id integer primary key,
                kind text not null default 'batch'
            );
            insert or ignore into tax_invoice_fixed(invoice_id, kind)
                select id, 'batch' from tax_invoices where memo like '월말 일괄%';
            """);
        // 배치 수동 발행
        ExecuteSchema(conn, TaxInvoiceIssueSchema);
        // These steps run after tax_invoice_fixed has been filled. Its insert or ignore copies
        // each tax_invoices row whose memo starts with the text in the like pattern. Because
        // invoice_id is that table's primary key, rows already recorded are skipped, so repeating
        // the step on every start adds only newly matching invoices.
        ExecuteSchema(conn, TaxBatchSchema);
        // 세금계산서 장부 + 종이 계산서 일련번호 대장
        ExecuteSchema(conn, TaxLedgerSchema);
        // The four ExecuteSchema calls take their SQL from the constants named here, in this fixed
        // order. They share the connection, so each script can rely on objects made by those
        // before it.
        ExecuteSchema(conn, PaperInvoiceHistorySchema);
        // Document rows hold invoice_id 0 until they are attached to an invoice. The index on
        // invoice_id lets all files for one invoice be found without scanning the table.
        // created_at defaults to an empty string here instead of current_timestamp, so a time is
        // stored only if the inserting code supplies one.
        Execute(conn, """
            create table if not exists tax_invoice_docs (
                id integer primary key autoincrement,
                invoice_id integer not null default 0,
                kind text not null default '',
                path text not null default '',
                sha256 text not null default '',
                created_at text not null default ''
            );
            create index if not exists ix_tax_invoice_docs_invoice on tax_invoice_docs(invoice_id);
            """);
        // Existing business_documents rows receive items_json '', vat_mode '별도', valid_days 30 and
        // biz_no ''. Those defaults are what older documents show for these four fields.
        EnsureColumn(conn, "business_documents", "items_json", "text not null default ''");
        EnsureColumn(conn, "business_documents", "vat_mode", "text not null default '별도'");
        EnsureColumn(conn, "business_documents", "valid_days", "integer not null default 30");
        // biz_no is separate from the partners business_number column, so a document keeps its own
        // copy of the number.
        EnsureColumn(conn, "business_documents", "biz_no", "text not null default ''");
        // category through base_unit already appear in the products create statement, so these six
        // calls matter only for a products table that exists without them. They must stay above
        // the two index statements below, which name standard_name and category.
        EnsureColumn(conn, "products", "category", "text not null default ''");
        EnsureColumn(conn, "products", "standard_name", "text not null default ''");
        // grade starts as an empty string, the same empty value that the cleanup further down
        // writes for grades of '0'.
        EnsureColumn(conn, "products", "grade", "text not null default ''");
        EnsureColumn(conn, "products", "is_taxable", "integer not null default 0");
        EnsureColumn(conn, "products", "nominal_qty_in_base", "real not null default 0");
        EnsureColumn(conn, "products", "base_unit", "text not null default ''");
        // Creating these indexes fails on a products table that lacks standard_name or category,
        // which is why they follow the EnsureColumn calls above.
        Execute(conn, "create index if not exists ix_products_standard_name on products(standard_name)");
        Execute(conn, "create index if not exists ix_products_category on products(category)");
        // Older scan rows all receive the same empty image_hash, so comparing equality on that
        // column treats them as one group until real hashes are written.
        EnsureColumn(conn, "auto_scan_items", "purpose", "text not null default ''");
        EnsureColumn(conn, "auto_scan_items", "image_hash", "text not null default ''");
        // Rows present when mode is added take 'purchase', so those inbox entries read as that
        // mode.
        EnsureColumn(conn, "telegram_inbox", "mode", "text not null default 'purchase'");
        EnsureColumn(conn, "telegram_inbox", "source", "text not null default ''");
        // Every partners column added in this run defaults to an empty string, so no existing
        // partner row needs rewriting and readers see '' for fields never filled in.
        EnsureColumn(conn, "partners", "mobile", "text not null default ''");
        EnsureColumn(conn, "partners", "fax", "text not null default ''");
        EnsureColumn(conn, "partners", "email", "text not null default ''");
        EnsureColumn(conn, "partners", "manager_name", "text not null default ''");
        EnsureColumn(conn, "partners", "manager_phone", "text not null default ''");
        // business_type and business_item are two separate text fields with no link to the
        // category or grade columns on products.
        EnsureColumn(conn, "partners", "business_type", "text not null default ''");
        EnsureColumn(conn, "partners", "business_item", "text not null default ''");
        EnsureColumn(conn, "partners", "zipcode", "text not null default ''");
        EnsureColumn(conn, "partners", "address_detail", "text not null default ''");
        EnsureColumn(conn, "partners", "license_image", "text not null default ''");
        EnsureColumn(conn, "partners", "sub_business_no", "text not null default ''");
        EnsureColumn(conn, "partners", "email2", "text not null default ''");
        // Existing transaction lines get an empty grade, which matches the empty grade used for
        // products after the cleanup below.
        EnsureColumn(conn, "transaction_items", "grade", "text not null default ''");
        // source_tx_id 0 marks a delivery order with no linked transaction id, because
        // autoincrement transaction ids start at 1.
        EnsureColumn(conn, "delivery_orders", "source_tx_id", "integer not null default 0");
        // 빈값/0 정리 (2026-07-15): 1차상품은 규격·등급을 찍지 않는다.
        // 표시 코드가 값을 "0"으로 채우다 보니 이름 인식이 흔들렸기에
        // 기존 데이터의 "0"을 비운다.
        Execute(conn, "update products set spec='' where trim(spec) in ('0','0.0','0kg','0g')");
        // Together with the spec update above, each update compares the trimmed value. A spec of '
        // 0kg' is cleared, while '10kg' or '0.5kg' is kept; grade and origin clear only '0' and
        // '0.0'. Cleared rows then hold '', which is in none of the lists, so running these on
        // every start changes nothing more.
        Execute(conn, "update products set grade='' where trim(grade) in ('0','0.0')");
        Execute(conn, "update products set origin='' where trim(origin) in ('0','0.0')");
        // 바코드 매핑 보강: 마지막 매입일 (오래 팔지 않은 품번 판별용)
        EnsureColumn(conn, "pos_items", "last_buy_date", "text not null default ''");
        // POS 상품의 판매구분·과세구분
        EnsureColumn(conn, "pos_items", "sale_type", "integer not null default 0");
        // tax defaults to -1, unlike the 0 used for sale_type. POS rows present when the column is
        // added can therefore be told apart from rows that carry a written 0.
        EnsureColumn(conn, "pos_items", "tax", "integer not null default -1");
        //  - pass_* : 공영도매시장 반입품목 신고용 품목 매핑
        //    (공영도매시장의 품목명: "자두 > 홍자두(특)"·"무 > 일반백무(특)").
        EnsureColumn(conn, "products", "pass_item_name", "text not null default ''");
        // pass_target is an integer column that starts at 0 for every existing product.
        EnsureColumn(conn, "products", "pass_target", "integer not null default 0");
        // Existing products start at 0 kg here.
        EnsureColumn(conn, "products", "unit_weight_kg", "real not null default 0");  // 박스 하나 무게 (양배추 4kg 등)
        //  - 중도매인 거래 유형 (반입품목 신고용)
        EnsureColumn(conn, "partners", "pass_trade_type", "text not null default ''");
        // 동시성 보완: 줄별 수정 시각
        EnsureColumn(conn, "transaction_items", "updated_at", "text not null default ''");
        // 이 줄이 어느 받은명세 줄에서 옮겨왔는지.
        EnsureColumn(conn, "transaction_items", "source_purchase_item_id", "integer not null default 0");
        // AI 호출별 예산 단위 (기본 1)
        EnsureColumn(conn, "ai_usage_log", "budget_units", "real not null default 1");
        // 수동 원가 보정 (NULL = 명세표 단가 그대로)
        EnsureColumn(conn, "transaction_items", "manual_unit_cost", "real null");
        // 발송처 / 코너: 배달(매출)전표 줄을 코너·발송처별로 묶어 출력한다.
        // 이 값이 비면 종전처럼 거래처 1개짜리로 동작하고, 채우면 「코너 > 발송처」 순으로 나온다.
        EnsureColumn(conn, "transaction_items", "shipper", "text not null default ''");
        // corner and shipper both start as empty strings, so lines present before these columns
        // existed fall into the empty case described above.
        EnsureColumn(conn, "transaction_items", "corner", "text not null default ''");
        // EnsureLineVatColumns runs here, well before BackfillLineVatOnce near the end. That keeps
        // all schema steps ahead of the data steps that follow them.
        EnsureLineVatColumns(conn);
        EnsureColumn(conn, "partners", "corners", "text not null default ''");  // 거래처 안의 코너 — 쉼표로 나눈 여러 줄
        // 입금이 연결된 전표 — 0이면 연결 없음
        EnsureColumn(conn, "payments", "transaction_id", "integer not null default 0");
        // 한 번에 묶어 입금: 같은 group_id를 가진 행들이 함께 입금한 건
        EnsureColumn(conn, "payments", "group_id", "integer");
        // This is a partial index: only payments with a group_id are indexed, so the ungrouped
        // rows add nothing to it. group_id was added just above as a nullable integer with no
        // default, so existing payments get NULL and stay out of the index. This statement needs
        // that column and must stay below its EnsureColumn.
        Execute(conn, "create index if not exists ix_payments_group on payments(group_id) where group_id is not null");
        // 전표별 할인 예외
        Execute(conn, "create table if not exists transaction_dc_exempt (tx_id integer primary key, updated_at text not null default '')");
        // 바코드 매핑 보강: 바코드 1개에 품목 여럿(박스=낱개×24 등) — 구 단일키 테이블을 한 번만 재구성
        MigrateBarcodeTableToComposite(conn);
        // Both barcode steps run after the main script has created product_barcodes and
        // pos_item_map. The composite-key step on the line above runs first, and both calls
        // receive the same connection.
        MigrateBarcodesFromPosMap(conn);
        // 공영도매시장 반입품목 신고 — 반입 LOT·신고서.
        Execute(conn, """
            create table if not exists pass_lots (
                id integer primary key autoincrement,
                import_no text not null default '',
                dist_id text not null default '',
                tx_serial text not null default '',
                hs_code text not null default '',
                item_name text not null default '',
                origin text not null default '',
                transferor_name text not null default '',
                transferor_bizno text not null default '',
                received_date text not null default '',
                total_kg real not null default 0,
                remain_kg real not null default 0,
                status text not null default '',
                synced_at text not null default '',
                unique(import_no, dist_id, tx_serial)
            );
            create table if not exists pass_reports (
                id integer primary key autoincrement,
                transaction_id integer not null default 0,
                sale_date text not null default '',
                partner_id integer not null default 0,
                partner_name text not null default '',
                trade_type text not null default '',
                item_name text not null default '',
                origin text not null default '',
                unit_weight_kg real not null default 0,
                piece_count real not null default 0,
                total_kg real not null default 0,
                deadline text not null default '',
                batch_key text not null default '',
                status text not null default '대기',
                hold_reason text not null default '',
                submitted_at text not null default '',
                submit_ref text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_pass_reports_tx on pass_reports(transaction_id);
            create index if not exists ix_pass_reports_status on pass_reports(status);
            create table if not exists pass_report_lots (
                report_id integer not null,
                lot_id integer not null,
                alloc_kg real not null default 0
            );
            create index if not exists ix_pass_report_lots_report on pass_report_lots(report_id);
        """);
        // HR(근태/연차/전자문서)
        Execute(conn, """
            create table if not exists attendance (
                id integer primary key autoincrement,
                employee_id integer not null,
                work_date text not null,
                status text not null default '출근',
                memo text not null default '',
                unique(employee_id, work_date)
            );
            create table if not exists leave_grants (
                employee_id integer not null,
                year integer not null,
                days real not null default 0,
                memo text not null default '',
                primary key(employee_id, year)
            );
            create table if not exists hr_documents (
                id integer primary key autoincrement,
                employee_id integer not null,
                doc_type text not null default '근로계약서',
                file_name text not null default '',
                note text not null default '',
                created_at text not null default current_timestamp
            );
        """);
        // 명함 스캔 연락처 카드
        Execute(conn, """
            create table if not exists business_cards (
                id integer primary key autoincrement,
                company text not null default '',
                name text not null default '',
                title text not null default '',
                phone text not null default '',
                mobile text not null default '',
                email text not null default '',
                memo text not null default '',
                image_file text not null default '',
                created_at text not null default current_timestamp
            );
        """);
        // 거래처 메모 — 전화 내역·요청사항
        Execute(conn, """
            create table if not exists partner_notes (
                id integer primary key autoincrement,
                partner_id integer not null,
                note_date text not null,
                kind text not null default '메모',
                content text not null default '',
                follow_up text not null default '',
                done integer not null default 0
            );
            create index if not exists ix_partner_notes_partner on partner_notes(partner_id, note_date);
        """);
        // 휴지통: 삭제한 전표를 보관한다.
        // 품목 정보 변경 이력: 품목마스터의 어떤 칸을 언제·어디서 바꿨는지 남긴다.
        Execute(conn, """
            create table if not exists trash_transactions (
                id integer primary key autoincrement,
                deleted_at text not null default current_timestamp,
                tx_date text not null default '',
                kind text not null default '',
                partner_name text not null default '',
                total real not null default 0,
                payload text not null default ''
            );
            create table if not exists product_change_logs (
                id integer primary key autoincrement,
                product_id integer not null,
                changed_at text not null default current_timestamp,
                source text not null default '',
                field_name text not null default '',
                old_value text not null default '',
                new_value text not null default '',
                context text not null default ''
            );
            create index if not exists ix_pcl_product on product_change_logs(product_id, changed_at);
        """);

        // 자주 찾는 날짜·거래처 조합 색인
        Execute(conn, """
            create index if not exists ix_transactions_partner_date on transactions(partner_id, tx_date);
            create index if not exists ix_transactions_date on transactions(tx_date);
            create index if not exists ix_payments_kind_date on payments(kind, pay_date, partner_id);
            create index if not exists ix_transaction_items_name on transaction_items(product_name);
            create index if not exists ix_transactions_kind_partner_date on transactions(kind, partner_id, tx_date);
            """);
        // 통계용 멀티컬럼 색인
        Execute(conn, """
            create index if not exists ix_transactions_kind_date on transactions(kind, tx_date);
            create index if not exists ix_transaction_items_tx_amount on transaction_items(transaction_id, id, amount);
            drop index if exists ix_transaction_items_tx;
            create index if not exists ix_transaction_items_product_cov on transaction_items(product_id, id, transaction_id, quantity);
            drop index if exists ix_transaction_items_product;
            drop index if exists ix_transaction_items_product_id;
            """);

        // The Initialize* helpers run after every table above exists and before any data step.
        // Their own tables and columns are therefore in place before the fixups and seeding below
        // run.
        InitializePricingAndCommission(conn);
        InitializePriceHistory(conn);
        // InitializeActivityLog and InitializeTradeDocs follow the pricing and price-history
        // helpers in this fixed order on the shared connection.
        InitializeActivityLog(conn);
        InitializeTradeDocs(conn);

        // From here on the calls are data steps rather than schema steps. Each runs on every
        // Initialize call, so any guard against repeating work has to live inside the called
        // method.
        CleanCodePrefixedNames(conn);
        RunOneTimeLedgerFixups(conn);
        BackfillLineVatOnce(conn);
        LinkReturnRefunds(conn);
        HalfWidthProductTextOnce(conn);
        BackfillScanTimes(conn);
        // SeedIfEmpty runs after all the fixups, so within this call the fixups never see rows
        // that the seed adds.
        SeedIfEmpty(conn);
        // StampLanVersion is reached only by roles other than Sub, because Sub returned at the top
        // of the method.
        StampLanVersion(conn);
        // BumpDataVersion takes no connection and runs after every schema and data step on this
        // connection has been issued. The connection is disposed when the method returns, right
        // after this call.
        BumpDataVersion();  // 모든 PC가 이 숫자만 비교해 새로고침 판단
    }
}
