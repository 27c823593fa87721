namespace JalvaTec.Tests;

public class StartModeTests
{
    [Fact]
    public void ModeFollowsArgumentsThenPcModeSetting()
    {
        using var t = new SystemTestDb();
        var db = t.Db;
        Assert.Equal(Program.StartMode.Main, Program.ChooseMode([], db));
        Assert.Equal(Program.StartMode.Label, Program.ChooseMode(["--label"], db));
        Assert.Equal(Program.StartMode.Receive, Program.ChooseMode(["--RECEIVE"], db));
        // An explicit --label wins over --receive.
        Assert.Equal(Program.StartMode.Label, Program.ChooseMode(["--receive", "--label"], db));

        db.SaveSetting("app.pc_mode", "receive");
        Assert.Equal(Program.StartMode.Receive, Program.ChooseMode([], db));
        // --full opens the whole ledger on a PC set to a single mode.
        Assert.Equal(Program.StartMode.Main, Program.ChooseMode(["--full"], db));

        db.SaveSetting("app.pc_mode", "label");
        Assert.Equal(Program.StartMode.Label, Program.ChooseMode([], db));
        Assert.Equal(Program.StartMode.Main, Program.ChooseMode(["--full"], db));
    }
}
