using System;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using SubwooferPhysics.UnityDemo;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>
/// Job A6: DSP filters. DSP is a Pro feature, so the filters are tried behind the gate, on the
/// chain the DSP controls reach (DspInputData.ToDto → SubwooferPhysicsApi.Simulate); through the
/// UI only what Free allows and the edition message.
/// </summary>
public class DspTests
{
    private static readonly SubwooferPhysicsApi Api = new();

    /// <summary>The default design with every filter off.</summary>
    private static SubwooferProjectFile Unfiltered()
    {
        var project = SubwooferProjectFile.CreateDefault();
        project.Dsp = new DspInputData { LowPassEnabled = false };
        return project;
    }

    private static ResultPointDto[] Simulate(SubwooferProjectFile project) => Api.Simulate(project.ToDto(96)).Points;

    private static double SplAt(ResultPointDto[] points, double hz) => points.MinBy(p => Math.Abs(p.FrequencyHz - hz)).SplDb;

    [Fact]
    public void AHighPassAt30HzLowersTheSplBelow30HzAndBypassRestoresIt()
    {
        var project = Unfiltered();
        var unfiltered = Simulate(project);
        project.Dsp.HighPassEnabled = true;
        project.Dsp.HighPassFrequencyHz = 30;
        var filtered = Simulate(project);
        project.Dsp.Bypass = true;
        var bypassed = Simulate(project);

        var below = Enumerable.Range(0, unfiltered.Length).Where(i => unfiltered[i].FrequencyHz < 30).ToArray();
        Assert.NotEmpty(below);
        Assert.All(below, i => Assert.True(filtered[i].SplDb < unfiltered[i].SplDb - 0.5, $"{unfiltered[i].FrequencyHz:F1} Hz"));
        Assert.True(SplAt(filtered, 10) < SplAt(unfiltered, 10) - 12);
        Assert.Equal(unfiltered.Select(p => p.SplDb), bypassed.Select(p => p.SplDb));
    }

    /// <summary>An extra EQ band chosen by its dropdown name reaches the simulation as its kind.</summary>
    [Theory]
    [InlineData("Low shelf", 10, 200)]
    [InlineData("High shelf", 200, 10)]
    [InlineData("Peaking EQ", 40, 200)]
    public void AnExtraEqBandChangesItsOwnPartOfTheResponse(string type, double changedHz, double unchangedHz)
    {
        var project = Unfiltered();
        var flat = Simulate(project);
        var band = project.Dsp.AdditionalEqBands[2];
        band.Enabled = true;
        band.Type = type;
        band.FrequencyHz = 40;
        band.Q = 2;
        band.GainDb = 6;
        var equalized = Simulate(project);

        Assert.InRange(SplAt(equalized, changedHz) - SplAt(flat, changedHz), 5, 6.5);
        Assert.InRange(SplAt(equalized, unchangedHz) - SplAt(flat, unchangedHz), -1, 1);
        Assert.Equal(type, SubwooferProjectFile.FromJson(project.ToJson()).Dsp.AdditionalEqBands[2].Type);
    }

    [Theory]
    [InlineData("Low shelf", 40, 0, 6, "EQ needs 10–200 Hz, Q 0.3–8 and gain -12–12 dB.")]
    [InlineData("Peaking EQ", 40, float.NaN, 6, "EQ needs 10–200 Hz, Q 0.3–8 and gain -12–12 dB.")]
    [InlineData("High shelf", 250, 1, 6, "EQ needs 10–200 Hz, Q 0.3–8 and gain -12–12 dB.")]
    [InlineData("Notch", 40, 1, 6, "Unknown EQ filter type.")]
    public void AnInvalidEqBandIsRefusedWithItsMessageOnlyWhileEnabled(string type, float hz, float q, float gain, string message)
    {
        var project = Unfiltered();
        var band = project.Dsp.AdditionalEqBands[0];
        band.Type = type;
        band.FrequencyHz = hz;
        band.Q = q;
        band.GainDb = gain;
        Assert.Empty(project.Dsp.ToDto().Filters);

        band.Enabled = true;
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => project.Dsp.ToDto()).Message);
    }

    /// <summary>Each 6 dB/oct of slope is one filter order; a slope the dropdowns do not offer is refused.</summary>
    [Theory]
    [InlineData(18, 3)]
    [InlineData(30, 0)]
    public void APassFilterSlopeGivesItsOrder(int slope, int order)
    {
        var dsp = new DspInputData { HighPassEnabled = true, LowPassEnabled = true, HighPassSlopeDbPerOctave = slope, LowPassSlopeDbPerOctave = 24 };
        if (order == 0)
        {
            Assert.Equal("Filter slope must be 6, 12, 18 or 24 dB/oct.", Assert.Throws<InvalidOperationException>(() => dsp.ToDto()).Message);
            return;
        }
        var filters = dsp.ToDto().Filters;
        Assert.Equal(new[] { ("high-pass", order), ("low-pass", 4) }, filters.Select(f => (f.Kind, f.Order)));
    }

    /// <summary>
    /// A Free user: the DSP section is locked (marked PRO). Behind the lock, the controls' own
    /// check refuses a filter or a filtering preset with the edition message and keeps the design;
    /// bypass and the Flat preset, which use no Pro filter, pass and are redrawn on the next frame,
    /// without the settle time of geometry edits.
    /// </summary>
    [Fact]
    public void AFreeUserGetsTheEditionMessageForFiltersAndMayBypass()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        SubwooferProjectFile Project() => designer.Field<SubwooferProjectFile>("_project");
        var preset = designer.Field<DropdownField>("_dspPreset");
        Assert.False(preset.enabledInHierarchy);

        designer.Field<Toggle>("_highPassEnabled").value = true;
        Assert.False(Project().Dsp.HighPassEnabled);
        Assert.Equal("Sign in to use Basic / Pro. Free needs no account. Previous design retained.", designer.Field<Label>("_viewportNotice").text);
        preset.value = "Protection 20 / 80 Hz";
        Assert.False(Project().Dsp.HighPassEnabled || Project().Dsp.LowPassEnabled);

        designer.Field<Toggle>("_dspBypass").value = true;
        designer.Frames(1);
        Assert.True(Project().Dsp.Bypass);
        Assert.StartsWith("LIVE", designer.Field<Label>("_status").text);
        Assert.Equal("Unsaved changes", designer.Field<Label>("_saveState").text);
        preset.value = "Flat";
        Assert.False(Project().Dsp.Bypass);
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }
}
