/*
 * Exercises the input panel of the Designer the way a Free user does. Each test starts a Free
 * design and edits controls found by their label. It then calls Settle so the pending edit commits
 * and is simulated. Finally it compares the project, the chips, the metric row, the SPL curve and
 * the cut list with the values read before the edit. The helpers look controls up by label inside
 * the input-panel element and read private fields through the harness, so a renamed label or field
 * fails the lookup rather than an assert. Two tests work without the UI: one checks slot wall
 * geometry, and one simulates a copied project to measure what the voltage gate keeps out.
 */
using System;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using SubwooferPhysics.UnityDemo;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>
/// Jobs A2, A3, A5 and A8: the input panel's edits reach the project as a Free user makes them,
/// are committed after the settle time and simulated; an edit that does not fit is refused.
/// </summary>
public class DesignEditTests
{
    /// <summary>The control of the input panel that carries this label.</summary>
    static TField Input<TField, TValue>(Designer d, string label) where TField : BaseField<TValue> =>
        d.Root.Q(null, "input-panel").Query<TField>().ToList().Single(f => f.label == label);

    /// <summary>
    /// These wrappers fix the value type for Input, whose Single lookup throws when a label is
    /// missing from the input panel or shared by two of its controls.
    /// </summary>
    static Slider Slider(Designer d, string label) => Input<Slider, float>(d, label);
    static DropdownField Dropdown(Designer d, string label) => Input<DropdownField, string>(d, label);
    static IntegerField Integer(Designer d, string label) => Input<IntegerField, int>(d, label);

    static SubwooferProjectFile Project(Designer d) => d.Field<SubwooferProjectFile>("_project");
    static string Chip(Designer d, string name) => d.Field<Label>(name).text;
    static string[] Metrics(Designer d) =>
        d.Root.Q(null, "metric-row").Query<Label>(null, "metric-value").ToList().Select(l => l.text).ToArray();
    /// <summary>
    /// Reads SplDb at every point of the last committed result, so comparing the arrays shows
    /// whether the curve changed at all.
    /// </summary>
    static double[] Spl(Designer d) => d.Field<SimulationResultDto>("_result").Points.Select(p => p.SplDb).ToArray();
    static string[] CutList(Designer d) => d.Field<VisualElement>("_cutList").Query<Label>().ToList().Select(l => l.text).ToArray();
    static string Notice(Designer d) => d.Field<Label>("_viewportNotice").text;

    /// <summary>
    /// Sends a pooled left-button pointer event straight to the slider, which is how the drag test
    /// starts and ends a drag without real input; using returns the event to the pool.
    /// </summary>
    static void Pointer<T>(Slider slider) where T : PointerEventBase<T>, new()
    {
        using var e = PointerEventBase<T>.GetPooled(new UnityEngine.Event { button = 0 });
        e.target = slider;
        slider.SendEvent(e);
    }

    [Fact]
    public void GeometryEditsChangeVolumesPortLengthCurvesAndCutList()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        string net = Chip(d, "_netVolume"), port = Chip(d, "_portLength");
        var spl = Spl(d);
        // 82 cm is the default external width; the same cut-list row reads 92 cm once the wider
        // design commits.
        Assert.Contains(CutList(d), t => t.StartsWith("82.00 cm × 48.00 cm"));

        Slider(d, "External width · cm").value = 92;
        Slider(d, "External depth · cm").value = 44;
        // Before Settle the edit is only pending: the status says so and the volume chip still
        // shows the old value.
        Assert.Equal("PENDING · previous results", d.Field<Label>("_status").text);
        Assert.Equal(net, Chip(d, "_netVolume"));
        // Settle waits past the settle time so the edit commits and the simulation reruns.
        d.Settle();

