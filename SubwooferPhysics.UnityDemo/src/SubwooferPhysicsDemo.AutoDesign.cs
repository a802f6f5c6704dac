/*
 * Runs an automatic bass-reflex design panel inside the 3D viewport card, and also handles the
 * switch to the free edition. InitializeAutoDesignToolbar builds the controls and schedules
 * PollAutoDesign every 200 ms. BindAutoDesignToolbar uses ResolveAutoPreset to show or hide the
 * panel and fill its fields from the project. StartAutoDesign clones the project, records a JSON
 * snapshot and runs AutoDesignEngine.Search on the thread pool. PollAutoDesign watches the
 * project's JSON for edits and, when the search finishes, shows the proposal. ApplyAutoDesign
 * checks the proposal again and swaps it in, restoring the previous JSON if any step fails.
 */
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Drops all account state and falls back to the free edition. The stored vault entry,
        /// offline licence and proof, and pending login are cleared before the dialog closes and
        /// access is recomputed.
        /// </summary>
        private void ContinueWithFree()
        {
            WindowsAccountVault.Clear(_accountUrl);
            _offlineLicence?.Clear();
            _offlineProof = null;
            _pendingLoginEmail = _pendingLoginPassword = null;
            // The token is captured before it is nulled so the server-side session can still be
            // revoked after local state is gone.
            string old = _accountToken;
            _accountGeneration++;
            _accountToken = null;
            _leaseUntil = 0;
            _accountBusy = false;
            _edition = ZennoRoEdition.Free;
            _accountLicenceNotice = "";
            _freeSelected = true;
            CloseAccountDialog();
            UpdateAccountAccess();
            // Revocation runs only when there was a session and an account URL to send it to. The
            // coroutine's outcome is never checked, so local state stays cleared even if logout
            // fails.
            if (old != null && _accountUrl != null)
                StartCoroutine(RevokeSession(old));
        }
        /// <summary>
        /// Sends a single bearer-authenticated POST to the logout endpoint and ignores the
        /// response.
        /// </summary>
        private IEnumerator RevokeSession(string token)
        {
            using UnityWebRequest request = new UnityWebRequest(_accountUrl + "/v1/logout", "POST");
            // With a redirect limit of zero, the request carrying the Authorization header is not
            // forwarded to any other location.
            request.timeout = 10; request.redirectLimit = 0;
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Authorization", "Bearer " + token);
            yield return request.SendWebRequest();
        }

        /// <summary>
        /// Builds the panel hidden. It only becomes visible once ResolveAutoPreset finds a preset
        /// for the current driver.
        /// </summary>
        private void InitializeAutoDesignToolbar()
        {
            VisualElement card = _appRoot.Q(null, "viewport-card");
            _autoToolbar = new ScrollView(ScrollViewMode.Vertical)
            { name = "auto-design-toolbar" };
            _autoToolbar.AddToClassList("auto-design-toolbar");
            VisualElement row = new VisualElement(); row.AddToClassList("auto-design-row");
            // One button per engine goal. A click cancels any running search before storing the
            // goal, because a result computed for the old goal would no longer match.
            _autoGoals = AutoDesignEngine.Goals.Select(goal => {
                Button button = ActionButton(goal, () => { if (!RequireEdition(ZennoRoEdition.Free)) { return; } CancelAutoDesign(); Change(() => _project.AutoDesignGoal = goal); UpdateAutoGoalButtons(); }, "tool-button");
                row.Add(button); return button;
            }).ToArray();
            _autoToolbar.Add(row);
            _autoDisplacementSection = new VisualElement();
            _autoDisplacementNotice = new Label();
            _autoDisplacementSection.Add(_autoDisplacementNotice);
            VisualElement displacementRow = new VisualElement(); displacementRow.AddToClassList("auto-design-row");
            _autoDisplacement = new FloatField("Displacement · L / woofer", 1000) { isDelayed = true };
            displacementRow.Add(_autoDisplacement);
            displacementRow.Add(ActionButton("Use estimate", UseAutoDisplacementEstimate, "quiet-button"));
            _autoDisplacementSection.Add(displacementRow);
            _autoToolbar.Add(_autoDisplacementSection);
            VisualElement entryRow = new VisualElement(); entryRow.AddToClassList("auto-design-row");
            _autoPower = new FloatField("Power per woofer · W RMS", 1000) { isDelayed = true };
            // Changes are ignored while the form is being bound or when no preset spec exists. NaN
            // or non-positive input disables Calculate. Otherwise the value is clamped to
            // MaximumWatts and written back without notify so this callback does not fire again.
            // Example: 1500 entered with a 1000 W maximum stores 1000 and shows the limit message.
            _autoPower.RegisterValueChangedCallback(evt => {
                if (_binding || _autoSpec == null) return;
                CancelAutoDesign();
                if (!float.IsFinite(evt.newValue) || evt.newValue <= 0f) { _autoMessage.text = "Enter a positive power in W RMS."; _autoCalculate.SetEnabled(false); return; }
                float value = Math.Min(evt.newValue, _autoSpec.MaximumWatts); _autoPower.SetValueWithoutNotify(value); Change(() => _project.AutoDesignWattsPerDriver = value);
                _autoMessage.text = evt.newValue > value ? "Limited to the woofer RMS rating." : ""; UpdateAutoPowerLabel();
            });
            entryRow.Add(_autoPower);
            _autoCalculate = ActionButton("Calculate", StartAutoDesign, "primary-button");
            entryRow.Add(_autoCalculate);
            // Cancel stays hidden until a search is running.
            _autoCancel = ActionButton("Cancel", CancelAutoDesign, "quiet-button"); entryRow.Add(_autoCancel); _autoCancel.style.display = DisplayStyle.None;
            _autoToolbar.Add(entryRow);
            _autoRating = new Label(); _autoToolbar.Add(_autoRating);
            _autoMessage = new Label(); _autoToolbar.Add(_autoMessage);
            _autoProposalFold = new Foldout { text = "Calculated proposal", value = true };
            _autoSummary = new Label(); _autoProposalFold.Add(_autoSummary);
            _autoApply = ActionButton("Apply", ApplyAutoDesign, "primary-button"); _autoProposalFold.Add(_autoApply);
            _autoToolbar.Add(_autoProposalFold); _autoProposalFold.style.display = DisplayStyle.None;
            _autoToolbar.style.display = DisplayStyle.None;
            // Stopping pointer and wheel events in the bubble phase keeps clicks, drags and
            // scrolling on the panel from reaching the card and its ancestors.
            _autoToolbar.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            _autoToolbar.RegisterCallback<PointerMoveEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            _autoToolbar.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            _autoToolbar.RegisterCallback<WheelEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
            card.Add(_autoToolbar);
            // Caps the panel height to the card height minus 68 px on mobile or 50 px otherwise,
            // never below 80. Example: a 400 px desktop card gives 350.
            card.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                _autoToolbar.style.maxHeight = Math.Max(80, card.contentRect.height - (MobileExperience.Enabled ? 68f : 50f));
            });
            // The toolbar was added after the model drawer, so the drawer is brought forward again
            // to stay drawn above it.
            if (_modelDrawer != null && _modelDrawer.parent == card) _modelDrawer.BringToFront();
            // Polling runs on the UI scheduler, so task state, progress and project edits are all
            // read on the UI thread.
            _autoToolbar.schedule.Execute(PollAutoDesign).Every(200);
        }

        /// <summary>
        /// Looks up the database record for the current driver id (null when absent) and asks the
        /// engine for a preset. Prefab mode forces "not found" even though TryPreset may still have
        /// set _autoSpec. The result decides visibility and where the design guide lives: inside
        /// the toolbar at index 0 with auto layout when shown, or back on the viewport card with
        /// its styles reset when hidden.
        /// </summary>
        private bool ResolveAutoPreset()
        {
            DriverDatabaseRecord record = _databaseRecords.FirstOrDefault(r => r.driver_id == _project.Driver.Id);
            bool found = AutoDesignEngine.TryPreset(_project, record, out _autoSpec, out string reason);
            if (_project.DesignMode == "Prefab") found = false;
            _autoToolbar.style.display = found ? DisplayStyle.Flex : DisplayStyle.None;
            if (_designGuide != null)
            {
                if (found)
                {
                    if (!_autoToolbar.Contains(_designGuide)) _autoToolbar.Insert(0, _designGuide);
                    _designGuide.style.position = Position.Relative;
                    _designGuide.style.left = _designGuide.style.top = _designGuide.style.height = StyleKeyword.Auto;
                }
                else if (_autoToolbar.Contains(_designGuide))
                {
                    _appRoot.Q(null, "viewport-card").Add(_designGuide);
                    _designGuide.style.position = StyleKeyword.Null; _designGuide.style.left = _designGuide.style.top = _designGuide.style.height = StyleKeyword.Null;
                }
            }
            // When hidden, the engine's reason becomes the tooltip, which tells the user why
            // automatic design is unavailable.
            _autoToolbar.tooltip = found ? "Automatic bass-reflex design · verified preset inputs" : reason;
            return found;
        }

        /// <summary>
        /// Refreshes the panel from the project; it does nothing before initialization. Losing the
        /// preset also cancels any search.
        /// </summary>
        private void BindAutoDesignToolbar()
        {
            if (_autoToolbar == null) return;
            if (!ResolveAutoPreset()) { CancelAutoDesign(); return; }
            // The displacement section appears when displacement is missing or only estimated. In
            // the missing case the field shows -1 as an "unset" value.
            _autoDisplacementSection.style.display = _autoSpec.RequiresDisplacement || _autoSpec.DisplacementEstimated ? DisplayStyle.Flex : DisplayStyle.None;
            _autoDisplacement.SetValueWithoutNotify(_autoSpec.DisplacementEstimated ? _project.Enclosure.DriverDisplacementLiter : -1f);
            _autoDisplacementNotice.text = _autoSpec.RequiresDisplacement
                ? "Only cabinet displacement is missing. Enter your best estimate in litres per woofer; eyeballing is fine. Use the space occupied inside the cabinet, not cone swept volume (Vd)."
                : $"Using your cabinet displacement estimate: {_project.Enclosure.DriverDisplacementLiter:0.###} L per woofer. You can improve it here.";
            // A saved power is reused if finite and positive, clamped to the maximum. Otherwise it
            // defaults to half the maximum, e.g. 300 W for a 600 W rating.
            float saved = _project.AutoDesignWattsPerDriver;
            _autoPower.SetValueWithoutNotify(saved > 0 && float.IsFinite(saved) ? Math.Min(saved, _autoSpec.MaximumWatts) : _autoSpec.MaximumWatts * 0.5f);
            UpdateAutoGoalButtons(); UpdateAutoPowerLabel();
        }
        private void UpdateAutoGoalButtons()
        {
            // An unknown stored goal falls back to "Deep Bass". Buttons are matched to the goal by
            // their text.
            string goal = AutoDesignEngine.Goals.Contains(_project.AutoDesignGoal) ? _project.AutoDesignGoal : "Deep Bass";
            foreach (Button button in _autoGoals) button.EnableInClassList("active-tool", button.text == goal);
        }
        /// <summary>
        /// Recomputes the rating line. Any exception from the voltage calculation disables
        /// Calculate instead of propagating.
        /// </summary>
        private void UpdateAutoPowerLabel()
        {
            if (_autoSpec == null) return;
            try
            {
                double voltage = AutoDesignEngine.Voltage(_project, _autoSpec, _autoPower.value);
                // Total power is per-woofer power times driver count, e.g. 250 W × 2 = 500 W.
                _autoRating.text = $"Max {_autoSpec.MaximumWatts:0.##} W / woofer · {_autoPower.value * _project.DriverCount:0.##} W total · {voltage:0.##} V RMS";
                _autoRating.tooltip = "Nominal amplifier setting from nominal impedance and wiring. Actual power varies with frequency. Source: " + _autoSpec.PowerSource;
                // Calculate is available only when no search is running and displacement is not
                // missing.
                _autoCalculate.SetEnabled(_autoTask == null && !_autoSpec.RequiresDisplacement);
            }
            catch (Exception) { _autoCalculate.SetEnabled(false); }
        }
        /// <summary>
        /// Zero litres is accepted; NaN and negative values are rejected. The running search is
        /// cancelled and pending edits are flushed before the preset is resolved again. The
        /// estimate is applied only while displacement is missing or already estimated.
        /// </summary>
        private void UseAutoDisplacementEstimate()
        {
            if (!RequireEdition(ZennoRoEdition.Free)) return;
            float litres = _autoDisplacement.value;
            if (!float.IsFinite(litres) || litres < 0f) { _autoMessage.text = "Enter a cabinet displacement estimate of zero or more litres per woofer."; return; }
            CancelAutoDesign();
            // Settle any pending edit first so the recalculation that applies
            // the estimate reads the current design.
            FlushPendingSettings();
            if (!ResolveAutoPreset() || !(_autoSpec.RequiresDisplacement || _autoSpec.DisplacementEstimated)) return;
            // The same value is written to the enclosure and to the driver's estimate fields. That
            // is what lets the next preset lookup treat displacement as estimated.
            Change(() => { _project.Enclosure.DriverDisplacementLiter = litres; _project.Driver.HasCabinetDisplacementEstimate = true; _project.Driver.CabinetDisplacementEstimateLiter = litres; });
            CommitChanges();
            // Rebinding recomputes _autoSpec, so the message below reflects whether the estimate
            // actually completed the preset.
            BindAutoDesignToolbar();
            _autoMessage.text = _autoSpec != null && !_autoSpec.RequiresDisplacement ? "Estimate accepted. Choose your power and calculate." : "This estimate could not be applied to the current cabinet.";
        }

        /// <summary>
        /// Pro-only. The voltage call validates the power first, so invalid input throws before any
        /// running search is cancelled.
        /// </summary>
        private void StartAutoDesign()
        {
            if (!RequireEdition(ZennoRoEdition.Pro)) return;
            // Flush so the proposal baseline matches the project.
            FlushPendingSettings();
            if (!ResolveAutoPreset()) return;
            if (_autoSpec.RequiresDisplacement) { _autoMessage.text = "Enter your best cabinet displacement estimate first; eyeballing is fine."; return; }
            try
            {
                AutoDesignEngine.Voltage(_project, _autoSpec, _autoPower.value);
                CancelAutoDesign();
                // The goal and power are persisted with the same fallback goal the buttons show,
                // so the snapshot taken next contains them.
                string goal = AutoDesignEngine.Goals.Contains(_project.AutoDesignGoal) ? _project.AutoDesignGoal : "Deep Bass";
                Change(() => { _project.AutoDesignGoal = goal; _project.AutoDesignWattsPerDriver = _autoPower.value; }); CommitChanges();
                // The worker gets a clone plus local copies of the spec and watts, so it never
                // reads the live project or fields the UI may replace.
                SubwooferProjectFile source = AutoDesignEngine.Clone(_project); AutoDesignSpec spec = _autoSpec; double watts = _autoPower.value;
                // The observed JSON is set to the snapshot so the next poll does not mistake this
                // commit for a user edit.
                _autoSnapshot = _project.ToJson(); _autoObservedProject = _autoSnapshot; _autoCancellation = new System.Threading.CancellationTokenSource();
                var token = _autoCancellation.Token; System.Threading.Interlocked.Exchange(ref _autoProgress, 0);
                // The worker reports progress through Interlocked. Passing the token to Task.Run
                // also marks the task cancelled if cancellation happens before it starts.
                _autoTask = System.Threading.Tasks.Task.Run(() => AutoDesignEngine.Search(source, spec, goal, watts, token, value => System.Threading.Interlocked.Exchange(ref _autoProgress, value)), token);
                _autoCalculate.SetEnabled(false); _autoCancel.style.display = DisplayStyle.Flex; _autoMessage.text = "Calculating… 0%";
            }
            catch (Exception ex) { _autoMessage.text = ex.Message; }
        }
        /// <summary>
        /// First compares the project JSON with the last observed value. Any change rebinds the
        /// panel, and a change away from an active snapshot cancels the search or proposal. Then it
        /// reports progress or collects a finished result.
        /// </summary>
        private void PollAutoDesign()
        {
            if (_autoDestroyed || _project == null) return;
            string current = _project.ToJson();
            if (current != _autoObservedProject)
            {
                _autoObservedProject = current;
                if (_autoSnapshot != null && current != _autoSnapshot) { CancelAutoDesign(); _autoMessage.text = "Design changed. Calculate a new proposal."; }
                BindAutoDesignToolbar();
            }
            if (_autoTask == null) return;
            if (!_autoTask.IsCompleted) { _autoMessage.text = $"Calculating… {System.Threading.Volatile.Read(ref _autoProgress)}%"; return; }
            // The task and its cancellation source are released before the label refresh, so
            // Calculate can be enabled again.
            var task = _autoTask; _autoTask = null; _autoCancellation.Dispose(); _autoCancellation = null;
            _autoCancel.style.display = DisplayStyle.None; UpdateAutoPowerLabel();
            if (task.IsCanceled) { _autoMessage.text = "Calculation cancelled."; return; }
            if (task.IsFaulted) { _autoMessage.text = task.Exception.GetBaseException().Message; return; }
            // A result finished after the project drifted from the snapshot is dropped without a
            // message, because the change check above has already reported it.
            if (_autoSnapshot != _project.ToJson()) return;
            _autoProposal = task.Result;
            SubwooferProjectFile design = _autoProposal.Project;
            EnclosureInputData cabinet = design.Enclosure;
            // ExcursionRatio is a fraction of Xmax, shown as a percentage; e.g. 0.85 displays as
            // 85%.
            _autoSummary.text =
                $"Net {_autoProposal.NetLiter:0.##} L · tuning {cabinet.TuningHz:0.##} Hz\n" +
                $"Total port area {_autoProposal.TotalPortAreaCm2:0.##} cm² · length {_autoProposal.PortLengthCm:0.##} cm\n" +
                $"Cabinet {cabinet.ExternalWidthCentimeter:0.##} × {cabinet.ExternalHeightCentimeter:0.##} × {cabinet.ExternalDepthCentimeter:0.##} cm\n" +
                $"Subsonic {design.Dsp.HighPassFrequencyHz:0.##} Hz · 12 dB/oct · Q 0.7071\n" +
                $"F3 {_autoProposal.F3Hz:0.##} Hz · excursion {_autoProposal.ExcursionRatio * 100:0.#}% of Xmax\n" +
                $"Peak port flow {_autoProposal.PeakPortMach:0.###} Mach (design limit 0.05)\n" +
                (_autoSpec.DisplacementEstimated ? $"Cabinet displacement estimated: {cabinet.DriverDisplacementLiter:0.###} L per woofer\n" : "") +
                "Linear simulation · no room/cabin gain. Existing low-pass and EQ retained.";
            _autoProposalFold.style.display = DisplayStyle.Flex; _autoProposalFold.value = true;
            _autoApply.SetEnabled(true); _autoMessage.text = "Proposal ready · project unchanged.";
        }
        /// <summary>
        /// Can be called repeatedly and before the controls exist, since every control reference is
        /// null-checked.
        /// </summary>
        private void CancelAutoDesign()
        {
            if (_autoTask != null && _autoMessage != null) _autoMessage.text = "Calculation cancelled.";
            // The abandoned task's fault is observed in a continuation so its exception is not
            // left unobserved after the reference is dropped.
            if (_autoCancellation != null) { _autoCancellation.Cancel(); _autoCancellation.Dispose(); _autoCancellation = null; _autoTask?.ContinueWith(t => { _ = t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted); }
            // Clearing the proposal and snapshot makes ApplyAutoDesign refuse until a new
            // calculation completes.
            _autoTask = null; _autoProposal = null; _autoSnapshot = null;
            if (_autoProposalFold != null) _autoProposalFold.style.display = DisplayStyle.None;
            if (_autoCancel != null) _autoCancel.style.display = DisplayStyle.None;
            if (_autoCalculate != null) UpdateAutoPowerLabel();
        }
        /// <summary>
        /// Applies only a proposal whose snapshot still equals the current project JSON. The
        /// candidate is a clone that must pass access, placement and a fresh 384-point simulation
        /// against the excursion and port-flow limits before it replaces the project.
        /// </summary>
        private void ApplyAutoDesign()
        {
            if (!RequireEdition(ZennoRoEdition.Pro)) return;
            FlushPendingSettings();
            if (_autoProposal == null || _autoSnapshot != _project.ToJson() || !ResolveAutoPreset()) { CancelAutoDesign(); _autoMessage.text = "Design changed. Calculate a new proposal."; return; }
            // The pre-apply JSON is the rollback point for every failure below.
            string before = _project.ToJson();
            try
            {
                SubwooferProjectFile candidate = AutoDesignEngine.Clone(_autoProposal.Project);
                ValidateProjectAccess(candidate);
                if (!PlacementRules.Validate(candidate, out string placementError)) throw new InvalidOperationException(placementError);
                var dto = candidate.ToDto(384); dto.FrequenciesHz = AutoDesignEngine.Frequencies(384);
                if (!AutoDesignEngine.Limits(_physics.Simulate(dto), candidate.Driver.XmaxMillimeter)) throw new InvalidOperationException("Proposal exceeds an excursion or port-flow limit.");
                Change(() => _project = candidate);
                // Change may decline the replacement, so reference identity confirms the candidate
                // really became the project.
                if (!ReferenceEquals(_project, candidate)) throw new InvalidOperationException("The proposal could not be applied.");
                _changePending = false; BindFromProject(); Recalculate(false); RefreshEdgeLimit();
                // A recalculation error after the swap counts as a failure and triggers the
                // rollback.
                if (_lastRecalculationError != null) throw new InvalidOperationException(_lastRecalculationError);
                CancelAutoDesign(); _autoMessage.text = "Design applied · Undo restores the previous design.";
            }
            catch (Exception ex)
            {
                // The rollback restores the project from JSON, rebinds and recalculates, so the UI
                // matches the previous design again.
                _changePending = false; _project = SubwooferProjectFile.FromJson(before); BindFromProject(); Recalculate(false);
                _autoMessage.text = "Not applied: " + ex.Message;
            }
        }
        /// <summary>
        /// Test hook: the toolbar must be parented to the viewport card and have exactly three goal
        /// buttons plus power and apply controls.
        /// </summary>
        public void VerifyAutoDesignToolbarForTest()
        {
            VisualElement card = _appRoot.Q(null, "viewport-card");
            if (_autoToolbar == null || _autoToolbar.parent != card) throw new InvalidOperationException("Auto design toolbar is outside the 3D viewport.");
            if (_autoGoals.Length != 3 || _autoPower == null || _autoApply == null) throw new InvalidOperationException("Auto design controls missing.");
        }
        /// <summary>
        /// Loads a two-driver series fixture with a synthetic confirmed displacement, so the preset
        /// is complete. It also checks that a 60 V amplifier setting survives binding without
        /// slider clipping.
        /// </summary>
        public void SetAutoDesignLayoutFixtureForTest()
        {
            const string id = "dayton-audio--umii12-22";
            DriverDatabaseRecord record = _databaseRecords.Single(r => r.driver_id == id);
            SubwooferProjectFile fixture = SubwooferProjectFile.CreateDefault();
            record.ApplyTo(fixture, 2, "series", record.overall_diameter_mm, record.cutout_diameter_mm, record.mounting_depth_mm, 2f);
            // Synthetic UI fixture: a confirmed displacement makes the preset
            // complete so the toolbar appears.
            fixture.Driver.ConfirmedCabinetDisplacementLiter = 2f;
            fixture.Driver.CabinetDisplacementSource = "Synthetic acceptance fixture; not catalogue data";
            fixture.AutoDesignWattsPerDriver = 80; fixture.Amplifier.VoltageRms = 60;
            _project = fixture; BindFromProject();
            if (Math.Abs(_voltage.value - 60f) > 0.00001f) throw new InvalidOperationException("Rated-power voltage was clipped by the source slider.");
            // The account dialog is removed so it cannot overlap the toolbar during the layout
            // checks.
            _accountDialog?.RemoveFromHierarchy();
            VerifyAutoDesignToolbarForTest();
            if (_autoToolbar.style.display != DisplayStyle.Flex) throw new InvalidOperationException("Complete preset toolbar is hidden.");
        }
        /// <summary>
        /// Requires the toolbar at an offset of 8 × 42 px from the card's corner, within 3 px, and
        /// inside the card bounds within 1 px. When docked in the workspace outside max-3d, the
        /// model drawer must also end left of the viewport image.
        /// </summary>
        public void VerifyAutoDesignCornerForTest()
        {
            if (!_appRoot.ClassListContains("max-3d") && _modelDrawer.parent == _appRoot.Q(null, "workspace"))
            {
                if (_modelDrawer.worldBound.xMax > _viewportImage.worldBound.xMin + 1f) throw new InvalidOperationException("Studio inspector must remain docked to the left of the viewport.");
            }
            VisualElement card = _appRoot.Q(null, "viewport-card");
            Rect toolbar = _autoToolbar.worldBound; Rect viewport = card.worldBound;
            if (Math.Abs(toolbar.x - viewport.x - 8f) > 3f || Math.Abs(toolbar.y - viewport.y - 42f) > 3f) throw new InvalidOperationException("Toolbar is not anchored in the viewport's upper-left corner.");
            if (toolbar.xMax > viewport.xMax + 1f || toolbar.yMax > viewport.yMax + 1f) throw new InvalidOperationException("Toolbar exceeds the viewport bounds.");
        }
        /// <summary>
        /// Walks three states in order. Zero confirmed displacement must show the estimate request
        /// with Calculate disabled. An estimate equal to the current displacement must enable
        /// Calculate. An Fs of zero must hide the toolbar entirely.
        /// </summary>
        public void VerifyAutoDesignIncompleteForTest()
        {
            _project.Driver.ConfirmedCabinetDisplacementLiter = 0f;
            BindAutoDesignToolbar();
            if (_autoToolbar.style.display != DisplayStyle.Flex || !_autoSpec.RequiresDisplacement || _autoCalculate.enabledSelf) throw new InvalidOperationException("Missing-only displacement should show an estimate request before calculating.");
            // Estimated displacement must still enable the complete preset.
            _project.Driver.HasCabinetDisplacementEstimate = true;
            _project.Driver.CabinetDisplacementEstimateLiter = _project.Enclosure.DriverDisplacementLiter;
            BindAutoDesignToolbar();
            if (!_autoCalculate.enabledSelf || !_autoSpec.DisplacementEstimated) throw new InvalidOperationException("Eyeballed displacement did not enable calculation.");
            _project.Driver.FsHz = 0f;
            BindAutoDesignToolbar();
            if (_autoToolbar.style.display != DisplayStyle.None) throw new InvalidOperationException("Missing acoustic data must still hide the toolbar.");
        }
    }
}
