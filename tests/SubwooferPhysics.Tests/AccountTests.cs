/*
 * Drives the Designer harness through the account and edition rules, and checks the edition rules
 * on their own. The sign-in test starts an AccountService before the designer. It pumps frames
 * while the designer's _accountBusy flag is set, then walks from a refused sign-in through Free to
 * sign-out. The other UI tests start with no service. They check that a Free project is clamped to
 * its limits and that paid actions open the account dialog. The two theories call
 * EditionPolicy.Required and EditionPolicy.Allows directly, on projects and on edition pairs,
 * without any UI.
 */
using System;
using System.Threading;
using SubwooferPhysics.StandIns;
using SubwooferPhysics.UnityDemo;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Job A19: accounts and editions, against the account service stand-in on loopback.</summary>
public class AccountTests
{
    /// <summary>The mobile preview keeps the account bar (Refresh licence, Sign out) that the desktop studio folds away.</summary>
    [Fact]
    public void SignInIsRefusedWhileFreeAndSignOutWork()
    {
        // Created before the designer and, since using declarations dispose in reverse order,
        // disposed after it, so the service outlives every call the designer makes.
        using var service = new AccountService(AccountService.DefaultPort);
        // The release-player test below starts without arguments and gets no account URL; this
        // test passes -development as well as -mobilePreview.
        using var designer = new Designer("-development", "-mobilePreview");
        designer.Click(designer.Button("Account"));
        var message = designer.Field<Label>("_loginMessage");

        designer.Field<TextField>("_loginEmail").value = "someone@example.com";
        // A five-character password fails the length check in the designer, so the message appears
        // at once without waiting on the service.
        designer.Field<TextField>("_loginPassword").value = "short";
        designer.Click(designer.Button("Sign in"));
        Assert.Equal("Enter your email and a password of at least 12 characters.", message.text);

        // "twelve chars" is exactly 12 characters counting the space, the shortest length the
        // check accepts, so this request reaches the service, which refuses it.
        designer.Field<TextField>("_loginPassword").value = "twelve chars";
        designer.Click(designer.Button("Sign in"));
        // Waits at most 500 × 10 ms = 5 s and pumps one frame per pass so the designer can finish
        // the request and clear _accountBusy; if the flag never clears, the message assert fails
        // instead of hanging.
        for (int i = 0; i < 500 && designer.Field<bool>("_accountBusy"); i++) { Thread.Sleep(10); designer.Frames(1); }
        Assert.Equal("Check your email and password, verify your email, or sign in again.", message.text);
        // With sign-in refused there is no token, so refreshing leaves the edition at Free.
        designer.Click(designer.Button("Refresh licence"));
        Assert.Null(designer.Field<string>("_accountToken"));
        Assert.Equal(ZennoRoEdition.Free, designer.Field<ZennoRoEdition>("_edition"));

        designer.Click(designer.Button("Continue with Free"));
        designer.Click(designer.Button("New sealed project"));
        // Settle lets the new project commit before the dialog and the workspace state are read.
        designer.Settle();
        Assert.Null(designer.Root.Q("account-dialog"));
        Assert.True(designer.Field<VisualElement>("_licensedWorkspace").enabledSelf);
        Assert.StartsWith("FREE", designer.Field<Label>("_accountStatus").text);

        // Signing out reopens the account dialog even after Free was chosen.
        designer.Click(designer.Button("Sign out"));
        Assert.NotNull(designer.Root.Q("account-dialog"));
        // Any errors the designer collected are joined into the failure message.
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void AReleasePlayerRefusesThePlainHttpServiceAndOffersFree()
    {
        using var designer = new Designer();
        // The frames give startup time to settle the account state before the fields are read.
        designer.Frames(3, 3f);

        Assert.Null(designer.Field<string>("_accountUrl"));
        Assert.Equal("Paid account service unavailable. You can still continue with Free.", designer.Field<Label>("_loginMessage").text);
        Assert.False(designer.Field<Button>("_signInButton").enabledSelf);
    }

    [Fact]
    public void FreeKeepsTwoDriversAndTwoPortsAndPaidFeaturesAskForAnAccount()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();

        // Asking for three series drivers and three ports is clamped to the Free limit of two
        // each, as the asserts on the committed project show.
        designer.Field<IntegerField>("_seriesDrivers").value = 3;
        designer.Field<IntegerField>("_portCount").value = 3;
        designer.Settle();
        var project = designer.Field<SubwooferProjectFile>("_project");
        Assert.Equal(2, project.DriverCount);
        Assert.Equal(2, project.Enclosure.PortCount);

        // Export CSV is a paid feature, so a Free user is sent to the account dialog.
        designer.Click(designer.Button("Export CSV"));
        Assert.NotNull(designer.Root.Q("account-dialog"));
    }

