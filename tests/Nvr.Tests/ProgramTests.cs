/*
 * Runs the built NvrService.dll as a separate dotnet process and checks its command-line behaviour
 * from its exit code, standard output and the files it leaves in a new temporary folder. Start
 * launches the process; Run waits for it to exit and returns its code and output, while the
 * console test reads output line by line until the service is listening and then stops it with
 * SIGINT.
 */
using System.Diagnostics;
using Nvr;
using Xunit;

namespace Nvr.Tests;

/// <summary>NvrService run as its user runs it.</summary>
public class ProgramTests
{
    private static Process Start(params string[] args)
    {
        // Both output streams are redirected; only standard output is read by these tests.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NvrService.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    private static (int Code, string Output) Run(params string[] args)
    {
        using var process = Start(args);
        // Standard output is read to its end before waiting, so the child cannot block writing
        // into a full pipe while this waits up to 30 s.
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30_000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void Switches_AreShown_AndWindowsOnesRefusedHere()
    {
        // With no arguments the service prints its switches, including /console, and exits 0.
        var (code, output) = Run();
        Assert.Equal(0, code);
        Assert.Contains("/console", output);
        (code, output) = Run("/install");
        Assert.Equal(1, code);
        Assert.Contains("for Windows", output);
    }

    [Fact]
    public void AddUser_AddsThenUpdatesAnAccount()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, Run("--adduser", "bob", "first", "--config", folder).Code);
        // A second --adduser for the same name updates the account rather than adding another,
        // replacing its password, role and camera list.
        Assert.Contains("Updated user 'bob'", Run("--adduser", "bob", "second", "--role", "administrative", "--cameras", "a,b", "--config", folder).Output);

        var bob = NvrConfig.Load(folder).FindUser("bob")!;
        Assert.True(PasswordHasher.Verify("second", bob.PasswordHash));
        Assert.False(PasswordHasher.Verify("first", bob.PasswordHash));
        Assert.Equal("administrative", bob.Role);
        Assert.Equal(["a", "b"], bob.Cameras);
    }

    [Fact]
    public void Console_SetsUpANewFolder_AndStopsCleanlyOnCtrlC()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The seeded file sets only the port and loopback address; port 0 lets the service take
        // any free port.
        File.WriteAllText(Path.Combine(folder, NvrConfig.FileName), "{ \"server\": { \"port\": 0, \"listenAddress\": \"127.0.0.1\" } }");
        using var process = Start("/console", "--config", folder);
        string? line;
        // If output ends before the "Listening on port" line, line is null and the next assertion
        // fails.
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Listening on port")) { }
        Assert.NotNull(line);

        foreach (var made in new[] { "nvr.pfx", "journal.db", "license.store" })
            Assert.True(File.Exists(Path.Combine(folder, made)), made);
        var config = NvrConfig.Load(folder);
        Assert.True(config.FindUser("admin")!.MustChangePassword);
        Assert.Contains(config.Schedules, s => s.Id == "motion");

        // SIGINT through kill stands in for Ctrl+C.
        Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();
        // The remaining output is drained so the process cannot block on a full pipe while
        // shutting down.
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(20_000));
        Assert.Equal(0, process.ExitCode);
        // Single requires exactly one file in the logs folder.
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs")).Single());
        Assert.Contains("stopped normally", log);
    }
}
