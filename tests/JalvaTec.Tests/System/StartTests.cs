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
}
