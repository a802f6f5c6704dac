using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Job A20: the mobile preview's pages and the device's project library.</summary>
public class MobileTests
{
    [Theory]
    [InlineData("-mobilePhone", 390, false)]
    [InlineData("-mobileTablet", 1280, true)]
    public void EachPageButtonShowsItsPageAndHidesTheOthers(string flag, int width, bool tablet)
    {
        using var designer = new Designer(flag);
        NewFreeMobileDesign(designer);
        var root = designer.Root;
        Assert.Equal(width, Screen.width);
        Assert.Equal(tablet, root.ClassListContains("tablet"));
        // Each part of the layout and the pages that show it; a tablet keeps the settings beside the 3D view.
        var parts = new (string Class, string[] Pages)[]
        {
            ("viewport-card", new[] { "3D" }), ("results-panel", new[] { "3D", "Results" }), ("mobile-analysis", new[] { "Results" }),
            ("input-panel", tablet ? new[] { "Settings", "3D" } : new[] { "Settings" }), ("insights-panel", new[] { "Checks" }), ("mobile-files", new[] { "Projects" }),
        };
        foreach (Button page in root.Q("mobile-nav").Query<Button>().ToList())
        {
            designer.Click(page);
            foreach (var (part, pages) in parts)
                Assert.True((root.Q(null, part).style.display == DisplayStyle.None) != pages.Contains(page.text), part + " on " + page.text);
        }
        Assert.Equal(new[] { "3D", "Settings", "Results", "Checks", "Projects" }, root.Q("mobile-nav").Query<Button>().ToList().Select(b => b.text));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void AProjectSavedOnTheDeviceIsListedAndOpensBackAndNewDesignResetsIt()
    {
        using var designer = new Designer("-mobilePreview");
        var name = NewFreeMobileDesign(designer);
        name.value = "Bass box";
        designer.Click(designer.Button("Save project"));
        Assert.Equal("Saved: Bass box", designer.Field<Label>("_mobileMessage").text);

        designer.Click(designer.Button("New design"));
        Assert.Equal("Default", name.value);
        Assert.Equal("New project", designer.Field<Label>("_saveState").text);

        designer.Click(designer.Button("Open · Bass box"));
        Assert.Equal("Bass box", name.value);
        Assert.Equal("Opened: Bass box", designer.Field<Label>("_mobileMessage").text);
        Assert.Equal("Saved", designer.Field<Label>("_saveState").text);
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void ANameWithASlashIsRefused()
    {
        using var designer = new Designer("-mobilePreview");
        NewFreeMobileDesign(designer).value = "Bass/box";
        designer.Click(designer.Button("Save project"));

        Assert.Equal("Enter a project name of 1–80 characters without path characters.", designer.Field<Label>("_mobileMessage").text);
        Assert.DoesNotContain(designer.Root.Query<Button>().ToList(), b => b.text.StartsWith("Open · "));
    }

    /// <summary>The default design needs Pro, so a Free user's workspace is view-only; the page navigation still works.</summary>
    [Fact]
    public void AViewOnlyDesignKeepsThePageNavigationUsable()
    {
        using var designer = new Designer("-mobilePhone");
        designer.ContinueWithFree();
        var root = designer.Root;
        Assert.False(designer.Field<VisualElement>("_licensedWorkspace").enabledSelf);

        designer.Click(designer.Button("Projects"));
        Assert.Equal(DisplayStyle.Flex, root.Q(null, "mobile-files").style.display.value);
        designer.Click(designer.Button("Results"));
        Assert.Equal(DisplayStyle.Flex, root.Q(null, "mobile-analysis").style.display.value);
        Assert.Equal(DisplayStyle.None, root.Q(null, "mobile-files").style.display.value);
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    /// <summary>
    /// A Free user's editable design on a phone: the default design needs Pro, so the whole workspace
    /// is view-only until "New sealed project" in the account bar (the header's "New" is hidden on mobile).
    /// Returns the Projects page's "Project name" field.
    /// </summary>
    static TextField NewFreeMobileDesign(Designer designer)
    {
        designer.ContinueWithFree();
        designer.Click(designer.Button("New sealed project"));
        designer.Settle();
        designer.Click(designer.Button("Projects"));
        return designer.Root.Query<TextField>().ToList().Single(f => f.label == "Project name");
    }
}
