using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Job A21: the self-check runs, started by their flag and an output folder.</summary>
public class SelfCheckTests
{
    /// <summary>
    /// -verifyWorkflow in a development build (Free without the account dialog) saves its project, but its
    /// design is the default one with a Pro DSP filter: the edition gate refuses the pending edit, so the
    /// run's own check stops it with exit code 1 and no PASS.txt.
    /// </summary>
    [Fact]
    public void TheWorkflowRunStopsWhereTheEditionGateRefusesItsEdit()
    {
        string output = Path.Combine(Directory.CreateTempSubdirectory("verify-workflow-").FullName, "out");
        using var designer = new Designer("-verifyWorkflow", output, "-development");
        for (int frame = 0; frame < 600 && !StandInPlayer.HasQuit; frame++) designer.Frames(1);

        Assert.True(StandInPlayer.HasQuit);
        Assert.Equal(1, StandInPlayer.ExitCode);
        Assert.Contains(designer.Errors, e => e.StartsWith("InvalidOperationException: Save did not flush pending settings."));
        Assert.StartsWith("Sign in to use Basic / Pro.", designer.Field<Label>("_viewportNotice").text);
        Assert.True(File.Exists(Path.Combine(output, "project.json")));
        Assert.False(File.Exists(Path.Combine(output, "PASS.txt")));
    }
}
