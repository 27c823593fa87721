/*
 * Holds the SQL text and state names that tax invoice issuing works with: create scripts for the
 * issue job queue, the month-end batch links and the per-transaction ledger links, plus
 * where-clause fragments written for a tax_invoices table aliased as i. Each create statement uses
 * if not exists, so the scripts can run on every open and in any order without touching existing
 * tables. The fragments only bind inside a query that names the table i.
 */
namespace JalvaTec;

/// <summary>세금계산서 발행 대기·월말 일괄 원장·장부 연결 이력의 표와, 그 표를 읽는 조건.</summary>
internal sealed partial class AppDb
{
    /// <summary>팝빌에 보냈지만 접수를 아직 확인하지 못한 상태(<see cref="TaxInvoiceIssuer.PendingState"/>).</summary>
    private const string TaxInvoicePendingState = TaxInvoiceIssuer.PendingState;
    /// <summary>팝빌이 문서를 받지 못했다고 확인한 상태 — 같은 문서번호로 다시 보낼 수 있다.</summary>
    private const string TaxInvoiceNotReceivedState = TaxInvoiceIssuer.NotReceivedState;

    /// <summary>tax_invoices i 가 취소까지 확인된 문서인가(<see cref="IsConfirmedTaxBatchCancellation"/>와 같은 조건).</summary>
    private const string TaxBatchConfirmedCancel = "i.status='취소' and i.nts_state='발행취소'";
    /// <summary>tax_invoices i 가 아직 지울 수 있는 초안인가(<see cref="IsDiscardableTaxBatchDraft"/>와 같은 조건).</summary>
    private const string TaxBatchDraftCondition =
        "i.status='작성' and trim(i.mgt_key)='' and trim(i.approval_no)='' and trim(i.nts_state)='' and trim(i.paper_no)=''";
    /// <summary>
    /// Messages shown when a period's sales are already tied to a month-end batch: this one when
    /// that batch is still a draft (as TaxBatchDraftCondition defines it), the next when it was
    /// already issued.
    /// </summary>
    private const string TaxBatchDraftBlock = "이 기간 매출로 만든 월말 초안이 있습니다. 초안을 지우거나 그 초안으로 발행하세요.";
    private const string TaxBatchIssuedBlock = "이 기간 매출은 이미 월말 일괄로 발행했습니다.";

    /// <summary>비용 관리 값 집계(<see cref="GetMoneyFieldUsage"/>)가 받는 money_records 칸.</summary>
    private static readonly HashSet<string> MoneyUsageColumns = new(StringComparer.Ordinal) { "category", "partner_name", "payment_method" };

    /// <summary>
    /// One queued job per invoice, keyed by invoice_id, so a second job for the same invoice hits
    /// the primary key instead of adding a row. Every column has a default, and replace_invoice_ids
    /// starts as the text [], an empty JSON array, so it parses as JSON even on a fresh row.
    /// </summary>
    private const string TaxInvoiceIssueSchema = """
        create table if not exists tax_invoice_issue_jobs (
            invoice_id integer primary key,
            payload text not null default '',
            original_record text not null default '',
            source_invoice_id integer not null default 0,
            unlink_invoice_id integer not null default 0,
            replace_invoice_ids text not null default '[]',
            created_at text not null default current_timestamp
        );
        """;

    /// <summary>
    /// A source row is one partner and period with its as_of time and digest, and the other tables
    /// tie invoices, payments and transactions back to a source. invoice_id and payment_id are
    /// primary keys, so an invoice or a payment belongs to at most one source, while a transaction
    /// can sit under several sources because its key is the (source_id, transaction_id) pair.
    /// group_parts keeps one row per partner within a source.
    /// </summary>
    private const string TaxBatchSchema = """
        create table if not exists tax_invoice_batch_sources (
            id integer primary key autoincrement,
            partner_id integer not null,
            period_from text not null,
            period_to text not null,
            as_of text not null,
            digest text not null default ''
        );
        create index if not exists ix_tax_invoice_batch_sources_partner on tax_invoice_batch_sources(partner_id, period_from, period_to);
        create table if not exists tax_invoice_batch_members (
            invoice_id integer primary key,
            source_id integer not null
        );
        create index if not exists ix_tax_invoice_batch_members_source on tax_invoice_batch_members(source_id);
        create table if not exists tax_invoice_batch_payments (
            payment_id integer primary key,
            source_id integer not null
        );
        create table if not exists tax_invoice_batch_transactions (
            source_id integer not null,
            transaction_id integer not null,
            primary key (source_id, transaction_id)
        );
        create index if not exists ix_tax_invoice_batch_transactions_tx on tax_invoice_batch_transactions(transaction_id);
        create table if not exists tax_invoice_batch_group_parts (
            source_id integer not null,
            partner_id integer not null,
            digest text not null default '',
            recipient_digest text not null default '',
            primary key (source_id, partner_id)
        );
        """;

    /// <summary>
    /// Ties an invoice to each transaction it was built from, with that transaction's total, tax
    /// and digest. The pair key allows one row per invoice and transaction, so an invoice can cover
    /// many transactions and a transaction can appear under several invoices.
    /// </summary>
    private const string TaxLedgerSchema = """
        create table if not exists tax_invoice_ledger_sources (
            invoice_id integer not null,
            transaction_id integer not null,
            total real not null default 0,
            tax real not null default 0,
            digest text not null default '',
            primary key (invoice_id, transaction_id)
        );
        """;
}
