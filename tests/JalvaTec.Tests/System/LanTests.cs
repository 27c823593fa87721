/*
 * Checks the LAN link between a main and a sub PC: pairing over the network with a shown code, the
 * setup steps' stop rule, and the local role and per-PC settings files. The listener, issued code
 * and step hook are static and are released in finally. The file tests use fresh temp folders.
 */
namespace JalvaTec.Tests;

public class LanTests
{
    /// <summary>
    /// Pairing info as the main PC publishes it, with compatibility fields from LanCompatibility so
    /// the version check finds no mismatch.
    /// </summary>
    private static LanPairInfo Info() => new("가나상회", "MAINPC", LanSetup.UncPath("MAINPC"), LanSetup.ShareUser, "pw-1234", "1.37.0")
    {
        CompatibilityProtocol = LanCompatibility.Protocol,
        MinimumSubVersion = LanCompatibility.MinimumSubVersion,
        LicenseSerial = "BJB-20250101-ABCD-0123456789ABCDEF0123",
        MainFingerprint = "0123456789abcdef0123456789abcdef",
        MainPcName = "MAINPC",
    };

    [Fact]
    public async Task SubFindsMainWithTheShownCodeOverTheLan()
    {
        LanPairListener.Start(() => Info());
        try
        {
            Assert.True(LanPairListener.IsRunning);
            var code = LanPairHost.Shared.Issue(DateTime.Now);
            // Picks a code that is sure to differ from the issued one.
            var wrong = code == "000000" ? "000001" : "000000";
            // A wrong code yields Wrong and no info.
            var (miss, none) = await LanPairClient.FindAsync(wrong, TimeSpan.FromSeconds(2));
            Assert.Equal(LanPairOutcome.Wrong, miss);
            Assert.Null(none);
            var (outcome, info) = await LanPairClient.FindAsync(code, TimeSpan.FromSeconds(3));
            Assert.Equal(LanPairOutcome.Ok, outcome);
            // This is the path LanSetup.UncPath built for MAINPC in Info.
            Assert.Equal(@"\\MAINPC\바로장부", info!.UncPath);
            Assert.Equal("pw-1234", info.Password);
            Assert.Null(AppDb.LanVersionMismatch(info.AppVersion, info.CompatibilityProtocol, info.MinimumSubVersion));
        }
        finally
        {
            LanPairHost.Shared.Release();
            LanPairListener.Stop();
        }
    }

    [Fact]
    public void SetupStopsAtTheFirstCriticalFailureAndIgnoresTheOptionalOnes()
    {
        var ran = new List<string>();
        // The hook stands in for running each step: it records the title and reports success only
        // for 공유 계정 비밀번호 맞추기.
        LanSetup.RunStepForTest = s => { ran.Add(s.Title); return new LanStepResult(s.Title, s.Title == "공유 계정 비밀번호 맞추기", "x"); };
        try
        {
            var steps = LanSetup.MainSteps(@"C:\data", "secret");
            var results = LanSetup.Run(steps);
            Assert.True(results[0].Ok);                      // 계정 만들기 실패는 넘어간다
            Assert.Equal("장부 폴더 공유", results.Last().Title); // 꼭 필요한 단계에서 멈춘다
            Assert.False(results.Last().Ok);
            // Steps after the failing critical one never run.
            Assert.DoesNotContain("장부 폴더 권한", ran);
            Assert.False(LanSetup.Succeeded(steps, results));
        }
        finally { LanSetup.RunStepForTest = null; }
    }

    [Fact]
    public void RoleRoundTripsThroughTheLocalFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bjb-lan-" + Guid.NewGuid().ToString("N"));
        try
        {
            LanConfig.Save(new LanSettings(LanRole.Sub, @"\\MAINPC\바로장부", "MAINPC", "가나상회"), dir, reload: false);
            var back = LanConfig.Load(dir);
            Assert.Equal(LanRole.Sub, back.Role);
            Assert.Equal("MAINPC", back.MainHost);
            LanConfig.Save(LanSettings.Standalone, dir, reload: false);
            // Loading after saving Standalone gives back the same shared instance, not an equal
            // copy.
            Assert.Same(LanSettings.Standalone, LanConfig.Load(dir));
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    [Fact]
    public void SavingAPcSettingKeepsTheOthersWhenTheFileHoldsANumber()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bjb-pc-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            var path = PcSettings.PathFor(dir);
            // scan.dpi is a JSON number rather than a string, and Set must still keep
            // printer_label beside the new key.
            File.WriteAllText(path, "{\"printer_label\": \"LabelPrinter\", \"scan.dpi\": 300}");
            PcSettings.Set(path, "ui.screen_mode", "wide");
            var all = PcSettings.Snapshot(path);
            Assert.Equal("LabelPrinter", all["printer_label"]);
            Assert.Equal("wide", all["ui.screen_mode"]);
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }
}
