using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// The project as JSON when the slider ranges were last prepared. The boundary search
        /// tries its candidates on copies rebuilt from it, so the live project is never touched.
        /// </summary>
        private string _projectJson;
        private CommitHold _commitHold;

        /// <summary>
        /// Holds back the timed commit in Update while a slider is dragged. Pause starts the hold
        /// and Release ends it; the edits made meanwhile stay pending until then.
        /// </summary>
        private sealed class CommitHold
        {
            private readonly SubwooferPhysicsDemo _owner;
            public CommitHold(SubwooferPhysicsDemo owner) { _owner = owner; }
            public void Pause() { _owner._sliderDragActive = true; }
            public void Release() { _owner._sliderDragActive = false; }
        }

        private CommitHold schedule => _commitHold ??= new CommitHold(this);

        /// <summary>
        /// Recovery is written only once the start has finished and the open design has a valid
        /// calculation, the same rule that keeps an invalid project from being saved.
        /// </summary>
        private bool IsReady => _initialized && _result != null;

        /// <summary>
        /// Commits pending edits now instead of when their one-second delay runs out: the edit
        /// batch of Change, then an edge radius still waiting in its schedule. A batch that does
        /// not fit is rolled back inside CommitChanges, and a radius that does not fit is refused
        /// by ApplyEdgeRadius, so callers then read the previous design.
        /// </summary>
        private void FlushPendingSettings()
        {
            CommitChanges();
            if (_edgePending == null || !_edgePending.isActive) return;
            _edgePending.Pause();
            ApplyEdgeRadius(_edgeRequested);
        }

        /// <summary>
        /// Shows a short message over the 3D view. An empty message hides the notice at once. Each
        /// message replaces the one before and hides itself after a few seconds.
        /// </summary>
        private void NotifyViewport(string message)
        {
            // The notice is built by ConfigureZennoRo, which the mobile layout skips.
            if (_viewportNotice == null) return;
            _noticeTimer?.Pause();
            _viewportNotice.text = message;
            bool show = !string.IsNullOrEmpty(message);
            _viewportNotice.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            // Raised so that panels added to the card later, such as the drawer, do not cover it.
            _viewportNotice.BringToFront();
            _noticeTimer = _viewportNotice.schedule.Execute(() =>
                _viewportNotice.style.display = DisplayStyle.None).StartingIn(6000);
        }

        /// <summary>
        /// Shows the model drawer. With reveal set, the selected brace or edge editor is brought
        /// into view on a later frame (RevealModelSelection), once the layout includes it; without
        /// it, a reveal still waiting is dropped.
        /// </summary>
        private void OpenModelDrawer(bool reveal)
        {
            if (_modelDrawer == null) return;
            _modelDrawer.style.display = DisplayStyle.Flex;
            _revealModelSelection = reveal;
        }

        /// <summary>
        /// Called every frame. The foldouts around the selected editor are opened first and the
        /// drawer scrolls to it on the next frame, after the layout has placed the opened content.
        /// </summary>
        private void RevealModelSelection()
        {
            if (!_revealModelSelection || _modelDrawer == null) return;
            var target = _editingBrace >= 0 ? _braceEditor : _editingEdge >= 0 ? _edgeEditor : null;
            if (target == null || target.style.display.value == DisplayStyle.None)
            {
                // The selection was closed before it could be shown.
                _revealModelSelection = false;
                return;
            }
            bool opened = false;
            for (var parent = target.parent; parent != null && parent != _modelDrawer; parent = parent.parent)
                if (parent is Foldout fold && !fold.value)
                {
                    fold.value = true;
                    opened = true;
                }
            if (opened) return;
            _modelDrawer.ScrollTo(target);
            _revealModelSelection = false;
        }

        /// <summary>
        /// Opens a help popup over the interface. Any earlier popup is removed first, so repeated
        /// calls never stack popups.
        /// </summary>
        private void ShowHelp(string title, string body)
        {
            _helpPopup?.RemoveFromHierarchy();
            var popup = new VisualElement { name = "help-popup" };
            popup.AddToClassList("zennoro-modal");
            popup.Add(new Label(title) { name = "help-title", style = { unityFontStyleAndWeight = FontStyle.Bold } });
            popup.Add(new Label(body) { name = "help-body", style = { whiteSpace = WhiteSpace.Normal } });
            popup.Add(ActionButton("Close", () => popup.RemoveFromHierarchy(), "quiet-button"));
            _helpPopup = popup;
            _appRoot.Add(popup);
        }

        /// <summary>
        /// The help for a setting label: the tooltip of the setting it names (the label is the
        /// first child of its field). A setting without a tooltip is described by its name and
        /// unit and by how edits are applied.
        /// </summary>
        private string SettingHelp(string caption)
        {
            var field = _appRoot.Query<Label>(null, "unity-base-field__label").ToList()
                .Where(label => label.text == caption).Select(label => label.parent)
                .FirstOrDefault(parent => parent != null && !string.IsNullOrWhiteSpace(parent.tooltip));
            if (field != null) return field.tooltip;
            // "External width · cm" reads as "External width, in cm".
            int unit = caption.LastIndexOf(" · ", StringComparison.Ordinal);
            string name = unit < 0 ? caption : caption.Substring(0, unit) + ", in " + caption.Substring(unit + 3);
            return name + ". The design and results update about one second after the last edit. " +
                "An edit that does not fit the cabinet is refused and the previous design is kept.";
        }

        /// <summary>
        /// The port card's Details: its guidance and the design analysis, which have no room on
        /// the compact card.
        /// </summary>
        private void ShowDesignHelp()
        {
            ShowHelp(_portPlot.parent.Q<Label>(null, "graph-title").text,
                _portGuidance.text + "\n\n" + _portGuidance.tooltip + "\n\n" + _analysisSummary.text);
        }

        /// <summary>
        /// Colours the design guide by the largest simulated cone excursion against the entered
        /// Xmax, as its help text describes. A pending edit, a failed calculation or an unknown
        /// Xmax is not rated.
        /// </summary>
        private void UpdateDesignGuide()
        {
            if (_designGuide == null) return;
            float xmax = _project.Driver.XmaxMillimeter;
            bool rated = !_changePending && _result?.Points != null && _result.Points.Length > 0;
            double peak = rated ? _result.Points.Max(point => point.ConeExcursionPeakMeter) * 1000 : double.NaN;
            if (!rated || !(xmax > 0))
            {
                _designGuide.text = "Design guidance · " + (_changePending ? "updating"
                    : !rated ? "no valid result" : "Xmax unknown, not rated");
                _designGuide.style.color = new Color(.7f, .78f, .82f);
                return;
            }
            bool exceeded = peak > xmax;
            _designGuide.text = "Design guidance · cone " + peak.ToString("F1") + " mm " +
                (exceeded ? "exceeds" : "within") + " Xmax " + xmax.ToString("F1") + " mm";
            _designGuide.style.color = exceeded ? new Color(1, .3f, .3f) : new Color(.08f, .65f, .25f);
        }

        /// <summary>
        /// The Build page: engineering checks, cut list and exports. Pending edits are committed
        /// first, so the page shows the design as entered.
        /// </summary>
        private void ShowManufacturing()
        {
            FlushPendingSettings();
            _manufacturing.style.display = DisplayStyle.Flex;
            // Raised above dialogs and panels added to the root after the page was built.
            _manufacturing.BringToFront();
        }

        /// <summary>
        /// A DSP edit moves no geometry, so it need not wait out the settle time of geometry edits:
        /// its commit, which simulates and redraws the curves, falls due on the next frame.
        /// </summary>
        private void ScheduleDraw()
        {
            if (_changePending) _changeDue = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Records an edit written straight to the project, outside Change, as the other edit
        /// paths do. It joins a pending batch when one is open. Otherwise the controls are bound
        /// to it and it is recalculated now; Recalculate records it as a history step, which marks
        /// the project unsaved.
        /// </summary>
        private void ManualChange()
        {
            if (_changePending)
            {
                CommitChanges();
                return;
            }
            BindFromProject();
            Recalculate();
        }

        /// <summary>
        /// Runs on each pointer move of a slider drag, before the move changes the value
        /// (trickle-down). When another edit has invalidated the slider ranges since the drag
        /// began, the range is prepared again, so the move is tested against the current design.
        /// </summary>
        private void ScheduleSliderMove(PointerMoveEvent evt)
        {
            // The move is aimed at the slider or at a part of it, such as the dragger.
            var element = evt.target as VisualElement;
            var slider = element as Slider ?? element?.GetFirstAncestorOfType<Slider>();
            if (slider != null && _prepareSliderRange.ContainsKey(slider))
                PrepareSliderRangeIfStale(slider);
        }

        /// <summary>
        /// A motion is a change of value raised by a constrained slider itself, outside the frame
        /// in which BindFromProject wrote the controls. The input field inside a slider raises its
        /// own change event, which bubbles up to the same callback and is not a motion. The
        /// normalized motion is the direction of the change, +1 or -1; no change is no motion.
        /// </summary>
        private bool TryGetNormalizedMotion(ChangeEvent<float> evt, out float motion)
        {
            motion = 0;
            if (!(evt.target is Slider slider) || !_prepareSliderRange.ContainsKey(slider) ||
                Time.frameCount == _sliderBindingFrame || !float.IsFinite(evt.newValue) ||
                !float.IsFinite(evt.previousValue))
                return false;
            motion = Math.Sign(evt.newValue - evt.previousValue);
            if (motion == 0) return false;
            PrepareSliderRangeIfStale(slider);
            return true;
        }

        /// <summary>
        /// Ranges are prepared once per revision: InvalidateSliderRanges, which every edit through
        /// Change and every recalculation calls, marks them stale.
        /// </summary>
        private void PrepareSliderRangeIfStale(Slider slider)
        {
            if (_projectJson != null && _preparedSliderRevision == _sliderRangeRevision) return;
            _prepareSliderRange[slider]();
        }
    }
}
