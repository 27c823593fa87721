namespace JalvaTec;

internal sealed partial class TaxInvoiceIssueDialog
{
    /// <summary>문서마다 장부에 '작성'으로 먼저 남겨 문서번호를 만든 뒤 팝빌로 발행한다.
    /// 접수를 확인하지 못하면 문서번호를 남긴 채 '발행 확인 중'으로 두고, 지연 발행 확인을 요구받으면 사유 칸을 띄운다.</summary>
    async Task IssueAsync()
    {
        if (HasBlocking || !_pb.Ready || !_late.Ready) return;
        if (MessageBox.Show(this, ConfirmText(), "전자발행 — 마지막 확인", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        SaveVatChoice();
        _issueButton.Enabled = _recordButton.Enabled = false;
        var issuer = Issuer;
        var done = new List<string>();
        long sending = 0;
        try
        {
            foreach (var d in _plan.Docs)
            {
                long id = TaxInvoiceIssuer.Record(_db, d, _buyer, Purpose, "작성",
                    $"월합계 {_txs.Min(t => t.Date):MM.dd}~{_txs.Max(t => t.Date):MM.dd} · 거래 {_txs.Count}건 (전자발행)", issuer.Key);
                RecordedCount++;
                sending = id;
                var stored = _db.GetTaxInvoicesByIds([id]).First();
                var mgtKey = TaxInvoiceIssuer.MgtKey(d, id);
                var remarks = _late.RemarkLine is { } line ? new[] { line } : Array.Empty<string>();
                var nts = await TaxInvoiceIssuer.IssuePreparedAsync(_db, stored, stored with { MgtKey = mgtKey }, BuildPayload(d, mgtKey, remarks),
                    replaceInvoiceIds: _replacing);
                done.Add($"{d.KindName} 승인번호 {nts}");
            }
            if (IsDisposed) return;
            MessageBox.Show(this, "전자발행했습니다.\n" + string.Join("\n", done), "발행 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (TaxInvoiceIssuer.IssuePendingException ex)
        {
            if (IsDisposed) return;
            MessageBox.Show(this, ex.Message, "발행 확인 중", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (TaxInvoiceIssuer.IssueRejectedException ex) when (TaxInvoiceIssuer.IsLateConfirm(ex))
        {
            if (IsDisposed) return;
            // 팝빌이 지연 발행이라며 받지 않았다 — 반려로 되돌아간 '작성' 기록을 지우고, 사유를 고른 뒤 다시 보내게 한다.
            if (sending > 0) { _db.DeleteTaxInvoice(sending); RecordedCount--; }
            _late.ForceLate(_db, _plan.Docs.Select(x => (x.WriteDate, x.Taxable, x.Supply)), DateTime.Today);
            MessageBox.Show(this, TaxInvoiceIssuer.Friendly(ex.Message), "지연 발행 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Rebuild();
        }
        catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException)
        {
            if (IsDisposed) return;
            MessageBox.Show(this, TaxInvoiceIssuer.Friendly(ex.Message), "전자발행", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Rebuild();
        }
    }
}
