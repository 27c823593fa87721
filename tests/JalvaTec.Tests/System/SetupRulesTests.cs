namespace JalvaTec.Tests;

public class SetupRulesTests
{
    [Fact]
    public void ProbeReportReadsOneItemArraysAndPicksPrinters()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bjb-probe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "probe.json"), """
                {"format":"bjbprobe","version":1,"probeId":"p1","createdAt":"2025-03-14 09:30:00",
                 "pc":{"name":"SHOP","fingerprint":"0123456789abcdef0123456789abcdef","os":{"caption":"Windows 10","build":"19045","arch":"64비트"},
                       "cpu":"i5","cores":4,"ramGb":8,"disks":{"drive":"C:","kind":"fixed","sizeGb":200,"freeGb":50}},
                 "monitors":[{"width":1920,"height":1080,"primary":true}],
                 "printers":[{"name":"HP LaserJet","isDefault":true,"driver":"HP","papers":[{"name":"A4","kind":9,"w":827,"h":1169},{"name":"A5","kind":11,"w":583,"h":827}]},
                             {"name":"Microsoft Print to PDF","driver":"PDF","papers":[]}],
                 "power":{"plan":"x (Balanced)","acSleepSec":0,"hasBattery":false},
                 "barojangbu":{"installed":false,"ledger":false,"running":false},
                 "legacy":{"kind":"pantle","path":"D:\\판매틀\\DOMAIN.MDB","bytes":1048576,"modified":"2025-03-01 10:00","copied":"자료\\01_DOMAIN.MDB","note":""},
                 "backupTargets":[],"scanTruncated":false,"notes":[]}
                """);
            var r = SetupProbeReport.Load(dir);
            Assert.Single(r.Disks);
            Assert.Single(r.Legacy);
            Assert.Equal("none", r.BaseLedgerToken);
            Assert.EndsWith("01_DOMAIN.MDB", r.CopiedPath(r.Legacy[0]));
            var rec = SetupProbe.RecommendPrinters(r);
            Assert.Equal("HP LaserJet", rec.statement);
            Assert.Equal("A5 세로", rec.paper);
            Assert.Contains(SetupProbe.Analyze(r), f => f.Area == "백업" && f.Severity == SetupFinding.Level.Warn);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ProbeFolderWithoutTheFormatMarkIsRefused()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bjb-probe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "probe.json"), "{\"format\":\"other\"}");
            Assert.Throws<SetupKitException>(() => SetupProbeReport.Load(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void CompanyNumbersAreCheckedAndImportedOnlyWhenValid()
    {
        Assert.Equal("", CompanyInfoRules.ValidateNumber("", true));
        Assert.NotEqual("", CompanyInfoRules.ValidateNumber("123-45-67890", true));
        Assert.Equal("", CompanyInfoRules.ValidateNumber("220-81-62517", true));
        Assert.Equal("220-81-62517", CompanyInfoRules.NormalizeImportedNumber("2208162517", true));
        Assert.Null(CompanyInfoRules.NormalizeImportedNumber("12345", false));
        Assert.Equal("041-123-4567", CompanyInfoRules.NormalizeImportedNumber("0411234567", false));
        Assert.NotEqual("", CompanyInfoRules.ValidateZip("1234"));
    }
}
