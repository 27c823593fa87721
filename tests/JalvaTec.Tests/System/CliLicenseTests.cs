/*
 * Runs command-line tools through Program.Main against one temporary ledger and checks each under
 * the changing licence state. It builds a move file and a document-review CSV with a hashed
 * picture, then imports in grace. It then backdates the offline start so LicenseService reports
 * read-only, after which writing tools only preview or exit with an error code.
 */
using System.Globalization;
using System.Text;

namespace JalvaTec.Tests;

/// <summary>The command-line tools, started through Program.Main, under the ledger's licence state.</summary>
public class CliLicenseTests
{
    [Fact]
    public void ToolsWriteInGraceButOnlyPreviewOnAViewOnlyLedger()
    {
        using var t = new SystemTestDb();
        var csv = Path.Combine(t.Dir, "거래처.csv");
        // UTF8Encoding(true) writes a byte order mark ahead of the CSV text.
        File.WriteAllText(csv, "거래처명,사업자번호\r\n가나상회,220-81-62517\r\n", new UTF8Encoding(true));
        var move = Path.Combine(t.Dir, "이전.bjbmove");
        Assert.Equal(0, Program.Main(["--export-move", csv, move, "--type", "excel", "--entity", "store"]));
        t.Db.SaveSetting("company.business_number", "220-81-62517");
        t.Db.SaveSetting("company.name", "가나상회");
        var picture = Path.Combine(t.Dir, "영수증.png");
        using (var bmp = new Bitmap(40, 20)) bmp.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
        var docs = Path.Combine(t.Dir, "서류.csv");
        // The SHA256 column holds the picture's hash from MeatReviewCsv.HashFile.
        File.WriteAllText(docs, "파일,SHA256,제목,문서일자,카테고리,사업자번호,사업장명,검수확정,검수사유\r\n" +
            $"{picture},{MeatReviewCsv.HashFile(picture)},영수증,2026-01-05,영수증,220-81-62517,가나상회,1,원본 대조 완료\r\n", new UTF8Encoding(true));
        var package = Path.Combine(t.Dir, "서류.json");

        BackupService.BackupDirOverride = Path.Combine(t.Dir, "backups");
        BackupService.DatabasePathOverride = t.Db.LedgerPath;
        MigrationCli.SkipRunningCheckForTest = true;
        try
        {
            // 유예 안(처음 실행): 쓰기 도구가 그대로 쓴다.
            Assert.Equal(0, Program.Main(["--import-move", move, "--yes"]));
            Assert.Single(t.Db.GetPartners(PartnerKind.Store));
            Assert.False(AppMode.ReadOnly);

            // 오프라인 유예가 끝난 장부: 본창이 보기 전용으로 여는 상태.
            t.Db.SaveSetting("license.offline_since.enc", SecretBox.Protect(
                DateTime.Today.AddDays(-LicenseService.OfflineGraceDays - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            // The offline start is OfflineGraceDays + 1 days before today, one day past the grace
            // end, stored through SecretBox.Protect.
            Assert.True(LicenseService.Load(t.Db).ReadOnly);
            // Preview exits 0, while apply exits 1 and stores no document.
            Assert.Equal(0, Program.Main(["--doc-review-preview", docs, "--out", package, "--reviewer", "홍길동"]));
            Assert.Equal(1, Program.Main(["--doc-review-apply", package, "--yes", "--reviewer", "홍길동", "--out", Path.Combine(t.Dir, "저장.json")]));
            Assert.Empty(t.Db.GetMeatDocuments());

            AppMode.Reset(); // 명령마다 따로 실행된다.
            Assert.Equal(0, Program.Main(["--import-move", move]));
            Assert.Contains("미리보기만", MigrationCli.LastOutputForTest);
            Assert.Equal(0, Program.Main(["--reset-trade-data"]));
            // Reset without --yes exits 0. With --yes it exits 2, says the ledger is view-only,
            // prints no backup line and leaves the store partner.
            Assert.Equal(2, Program.Main(["--reset-trade-data", "--yes"]));
            Assert.Contains("조회만 가능합니다", MigrationCli.LastOutputForTest);
            Assert.DoesNotContain("✔ 백업", MigrationCli.LastOutputForTest);
            Assert.Single(t.Db.GetPartners(PartnerKind.Store));
        }
        finally
        {
            AppMode.Reset();
            MigrationCli.SkipRunningCheckForTest = false;
            BackupService.BackupDirOverride = null;
            BackupService.DatabasePathOverride = null;
        }
    }
}
