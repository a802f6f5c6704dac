/*
 * Handles the project workflow of the demo: committing a previewed brace, the Save As / Open
 * dialog, undo and redo over JSON snapshots, saving, session recovery, guarding project switches
 * when there are unsaved changes, a scripted self-check, and moving long section help text behind
 * Details buttons. The fields `_project`, `_history`, `_activeProjectPath`, `_changePending` and
 * `_restoringHistory` are shared across these methods. Most entry points call FlushPendingSettings
 * and then RecordProjectState before they read `_history.IsDirty`, so an edit still in progress is
 * counted before any decision is made.
 */
using System;
using System.IO;
using System.Linq;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Commits the previewed brace only if the project still serialises to the snapshot taken
        /// at preview time and the candidate passes PlacementRules. Otherwise the preview is
        /// rebuilt with RefreshNewBrace instead of being placed. The candidate is a whole project,
        /// so committing swaps `_project` for it.
        /// </summary>
        void PlaceNewBrace()
        {
            if (_braceCandidate == null)
                return;
            if (_project.ToJson() != _braceCandidateSnapshot || !PlacementRules.Validate(_braceCandidate, out string error))
            {
                RefreshNewBrace();
                return;
            }
            // The candidate is kept in a local first because CancelNewBrace sets `_braceCandidate`
            // to null.
            var committed = _braceCandidate;
            // The brace count is read before the swap and then used as the index to select. For
            // example, with 3 existing braces the index is 3.
            int insertedIndex = _project.Enclosure.BraceCount;
            CancelNewBrace();
            Change(() => _project = committed);
            CommitChanges();
            SelectEditableBrace(insertedIndex);
        }

        /// <summary>
        /// Does nothing when there is no preview. Otherwise it clears the candidate and its
        /// snapshot, removes the viewport preview and its drag handler, restores the top-panel
        /// visibility saved in `_previousInspection`, and disables Place.
        /// </summary>
        void CancelNewBrace()
        {
            if (_braceCandidate == null)
                return;
            _braceCandidate = null;
            _braceCandidateSnapshot = null;
            _viewport.ClearNewBraceCandidate();
            _viewport.NewBraceDragged = null;
            _viewport.SetTopHidden(_previousInspection);
            _placeNewBrace.SetEnabled(false);
            _newBraceStatus.text = "Preview cancelled. Choose a variant and preview again.";
        }

        /// <summary>
        /// Builds a single modal; any earlier picker is removed first. In save mode, `afterSave`
        /// runs only after a save that leaves `_projectSaveError` empty.
        /// </summary>
        void ShowProjectPicker(bool save, Action afterSave = null)
        {
            FlushPendingSettings();
            _projectPicker?.RemoveFromHierarchy();
            var dialog = new VisualElement { name = "project-picker" };
            _projectPicker = dialog;
            dialog.AddToClassList("zennoro-modal");
            dialog.Add(SectionTitle(save ? "SAVE PROJECT AS" : "OPEN PROJECT"));
            // The folder field is delayed, so the listing refreshes on commit (Enter or focus
            // loss) rather than on each keystroke. It starts at the folder of the active project,
            // or of the default path when none is open.
            var directory = new TextField("Folder") { value = Path.GetDirectoryName(_activeProjectPath ?? ProjectStorage.DefaultPath), isDelayed = true };
            dialog.Add(directory);
            var filename = new TextField("File name") { value = save ? SuggestedProjectName() : "", isDelayed = false };
            var list = new ScrollView { style = { flexGrow = 1 } };
            dialog.Add(list);
            dialog.Add(filename);
            var message = new Label { style = { whiteSpace = WhiteSpace.Normal } };
            dialog.Add(message);
            // Two-step overwrite confirmation. The flag is cleared when the file name changes or
            // when the folder listing is rebuilt.
            var overwrite = false;
            // Created with an empty action; the real handler is attached below so it can use the
            // dialog's local fields.
            var submit = ActionButton(save ? "Save" : "Open", () => { }, "primary-button");
            submit.clicked += () =>
            {
                try
                {
                    string folder = directory.value.Trim();
                    string item = filename.value.Trim();
                    if (string.IsNullOrWhiteSpace(folder))
                        throw new InvalidOperationException("Choose a folder first.");
                    if (!Directory.Exists(folder))
                        throw new InvalidOperationException("That folder does not exist.");
                    // Adds ".json" unless it is already there, compared case-insensitively. "Box"
                    // becomes "Box.json", and "Box.JSON" is kept as it is.
                    string path = item.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? item : item + ".json";
                    path = Path.Combine(folder, path);
                    // The resolved file must sit directly in the chosen folder. Names such as
                    // "..\x", "a/b" or a rooted path resolve elsewhere and are rejected. Windows
                    // compares case-insensitively.
                    // A folder typed with a trailing separator names the same folder.
                    string fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
                    string fullPath = Path.GetFullPath(path);
                    if (!string.Equals(Path.GetDirectoryName(fullPath), fullFolder, RuntimePlatform.WindowsPlayer == Application.platform || RuntimePlatform.WindowsEditor == Application.platform ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        throw new InvalidOperationException("Choose a file name only; navigate folders above.");
                    bool exists = File.Exists(fullPath);
                    // The first Save on an existing file only arms the overwrite flag and returns.
                    // A second Save with the same name writes the file.
                    if (save && exists && !overwrite)
                    {
                        overwrite = true;
                        message.text = "This file already exists. Select Save again to replace it.";
                        return;
                    }
                    if (!save && !exists)
                    {
                        message.text = "No project file with that name was found.";
                        return;
                    }
                    if (save)
                        SaveCurrentProject(fullPath);
                    else
                        RequestProjectSwitch(() => LoadProjectAt(fullPath, false));
                    // The dialog closes in both modes once validation has passed.
                    dialog.RemoveFromHierarchy();
                    if (save && string.IsNullOrWhiteSpace(_projectSaveError))
                        afterSave?.Invoke();
                }
                catch (Exception ex)
                {
                    // Validation and IO exceptions are shown inside the dialog, which stays open.
                    message.text = ex.Message;
                }
            };
            // Rebuilds the list for the current folder text. It adds buttons for subdirectories,
            // then for the folder's .json files sorted case-insensitively, then a Use button if
            // the text names a file. Folder buttons set `directory.value`, which fires the change
            // callback and rebuilds the list again.
            void ShowFolder()
            {
                list.Clear();
                overwrite = false;
                string current = directory.value;
                try
                {
                    var found = ProjectStorage.GetKnownDirectories(current);
                    if (found.Count == 0)
                        list.Add(new Label("No subdirectories here."));
                    foreach (var item in found)
                    {
                        list.Add(new Button(() => directory.value = item) { text = "Folder: " + Path.GetFileName(item) });
                    }
                    // The folder's project files, each button named as its file, fill in the file name.
                    if (Directory.Exists(current))
                        foreach (var file in Directory.GetFiles(current, "*.json").Select(Path.GetFileName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                            list.Add(new Button(() => filename.value = file) { text = file });
                    // If the folder field holds a file path, offer that file's name and its folder.
                    if (File.Exists(current))
                        list.Add(new Button(() => { filename.SetValueWithoutNotify(Path.GetFileName(current)); directory.value = Path.GetDirectoryName(current); }) { text = "Use " + Path.GetFileName(current) });
                    // The hint depends only on subdirectories, not on whether project files were
                    // found.
                    message.text = found.Count == 0 ? "No other subdirectories." : "Choose a subfolder or navigate up.";
                }
                catch (Exception ex)
                {
                    // Listing errors, such as an unreadable or malformed path, appear as the
                    // message instead of propagating.
                    message.text = ex.Message;
                }
            }
            directory.RegisterValueChangedCallback(change => ShowFolder());
            filename.RegisterValueChangedCallback(change => overwrite = false);
            var actions = new VisualElement();
            actions.AddToClassList("header-actions");
            actions.Add(submit);
            actions.Add(ActionButton("Cancel", () => dialog.RemoveFromHierarchy(), "quiet-button"));
            dialog.Add(actions);
            _appRoot.Add(dialog);
            // Fills the list once for the initial folder, because setting the initial value did
            // not fire the callback.
            ShowFolder();
        }

        /// <summary>
        /// Replaces every character the platform forbids in file names with '_' and falls back to
        /// "Project" when nothing is left. "A/B" becomes "A_B.json", and a blank or null name gives
        /// "Project.json".
        /// </summary>
        string SuggestedProjectName()
        {
            string value = (_project.ProjectName ?? "Project").Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');
            return (value.Length == 0 ? "Project" : value) + ".json";
        }

        /// <summary>
        /// `_recoveryOverride` lets VerifyProjectWorkflow redirect recovery into its own directory.
        /// </summary>
        string RecoveryPath => _recoveryOverride ?? Path.Combine(ProjectStorage.DataDirectory, "Recovery", "Last-session.json");

        /// <summary>
        /// Inserts the Undo/Redo/status bar at child index 1 of the app root. It resets history to
        /// the current project's JSON and sets `_nextRecovery` 30 seconds of real time ahead.
        /// "Recover session" appears only in the mobile experience and loads through the
        /// unsaved-changes guard.
        /// </summary>
        void InitializeProjectWorkflow()
        {
            var bar = new VisualElement { name = "project-workflow", style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, flexShrink = 0 } };
            _undoProject = ActionButton("Undo", () => RestoreHistory(false), "quiet-button");
            _redoProject = ActionButton("Redo", () => RestoreHistory(true), "quiet-button");
            bar.Add(_undoProject); bar.Add(_redoProject);
            if (MobileExperience.Enabled) bar.Add(ActionButton("Recover session", () => RequestProjectSwitch(() => LoadProjectAt(RecoveryPath, true)), "quiet-button"));
            _saveState = new Label();
            bar.Add(_saveState);
            _appRoot.Insert(1, bar);
            _history.Reset(_project.ToJson(), true);
            UpdateSaveState();
            _nextRecovery = Time.realtimeSinceStartup + 30f;
            // Ctrl or Cmd+S saves even while typing in a field. Z and Y are ignored inside text,
            // float and integer fields so those fields keep their own editing keys. Ctrl+Z undoes,
            // Ctrl+Shift+Z redoes, and Ctrl+Y redoes.
            _appRoot.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (!evt.ctrlKey && !evt.commandKey) return;
                if (evt.keyCode == KeyCode.S) { SaveProject(); evt.StopPropagation(); return; }
                var field = evt.target as VisualElement;
                if (field != null && (field is TextField || field is FloatField || field is IntegerField || field.GetFirstAncestorOfType<TextField>() != null || field.GetFirstAncestorOfType<FloatField>() != null || field.GetFirstAncestorOfType<IntegerField>() != null))
                    return;
                if (evt.keyCode == KeyCode.Z) { RestoreHistory(evt.shiftKey); evt.StopPropagation(); }
                else if (evt.keyCode == KeyCode.Y) { RestoreHistory(true); evt.StopPropagation(); }
            }, TrickleDown.NoTrickleDown);
        }

        /// <summary>
        /// Records nothing while history is being restored, before history is initialised, when the
        /// last calculation produced no result, or while a change is still pending. Only applied,
        /// calculable states enter history.
        /// </summary>
        void RecordProjectState()
        {
            if (_restoringHistory || _history.Current == null || _result == null || _changePending) return;
            _history.Record(_project.ToJson());
            UpdateSaveState();
        }

        void UpdateSaveState()
        {
            if (_saveState == null) return;
            // Pending work takes priority over dirtiness, and dirtiness takes priority over
            // whether a file path exists.
            _saveState.text = _changePending ? "Applying changes…" : _history.IsDirty ? "Unsaved changes" : _activeProjectPath == null ? "New project" : "Saved";
            // Undo stays enabled while a change is pending, because RestoreHistory flushes and
            // records that change before stepping back.
            _undoProject.SetEnabled(_history.CanUndo || _changePending);
            _redoProject.SetEnabled(_history.CanRedo);
        }

        /// <summary>
        /// Flushes and records first, so an edit in progress becomes the newest entry and undo
        /// steps back from it. The restored project is parsed, access-checked and trial-simulated
        /// before it replaces `_project`. Any failure after the history step moves the history one
        /// step the other way and rebinds the previous project.
        /// </summary>
        void RestoreHistory(bool redo)
        {
            if (!RequireEdition(ZennoRoEdition.Free)) return;
            FlushPendingSettings();
            RecordProjectState();
            if (redo ? !_history.CanRedo : !_history.CanUndo) return;
            var before = _project;
            string json = redo ? _history.Redo() : _history.Undo();
            // Stops RecordProjectState from recording the snapshot being restored while the UI
            // rebinds and recalculates.
            _restoringHistory = true;
            try
            {
                var restored = SubwooferProjectFile.FromJson(json);
                ValidateProjectAccess(restored);
                // A trial simulation at 384; if it throws, the live project has not yet been
                // replaced.
                _physics.Simulate(restored.ToDto(384));
                CloseEdgeEditor();
                _dragSession = null;
                _changePending = false;
                _project = restored;
                BindFromProject();
                Recalculate(false);
                // A recalculation error is turned into an exception so the rollback below runs.
                if (_lastRecalculationError != null)
                    throw new InvalidOperationException(_lastRecalculationError);
                if (_mobileName != null)
                    _mobileName.SetValueWithoutNotify(_project.ProjectName);
            }
            catch (Exception ex)
            {
                // Reverses the step just taken, so history again points at the project still
                // shown.
                if (redo) _history.Undo(); else _history.Redo();
                _project = before;
                BindFromProject();
                Recalculate(false);
                RenderError("History restore failed: " + ex.Message);
            }
            finally { _restoringHistory = false; UpdateSaveState(); }
        }

        /// <summary>
        /// Returns whether the file was written and leaves any error text in `_projectSaveError`
        /// for callers. On success the returned path becomes the active project, and the history
        /// save point moves to the current state.
        /// </summary>
        bool SaveCurrentProject(string path)
        {
            _projectSaveError = null;
            if (!RequireEdition(ZennoRoEdition.Free)) return false;
            FlushPendingSettings();
            RecordProjectState();
            try
            {
                // A null `_result` means the last calculation failed, so an invalid design is not
                // written.
                if (_result == null) throw new InvalidOperationException("Resolve invalid input before saving.");
                // Mobile saves without a path derive it from the project name. The name must be
                // 1–80 characters with no invalid file-name characters and no slashes; for
                // example, "Box 1" becomes "Box 1.json" in MobileFolder.
                if (string.IsNullOrWhiteSpace(path) && MobileExperience.Enabled)
                {
                    var name = _project.ProjectName.Trim();
                    if (name.Length == 0 || name.Length > 80 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("/") || name.Contains("\\"))
                        throw new InvalidOperationException("Enter a valid project name before saving.");
                    path = System.IO.Path.Combine(MobileFolder, name + ".json");
                }
                _activeProjectPath = ProjectStorage.Save(_project, path);
                _filePath.SetValueWithoutNotify(_activeProjectPath);
                _projectPath.text = "Saved: " + _activeProjectPath;
                _history.MarkSaved();
                UpdateSaveState();
                if (_mobileMessage != null) _mobileMessage.text = "Saved: " + _project.ProjectName;
                if (_mobileLibrary != null) RefreshMobileLibrary();
                return true;
            }
            catch (Exception ex) { _projectSaveError = "Save failed: " + ex.Message; RenderError(_projectSaveError); return false; }
        }

        /// <summary>
        /// Writes only when ready and dirty, and only to RecoveryPath. The active path and the save
        /// point are left alone, so the user's file is untouched and the project stays dirty.
        /// Failures are logged and shown in the status label without throwing.
        /// </summary>
        void SaveRecovery()
        {
            if (_history.Current == null) return;
            FlushPendingSettings();
            RecordProjectState();
            if (!IsReady || !_history.IsDirty) return;
            try { ProjectStorage.Save(_project, RecoveryPath); }
            catch (Exception ex)
            {
                Debug.LogWarning("Could not save recovery: " + ex.Message);
                if (_saveState != null) _saveState.text = "Recovery failed — save your project: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs the action at once when nothing is unsaved. Otherwise it shows one prompt,
        /// replacing any earlier one, with save, discard and cancel options.
        /// </summary>
        void RequestProjectSwitch(Action action)
        {
            if (!RequireEdition(ZennoRoEdition.Free)) return;
            FlushPendingSettings();
            RecordProjectState();
            if (!_history.IsDirty) { action(); return; }
            _switchPrompt?.RemoveFromHierarchy();
            _switchPrompt = new VisualElement { style = { position = Position.Absolute, left = 16, right = 16, top = 90, paddingLeft = 16, paddingRight = 16, paddingTop = 16, paddingBottom = 16, backgroundColor = new Color(.07f,.1f,.15f) } };
            _switchPrompt.Add(new Label("Save changes to " + _project.ProjectName + " before continuing?") { style = { whiteSpace = WhiteSpace.Normal } });
            // On desktop with no file yet, the Save As picker opens and the action runs after a
            // successful save. Otherwise the project is saved to the active path, and the action
            // runs only if that save succeeds.
            _switchPrompt.Add(ActionButton("Save and continue", () => { if (!MobileExperience.Enabled && string.IsNullOrWhiteSpace(_activeProjectPath)) ShowProjectPicker(true, () => { _switchPrompt.RemoveFromHierarchy(); action(); }); else if (SaveCurrentProject(_activeProjectPath)) { _switchPrompt.RemoveFromHierarchy(); action(); } }, "primary-button"));
            _switchPrompt.Add(ActionButton("Discard and continue", () => { _switchPrompt.RemoveFromHierarchy(); action(); }, "quiet-button"));
            _switchPrompt.Add(ActionButton("Cancel", () => _switchPrompt.RemoveFromHierarchy(), "quiet-button"));
            _appRoot.Add(_switchPrompt);
        }

        /// <summary>
        /// Quitting writes a recovery copy when there are unsaved changes.
        /// </summary>
        void OnApplicationQuit() { SaveRecovery(); }

        /// <summary>
        /// A scripted self-check that throws on the first unmet expectation. It checks that saving
        /// flushes a pending edit, that undo and redo move around the save point, and that recovery
        /// never overwrites the user's file. It also checks that a recovered project loads without
        /// a path and stays dirty, that a second save leaves the previous one in ".bak", that
        /// rejected edits stay out of history, that switches are guarded, and that comparisons stay
        /// hidden. It ends with VerifyInterfaceWorkflow.
        /// </summary>
        public void VerifyProjectWorkflow(string directory)
        {
            void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
            _recoveryOverride = Path.Combine(directory, "recovery.json");
            var project = SubwooferProjectFile.CreateDefault();
            project.Enclosure.Kind = "sealed"; ApplyProjectForVerification(project);
            _history.Reset(_project.ToJson(), true);
            float original = _project.Enclosure.ExternalWidthCentimeter;
            Change(() => _project.Enclosure.ExternalWidthCentimeter = original + 2);
            string path = Path.Combine(directory, "project.json");
            Require(SaveCurrentProject(path), "Save with pending edit failed.");
            Require(ProjectStorage.Load(path).Enclosure.ExternalWidthCentimeter == original + 2, "Save did not flush pending settings.");
            Require(!_history.IsDirty, "Saved state remains dirty.");
            // Undoing from the saved state must make the project dirty, and redoing back to that
            // state must make it clean again.
            RestoreHistory(false); Require(_project.Enclosure.ExternalWidthCentimeter == original && _history.IsDirty, "Undo failed.");
            RestoreHistory(true); Require(_project.Enclosure.ExternalWidthCentimeter == original + 2 && !_history.IsDirty, "Redo/save point failed.");
            Change(() => _project.Enclosure.ExternalWidthCentimeter = original + 4);
            SaveRecovery(); Require(ProjectStorage.Load(RecoveryPath).Enclosure.ExternalWidthCentimeter == original + 4, "Recovery did not flush changes.");
            Require(ProjectStorage.Load(path).Enclosure.ExternalWidthCentimeter == original + 2, "Recovery overwrote user save.");
            // Loading the recovery file must leave no active path, so the next save needs an
            // explicit target.
            LoadProjectAt(RecoveryPath, true); Require(_history.IsDirty && _activeProjectPath == null, "Recovered project must require explicit save.");
            Require(SaveCurrentProject(path), "Second save failed.");
            Require(ProjectStorage.Load(path + ".bak").Enclosure.ExternalWidthCentimeter == original + 2, "Backup does not contain previous save.");
            // A width of -10 is rejected. The project keeps original + 4 from the recovered and
            // re-saved state, and history stays clean.
            Change(() => _project.Enclosure.ExternalWidthCentimeter = -10); CommitChanges();
            Require(_project.Enclosure.ExternalWidthCentimeter == original + 4 && !_history.IsDirty, "Rejected edit polluted history.");
            Change(() => _project.ProjectName = "Pending changes"); CommitChanges();
            bool switched = false; RequestProjectSwitch(() => switched = true);
            Require(!switched && _switchPrompt != null && _switchPrompt.parent != null, "Unsaved project switch was not guarded.");
            _switchPrompt.RemoveFromHierarchy(); SaveCurrentProject(path);
            // Even with a captured reference, `_comparisonResult` must stay null here and after a
            // voltage change.
            _project.ComparisonJson = DesignComparison.Capture(_project); Recalculate(false);
            Require(_comparisonResult == null, "Comparison must stay hidden in this version.");
            Change(() => _project.Amplifier.VoltageRms *= 2); CommitChanges();
            Require(_comparisonResult == null, "A hidden comparison was activated after changing drive voltage.");
            Require(ConstructionReport.Create(_project, null).Contains("<html"), "Construction report generation failed.");
            Change(() => _project.ComparisonJson = null); CommitChanges();
            Require(_comparisonResult == null, "Clearing reference left stale comparison data.");
            SaveCurrentProject(path);
            VerifyInterfaceWorkflow(directory);
        }

        // Long explanatory labels are hidden and shown on demand through a
        // Details button placed beside each section heading.
        void ConfigureSectionHelp()
        {
            // For each foldout, labels whose nearest foldout is that foldout and that are longer
            // than 85 characters are hidden and joined with blank lines as its help. Field labels
            // and live-status labels are excluded.
            foreach (var fold in _appRoot.Query<Foldout>().ToList())
            {
                var hints = fold.Query<Label>().ToList().Where(l => l.GetFirstAncestorOfType<Foldout>() == fold && !l.ClassListContains("unity-base-field__label") && !l.ClassListContains("live-status") && (l.text ?? "").Length > 85).ToArray();
                string content = string.Join("\n\n", hints.Select(l => l.text));
                foreach (var hint in hints)
                    hint.style.display = DisplayStyle.None;
                // Three named sections replace the gathered text with fixed help.
                if (fold.text == "Bracing")
                    content = "Choose a variant and plane under Add brace, then Preview brace. A red preview remains movable and rotatable; green means the complete design passes placement checks. Rotate 90 switches between the three cabinet planes or rod axes. Left-drag the preview, enter a position from the cabinet centre, or use Find free position. Place brace commits it; Cancel leaves the design unchanged. Click an existing brace to edit it. Rod ends follow the inner walls. Window open area applies to window braces. Cabinet edges are edited in Cabinet Radii - PRO.";
                if (fold.text.StartsWith("Driver and T/S") || fold.text == "Driver & T/S parameters")
                    content = "Choose a manufacturer and model to apply its T/S parameters and mounting dimensions. Missing coil wiring or dimensions require confirmation. When cabinet displacement is not published, the current estimate is retained and shown explicitly.";
                if (fold.text == "Driver count and wiring")
                    content = "Total drivers = drivers in series × parallel branches. Voice coils and coil connection describe each driver. These settings determine the load seen by the amplifier.";
                // Used when no long label was found and no fixed text applies.
                if (string.IsNullOrEmpty(content))
                    content = "Adjust the settings in this section. Click an individual setting label for its explanation.";
                // The foldout's toggle is moved into a new heading row beside a Details button.
                // The title and body are copied to locals so each button keeps its own text.
                var toggle = fold.Q<Toggle>(null, "unity-foldout__toggle");
                if (toggle != null)
                {
                    var heading = new VisualElement();
                    heading.AddToClassList("section-heading-row");
                    // Inserted through `hierarchy` because Foldout.Add places children in its
                    // content container, not next to the toggle.
                    fold.hierarchy.Insert(0, heading);
                    heading.Add(toggle);
                    toggle.style.flexGrow = 1; toggle.style.flexShrink = 1;
                    string title = fold.text, body = content;
                    heading.Add(ActionButton("ⓘ Details", () => ShowHelp(title, body), "help-link"));
                }
            }
            // For plain section titles, the help comes from siblings after the title up to the
            // next section title. Foldouts are skipped because they were handled above, while
            // other containers are searched for long labels.
            foreach (var title in _appRoot.Query<Label>(null, "section-title").ToList())
            {
                var parent = title.parent;
                if (parent == null) continue;
                var labels = parent.Children().SkipWhile(c => c != title).Skip(1).TakeWhile(c => !c.ClassListContains("section-title")).ToArray().SelectMany(c => (c is Label l) ? new[] { l } : (c is Foldout ? new Label[0] : c.Query<Label>().ToList().ToArray())).Where(l => !l.ClassListContains("unity-base-field__label") && !l.ClassListContains("live-status") && (l.text ?? "").Length > 85).ToArray();
                string help = labels.Length == 0 ? "Click a setting label for its explanation. Values use the units shown beside each setting." : string.Join("\n\n", labels.Select(l => l.text));
                foreach (var label in labels)
                    label.style.display = DisplayStyle.None;
                var heading = new VisualElement();
                heading.AddToClassList("section-heading-row");
                // The row takes the title's position, and the title is then moved into it.
                parent.Insert(parent.IndexOf(title), heading);
                heading.Add(title);
                title.style.flexGrow = 1;
                // The title text is read when the button is clicked, not when it is built.
                heading.Add(ActionButton("ⓘ Details", () => ShowHelp(title.text, help), "help-link"));
            }
        }

        /// <summary>
        /// Creates a label carrying a single style class.
        /// </summary>
        static Label SheetLabel(string text, string css) { var l = new Label(text); l.AddToClassList(css); return l; }
    }
}
