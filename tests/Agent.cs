using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BranoNor.IntegrationAgent.Console.Tests;

public record Entry(string Account, string AccountNumber, string AccountDescription, string Description, string ExpenseCenter,
    DateTime Date, decimal Value, decimal PreviousBalance, decimal CurrentBalance, int DebitOrCredit);

/// <summary>
/// Entries is null when the run left no new file in the company's folder, which tests use to show
/// that nothing was uploaded; Errors holds only the lines appended during this run.
/// </summary>
public record Run(int ExitCode, string Output, List<Entry> Entries, List<JsonElement> Errors);

/// <summary>
/// Runs the built program as a user does, against the stand-ins that stubs/start.sh starts, and
/// reads what the platform stand-in kept from that run.
/// </summary>
public static class Agent
{
    public const string Office = "11222333000181";
    public const string Token = "token-escritorio";
    public const string Nasajon = "Host=127.0.0.1;Port=5432;Database=nasajon;Username=postgres;Password=postgres";
    public const string QuestorPostgres = "Host=127.0.0.1;Port=5432;Database=questor;Username=postgres;Password=postgres";
    public const string QuestorFirebird = "Host=127.0.0.1;Port=3050;Database=/var/lib/firebird/3.0/data/questor.fdb;Username=QUESTOR;Password=questor";

    /// <summary>
    /// Computed once per test process by walking up from the test binary's folder to the first
    /// directory that has a stubs child.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly string Received = Path.Combine(Root, "stubs", "Platform", "received");

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        return dir.FullName;
    }

    public static Run Integrate(long companyId, params string[] args) =>
        Start(companyId, "http://127.0.0.1:5080", args);

    public static Run Start(long companyId, string apiUrl, params string[] args)
    {
        // Uploads for this company are looked for in a folder named after companyId; the file list
        // and error line count taken here are the baseline the results are compared against.
        var folder = Path.Combine(Received, companyId.ToString());
        var errors = Path.Combine(Received, "errors.jsonl");
        var filesBefore = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        var errorsBefore = File.Exists(errors) ? File.ReadAllLines(errors).Length : 0;

        // Takes the name of the folder two levels above the binary, such as Debug from
        // bin/Debug/net10.0/, so the program runs from the same build configuration as the tests.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(Root, "src", "bin", configuration, "net10.0", "BranoNor.IntegrationAgent.Console.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["BRANONOR_API_URL"] = apiUrl;
        info.Environment["NO_COLOR"] = "1";
        using var process = Process.Start(info);
        // Stderr is read asynchronously while stdout is drained on this thread, so neither pipe
        // can fill up and block the child; stdout comes first in the combined text.
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + stderr.Result;
        // Fails the test if the program has not exited within two minutes.
        Assert.True(process.WaitForExit(120_000));

        // SingleOrDefault throws if the run left more than one new file; no new file gives null
        // Entries.
        var kept = Directory.Exists(folder) ? Directory.GetFiles(folder).Except(filesBefore).SingleOrDefault() : null;
        // Runs of whitespace, newlines included, collapse to one space so that a message broken
        // across lines still matches Contains.
        return new Run(process.ExitCode, Regex.Replace(output, @"\s+", " "),
            kept == null ? null : JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(kept)),
            File.Exists(errors) ? File.ReadAllLines(errors).Skip(errorsBefore).Select(a => JsonDocument.Parse(a).RootElement).ToList() : []);
    }

    /// <summary>The single entry of that account, month and description.</summary>
    public static Entry One(this Run run, string accountNumber, string month, string description) =>
        Assert.Single(run.Entries, a => a.AccountNumber == accountNumber && a.Date.ToString("yyyy-MM") == month && a.Description == description);

    /// <summary>
    /// Checks the failure path that the program reports to the platform: a nonzero exit, the
    /// message on the console, and exactly one new error record tagged GetLedger that carries the
    /// company's CNPJ and the same message.
    /// </summary>
    public static void AssertReported(this Run run, string cnpj, string message)
    {
        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains(message, run.Output);
        var error = Assert.Single(run.Errors);
        Assert.Equal("GetLedger", error.GetProperty("method").GetString());
        Assert.Equal(cnpj, error.GetProperty("cnpj").GetString());
        Assert.Contains(message, error.GetProperty("message").GetString());
    }
}
