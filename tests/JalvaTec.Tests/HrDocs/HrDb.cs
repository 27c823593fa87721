namespace JalvaTec.Tests;

/// <summary>Fresh ledger per test, with the data folder (receipts, stamps, documents) in a temp folder.</summary>
internal static class HrDb
{
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "jt_hr_" + Guid.NewGuid().ToString("N"));

    /// <summary>Points the data folder at this class's temp folder each time: another test's SystemTestDb clears it when it ends.</summary>
    public static string DataDir()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataDirEnv, Dir);
        return AppPaths.LocalDir;
    }

    public static AppDb New() => new(Path.Combine(DataDir(), Guid.NewGuid().ToString("N") + ".db"));

    public static Employee Emp(AppDb db, string name, string hire, decimal pay, string type = "월급", bool active = true)
    {
        var e = new Employee(0, name, "", hire, "", "", pay, active, "", type);
        return e with { Id = db.SaveEmployee(e) };
    }

    /// <summary>2025 rates as the central stand-in serves them, with a two-row tax table.</summary>
    public static void Tables() => PayrollTables.Apply("""
        {"fetched":"2025-01-02T00:00:00","insurance":[{"year":2025,"pension_total":9.0,"pension_lower_h1":390000,"pension_upper_h1":6170000,
          "pension_lower_h2":400000,"pension_upper_h2":6370000,"health_total":7.09,"ltc_income_rate":0.9182,"emp_worker":0.9,
          "stab_lt150":0.25,"stab_priority":0.45,"stab_lt1000":0.65,"stab_ge1000":0.85}],
         "min_wage":[{"year":2025,"hourly":10030,"fixed":true}],
         "tax":[{"effective":"2024-03-01","rows":[[1990000,2000000,[19000,14000,6000,3000,0,0,0,0,0,0,0]],[2000000,2010000,[19500,14500,6500,3500,0,0,0,0,0,0,0]]]}],
         "notices":[]}
        """);
}
