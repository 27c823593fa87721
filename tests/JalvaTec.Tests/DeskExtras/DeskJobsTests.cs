namespace JalvaTec.Tests;

/// <summary>The jobs of the desk part, each through the program's own screens and services.</summary>
public class DeskJobsTests
{
    [Fact]
    public void DashboardCountsTodaysEventAndOpensTheInboxFromItsCard()
    {
        using var t = new SystemTestDb();
        DeskSchedule.Save(t.Db, new DeskEvent("e1", DateTime.Today.AddHours(10), "거래처 방문", "", -1, "없음", null, false));
        var opened = new List<string>();
        using var page = new DashboardPage(t.Db, opened.Add);
        var row = page.NoticeRowForTest!;
        var today = row.Controls.Cast<Control>().Single(c => c.AccessibleName == "오늘 일정");
        Assert.Contains("일정 1개", today.Text);
        ((Button)row.Controls.Cast<Control>().Single(c => c.AccessibleName == "매입 수신함")).PerformClick();
        Assert.Equal(["telegram_inbox"], opened);
        Assert.IsType<MarketNewsCard>(page.SlotForTest);
        DeskSlot.Set(t.Db, DeskSlot.Due);
        Assert.Equal(DeskSlot.Due, Assert.IsType<DeskInfoCard>(page.SlotForTest).Kind);
    }

    [Fact]
    public void AiInboxReadsPastedOrderAndHandsItToPurchaseEntry()
    {
        using var t = new SystemTestDb();
        var port = LicenseTests.FreePort();
        using var gemini = CentralStandIn.StartScript("stubs/gemini/server.py", "--port " + port);
        try
        {
            LicenseTests.WaitForPort(port);
            t.Db.SaveSetting("ai.provider", "gemini");
            t.Db.SaveSetting("gemini.api_key", "test-key");
            t.Db.SaveSetting("gemini.base_url", "http://127.0.0.1:" + port);
            var opened = new List<string>();
            using var page = new AiInboxPage(t.Db, opened.Add);
            page.SetText("양파 3 15000\n대파 2 3000");
            // Mono posts a Windows Forms context's continuations to the thread that first made one, which
            // no loop pumps in a test run: the page's awaits go on without it.
            SynchronizationContext.SetSynchronizationContext(null);
            Assert.True(page.ReadAsync().Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(2, page.ResultForTest!.Items.Count);
            var id = page.HandOff(sale: false);
            Assert.Equal(["auto_purchase"], opened);
            Assert.Equal(id, AiInboxHandoff.PendingPurchase!.Id);
            var saved = t.Db.GetAutoScanItem(id)!;
            Assert.Equal(("purchase", "스캔완료", 51000m), (saved.Mode, saved.Status, saved.TotalAmount));
            AiInboxHandoff.PendingPurchase = null;
        }
        finally { try { gemini.Kill(); } catch (InvalidOperationException) { } }
    }

    [Fact]
    public async Task CentralAiReadingWaitsForConsentThenReadsThePastedText()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"));
        SynchronizationContext.SetSynchronizationContext(null);
        t.Db.SaveSetting("central.base_url", central.Url);
        t.Db.SaveSetting("ai.provider", "central");
        Assert.True((await CentralPublisher.EnsureRegisteredAsync(t.Db, allowCreate: true)).Ok);
        await Assert.ThrowsAsync<AiConsentRequiredException>(() => AiVisionService.ScanTextAsync(t.Db, "양파 3 15000", AiScanPurpose.InboxAuto));
        AiConsent.Grant(t.Db);
        for (int i = 0; i < 200 && t.Db.GetSetting("ai.consent.pending", "") == "1"; i++) await Task.Delay(25);
        var read = await AiVisionService.ScanTextAsync(t.Db, "양파 3 15000", AiScanPurpose.InboxAuto);
        Assert.Equal(("central", 45000m), (read.Provider, read.Items.Single().Amount));
    }

    [Fact]
    public void HelpShowsTheStepsOfAScreenAndOpensIt()
    {
        using var t = new SystemTestDb();
        var opened = new List<string>();
        using var page = new HelpPage(opened.Add, t.Db);
        page.ShowTopic("order_input");
        Assert.Contains("주문 문자 붙여넣기", page.BodyForTest);
        PartnerEditForm.EnumerateChildren(page).OfType<Button>().First(b => b.Text == "이 화면 열기").PerformClick();
        Assert.Equal(["order_input"], opened);
    }