        Assert.StartsWith("LIVE", d.Field<Label>("_status").text);
        Assert.Equal((92f, 44f), (Project(d).Enclosure.ExternalWidthCentimeter, Project(d).Enclosure.ExternalDepthCentimeter));
        Assert.NotEqual(net, Chip(d, "_netVolume"));
        Assert.NotEqual(port, Chip(d, "_portLength"));
        Assert.NotEqual(spl, Spl(d));
        Assert.Contains(CutList(d), t => t.StartsWith("92.00 cm × 48.00 cm"));
        Assert.True(d.Errors.Count == 0, string.Join("\n", d.Errors));
    }

    [Fact]
    public void EnclosureTypeAndPortSettingsChangeTheDesign()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        string[] reflex = Metrics(d);
        Dropdown(d, "Slot layout").value = "Left side";
        d.Settle();
        // The "Left side" choice is stored as side-left; the viewport notice is passed as the
        // failure message so a refusal shows why.
        Assert.True("side-left" == Project(d).Enclosure.SlotLayout, Notice(d));
        string slotPort = Chip(d, "_portLength");

        Dropdown(d, "Enclosure type").value = "Sealed";
        d.Settle();
        Assert.Equal("sealed", Project(d).Enclosure.Kind);
        // A sealed box has no port, so the port-length chip shows N/A and the first metric
        // changes.
        Assert.Equal("N/A", Chip(d, "_portLength"));
        Assert.NotEqual(reflex[0], Metrics(d)[0]);

        Dropdown(d, "Enclosure type").value = "Bass-reflex";
        Dropdown(d, "Port shape").value = "Round";
        d.Settle();
        string onePort = Chip(d, "_portLength");
        Assert.NotEqual(slotPort, onePort);
        // Adding a second round port changes the port length the design needs, as the next assert
        // shows.
        Integer(d, "Port count · max 2").value = 2;
        d.Settle();
        Assert.Equal(("circular", 2), (Project(d).Enclosure.PortShape, Project(d).Enclosure.PortCount));
        Assert.NotEqual(onePort, Chip(d, "_portLength"));
        Slider(d, "Tuning · Hz").value = 30;
        d.Settle();
        Assert.Equal(30f, Project(d).Enclosure.TuningHz);
        Assert.True(d.Errors.Count == 0, string.Join("\n", d.Errors));
    }

    [Fact]
    public void ACenterSlotJustPastItsBendKeepsItsWallsOutOfTheFrontChannel()
    {
        var e = SubwooferProjectFile.CreateDefault().Enclosure;
        e.SlotLayout = "center";
        e.SlotInnerRadiusCentimeter = 0;
        // Half the slot width, with the /100 in /200 converting centimetres: a 10 cm slot gives
        // 0.05.
        double half = e.SlotWidthCentimeter / 200;
        // Takes the walls a quarter slot width past the bend and requires every point to be at
        // least half a slot width from the centre line, with 1e-9 allowing for rounding.
        foreach (var wall in SharedSlotGeometry.RawWalls(e, SharedSlotGeometry.BendZ(e) + half / 2))
            Assert.All(wall, p => Assert.True(Math.Abs(p.X) >= half - 1e-9, p.X + ", " + p.Z));
    }

    [Fact]
    public void CoilWiringChangesTheResultAndTheAmplifierIsSimulatedBehindItsGate()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        string[] series = Metrics(d);

        Dropdown(d, "Coil connection").value = "Parallel";
        d.Settle();
        Assert.Equal("parallel", Project(d).Driver.CoilConnection);
        Assert.NotEqual(series[0], Metrics(d)[0]);
        Assert.NotEqual(series[1], Metrics(d)[1]);

        // The source voltage is a Basic setting: a Free user's edit is refused and kept out.
        Slider(d, "Source voltage · V RMS").value = 20;
        Assert.StartsWith("Driver T/S, loss and amplifier settings require Basic or Pro.", Notice(d));
        // 2.83 V is the default drive and stays, because the Free user's edit was refused.
        Assert.Equal(2.83f, Project(d).Amplifier.VoltageRms);
        // Behind the gate, the voltage the slider would write reaches the simulation: ten times
        // the voltage is 20 dB more.
        var project = SubwooferProjectFile.FromJson(Project(d).ToJson());
        // Both simulations use the same argument to ToDto, so point 8 is the same frequency before
        // and after.
        double before = new SubwooferPhysicsApi().Simulate(project.ToDto(16)).Points[8].SplDb;
        project.Amplifier.VoltageRms *= 10;
        double after = new SubwooferPhysicsApi().Simulate(project.ToDto(16)).Points[8].SplDb;
        // Ten times the voltage is 20·log10(10) = 20 dB, checked to three decimals.
        Assert.Equal(20, after - before, 3);
    }

    [Fact]
    public void ImperialShowsInchesAndStoresCentimetres()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        string json = Project(d).ToJson();

        // Only the display changes: the stored project differs only in the units name, so every
        // dimension stays in centimetres.
        Dropdown(d, "Units").value = "Imperial";
        d.Frames(1);
        var width = Slider(d, "External width · in");
        // 82 cm is shown as 82 / 2.54 ≈ 32.28 in.
        Assert.Equal(82 / 2.54f, width.value, 2);
        Assert.EndsWith(" ft³", Chip(d, "_netVolume"));
        Assert.EndsWith(" in", Chip(d, "_portLength"));
        Assert.Equal(json, Project(d).ToJson().Replace("\"Imperial\"", "\"Metric\""));

        width.value = 36;
        d.Settle();
        // 36 in × 2.54 = 91.44 cm is stored, and the slider still reads 36 in after the commit.
        Assert.Equal(91.44f, Project(d).Enclosure.ExternalWidthCentimeter, 3);
        Assert.Equal(36f, width.value, 2);
    }

    [Fact]
    public void AnEditThatDoesNotFitIsRefusedAndThePreviousDesignKept()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        string net = Chip(d, "_netVolume");

        // 30 cm is too narrow for the default design, so after Settle the notice, the badge, the
        // project width, the slider and the volume chip all keep the previous 82 cm design.
        Slider(d, "External width · cm").value = 30;
        d.Settle();

        Assert.EndsWith("Previous design retained.", Notice(d));
        Assert.Equal("Change rejected", d.Field<Label>("_diagnosticBadge").text);
        Assert.Equal(82f, Project(d).Enclosure.ExternalWidthCentimeter);
        Assert.Equal(82f, Slider(d, "External width · cm").value);
        Assert.Equal(net, Chip(d, "_netVolume"));
    }

    [Fact]
    public void AFreeUserIsHeldToTwoPortsAndTwoDrivers()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        // The box is made wider and taller and then sealed, so the driver and port limits, not the
        // fit, are what stop the later edits.
        Slider(d, "External width · cm").value = 120;
        Slider(d, "External height · cm").value = 100;
        Dropdown(d, "Enclosure type").value = "Sealed";
        d.Settle();

        // Five drivers in series are cut to two; the later request for two parallel branches would
        // make four drivers, so the branches stay at one and the total stays at two.
        Integer(d, "Drivers in series · max 2 total").value = 5;
        d.Settle();
        Integer(d, "Parallel branches · max 2 total").value = 2;
        d.Settle();
        Assert.Equal((2, 1), (Project(d).Wiring.SeriesDrivers, Project(d).Wiring.ParallelBranches));

        Dropdown(d, "Enclosure type").value = "Bass-reflex";
        Dropdown(d, "Port shape").value = "Round";
        // Five ports are cut to the Free limit of two.
        Integer(d, "Port count · max 2").value = 5;
        d.Settle();
        Assert.Equal(2, Project(d).Enclosure.PortCount);
        Assert.True(d.Errors.Count == 0, string.Join("\n", d.Errors));
    }

    [Fact]
    public void ASliderDragStopsAtTheLastFittingValueAndCommitsWhenReleased()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        var width = Slider(d, "External width · cm");

        // While the pointer is held, setting 30 is not refused outright; the slider stops at the
        // last width that still fits, above 30 and below the 82 it started at.
        Pointer<PointerDownEvent>(width);
        width.value = 30;
        float boundary = width.value;
        Assert.InRange(boundary, 30.5f, 81.9f);
        // While the pointer is held, the edit waits.
        d.Settle();
        Assert.Equal("PENDING · previous results", d.Field<Label>("_status").text);

        // Releasing the pointer commits the held edit; the stored width is that boundary, and
        // PlacementRules.Validate accepts it.
        Pointer<PointerUpEvent>(width);
        d.Settle();
        Assert.Equal(boundary, Project(d).Enclosure.ExternalWidthCentimeter);
        Assert.True(PlacementRules.Validate(Project(d), out string reason), reason);
        Assert.StartsWith("LIVE", d.Field<Label>("_status").text);
    }
}
