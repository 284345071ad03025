/*
 * Runs the built PushBridge.dll as a separate process and checks its exit code and trimmed
 * standard output, plus the .msix files the stub package manager leaves in a per-test data folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with its own empty data
    /// folder.
    /// </summary>
    private readonly string data = Directory.CreateTempSubdirectory().FullName;

    private (int, string) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", ["PushBridge.dll", .. args]) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, so the stub's package
        // folder becomes data/Packages.
        start.Environment["XDG_DATA_HOME"] = data;
        using Process process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps a full output pipe from blocking the child
        // process.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void ChannelPrintsItsUriAfterInstallingTheRuntime()
    {
        Guid appId = Guid.NewGuid();
        Assert.Equal((0, $"https://localhost/{Environment.UserName}/{appId}"), Run("--channel", appId.ToString()));
        Assert.Equal(4, Directory.GetFiles(Path.Combine(data, "Packages")).Length);
    }

    [Fact]
    public void PushStartIsAcknowledged() => Assert.Equal((0, ""), Run("----WindowsAppRuntimePushServer:"));

    [Fact]
    public void WrongArgumentsFail()
    {
        Assert.Equal((3, ""), Run("--channel"));
        Assert.Equal((1, ""), Run("--channel", "not-a-guid"));
    }

    [Fact]
    public void NewerInstalledPackageIsKept()
    {
        string kept = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "Packages")).FullName, "Microsoft.WindowsAppRuntime.1.8.msix");
        using (ZipArchive archive = ZipFile.Open(kept, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("AppxManifest.xml").Open()))
            writer.Write("<Package><Identity Name=\"Microsoft.WindowsAppRuntime.1.8\" Publisher=\"CN=Microsoft Corporation\" Version=\"9000.0.0.0\"/></Package>");
        byte[] newer = File.ReadAllBytes(kept);
        Assert.Equal(0, Run("--channel", Guid.NewGuid().ToString()).Item1);
        Assert.Equal(newer, File.ReadAllBytes(kept));
    }
}