    [Fact]
    public async Task WeatherMarketAndSeasonsComeFromTheCentralServer()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"));
        SynchronizationContext.SetSynchronizationContext(null); // as in the test above, left by an earlier test's control
        try
        {
            t.Db.SaveSetting("central.base_url", central.Url);
            Assert.True((await CentralPublisher.EnsureRegisteredAsync(t.Db, allowCreate: true)).Ok);
            WeatherService.SaveRegion(t.Db, new WeatherRegion("서울", 60, 127));
            Assert.Equal(WeatherRefreshResult.Updated, await WeatherService.RefreshAsync(t.Db, force: true));
            Assert.True(await MarketNewsService.RefreshAsync(t.Db, force: true));
            await HolidayService.RefreshAsync(t.Db, force: true);
            Assert.True(HolidayService.TryGetSeasons(DateTime.Today.Year, out var seasons));
            Assert.Contains("동지", seasons.Values);

            // The cards are made after the calls: a control puts the Windows Forms context on the thread.
            using var card = new WeatherCard(t.Db);
            Assert.Equal("서울", card.ViewForTest!.Place);
            Assert.Equal(4, card.ViewForTest.Days.Count);
            using var market = new MarketNewsCard(t.Db);
            Assert.Equal(3, market.View!.Lines.Count);
            using var all = new MarketNewsDialog(MarketNewsService.LoadCached(t.Db)!, [], t.Db);
            Assert.Equal(11, all.GridForTest.Rows.Count);
        }
        finally
        {
            WeatherService.ResetForTest();
            HolidayService.ResetForTest();
        }
    }

    [Fact]
    public void AlarmRingsOnceAtItsMinuteAndTimerRingsWhenItRunsOut()
    {
        using var t = new SystemTestDb();
        DeskAlarms.FileForTest = Path.Combine(t.Dir, "alarms.json");
        var rings = new List<string>();
        DeskAlarmClock.RingForTest = rings.Add;
        using var owner = new Form();
        using var clock = new DeskAlarmClock(owner, t.Db);
        try
        {
            var at = new DateTime(2025, 3, 4, 7, 30, 0);
            DeskAlarms.Save(t.Db, new DeskAlarm("a1", 7, 30, 0, "아침", "Alarm01.wav", 5, true));
            clock.OnTick(at);
            clock.OnTick(at.AddSeconds(20));
            Assert.Equal(["알람 아침"], rings);
            Assert.False(DeskAlarms.Load(t.Db).Single(a => a.Id == "a1").Enabled);

            var timer = clock.StartTimer(TimeSpan.FromMinutes(3), "라면");
            clock.PauseTimer(timer.Id, timer.EndsAt.AddMinutes(-1));
            clock.OnTick(timer.EndsAt.AddMinutes(5));
            Assert.Single(rings);
            clock.ResumeTimer(timer.Id, timer.EndsAt.AddMinutes(5));
            clock.OnTick(timer.EndsAt.AddMinutes(6));
            Assert.Equal("타이머 라면 종료", rings[1]);
        }
        finally { DeskAlarms.FileForTest = null; DeskAlarmClock.RingForTest = null; }
    }

    [Fact]
    public void CalendarWindowOpensOnceAndListsTheDaysEvents()
    {
        using var t = new SystemTestDb();
        var day = new DateTime(2025, 5, 20);
        t.Db.SaveSetting(TaxCalendar.SettingKey, "0");
        DeskSchedule.Save(t.Db, new DeskEvent("w", day.AddDays(-7).AddHours(9), "주간 회의", "", 15, "매주", null, false));
        var form = DeskCalendarForm.OpenOrFocus(t.Db, day, null);
        try
        {
            Assert.Same(form, DeskCalendarForm.OpenOrFocus(t.Db, day.AddDays(1), null));
            var list = PartnerEditForm.EnumerateChildren(form).OfType<ListBox>().First(l => l.DrawMode == DrawMode.OwnerDrawFixed);
            Assert.Empty(list.Items);
            DeskCalendarForm.OpenOrFocus(t.Db, day, null);
            Assert.Equal("09:00  주간 회의  ⏰", Assert.Single(list.Items.Cast<string>()));
        }
        finally { form.Close(); }
    }
    [Fact]
    public void PetOfTheShippedBundlePlaysTheSaveSceneAndHearsAVoiceCommand()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"));
        t.Db.SaveSetting("central.base_url", central.Url);
        Assert.True(CentralPublisher.EnsureRegisteredAsync(t.Db, allowCreate: true).GetAwaiter().GetResult().Ok);
        using var form = new Form { Size = new Size(1000, 700) };
        var area = new Panel { Dock = DockStyle.Fill };
        var strip = new StatusStrip();
        form.Controls.AddRange([area, strip]);
        using var pet = PetStage.Attach(form, strip, Path.Combine(CentralStandIn.Root, "src/Resources/Pets/otter"), area);
        pet.AssumeActiveForTest = true;
        using var voice = new VoiceCommand(form, t.Db, pet, _ => true);
        pet.Voice = voice;
        FeatureAccess.OperatorForTest = true;
        VoiceCommand.RecordForTest = () => new byte[44 + VoiceRecorder.BytesPerSecond]; // a second of silence
        // As in the AI inbox test: the voice's awaits go on without Mono's Windows Forms context.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            form.Show();
            Assert.True(pet.IconVisible);
            PetEvents.NotifySaved(PetSaveKind.Purchase);
            for (int i = 0; i < 100 && !pet.Scene.Playing; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(pet.OverlayVisible);

            voice.RefreshAsync().Wait(TimeSpan.FromSeconds(10));
            Assert.True(voice.Available);
            pet.BeginHoldForTest();
            pet.EndHoldForTest();
            for (int i = 0; i < 500 && !pet.StatusText.StartsWith("잘 못 알아들었어요"); i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.StartsWith("잘 못 알아들었어요", pet.StatusText);
        }
        finally { FeatureAccess.OperatorForTest = null; VoiceCommand.RecordForTest = null; }
    }
}
