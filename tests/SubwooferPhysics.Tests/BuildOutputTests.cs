using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityDemo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>
/// Jobs A16 (build outputs), A17 (help) and A18 (interface scale). The CSV, the sheet cutting
/// overview and the construction report are Pro features: they are tried through their buttons
/// behind the gate, and for the Free user the edition message.
/// </summary>
public class BuildOutputTests
{
    [Fact]
    public void TheCutListOfTheDefaultDesignListsItsPanelsWithSizes()
    {
        using var designer = new Designer();
        designer.App.OpenZennoRoCutListForTest();

        var items = designer.Field<SubwooferProjectFile>("_project").Enclosure.CalculateCutList();
        var rows = designer.Field<VisualElement>("_cutList").Children().ToList();
        Assert.Contains(items, item => item.Name.StartsWith("Front"));
        Assert.Equal(items.Select(i => $"{i.WidthCentimeter:F2} cm × {i.HeightCentimeter:F2} cm  ·  {i.Notes}"),
            rows.Select(row => row.Q<Label>(null, "cut-dimensions").text));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    /// <summary>
    /// Behind the gate (the test's own call signs the session in as Pro), through the Build page's buttons:
    /// the CSV has one row per response point and its largest SPL is the one the SPL metric shows; the
    /// report beside the project path names each cut-list panel, with one SVG per sheet of the cut plan.
    /// </summary>
    [Fact]
    public void TheBuildPageExportsTheCsvAndTheConstructionReport()
    {
        using var designer = new Designer(ZennoRoEdition.Pro);
        var directory = Directory.CreateTempSubdirectory("build-").FullName;
        designer.Field<TextField>("_filePath").value = Path.Combine(directory, "box.json");
        designer.Click(designer.Button("Build"));
        var page = designer.Field<VisualElement>("_manufacturing");
        Assert.Equal(DisplayStyle.Flex, page.style.display.value);

        designer.Click(page.Query<Button>().ToList().First(b => b.text == "Export CSV"));
        designer.Click(page.Query<Button>().ToList().First(b => b.text == "Export printable construction report"));

        var points = designer.Field<SimulationResultDto>("_result").Points;
        var csv = File.ReadAllLines(Path.Combine(directory, "box.csv"));
        Assert.Equal(points.Length + 1, csv.Length);
        Assert.StartsWith("Frequency_Hz,SPL_dB,", csv[0]);
        var maxSpl = csv.Skip(1).Max(line => double.Parse(line.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(maxSpl.ToString("F1") + " dB", designer.Field<Label>("_maxSpl").text);
        var project = designer.Field<SubwooferProjectFile>("_project");
        var html = File.ReadAllText(Path.Combine(directory, "box.construction.html"));
        Assert.All(project.Enclosure.CalculateCutList(), item => Assert.Contains("<td>" + System.Security.SecurityElement.Escape(item.Name) + "</td>", html));
        var sheets = SheetCutPlan.Create(project.Enclosure).Sheets.Count;
        Assert.Equal(sheets, Directory.GetFiles(directory, "box.construction.sheet-*.svg").Length);
        Assert.StartsWith("<svg", File.ReadAllText(Path.Combine(directory, $"box.construction.sheet-{sheets}.svg")));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    /// <summary>
    /// The plan packs every panel blank exactly once (quantities counted), inside its sheet and
    /// clear of the others by the saw kerf; a panel larger than a full sheet is listed apart.
    /// </summary>
    [Theory]
    [InlineData(0f)]
    [InlineData(260f)]
    public void TheSheetPlanPacksEveryPanelOnceWithinItsSheet(float width)
    {
        var enclosure = SubwooferProjectFile.CreateDefault().Enclosure;
        if (width > 0) enclosure.ExternalWidthCentimeter = width;
        var plan = SheetCutPlan.Create(enclosure);

        var panels = enclosure.CalculateCutList().Where(item => !plan.Separate.Contains(item)).Sum(item => item.Quantity);
        var placed = plan.Sheets.SelectMany(sheet => sheet.Pieces).Select(piece => piece.Number).Concat(plan.Oversized.Select(piece => piece.Number)).ToList();
        Assert.Equal(Enumerable.Range(1, panels), placed.OrderBy(n => n));
        Assert.Equal(width > 0, plan.Oversized.Count > 0);
        foreach (var sheet in plan.Sheets)
            foreach (var piece in sheet.Pieces)
            {
                Assert.True(piece.X >= 0 && piece.Y >= 0 && piece.X + piece.Width <= sheet.Width + 1e-3 && piece.Y + piece.Height <= sheet.Height + 1e-3, piece.Name);
                Assert.DoesNotContain(sheet.Pieces, other => other != piece &&
                    piece.X < other.X + other.Width + SheetCutPlan.Kerf - 1e-3 && other.X < piece.X + piece.Width + SheetCutPlan.Kerf - 1e-3 &&
                    piece.Y < other.Y + other.Height + SheetCutPlan.Kerf - 1e-3 && other.Y < piece.Y + piece.Height + SheetCutPlan.Kerf - 1e-3);
            }
    }

    /// <summary>The build page's exports and the sheet overview refuse a Free user with the account dialog; nothing is written.</summary>
    [Fact]
    public void AFreeUserGetsTheEditionMessageForTheBuildOutputs()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        var page = designer.Field<VisualElement>("_manufacturing");
        Assert.Equal(DisplayStyle.None, designer.Root.Query<Button>().ToList().First(b => b.text == "Build").style.display.value);

        foreach (var text in new[] { "Export CSV", "Sheet cutting overview", "Export printable construction report" })
        {
            designer.Click(page.Query<Button>().ToList().First(b => b.text == text));
            var dialog = designer.Root.Q("account-dialog");
            Assert.Equal("ZennoRo · Choose Free or sign in for Basic / Pro", dialog.Q<Label>().text);
            designer.Click(dialog.Query<Button>().ToList().First(b => b.text == "Close"));
        }
        Assert.Null(designer.Root.Q("sheet-cut-overview"));
        Assert.Empty(Directory.GetFiles(designer.DataDirectory, "*.csv", SearchOption.AllDirectories)
            .Concat(Directory.GetFiles(designer.DataDirectory, "*.html", SearchOption.AllDirectories)));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    /// <summary>A section's Details, a clicked field label and the design guidance each open one help popup.</summary>
    [Fact]
    public void HelpOpensForDetailsAFieldLabelAndTheDesignGuidance()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        (string, string) Help() => (designer.Root.Q<Label>("help-title").text, designer.Root.Q<Label>("help-body").text);
        var wiring = designer.Root.Query<Foldout>().ToList().First(f => f.text == "Driver count & wiring");

        designer.Click(wiring.Query<Button>().ToList().First(b => b.text == "ⓘ Details"));
        Assert.Equal("Total drivers = drivers in series × parallel branches. Voice coils and coil connection describe each driver. These settings determine the load seen by the amplifier.", Help().Item2);
        var units = designer.Field<DropdownField>("_units");
        designer.Click(units.labelElement);
        Assert.Equal(("Units", units.tooltip), Help());
        designer.Click(designer.Field<Slider>("_width").labelElement);
        Assert.StartsWith("External width, in cm. ", Help().Item2);
        var guide = designer.Field<Label>("_designGuide");
        Assert.Matches(@"^Design guidance · cone \d+\.\d mm (within|exceeds) Xmax \d+\.\d mm$", guide.text);
        designer.Click(guide);
        Assert.Equal("Design guidance", Help().Item1);

        Assert.Single(designer.Root.Query<VisualElement>("help-popup").ToList());
        designer.Click(designer.Root.Q("help-popup").Query<Button>().ToList().First(b => b.text == "Close"));
        Assert.Null(designer.Root.Q("help-popup"));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    /// <summary>The scale sets the panel's reference resolution (1440 × 900 at 100 %) and is kept for the next start.</summary>
    [Fact]
    public void AnInterfaceScaleIsAppliedAndKeptAcrossARestart()
    {
        string data;
        using (var designer = new Designer())
        {
            Assert.Equal(new Vector2Int(1440, 900), designer.Field<PanelSettings>("_panelSettings").referenceResolution);
            designer.Field<DropdownField>("_interfaceScale").value = "115%";
            Assert.Equal(new Vector2Int(1252, 783), designer.Field<PanelSettings>("_panelSettings").referenceResolution);
            data = designer.DataDirectory;
        }

        var (scale, resolution) = Restart(data, app => (Read<DropdownField>(app, "_interfaceScale").value, Read<PanelSettings>(app, "_panelSettings").referenceResolution));
        Assert.Equal(("115%", new Vector2Int(1252, 783)), (scale, resolution));
    }

    private static T Read<T>(SubwooferPhysicsDemo app, string name) =>
        (T)typeof(SubwooferPhysicsDemo).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);

    /// <summary>Starts the player again, as Designer does, on the data folder of an earlier start.</summary>
    private static T Restart<T>(string dataDirectory, Func<SubwooferPhysicsDemo, T> read)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataDirectory);
        SubwooferPhysicsDemo app = null;
        StandInPlayer.Boot(() => app = new GameObject("Subwoofer Physics").AddComponent<SubwooferPhysicsDemo>());
        try
        {
            for (int i = 0; i < 3; i++) StandInPlayer.Frame();
            return read(app);
        }
        finally
        {
            StandInPlayer.Shutdown();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }
}
