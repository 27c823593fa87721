namespace JalvaTec.Tests;

/// <summary>The rules under the desk widgets: repeats and lunar dates, alarms, reminders, weather days, voice, pet scenes.</summary>
public class DeskRulesTests
{
    private static DeskEvent Event(DateTime start, string repeat, DateTime? until = null, bool lunar = false) =>
        new("x", start, "t", "", -1, repeat, until, lunar);

    [Fact]
    public void RepeatsSkipDaysTheirMonthOrYearLacksAndStopAfterUntil()
    {
        var monthly = Event(new DateTime(2025, 1, 31, 9, 0, 0), "매월");
        Assert.Null(DeskSchedule.Occurrence(monthly, new DateTime(2025, 2, 28)));
        Assert.Equal(new DateTime(2025, 3, 31, 9, 0, 0), DeskSchedule.Occurrence(monthly, new DateTime(2025, 3, 31)));
        var leapDay = Event(new DateTime(2024, 2, 29), "매년");
        Assert.Null(DeskSchedule.Occurrence(leapDay, new DateTime(2025, 2, 28)));
        Assert.NotNull(DeskSchedule.Occurrence(leapDay, new DateTime(2028, 2, 29)));
        var weekly = Event(new DateTime(2025, 5, 6), "매주", until: new DateTime(2025, 5, 20));
        Assert.NotNull(DeskSchedule.Occurrence(weekly, new DateTime(2025, 5, 20)));
        Assert.Null(DeskSchedule.Occurrence(weekly, new DateTime(2025, 5, 27)));
        Assert.Null(DeskSchedule.Occurrence(weekly, new DateTime(2025, 4, 29)));
    }

    [Fact]
    public void LunarBirthdayFollowsTheLunarDateAndALeapMonthOnlyItsLeapYears()
    {
        // 2025-10-06 is 음력 8월 15일 (추석); 2025 has a leap sixth month, 2026 none.
        Assert.Equal((2025, 8, 15, false), DeskSchedule.LunarParts(new DateTime(2025, 10, 6)));
        Assert.Equal("음 8.15", DeskSchedule.Lunar(new DateTime(2025, 10, 6)));
        var chuseok = Event(new DateTime(2025, 10, 6), "매년", lunar: true);
        Assert.NotNull(DeskSchedule.Occurrence(chuseok, new DateTime(2026, 9, 25)));
        Assert.Null(DeskSchedule.Occurrence(chuseok, new DateTime(2026, 10, 6)));
        var leapStart = DeskSchedule.FromLunar(2025, 6, 10, leap: true);
        Assert.Equal((2025, 6, 10, true), DeskSchedule.LunarParts(leapStart));
        Assert.Throws<ArgumentException>(() => DeskSchedule.FromLunar(2026, 6, 10, leap: true));
    }

    [Fact]
    public void NextAlarmSkipsDaysOffAndReminderCatchesTheNextDayLead()
    {
        var weekdays = new DeskAlarm("w", 9, 0, DeskAlarms.Weekdays, "출근", "Alarm01.wav", 5, true);
        var fridayEvening = new DateTime(2025, 3, 7, 18, 0, 0);
        Assert.Equal(new DateTime(2025, 3, 10, 9, 0, 0), DeskAlarms.Next([weekdays], fridayEvening)!.Value.At);
        Assert.False(DeskAlarms.DueAt(weekdays, new DateTime(2025, 3, 8, 9, 0, 0)));
        Assert.Equal("월 · 수", DeskAlarms.DaysText(0b0001010));
        var tomorrow = new DeskEvent("r", new DateTime(2025, 3, 8, 0, 10, 0), "납품", "", 1440, "없음", null, false);
        Assert.Single(DeskReminder.Due([tomorrow], new DateTime(2025, 3, 7, 0, 10, 0)));
        Assert.Empty(DeskReminder.Due([tomorrow], new DateTime(2025, 3, 7, 0, 9, 0)));
    }

    [Fact]
    public void HolidaysAreRedSaturdaysBlueAndWeatherDaysTakeTheirTone()
    {
        Assert.Equal(KoreanDayKind.Holiday, KoreanDayStyle.Kind(new DateTime(2025, 3, 1)));
        Assert.Equal("삼일절", KoreanDayStyle.HolidayName(new DateTime(2025, 3, 1)));
        Assert.Equal("공휴일", KoreanDayStyle.HolidayName(new DateTime(2025, 10, 6)));
        Assert.Equal(KoreanDayStyle.SaturdayBlue, KoreanDayStyle.ColorOf(new DateTime(2025, 3, 8), Color.Black));
        Assert.Equal(Color.Black, KoreanDayStyle.ColorOf(new DateTime(2025, 3, 7), Color.Black));
        Assert.Equal(WeatherDayTone.Holiday, WeatherService.DayTone(new DateTime(2025, 10, 6)));
        Assert.Equal(KoreanDayStyle.HolidayRed, WeatherCard.ToneColor(WeatherDayTone.Holiday, Color.Black));
    }

    [Fact]
    public void SunRisesBeforeItSetsAndNightIsNotDay()
    {
        var (rise, set) = DeskSky.Sun(new DateTime(2025, 6, 21), DeskSky.Seoul);
        Assert.True(set - rise > TimeSpan.FromHours(14));
        Assert.False(DeskSky.Now(set!.Value.AddHours(1), DeskSky.Seoul).IsDay);
        Assert.True(DeskSky.Now(rise!.Value.AddHours(1), DeskSky.Seoul).IsDay);
    }

    [Fact]
    public void VoiceReadsTotalsOfTheAskedPeriodAndPrefersBuyersForSales()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "삼일유통", "", "", "", "", "", true));
        t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "삼일유통상사", "", "", "", "", "", true));
        Assert.Equal(store, VoiceCommand.FindPartners(t.Db, "삼일", PartnerKind.Store)[0].Id);
        var intent = VoiceCommand.ParseIntent("""{"heard":"어제 매출","intent":"sales_total","period":"yesterday","confidence":0.9}""");
        var answer = VoiceCommand.ExecuteLedger(t.Db, intent);
        Assert.True(answer.Ok);
        Assert.StartsWith("어제 매출 0원", answer.Text);
        Assert.Equal("unknown", VoiceCommand.ParseIntent("{}").Intent);
        Assert.Equal((new DateTime(2025, 3, 3), new DateTime(2025, 3, 6), "이번 주"), VoiceCommand.Range("this_week", new DateTime(2025, 3, 6)));
    }

    [Fact]
    public void PetPlaysArrivalAndMomentsButNotOverARunningScene()
    {
        var scene = new PetScene();
        Assert.True(scene.StartSpecial(PetSceneKind.Arrive, PetMode.Full, 2));
        Assert.False(scene.StartTap(PetMode.Full, 1));
        scene.Advance(3);
        Assert.False(scene.Playing);
        Assert.False(scene.StartSpecial(PetSceneKind.Moment, PetMode.Simple, 1));
        Assert.True(scene.StartSave(PetSaveKind.Purchase, PetMode.Simple, 3, 1));
        Assert.Equal(PetSceneKind.Simple, scene.Kind);
    }
}
