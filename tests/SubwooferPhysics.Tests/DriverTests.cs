/*
 * Covers the driver catalogue, manual T/S entry and auto design in two ways. Through the Designer
 * as a Free user, every driver change and every Calculate or Apply is refused. Directly, the tests
 * call DriverDatabaseRecord, SubwooferPhysicsApi, PlacementRules and AutoDesignEngine. Records
 * come from the shipped DriverDatabase/database CSV, parsed each time by the app's private
 * ParseDatabaseCsv through reflection, so every test changes its own copy. Preset builds a project
 * that auto design accepts. The tests then change one thing in it to see TryPreset, Search or
 * Voltage refuse it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using SubwooferPhysics.UnityDemo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>
/// Jobs A4 (driver database, manual T/S entry) and A9 (auto design). Driver T/S edits need Basic
/// and auto design's Calculate/Apply need Pro: through the UI a Free user gets the refusal; the
/// logic behind the gate is driven directly (DriverDatabaseRecord, SubwooferPhysicsApi, AutoDesignEngine).
/// </summary>
public class DriverTests
{
    // Job A4 through the UI: a Free user browses the catalogue; what would change the driver is refused.
    [Fact]
    public void AFreeUserBrowsesTheCatalogueAndIsRefusedDriverChanges()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        // The driver is saved as JSON so the end of the test can prove no refused edit touched it.
        string driver = JsonUtility.ToJson(Project(designer).Driver);
        var models = designer.Field<DropdownField>("_databaseDriver");
        var message = designer.Field<Label>("_databaseMessage");
        Assert.Equal("Dayton Audio", designer.Field<TextField>("_manufacturer").value);
        Assert.Same(models.GetFirstAncestorOfType<Foldout>(), designer.Field<TextField>("_model").GetFirstAncestorOfType<Foldout>());

        // Five models show by default; including incomplete records adds the two that the next
        // steps pick.
        Assert.Equal(5, models.choices.Count);
        designer.Field<Toggle>("_databaseIncludeIncomplete").value = true;
        Assert.Equal(7, models.choices.Count);
        models.value = models.choices.Single(c => c.Contains("PA12"));
        // A record missing T/S values is not applied, and the message names the missing values.
        Assert.StartsWith("Not applied — missing: Qes, Vas, Bl, Mms.", message.text);
        models.value = models.choices.Single(c => c.Contains("PA10"));
        // A record missing only mounting sizes opens the import details, and the message names the
        // missing sizes.
        Assert.Equal(DisplayStyle.Flex, designer.Field<VisualElement>("_importDetails").style.display.value);
        Assert.Contains("missing: frame diameter, cutout diameter, mounting depth", message.text);
        models.value = models.choices.Single(c => c.Contains("UMII12-22"));
        // A complete record is still not applied for a Free user, and the current driver is kept.
        Assert.Equal("Not applied: Sign in to use Basic / Pro. Free needs no account. Current driver retained.", message.text);

        var fs = designer.Field<List<FloatField>>("_tsFields").Single(f => f.label == "Fs · Hz");
        // The Fs edit is refused at once: the notice appears and the field goes back to the
        // current 31 Hz.
        fs.value = 40f;
        Assert.Equal("Driver T/S, loss and amplifier settings require Basic or Pro. Previous design retained.", designer.Field<Label>("_viewportNotice").text);
        Assert.Equal(31f, fs.value);
        designer.Settle();
        Assert.Equal(driver, JsonUtility.ToJson(Project(designer).Driver));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    // Job A4 behind the gate: what "Apply confirmed driver" reaches (ApplyTo, simulation, placement).
    [Fact]
    public void BehindTheGateACatalogueDriverChangesTheResponseAndAnIncompleteOneAppliesOnceConfirmed()
    {
        var api = new SubwooferPhysicsApi();
        var project = SubwooferProjectFile.CreateDefault();
        var before = api.Simulate(project.ToDto(96)).Points;
        var record = Record("placeholder-acoustics--pa15-44");
        // Applies one coil with the record's own wiring, sizes and displacement; Fs becomes 25 Hz
        // and displacement 5.5 L, placement still succeeds, and the response moves by more than 1
        // dB somewhere.
        record.ApplyTo(project, 1, record.MeasurementConnection, record.overall_diameter_mm, record.cutout_diameter_mm, record.mounting_depth_mm, record.driver_displacement_l);
        Assert.Equal((25f, 5.5f), (project.Driver.FsHz, project.Enclosure.DriverDisplacementLiter));
        Assert.True(PlacementRules.Arrange(project, out string reason), reason);
        var after = api.Simulate(project.ToDto(96)).Points;
        Assert.True(before.Zip(after).Max(p => Math.Abs(p.First.SplDb - p.Second.SplDb)) > 1);

        var incomplete = Record("placeholder-acoustics--pa10-nomount");
        Assert.False(incomplete.MountingReady(out _));
        // With the missing sizes supplied, the incomplete record applies: the 262 mm frame is
        // stored as 26.2 cm, and -1 for displacement keeps the 5.5 L already in the project.
        incomplete.ApplyTo(project, 1, "series", 262f, 232f, 140f, -1f);
        Assert.Equal((30f, 5.5f), (project.Driver.FsHz, project.Enclosure.DriverDisplacementLiter));
        Assert.Equal(26.2, project.Driver.FrameDiameterCentimeter, 4);
        Assert.True(PlacementRules.Arrange(project, out reason), reason);
        Assert.DoesNotContain(api.Simulate(project.ToDto(96)).Diagnostics, d => d.Severity == "error");
    }

    // Job A9 through the UI: a Free user may pick a goal; Calculate and Apply ask for an edition.
    [Fact]
    public void AFreeUserPicksAGoalButCalculateAndApplyAskForAnEdition()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        var toolbar = designer.Field<ScrollView>("_autoToolbar");
        // The auto toolbar is hidden for this project; its tooltip is the same reason TryPreset
        // gives for an unverified record.
        Assert.Equal(DisplayStyle.None, toolbar.style.display.value);
        Assert.Equal("Select a complete, verified acoustic preset.", toolbar.tooltip);

        // Picking a goal is allowed for Free and is stored on the project.
        designer.Click(designer.Field<Button[]>("_autoGoals").Single(b => b.text == "SPL"));
        Assert.Equal("SPL", Project(designer).AutoDesignGoal);
        string design = Project(designer).ToJson();
        // Both Calculate and Apply open the account dialog, and choosing Free closes it before the
        // next click; afterwards no auto-design task exists and the project JSON is unchanged.
        foreach (var action in new[] { "_autoCalculate", "_autoApply" })
        {
            designer.Click(designer.Field<Button>(action));
            var dialog = designer.Field<VisualElement>("_accountDialog");
            Assert.NotNull(dialog.panel);
            Assert.Contains(dialog.Query<Label>().ToList(), l => l.text == "ZennoRo · Choose Free or sign in for Basic / Pro");
            designer.Click(designer.Button("Continue with Free"));
        }
        Assert.Null(designer.Field<System.Threading.Tasks.Task<AutoDesignProposal>>("_autoTask"));
        Assert.Equal(design, Project(designer).ToJson());
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    // Job A9 behind the gate: the search and the checks the app's Apply runs on a proposal.
    [Fact]
    public void BehindTheGateAProposalIsCalculatedForACatalogueDriverAndChangesTheDesign()
    {
        var (project, record) = Preset();
        // TryPreset must accept the preset before Search; Search reports progress up to 100 and
        // leaves the source project's JSON as it was.
        Assert.True(AutoDesignEngine.TryPreset(project, record, out var spec, out string reason), reason);
        string source = project.ToJson();
        int progress = 0;
        // 300 is the power per driver in watts, which the proposal stores as
        // AutoDesignWattsPerDriver.
        var proposal = AutoDesignEngine.Search(project, spec, "Deep Bass", 300, CancellationToken.None, value => progress = value);

        Assert.Equal((100, source), (progress, project.ToJson()));
        var design = proposal.Project;
        Assert.NotEqual(project.Enclosure.ExternalWidthCentimeter, design.Enclosure.ExternalWidthCentimeter);
        Assert.True(design.Dsp.HighPassEnabled);
        Assert.Equal(("Deep Bass", 300f), (design.AutoDesignGoal, design.AutoDesignWattsPerDriver));
        Assert.True(PlacementRules.Validate(design, out string place), place);
        // The proposal is resimulated on the engine's own 384 frequencies, so Limits judges it
        // against the driver's Xmax on the same grid the search uses.
        var dto = design.ToDto(384); dto.FrequenciesHz = AutoDesignEngine.Frequencies(384);
        Assert.True(AutoDesignEngine.Limits(new SubwooferPhysicsApi().Simulate(dto), design.Driver.XmaxMillimeter));
        // A token that is already cancelled makes Search throw.
        Assert.ThrowsAny<OperationCanceledException>(() => AutoDesignEngine.Search(project, spec, "Deep Bass", 300, new CancellationToken(true)));
    }

    /// <summary>
    /// Each row changes one field of a complete record. Missing T/S values are named for
    /// simulation, and missing or impossible sizes are named for mounting. A bad coil count or
    /// wiring names nothing but leaves the record neither published-ready nor complete. A zero
    /// displacement still counts as published but not complete for import.
    /// </summary>
    [Theory]
    [InlineData("", "", "", true, true)]
    [InlineData("qes mms", "Qes, Mms", "", false, false)]
    [InlineData("depth", "", "mounting depth", false, false)]
    [InlineData("cutout", "", "cutout smaller than frame diameter", false, false)]
    [InlineData("coils", "", "", false, false)]
    [InlineData("wiring", "", "", false, false)]
    [InlineData("displacement", "", "", true, false)]
    public void ReadinessNamesWhatIsMissing(string change, string simulation, string mounting, bool published, bool complete)
    {
        var r = Record("dayton-audio--umii8-22");
        // A null Qes and a zero Mms are both reported as missing, and a cutout equal to the frame
        // diameter fails the "smaller than" rule.
        if (change.Contains("qes")) r.qes = null;
        if (change.Contains("mms")) r.mms_kg_with_air_load = 0;
        if (change == "depth") r.mounting_depth_mm = 0;
        if (change == "cutout") r.cutout_diameter_mm = r.overall_diameter_mm;
        if (change == "coils") r.voice_coil_count = 2.5f;
        if (change == "wiring") r.measurement_wiring = "unknown";
        if (change == "displacement") r.driver_displacement_l = 0;

        Assert.Equal(simulation == "", r.SimulationReady(out string missing));
        Assert.Equal(simulation, missing);
        Assert.Equal(mounting == "", r.MountingReady(out missing));
        Assert.Equal(mounting, missing);
        Assert.Equal((published, complete), (r.PublishedInputsReady, r.CompleteForImport));
    }

    /// <summary>
    /// Values are stored as a series reference: with two coils measured in parallel, Re and Le are
    /// four times and Bl twice the series case, while Mms is unchanged.
    /// </summary>
    [Theory]
    [InlineData("series", 1.0, 1.0)]
    [InlineData("parallel", 4.0, 2.0)]
    public void ApplyToStoresASeriesReferenceInProjectUnitsThatStaysConsistent(string wiring, double electrical, double force)
    {
        var project = SubwooferProjectFile.CreateDefault();
        float displacement = project.Enclosure.DriverDisplacementLiter;
        // Sizes go in as millimetres and are stored as centimetres (321.4 mm → 32.14 cm, 179.3 mm
        // → 17.93 cm); -1 keeps the project's displacement.
        Record("dayton-audio--umii12-22").ApplyTo(project, 2, wiring, 321.4f, 285.3f, 179.3f, -1f);

        var d = project.Driver;
        Assert.Equal(4.2 * electrical, d.ReOhm, 4);
        Assert.Equal(0.66 * electrical, d.LeMilliHenry, 4);
        Assert.Equal(15.0476 * force, d.BlNewtonPerAmpere, 3);
        Assert.Equal(196.666, d.MmsGram, 2);
        Assert.Equal(32.14, d.FrameDiameterCentimeter, 4);
        Assert.Equal(17.93, d.MountingDepthCentimeter, 4);
        Assert.Equal((2, wiring, displacement), (d.CoilCount, d.CoilConnection, project.Enclosure.DriverDisplacementLiter));
        // No TS_ diagnostic shows the scaled values stay consistent with each other in the
        // simulator.
        Assert.DoesNotContain(new SubwooferPhysicsApi().Simulate(project.ToDto(96)).Diagnostics, x => x.Code.StartsWith("TS_"));
    }

    [Theory]
    [InlineData("placeholder-acoustics--pa12-unknown", 1, "series", "Missing: Qes, Vas, Bl, Mms.")]
    [InlineData("dayton-audio--umii12-22", 0, "series", "Confirm a voice-coil count from 1 to 8.")]
    [InlineData("dayton-audio--umii12-22", 2, "unknown", "Confirm the T/S measurement wiring (series or parallel).")]
    public void ApplyToRefusesUnconfirmedInputsAndLeavesTheProject(string id, int coils, string wiring, string expected)
    {
        var project = SubwooferProjectFile.CreateDefault();
        string before = project.ToJson();
        // Each refusal throws before anything is written, so the JSON matches; coil counts must be
        // 1 to 8 and the wiring must be series or parallel.
        var error = Assert.Throws<InvalidOperationException>(() => Record(id).ApplyTo(project, coils, wiring, 300f, 280f, 150f, 2f));
        Assert.Equal((expected, before), (error.Message, project.ToJson()));
    }

    [Fact]
    public void EveryColumnOfTheShippedCatalogueLandsInItsOwnField()
    {
        // The header names the columns; data lines are paired with records by position, so the
        // parser must keep row order and skip no line.
        string text = Resources.Load<TextAsset>("DriverDatabase/database").text;
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var header = lines[0].Trim().Split(',');
        // Read on a comma-decimal locale: the catalogue's dot decimals keep their values.
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as decimal separator, so reading the dot decimals with the current
        // culture would change them; finally restores the culture even if parsing throws.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        List<DriverDatabaseRecord> records;
        try { records = Parse(text); } finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(lines.Length - 1, records.Count);
        var numbers = new (string Column, Func<DriverDatabaseRecord, double?> Field)[]
        {
            ("fs_hz", r => r.fs_hz), ("re_ohm", r => r.re_ohm), ("le_mh", r => r.le_mh), ("bl_tm", r => r.bl_tm), ("qms", r => r.qms),
            ("qes", r => r.qes), ("qts", r => r.qts), ("vas_l", r => r.vas_l), ("mms_kg_with_air_load", r => r.mms_kg_with_air_load),
            ("xmax_mm_one_way", r => r.xmax_mm_one_way), ("published_sensitivity_db_2v83_1m", r => r.sensitivity_db_2v83_1m),
            ("overall_diameter_mm", r => r.overall_diameter_mm), ("cutout_diameter_mm", r => r.cutout_diameter_mm),
            ("mounting_depth_mm", r => r.mounting_depth_mm), ("voice_coil_count", r => r.voice_coil_count),
            ("coil_impedance_ohm", r => r.coil_impedance_ohm), ("confirmed_rms_w", r => r.confirmed_rms_w), ("driver_displacement_l", r => r.driver_displacement_l)
        };
        var texts = new (string Column, Func<DriverDatabaseRecord, string> Field)[]
        {
            ("driver_id", r => r.driver_id), ("model", r => r.model), ("manufacturer", r => r.manufacturer), ("sku", r => r.sku),
            ("power_source_url", r => r.power_source_url), ("source_grade", r => r.source_grade), ("source_application", r => r.source_application)
        };
        foreach (var (line, record) in lines.Skip(1).Zip(records))
        {
            var cells = line.TrimEnd('\r').Split(',');
            string Cell(string column) => cells[Array.IndexOf(header, column)];
            foreach (var (column, field) in numbers)
                Assert.True(Math.Abs((Cell(column) == "" ? 0 : double.Parse(Cell(column), CultureInfo.InvariantCulture)) - field(record).Value) < 1e-4, record.driver_id + " " + column);
            foreach (var (column, field) in texts) Assert.Equal(Cell(column), field(record));
            // Only "parallel" maps to parallel; any other wiring value becomes series.
            Assert.Equal(Cell("measurement_wiring") == "parallel" ? "parallel" : "series", record.MeasurementConnection);
        }
    }

    [Theory]
    [InlineData("driver_id,manufacturer,model,fs_hz,Driver Diameter,TS preferred,Source Confidence")]
    [InlineData("ts_series_record_uid,manufacturer,model,fs_hz,frame_mm,measurement connection,confidence")]
    public void TheParserMatchesTheHeaderNamesItKnows(string header)
    {
        // Doubled quotes and an embedded comma in a quoted cell are unquoted, and "Parallel" is
        // lower-cased; the second row, with no model, yields no record, since Single expects
        // exactly one.
        var record = Parse(header + "\nx1,Acme,\"M \"\"1\"\", long\",30,250,Parallel,B\nx2,Acme,,31,250,series,B\n").Single();
        Assert.Equal(("x1", "M \"1\", long", 30f, 250f, "parallel", "B"),
            (record.driver_id, record.model, record.fs_hz, record.overall_diameter_mm, record.MeasurementConnection, record.source_grade));
    }

    [Fact]
    public void TryPresetAcceptsOnlyTheUnchangedConsistentCatalogueDriver()
    {
        var (project, record) = Preset();
        // With no confirmed displacement TryPreset still accepts, but the spec requires
        // displacement and Search refuses with a message about an estimate; an estimate equal to
        // the enclosure value clears that and marks the spec as estimated.
        project.Driver.ConfirmedCabinetDisplacementLiter = 0;
        Assert.True(AutoDesignEngine.TryPreset(project, record, out var spec, out _));
        Assert.True(spec.RequiresDisplacement);
        Assert.Contains("estimate", Assert.Throws<InvalidOperationException>(() => AutoDesignEngine.Search(project, spec, "SPL", 300, CancellationToken.None)).Message);
        project.Driver.HasCabinetDisplacementEstimate = true;
        project.Driver.CabinetDisplacementEstimateLiter = project.Enclosure.DriverDisplacementLiter;
        Assert.True(AutoDesignEngine.TryPreset(project, record, out spec, out _));
        Assert.Equal((false, true), (spec.RequiresDisplacement, spec.DisplacementEstimated));

        // A record with no power source URL is not a verified preset.
        record.power_source_url = "";
        Assert.False(AutoDesignEngine.TryPreset(project, record, out _, out string reason));
        Assert.Equal("Select a complete, verified acoustic preset.", reason);
        (project, record) = Preset();
        // Any drift of the active driver from the record, here Fs raised by 1 Hz, is refused.
        project.Driver.FsHz += 1;
        Assert.False(AutoDesignEngine.TryPreset(project, record, out _, out reason));
        Assert.Equal("Active driver inputs differ from the verified preset.", reason);
        (project, record) = Preset(r => r.qts = 0.7);
        Assert.False(AutoDesignEngine.TryPreset(project, record, out _, out reason));
        Assert.Equal("Preset T/S parameters are inconsistent beyond the simulator's 5% tolerance.", reason);
    }

    [Fact]
    public void VoltageFollowsTheCoilWiringAndRefusesPowerOutsideTheRating()
    {
        var (project, record) = Preset();
        Assert.True(AutoDesignEngine.TryPreset(project, record, out var spec, out _));
        double series = AutoDesignEngine.Voltage(project, spec, 300);
        project.Driver.CoilConnection = "parallel";
        // Half the voltage fits V = √(P·Z): going from series to parallel cuts the two coils'
        // impedance to a quarter.
        Assert.Equal(series / 2, AutoDesignEngine.Voltage(project, spec, 300), 6);
        // Zero watts and one watt above MaximumWatts are both refused.
        foreach (double watts in new[] { 0, spec.MaximumWatts + 1 })
            Assert.StartsWith("Power must be positive and no greater than the woofer RMS rating.", Assert.Throws<ArgumentOutOfRangeException>(() => AutoDesignEngine.Voltage(project, spec, watts)).Message);
    }

    [Fact]
    public void ADesignChangesTheAppearanceOnlyNeverTsOrMounting()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        string before = JsonUtility.ToJson(Project(designer).Driver);
        designer.Field<DropdownField>("_driverPreset").value = DriverPresets.DesignNames[0];
        designer.Settle();
        // Choosing a design preset changes only the driver's design id; all T/S and mounting
        // values stay as they were.
        Assert.Equal(before.Replace("\"umii12\"", "\"rss315hf\""), JsonUtility.ToJson(Project(designer).Driver));
        // Every design index gives the same driver with only the id swapped.
        for (int i = 0; i < DriverPresets.DesignIds.Length; i++)
        {
            var driver = new DriverInputData();
            DriverPresets.ApplyDesign(driver, i);
            Assert.Equal(before.Replace("\"umii12\"", "\"" + DriverPresets.DesignIds[i] + "\""), JsonUtility.ToJson(driver));
        }
    }

    [Fact]
    public void TsInconsistencyIsListedInTheDiagnostics()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        var badge = designer.Field<Label>("_diagnosticBadge");
        var list = designer.Field<VisualElement>("_diagnosticList");
        Assert.NotNull(badge.panel);
        Assert.NotNull(list.panel);

        // Qms·Qes/(Qms+Qes) of the default driver is 0.564: a Qts of 0.7 is inconsistent.
        var project = SubwooferProjectFile.CreateDefault();
        project.Driver.Qts = 0.7f;
        var diagnostics = new SubwooferPhysicsApi().Simulate(project.ToDto(96)).Diagnostics;
        // RenderDiagnostics is private, so it is invoked through reflection on the running app
        // with the inconsistent project's diagnostics; the list then shows a TS_QTS row and the
        // badge a warning.
        typeof(SubwooferPhysicsDemo).GetMethod("RenderDiagnostics", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(designer.App, new object[] { diagnostics });
        Assert.Contains(list.Query<Label>().ToList(), l => l.text.StartsWith("TS_QTS  ·  "));
        Assert.True(badge.ClassListContains("has-warning"));
        Assert.EndsWith("issues", badge.text);
    }

    static SubwooferProjectFile Project(Designer designer) => designer.Field<SubwooferProjectFile>("_project");

    /// <summary>
    /// Reflection into the private static parser keeps these tests on the exact code the app uses
    /// to read the catalogue.
    /// </summary>
    static List<DriverDatabaseRecord> Parse(string text) =>
        ((IEnumerable<DriverDatabaseRecord>)typeof(SubwooferPhysicsDemo).GetMethod("ParseDatabaseCsv", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { text })).ToList();

    /// <summary>A fresh copy of a record of the shipped catalogue, as the app parses it.</summary>
    static DriverDatabaseRecord Record(string id) => Parse(Resources.Load<TextAsset>("DriverDatabase/database").text).Single(r => r.driver_id == id);

    /// <summary>The default project with the UMII12-22 record applied, a measured 2 L displacement (as the -verifyAutoDesign fixture) then simulated and arranged as ApplyConfirmedDatabaseDriver does.</summary>
    static (SubwooferProjectFile, DriverDatabaseRecord) Preset(Action<DriverDatabaseRecord> change = null)
    {
        var record = Record("dayton-audio--umii12-22");
        change?.Invoke(record);
        var project = SubwooferProjectFile.CreateDefault();
        // Two coils in series with the record's own sizes and a 2 L displacement, which the next
        // lines record as measured.
        record.ApplyTo(project, 2, "series", record.overall_diameter_mm, record.cutout_diameter_mm, record.mounting_depth_mm, 2f);
        project.Driver.ConfirmedCabinetDisplacementLiter = 2f;
        project.Driver.CabinetDisplacementSource = "measured";
        new SubwooferPhysicsApi().Simulate(project.ToDto(384));
        // If Arrange fails, every test that uses the preset stops here with the reason.
        Assert.True(PlacementRules.Arrange(project, out string reason), reason);
        return (project, record);
    }
}
