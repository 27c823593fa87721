namespace JalvaTec.Tests;

public class StartTests
{
    [Fact]
    public void NewStoreIsAskedOnceAndDemoSamplesBringTheirPartners()
    {
        using var t = new SystemTestDb();
        FirstStartChooser.AnswerForTest = () => FirstStartChooser.Choice.NewStore;
        try
        {
            Assert.True(FirstStartChooser.ShouldAsk(t.Db, []));
            Assert.True(FirstStartChooser.Run(t.Db, [], () => { }));
            Assert.False(FirstStartChooser.ShouldAsk(t.Db, []));
        }
        finally { FirstStartChooser.AnswerForTest = null; }
        var applied = FirstRunSetupForm.ApplySelection(t.Db, new FirstRunSetupForm.Choices(true, false, true));
        Assert.Equal("샘플 품목 10종 + 예시 거래처·거래내역", applied);
        Assert.True(t.Db.CountProducts() >= 10);
        Assert.NotEmpty(t.Db.GetPartners(null, ""));
    }

    [Fact]
    public void TrayRevealRestoresAMinimizedWindow()
    {
        using var form = new Form { WindowState = FormWindowState.Minimized };
        form.Show();
        AppInstance.Reveal(form);
        Assert.NotEqual(FormWindowState.Minimized, form.WindowState);
        form.Close();
    }

    [Fact]
    public void DemoLedgerOpensOnlyOnTheOperatorPc()
    {
        using var t = new SystemTestDb();
        DemoMode.MarkerPathForTest = Path.Combine(t.Dir, "operator_pc.dat");
        try
        {
            t.Db.SaveSetting(DemoMode.LedgerKey, "1");
            Assert.False(DemoMode.TryEnter(t.Db));
            DemoMode.MarkOperatorPc(true);
            Assert.True(DemoMode.TryEnter(t.Db));
            t.Db.SaveSetting(DemoMode.LedgerKey, "0");
            Assert.False(DemoMode.TryEnter(t.Db));
        }
        finally { DemoMode.MarkerPathForTest = null; DemoMode.TryEnter(t.Db); }
    }

    [Fact]
    public void ToolbarCustomizeButtonShowsWholeAtTheDefaultWindowSize()
    {
        using var t = new SystemTestDb();
        foreach (var mode in new[] { ScreenMode.Compact, ScreenMode.Wide })
        {
            t.Db.SaveSetting(ScreenMode.SettingKey, mode);
            using var main = new MainForm(db: t.Db);
            main.Show();
            Application.DoEvents();
            var bar = main.ToolbarForTest;
            var customize = PartnerEditForm.EnumerateChildren(bar).OfType<Button>().Single(x => x.Text == "⋯");
            // 1400 폭 기본 창: ⋯와 오른쪽 도구는 어느 모드에서나, 기본 화면 단추는 넓은 모드에서 잘리지 않는다.
            foreach (var b in PartnerEditForm.EnumerateChildren(bar).OfType<Button>().Where(x => mode == ScreenMode.Wide || x.Parent == customize.Parent))
                Assert.True(b.Parent!.ClientRectangle.Contains(b.Bounds) && bar.ClientRectangle.Contains(b.Parent.Bounds),
                    $"{mode}: {b.Text} {b.Bounds} in {b.Parent.Bounds}");
            main.CloseForTest();
        }
    }
}
