namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>종이 세금계산서 발급 이력 — 계산서마다 한 줄(처음 발급한 때·번호·판단과 그 근거).</summary>
    private const string PaperInvoiceHistorySchema = """
        create table if not exists tax_invoice_paper_history (
            invoice_id integer primary key,
            issued_at text not null default '',
            paper_no text not null default '',
            judgment text not null default '',
            effective_from text not null default '',
            evidence_source text not null default ''
        );
        """;
}
