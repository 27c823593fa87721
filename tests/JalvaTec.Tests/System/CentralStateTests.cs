/*
 * Tests what the central side keeps and how pilot link state moves. One test restarts
 * CentralStandIn on the same data folder and expects the operator lookup to answer still. Others
 * drive PilotLink through requested, approved and none against OrdersCentral, and start the app's
 * services to see the trade-link tab. The last two check the consent dialogs for clipped buttons.
 */
namespace JalvaTec.Tests;

/// <summary>What the central stand-in keeps: installs across its restart, and the shop's pilot requests.</summary>
public class CentralStateTests
{
    [Fact]
    public void OperatorPcStillAnswersAfterTheCentralServerRestarts()
    {
        using var t = new SystemTestDb();
        DemoMode.MarkerPathForTest = Path.Combine(t.Dir, "operator_pc.dat"); // not this machine's own marker
        var data = Path.Combine(t.Dir, "central");
        try
        {
            using (var central = new CentralStandIn(data))
            {
                t.Db.SaveSetting("central.base_url", central.Url);
                Assert.True(CentralPublisher.EnsureRegisteredAsync(t.Db).GetAwaiter().GetResult().Ok);
                // Writing operators.json with this install's id into the data folder makes
                // WhoAmIAsync answer.
                File.WriteAllText(Path.Combine(data, "operators.json"), $"[\"{CentralPublisher.InstallId(t.Db)}\"]");
                Assert.NotNull(OperatorClient.WhoAmIAsync(t.Db).GetAwaiter().GetResult());
            }
            // The restarted server reads the same folder but has its own Url, so the setting is
            // written again.
            using var restarted = new CentralStandIn(data);
            t.Db.SaveSetting("central.base_url", restarted.Url);
            Assert.NotNull(OperatorClient.WhoAmIAsync(t.Db).GetAwaiter().GetResult());
        }
        finally { DemoMode.MarkerPathForTest = null; }
    }

    [Fact]
    public void RequestedPilotEnrolledByTheVendorOpensTheTradeLinkAndAWithdrawalClosesIt()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        // A request alone leaves status requested and the trade link closed; only enrollment
        // through the test endpoint opens it.
        PilotLink.RequestAsync(db, [PilotLink.Xdoc]).GetAwaiter().GetResult();
        Assert.Equal("requested", PilotLink.Status(db, PilotLink.Xdoc));
        Assert.False(TradeLink.PilotAllowed(db));

        central.Post("/x/_test/enroll", $$"""{"install_id":"{{CentralPublisher.InstallId(db)}}"}""");
        PilotLink.RefreshAsync(db).GetAwaiter().GetResult();
        Assert.Equal("approved", PilotLink.Status(db, PilotLink.Xdoc));
        Assert.False(PilotLink.Legacy(db, PilotLink.Xdoc));
        Assert.True(TradeLink.PilotAllowed(db));

        PilotLink.WithdrawAsync(db, PilotLink.Xdoc).GetAwaiter().GetResult();
        Assert.Equal("none", PilotLink.Status(db, PilotLink.Xdoc));
        Assert.False(TradeLink.PilotAllowed(db));
    }

    [Fact]
    public void AShopTheVendorEnrolledHasItsTradeLinkTabFromTheNextStartWithNoOtherStep()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        central.Post("/x/_test/enroll", $$"""{"install_id":"{{CentralPublisher.InstallId(db)}}"}""");
        try
        {
            Program.StartServices(db);
            // StartServices alone must bring the approval within 60 seconds. The probe time must
            // then read as written within two minutes of now.
            Assert.True(SpinWait.SpinUntil(() => TradeLink.PilotAllowed(db) && PilotLink.Status(db, PilotLink.Xdoc) == "approved", TimeSpan.FromSeconds(60)));
            // The probe keeps its time, so a shop out of the pilot is not probed again for 20 hours.
            Assert.True(SpinWait.SpinUntil(() => DateTime.TryParse(db.GetSetting(TradeLink.ProbeAtKey, ""), out var at)
                && DateTime.Now - at < TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(5)));
            using var page = new IntegrationSettingsPage(db);
            Assert.True(page.TradeLinkTabPresentForTest);
        }
        finally
        {
            WebShareService.Stop();
            TradeLink.Stop();
            // The other loops have no Stop of their own: their tokens end them, so they poll no closed
            // stand-in and no removed ledger through the rest of the test run.
            foreach (var loop in new[] { typeof(SignLink), typeof(CoOrderInbox), typeof(DeliverySync), typeof(DoorQrSync),
                         typeof(FreshBoardSync), typeof(GroupBuyInbox), typeof(PoMobileSync), typeof(PoReplyInbox) })
                (loop.GetField("_cts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null) as CancellationTokenSource)?.Cancel();
        }
    }

    [Fact]
    public void PilotRequestDialogShowsItsButtonsWithinTheWindow()
    {
        using var t = new SystemTestDb();
        List<DialogFit.Clip> clipped = [];
        // Answering runs the callback on the shown dialog, and setting Cancel closes it so Show
        // returns.
        SlipsFoundByUseTests.Answering(() => PilotConsentDialog.Show(null, t.Db),
            dialog => { clipped = DialogFit.FindClipped(dialog); dialog.DialogResult = DialogResult.Cancel; });
        Assert.DoesNotContain(clipped, c => c.Control is Button);
    }

    [Fact]
    public void TradeConsentDialogShowsItsButtonsWithinTheWindowAlsoWithItsErrorLine()
    {
        using var t = new SystemTestDb();
        List<DialogFit.Clip> clipped = [], withError = [];
        SlipsFoundByUseTests.Answering(() => TradePilotConsentDialog.Show(null, t.Db), dialog =>
        {
            clipped = DialogFit.FindClipped(dialog);
            // Clicking 동의하고 켜기 here brings up the error line, and PerformLayout lays the dialog
            // out again before the second measurement.
            PartnerEditForm.EnumerateChildren(dialog).OfType<Button>().First(b => b.Text == "동의하고 켜기").PerformClick();
            dialog.PerformLayout();
            withError = DialogFit.FindClipped(dialog);
            dialog.DialogResult = DialogResult.Cancel;
        });
        Assert.DoesNotContain(clipped, c => c.Control is Button);
        Assert.DoesNotContain(withError, c => c.Control is Button);
    }
}
