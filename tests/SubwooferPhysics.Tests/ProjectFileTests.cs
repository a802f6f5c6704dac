/*
 * Drives a `Designer` harness through the header buttons, the save/open picker and the switch
 * prompt, then checks the result in two places: the in-memory project and the JSON files under
 * `ProjectStorage.DataDirectory`. The helpers below read private fields by name through `d.Field`
 * and find picker controls by their visible text, so these tests depend on those exact field names
 * and labels. Every test starts from `NewFreeDesign`. The enclosure's external width is the marker
 * value: a test shifts it by a few centimetres, then compares the project, the slider and the
 * saved file against it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using SubwooferPhysics.UnityDemo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Jobs A14 (undo and redo) and A15 (project files), driven through the header, the picker and the prompt.</summary>
public class ProjectFileTests
{
    /// <summary>
    /// Reads the width from the `_project` model the designer edits, not from the slider, so it
    /// shows what undo, open and new actually changed.
    /// </summary>
    static float Width(Designer d) => d.Field<SubwooferProjectFile>("_project").Enclosure.ExternalWidthCentimeter;

    static void SetWidth(Designer d, float value)
    {
        // Writes the slider directly; `Settle` then lets the designer carry the change into the
        // project, so `Width` is read only after this returns.
        d.Field<Slider>("_width").value = value;
        d.Settle();
    }

    /// <summary>
    /// The label shows states such as "New project", "Unsaved changes" and "Saved", which the tests
    /// compare verbatim.
    /// </summary>
    static string SaveState(Designer d) => d.Field<Label>("_saveState").text;

    /// <summary>
    /// Parses the file with the same `FromJson` the app uses, so the check covers what a later open
    /// would load.
    /// </summary>
    static float FileWidth(string path) => SubwooferProjectFile.FromJson(File.ReadAllText(path)).Enclosure.ExternalWidthCentimeter;

    static void Key(Designer d, VisualElement target, KeyCode key, bool shift = false)
    {
        // The event always has `control` set, so `KeyCode.Z` means Ctrl+Z and `shift` adds Shift;
        // the pooled event is returned when the method ends.
        using var down = KeyDownEvent.GetPooled(new UnityEngine.Event { keyCode = key, control = true, shift = shift });
        down.target = target;
        target.SendEvent(down);
        // One frame lets the designer handle the key before the caller asserts.
        d.Frames(1);
    }

    /// <summary>
    /// Returns null once the picker is closed, which the save test checks with a null-conditional.
    /// </summary>
    static VisualElement Picker(Designer d) => d.Root.Q("project-picker");

    /// <summary>
    /// `First` throws when no picker button has exactly this text, so a renamed or missing button
    /// fails at the lookup.
    /// </summary>
    static Button PickerButton(Designer d, string text) => Picker(d).Query<Button>().ToList().First(b => b.text == text);

    static TextField PickerField(Designer d, string label) => Picker(d).Query<TextField>().ToList().First(f => f.label == label);

    /// <summary>
    /// Messages count only when a picker label matches the whole text.
    /// </summary>
    static bool PickerSays(Designer d, string text) => Picker(d).Query<Label>().ToList().Any(l => l.text == text);

    /// <summary>Saves through the header's Save and the picker, in the folder the picker opens at.</summary>
    static string SaveAs(Designer d, string name)
    {
        // Clicks the header's Save; `PickerButton` then finds the picker's own Save, since it
        // searches only inside the picker.
        d.Click(d.Button("Save"));
        PickerField(d, "File name").value = name;
        d.Click(PickerButton(d, "Save"));
        // The path is built from the name as passed, so callers give names that already end in
        // ".json".
        return Path.Combine(ProjectStorage.DataDirectory, name);
    }

    [Fact]
    public void UndoAndRedoStepThroughWidthEdits()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        float before = Width(d);
        SetWidth(d, before + 4);
        Assert.Equal("Unsaved changes", SaveState(d));

        // Undo must restore both the project value and the slider, not just one of them.
        d.Click(d.Button("Undo"));
        Assert.Equal(before, Width(d));
        Assert.Equal(before, d.Field<Slider>("_width").value);
        // Back at the starting point the label returns to "New project", not "Unsaved changes".
        Assert.Equal("New project", SaveState(d));
        d.Click(d.Button("Redo"));
        Assert.Equal(before + 4, Width(d));

        // The same steps by keyboard: Ctrl+Z undoes and Ctrl+Shift+Z redoes.
        Key(d, d.Root, KeyCode.Z);
        Assert.Equal(before, Width(d));
        Key(d, d.Root, KeyCode.Z, shift: true);
        Assert.Equal(before + 4, Width(d));
        // Ctrl+Y is a second redo key: after Ctrl+Z, Ctrl+Y brings the +4 back.
        Key(d, d.Root, KeyCode.Z);
        Key(d, d.Root, KeyCode.Y);
        Assert.Equal(before + 4, Width(d));
        // In a text field Ctrl+Z belongs to the field.
        Key(d, d.Field<TextField>("_filePath"), KeyCode.Z);
        Assert.Equal(before + 4, Width(d));
        // `Errors` gathers errors logged during the run; the message lists them when the assertion
        // fails.
        Assert.True(d.Errors.Count == 0, string.Join("\n", d.Errors));
    }

    [Fact]
    public void ADesignSavedUnderANewNameInAChosenFolderOpensBackTheSame()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        // The subfolder must exist before the picker opens, or no "Folder: Designs" entry would be
        // offered.
        Directory.CreateDirectory(Path.Combine(ProjectStorage.DataDirectory, "Designs"));
        SetWidth(d, 90);

        // Ctrl+S on a never-saved project opens the picker with "Default.json" as the proposed
        // name.
        Key(d, d.Root, KeyCode.S);
        Assert.Equal("Default.json", PickerField(d, "File name").value);
        // A folder path with a trailing separator is accepted.
        PickerField(d, "Folder").value = Path.Combine(ProjectStorage.DataDirectory, "Designs") + Path.DirectorySeparatorChar;
        // The name has no extension; the expected path below shows the picker adds ".json".
        PickerField(d, "File name").value = "Deep box";
        d.Click(PickerButton(d, "Save"));
        string path = Path.Combine(ProjectStorage.DataDirectory, "Designs", "Deep box.json");
        Assert.Equal(90, FileWidth(path));
        // After a successful save the picker is detached, or gone altogether.
        Assert.Null(Picker(d)?.parent);
        Assert.Equal("Saved", SaveState(d));

        // New on a saved project resets the design without asking.
        d.Click(d.Button("New"));
        Assert.NotEqual(90, Width(d));
        d.Click(d.Button("Open"));
        // Subfolders are listed as "Folder: name" buttons and files under their own names; each
        // click navigates or selects before Open.
        d.Click(PickerButton(d, "Folder: Designs"));
        d.Click(PickerButton(d, "Deep box.json"));
        d.Click(PickerButton(d, "Open"));

        Assert.Equal(90, Width(d));
        Assert.Equal("Saved", SaveState(d));
        Assert.True(d.Errors.Count == 0, string.Join("\n", d.Errors));
    }

    [Theory]
    [InlineData("Save", "", "Box", "Choose a folder first.")]
    [InlineData("Save", "missing", "Box", "That folder does not exist.")]
    [InlineData("Save", ".", "../Box", "Choose a file name only; navigate folders above.")]
    [InlineData("Open", ".", "Nothing", "No project file with that name was found.")]
    public void ThePickerRefusesWhatItCannotUse(string action, string folder, string name, string message)
    {
        using var d = new Designer();
        d.NewFreeDesign();
        d.Click(d.Button(action));
        // An empty string leaves Folder blank; otherwise the folder is under the data directory,
        // and "missing" is never created.
        PickerField(d, "Folder").value = folder.Length == 0 ? "" : Path.Combine(ProjectStorage.DataDirectory, folder);
        PickerField(d, "File name").value = name;
        d.Click(PickerButton(d, action));

        Assert.True(PickerSays(d, message));
        // None of the refusals may write Box.json anywhere below the data directory, including the
        // parent that "../Box" points to.
        Assert.Empty(Directory.GetFiles(ProjectStorage.DataDirectory, "Box.json", SearchOption.AllDirectories));
    }

    [Fact]
    public void AFilePathTypedAsTheFolderIsOfferedAndOpens()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        float start = Width(d);
        SetWidth(d, start + 4);
        string path = SaveAs(d, "Box.json");
        d.Click(d.Button("New"));

        d.Click(d.Button("Open"));
        // A full file path typed into Folder makes the picker offer a "Use Box.json" button
        // instead of failing.
        PickerField(d, "Folder").value = path;
        d.Click(PickerButton(d, "Use Box.json"));
        d.Click(PickerButton(d, "Open"));

        Assert.Equal(start + 4, Width(d));
    }

    [Fact]
    public void SavingOverAFileAsksOnceThenKeepsThePreviousAsBak()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        float before = Width(d);
        string path = SaveAs(d, "Box.json");
        // New brings the width back to `before`, so the +4 edit is what tells the second save
        // apart from the first.
        d.Click(d.Button("New"));
        SetWidth(d, before + 4);

        // Saving over an existing name first only warns; the picker stays open and the file is
        // unchanged.
        SaveAs(d, "Box.json");
        Assert.True(PickerSays(d, "This file already exists. Select Save again to replace it."));
        Assert.Equal(before, FileWidth(path));
        // The second Save replaces the file, moves the old content to ".bak", and leaves no ".tmp"
        // file behind.
        d.Click(PickerButton(d, "Save"));

        Assert.Equal(before + 4, FileWidth(path));
        Assert.Equal(before, FileWidth(path + ".bak"));
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Theory]
    [InlineData("Save and continue", 0, 8)]
    [InlineData("Discard and continue", 0, 4)]
    [InlineData("Cancel", 8, 4)]
    public void NewOnADirtyProjectAsksFirst(string choice, float projectGrowth, float fileGrowth)
    {
        using var d = new Designer();
        d.NewFreeDesign();
        float start = Width(d);
        SetWidth(d, start + 4);
        string path = SaveAs(d, "Box.json");
        SetWidth(d, start + 8);

        d.Click(d.Button("New"));
        // Clicking New changes nothing until the prompt is answered.
        Assert.Equal(start + 8, Width(d));
        Assert.NotNull(d.Root.Query<Label>().ToList().FirstOrDefault(l => l.text == "Save changes to Default before continuing?"));
        d.Click(d.Field<VisualElement>("_switchPrompt").Query<Button>().ToList().First(b => b.text == choice));

        Assert.Equal(start + projectGrowth, Width(d));
        Assert.Equal(start + fileGrowth, FileWidth(path));
        // Every choice closes the prompt.
        Assert.Null(d.Field<VisualElement>("_switchPrompt").parent);
    }

    [Fact]
    public void TheRecoveryCopyIsWrittenWhileDirtyEveryThirtySecondsAndOnQuit()
    {
        using var d = new Designer();
        d.NewFreeDesign();
        string recovery = Path.Combine(ProjectStorage.DataDirectory, "Recovery", "Last-session.json");
        float start = Width(d);
        // Two frames of 30 seconds each; with no edits the project is clean, so no recovery copy
        // appears.
        d.Frames(2, 30f);
        Assert.False(File.Exists(recovery));

        SetWidth(d, start + 4);
        // Once dirty, the 30-second timer writes the current design to the recovery file.
        d.Frames(2, 30f);
        Assert.Equal(start + 4, FileWidth(recovery));
        SetWidth(d, start + 8);
        // What the player does when it quits: OnApplicationQuit on every live behaviour.
        Application.Quit(0);
        // `OnApplicationQuit` is private, so reflection calls it on the harness's app object.
        typeof(SubwooferPhysicsDemo).GetMethod("OnApplicationQuit", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d.App, null);

        Assert.Equal(start + 8, FileWidth(recovery));
        // The recovery write does not count as a save; the state stays "Unsaved changes".
        Assert.Equal("Unsaved changes", SaveState(d));
    }

    [Theory]
    [InlineData("{\"SchemaVersion\":\"2.0\"}", "Unsupported or empty project file.")]
    [InlineData("{\"SchemaVersion\":\"1.0\",\"Enclos", "JSON parse error")]
    public void ADamagedFileIsRefusedAndTheDesignKept(string content, string message)
    {
        using var d = new Designer();
        d.NewFreeDesign();
        float start = Width(d);
        File.WriteAllText(Path.Combine(ProjectStorage.DataDirectory, "Damaged.json"), content);

        d.Click(d.Button("Open"));
        d.Click(PickerButton(d, "Damaged.json"));
        d.Click(PickerButton(d, "Open"));

        // The failure is reported as the first label in the diagnostic list, prefixed "Open
        // failed: ".
        Assert.StartsWith("Open failed: " + message, d.Field<VisualElement>("_diagnosticList").Q<Label>().text);
        Assert.Equal(start, Width(d));
        // A refused open leaves the design alone and records no active file path.
        Assert.Null(d.Field<string>("_activeProjectPath"));
    }
}
