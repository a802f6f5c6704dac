/*
 * Starts the Designer with no arguments and with -mobilePreview, and checks what startup builds.
 * It expects the header, the inspector and the viewport card, plus a metric row of four values
 * whose first two read as dB and Ω with one decimal. It also expects a live status and a filled
 * cut list. The last test shows that the licensed workspace stays disabled until NewFreeDesign
 * gives a Free user a project.
 */
using System.Linq;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Job A1: the start builds the whole interface and simulates the default design.</summary>
public class DesignerStartTests
{
    [Fact]
    public void StartBuildsTheInterfaceAndSimulatesTheDefaultDesign()
    {
        using var designer = new Designer();
        var root = designer.Root;

        Assert.NotNull(root.panel);
        Assert.NotNull(root.Q(null, "header"));
        Assert.NotNull(root.Q("studio-inspector"));
        Assert.NotNull(root.Q(null, "viewport-card"));
        var metrics = root.Q(null, "metric-row").Query<Label>(null, "metric-value").ToList().Select(l => l.text).ToArray();
        Assert.Equal(4, metrics.Length);
        Assert.Matches(@"^\d+\.\d dB$", metrics[0]);
        Assert.Matches(@"^\d+\.\d Ω$", metrics[1]);
        Assert.StartsWith("LIVE · CORE", designer.Field<Label>("_status").text);
        Assert.NotEmpty(designer.Field<VisualElement>("_cutList").Children());
        var toggle = root.Q<Button>("deep-grid-toggle");
        // Clicking the deep-grid toggle relabels it "Resume background", which shows the
        // background work was paused.
        designer.Click(toggle);
        Assert.Equal("Resume background", toggle.text);
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void MobilePreviewStartsWithTheMobileLayout()
    {
        using var designer = new Designer("-mobilePreview");
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));

        Assert.True(designer.Root.ClassListContains("mobile"));
        Assert.NotNull(designer.Root.Q("mobile-nav"));
        Assert.Matches(@"^\d+\.\d dB$", designer.Root.Q(null, "metric-row").Q<Label>(null, "metric-value").text);
    }

    [Fact]
    public void AFreeUserGetsAnEditableDesignFromNew()
    {
        using var designer = new Designer();
        Assert.False(designer.Field<VisualElement>("_licensedWorkspace").enabledSelf);

        designer.NewFreeDesign();

        Assert.True(designer.Field<VisualElement>("_licensedWorkspace").enabledSelf);
        Assert.StartsWith("FREE", designer.Field<Label>("_accountStatus").text);
    }
}
