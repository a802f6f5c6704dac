using System.IO;
using SubwooferPhysics.UnityDemo;
using UnityEngine;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Job A21: the self-check runs, started by their flag and an output folder.</summary>
public class SelfCheckTests
{
    /// <summary>
    /// -verifyWorkflow on a Pro session (the test's own call signs it in): the run saves its project, goes
    /// through undo/redo, recovery, backup, the hidden comparison and the report, writes PASS.txt and quits 0.
    /// </summary>
    [Fact]
    public void TheWorkflowRunPassesAndQuitsWithZero()
    {
        string output = Path.Combine(Directory.CreateTempSubdirectory("verify-workflow-").FullName, "out");
        using var designer = new Designer(ZennoRoEdition.Pro, "-verifyWorkflow", output);
        for (int frame = 0; frame < 600 && !StandInPlayer.HasQuit; frame++) designer.Frames(1);

        Assert.True(StandInPlayer.HasQuit, string.Join("\n", designer.Errors));
        Assert.True(StandInPlayer.ExitCode == 0, string.Join("\n", designer.Errors));
        Assert.True(File.Exists(Path.Combine(output, "PASS.txt")));
        Assert.True(File.Exists(Path.Combine(output, "project.json")));
    }
}
