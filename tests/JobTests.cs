/*
 * Checks the job runtime in three ways. The first starts a copied executable under mono and checks
 * that its run count survives restarts. The second runs MyJob in-process against an unwritable
 * path. The third round-trips variables through XML with and without encryption.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WinAutomation.Actions.Runtime;
using WinAutomation.Actions.Runtime.VariablesActions;
using WinAutomation.Shared.Runtime;
using Xunit;

public class JobTests
{
    static int RunAlone(string folder, string arguments)
    {
        // When arguments is empty, the job receives no arguments and exits with code 2.
        Process process = Process.Start(new ProcessStartInfo("mono", "Job.exe " + arguments) { WorkingDirectory = folder, UseShellExecute = false });
        // Waiting at most sixty seconds makes a hung job fail the test instead of blocking it.
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    [Fact]
    public void JobExeAloneCountsRunsAcrossStarts()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        // Naming the copy Job.exe makes the job look for Job.config in the same temporary folder.
        File.Copy(typeof(MyJob).Assembly.Location, Path.Combine(folder, "Job.exe"));
        Assert.Equal(0, RunAlone(folder, "log.txt hello world"));
        Assert.Equal(0, RunAlone(folder, "log.txt again"));
        Assert.Equal(2, RunAlone(folder, ""));
        // Each line is the incremented count followed by the remaining arguments. The
        // argument-less run added no line.
        Assert.Equal(new[] { "1 hello world", "2 again" }, File.ReadAllLines(Path.Combine(folder, "log.txt")));
        // With encryption on, the stored count of 2 should not appear as plain element text.
        Assert.DoesNotContain(">2<", File.ReadAllText(Path.Combine(folder, "Job.config")));
    }

    [Fact]
    public void FailedActionEndsTheRunOnce()
    {
        List<RunResult> results = new List<RunResult>();
        MyJob job = new MyJob();
        job.JobCompleted += results.Add;
        // CommandLineArguments is static, so this assignment is shared by anything else that runs
        // the job.
        CompiledJob.CommandLineArguments = new List<string> { "/no/such/folder/log.txt", "x" };
        job.Execute();
        RunResult result = Assert.Single(results);
        Assert.Equal(RunStatus.Failed, result.RunStatus);
        Assert.Equal("3 (Write Text to File)", result.FailedAction);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VariablesRoundTripWithTheirTypes(bool encrypt)
    {
        Dictionary<string, object> variables = new Dictionary<string, object> { { "Count", 41 }, { "Name", "plainword" } };
        string xml = new SerializedVariablesCollection(variables, new[] { "Count", "Name" }, encrypt).CollectionInXml;
        // The condition is true exactly when neither value appears in plain text.
        Assert.Equal(encrypt, !xml.Contains("plainword") && !xml.Contains(">41<"));
        Dictionary<string, object> loaded = new Dictionary<string, object>();
        SerializedVariablesCollection.Load(xml, loaded);
        // Dictionary equality requires Count to come back as an int rather than a string.
        Assert.Equal(variables, loaded);
    }
}