    /// <summary>The project that "New" gives a Free user (ResetProjectNow).</summary>
    static SubwooferProjectFile FreeProject()
    {
        // One front driver at the origin, the low-pass filter off and CabinetEdges enabled make a
        // project that needs only Free, as the "new design" row checks.
        var project = SubwooferProjectFile.CreateDefault();
        project.DriverPlacements = new[] { new PlacementData { Face = "Front", X = 0, Y = 0 } };
        project.Dsp.LowPassEnabled = false;
        CabinetEdges.Enable(project.Enclosure);
        return project;
    }

    [Theory]
    [InlineData("new design", ZennoRoEdition.Free)]
    [InlineData("two drivers", ZennoRoEdition.Free)]
    [InlineData("third driver", ZennoRoEdition.Pro)]
    [InlineData("three round ports", ZennoRoEdition.Pro)]
    [InlineData("three aero ports", ZennoRoEdition.Basic)]
    [InlineData("walnut finish", ZennoRoEdition.Basic)]
    [InlineData("port on the back", ZennoRoEdition.Basic)]
    [InlineData("amplifier voltage", ZennoRoEdition.Basic)]
    [InlineData("driver Fs", ZennoRoEdition.Basic)]
    [InlineData("feet", ZennoRoEdition.Basic)]
    [InlineData("passive radiator", ZennoRoEdition.Pro)]
    [InlineData("inverted driver", ZennoRoEdition.Pro)]
    [InlineData("horizontal slot", ZennoRoEdition.Pro)]
    [InlineData("low-pass filter", ZennoRoEdition.Pro)]
    public void AProjectNeedsTheLowestEditionOfEveryFeatureItUses(string feature, ZennoRoEdition expected)
    {
        var project = FreeProject();
        // Each row changes one feature; "new design" and any unknown name change nothing. Three
        // round ports need Pro while three aero ports need only Basic, so the port shape decides
        // the edition, not the count alone.
        Action<SubwooferProjectFile> use = feature switch
        {
            "two drivers" => p => p.Wiring.ParallelBranches = 2,
            "third driver" => p => p.Wiring.SeriesDrivers = 3,
            "three round ports" => p => { p.Enclosure.PortShape = "circular"; p.Enclosure.PortCount = 3; },
            "three aero ports" => p => { p.Enclosure.PortShape = "aero"; p.Enclosure.PortCount = 3; },
            "walnut finish" => p => p.Enclosure.Finish = "Walnut",
            "port on the back" => p => p.Enclosure.SlotMountFace = "Back",
            "amplifier voltage" => p => p.Amplifier.VoltageRms = 20f,
            "driver Fs" => p => p.Driver.FsHz += 1f,
            "feet" => p => p.Enclosure.Feet = true,
            "passive radiator" => p => p.Enclosure.Kind = "passive-radiator",
            "inverted driver" => p => p.DriverPlacements[0].Inverted = true,
            "horizontal slot" => p => p.Enclosure.HorizontalSlot = true,
            "low-pass filter" => p => p.Dsp.LowPassEnabled = true,
            _ => p => { },
        };
        use(project);
        // Required must return the lowest edition that covers every feature the project uses.
        Assert.Equal(expected, EditionPolicy.Required(project));
    }

    /// <summary>
    /// The rows pin the ordering: an edition allows any requirement at or below it, and an
    /// undefined value such as 7 allows nothing, not even Free.
    /// </summary>
    [Theory]
    [InlineData(ZennoRoEdition.Free, ZennoRoEdition.Free, true)]
    [InlineData(ZennoRoEdition.Free, ZennoRoEdition.Basic, false)]
    [InlineData(ZennoRoEdition.Basic, ZennoRoEdition.Pro, false)]
    [InlineData(ZennoRoEdition.Pro, ZennoRoEdition.Basic, true)]
    [InlineData((ZennoRoEdition)7, ZennoRoEdition.Free, false)]
    public void AnEditionAllowsOnlyWhatItCovers(ZennoRoEdition have, ZennoRoEdition required, bool allowed) =>
        Assert.Equal(allowed, EditionPolicy.Allows(have, required));
}
