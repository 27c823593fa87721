// 자동 매입 — 매입 확정(SaveAsPurchase)·바코드 학습·영수증 보관.
namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated {

    /// <summary>사진과 같은 이름의 PDF가 영수증철에 있으면 그 기록을 돌려준다.</summary>
    private ReceiptFile? FindCompanionPdfReceipt(string imagePath) {
        // PDFs and blank paths return null. For an image "a.jpg", the lookup is for "a.pdf" in the
        // same folder.
        if (string.IsNullOrWhiteSpace(imagePath) || imagePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return null;
        var pdf = Path.ChangeExtension(imagePath, ".pdf");
        return File.Exists(pdf) ? _db.FindReceiptFileByPath(pdf) : null;
    }

    /// <summary>현재 스캔 건을 휴지통으로 보낸다. 저장된 원장은 건드리지 않음.</summary>
    private void DeleteCurrent() {
        if (_current == null) { MessageBox.Show(this, "휴지통으로 보낼 스캔 건을 선택하세요.", "휴지통으로"); return; }
        // A scan already saved is deleted from the list outright, not sent to the trash. Unsaved
        // scans take the trash path below.
        if (_current.Status == "저장완료") {
            if (MessageBox.Show(this, $"저장완료된 스캔 기록을 목록에서 삭제할까요?\n{Path.GetFileName(_current.ImagePath)}\n(이미 저장한 전표는 원장에 그대로 남습니다.)",
                    "기록 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _db.DeleteAutoScanItem(_current.Id);
            ClearCurrentScan();
            RefreshTree();
            return;
        }
        if (MessageBox.Show(this, $"선택한 스캔 건을 휴지통으로 보낼까요?\n{Path.GetFileName(_current.ImagePath)}\n\n" +
                "매출·매입 원장에는 영향이 없고, 30일 안에 [휴지통]에서 복원할 수 있습니다.", "휴지통으로", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.TrashAutoScanItems(new[] { _current });
        ClearCurrentScan();
        RefreshTree();
    }
}
