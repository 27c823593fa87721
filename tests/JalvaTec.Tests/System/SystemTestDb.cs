using System.Diagnostics;
using System.Net.Http;

namespace JalvaTec.Tests;

/// <summary>시험마다 따로 쓰는 임시 장부(끝나면 지운다). 장부 폴더도 이 폴더로 돌린다.</summary>
internal sealed class SystemTestDb : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "bjb-sys-" + Guid.NewGuid().ToString("N"));
    public AppDb Db { get; }

    public SystemTestDb()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable(AppPaths.DataDirEnv, Dir);
        Db = new AppDb(Path.Combine(Dir, "barojangbu_cs.db"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataDirEnv, null);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>stubs/central/server.py on a free port of this machine, with its own data folder.</summary>
internal sealed class CentralStandIn : IDisposable
{
    private readonly Process _server;
    private static readonly HttpClient Http = new();
    public string Url { get; }

    public CentralStandIn(string dataDir, string? customersJson = null)
    {
        Directory.CreateDirectory(dataDir);
        if (customersJson != null) File.WriteAllText(Path.Combine(dataDir, "customers.json"), customersJson);
        var port = LicenseTests.FreePort();
        _server = StartScript("stubs/central/server.py", $"--port {port} --data \"{dataDir}\"");
        Url = "http://127.0.0.1:" + port;
        LicenseTests.WaitForPort(port);
    }

    /// <summary>This repository's root, where the stand-ins' scripts are.</summary>
    internal static string Root { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>A stand-in script of this repository (path from its root) run by python3 with these arguments.</summary>
    internal static Process StartScript(string script, string args) => Process.Start(new ProcessStartInfo("python3",
        $"\"{Path.Combine(Root, script)}\" {args}")
    { UseShellExecute = false, CreateNoWindow = true })!;

    /// <summary>A stand-in's run.sh (path from the repository's root) run by bash with these arguments: the lines it printed once ready.</summary>
    internal static string[] RunScript(string script, string args)
    {
        using var start = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(Root, script)}\" {args}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var lines = start.StandardOutput.ReadToEnd().Trim().Split('\n');
        start.WaitForExit();
        return lines;
    }

    /// <summary>Puts a stand-in's self-signed certificate or CA in this user's Mono trust list (new-certs/Trust, named by its
    /// subject hash) for the test's time. Returns the file to delete when done.</summary>
    internal static string Trust(string pem)
    {
        var hash = Process.Start(new ProcessStartInfo("openssl", $"x509 -subject_hash -noout -in \"{pem}\"") { UseShellExecute = false, RedirectStandardOutput = true })!
            .StandardOutput.ReadToEnd().Trim();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config/.mono/new-certs/Trust");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, hash + ".0");
        File.Copy(pem, path, true);
        return path;
    }

    /// <summary>An unsigned call, as a phone or the management side makes it.</summary>
    public System.Text.Json.JsonElement Post(string path, object body)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(Post(path, System.Text.Json.JsonSerializer.Serialize(body)));
        return doc.RootElement.Clone();
    }

    /// <summary>The same call with the body as JSON text: the answer as it came.</summary>
    public string Post(string path, string json)
    {
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using var resp = Http.PostAsync(Url + path, content).GetAwaiter().GetResult();
        return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        try { _server.Kill(); } catch (InvalidOperationException) { }
        _server.Dispose();
    }
}
