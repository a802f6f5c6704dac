/*
 * Holds the demo's shared state and the factories that build its UI Toolkit controls. That state
 * covers the current project, the edit history, and the per-slider range and value bookkeeping.
 * Most input factories wrap their setter in Change, so edits from text, float, integer, toggle and
 * appearance controls take one common path. Viewport sizing is kept as class names on the app
 * root; viewport-only mode lifts the viewport card out to the root and later puts it back in its
 * old slot. Small CSV lookups, assertion helpers, a viewport-to-PNG capture and serializable
 * account message shapes complete the part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        private readonly ISubwooferPhysicsApi _physics = new SubwooferPhysicsApi();
        /// <summary>
        /// Starts from the default project rather than null, so controls bound before any load
        /// still have an enclosure to read.
        /// </summary>
        private SubwooferProjectFile _project = SubwooferProjectFile.CreateDefault();
        private string _accountLicenceNotice = "";
        private readonly Dictionary<VisualElement, StyleEnum<DisplayStyle>> _freeHidden = new Dictionary<VisualElement, StyleEnum<DisplayStyle>>();
        private readonly Dictionary<VisualElement, bool> _freeDisabledSections = new Dictionary<VisualElement, bool>();
        private readonly Dictionary<VisualElement, StyleEnum<DisplayStyle>> _limitedAppearanceHidden = new Dictionary<VisualElement, StyleEnum<DisplayStyle>>();
        /// <summary>
        /// -1 lies outside any zero-based index, so it can never match a real brace.
        /// </summary>
        private int _editingBrace = -1;
        private readonly Dictionary<string, List<Button>> _prefabChoices = new Dictionary<string, List<Button>>();
        private readonly List<Action> _bindEqBands = new List<Action>();
        private readonly Dictionary<Slider, Tuple<float, float>> _sliderBounds = new Dictionary<Slider, Tuple<float, float>>();
        /// <summary>
        /// Holds each slider's model-side value apart from the slider's own range;
        /// BindBracePosition writes the brace percentage here before it widens the range.
        /// </summary>
        private readonly Dictionary<Slider, float> _sliderModelValues = new Dictionary<Slider, float>();
        private int _preparedSliderRevision = -1;
        private readonly Dictionary<Slider, Action> _prepareSliderRange = new Dictionary<Slider, Action>();
        private readonly List<DriverDatabaseRecord> _databaseRecords = new List<DriverDatabaseRecord>();
        private int _editingEdge = -1;
        private string _mobilePage = "3D"; private readonly ProjectHistory _history = new ProjectHistory(100);
        private readonly Dictionary<VisualElement, StyleList<FilterFunction>> _accountBackgroundFilters = new Dictionary<VisualElement, StyleList<FilterFunction>>();
        private int _sliderBindingFrame = -1;
        private readonly List<Toggle> _cornerChoices = new List<Toggle>();
        private readonly List<Slider> _lengthSliders = new List<Slider>();
        private readonly Dictionary<FloatField, string> _lengthFields = new Dictionary<FloatField, string>();
        private readonly List<FloatField> _radiatorFields = new List<FloatField>();
        private readonly List<FloatField> _tsFields = new List<FloatField>();
        private bool _animationEnabled = true;
        /// <summary>
        /// Starts as NaN, and NaN compares false against every number, so tests for "no frequency
        /// chosen" must use double.IsNaN.
        /// </summary>
        private double _selectedFrequencyHz = double.NaN;

        /// <summary>
        /// Known sizes are "Normal", "Maximum", "Full Screen" and "Viewport Only". For example,
        /// "Full Screen" leaves viewport-only off but turns on both large-3d and max-3d.
        /// </summary>
        public void SetViewportSize(string size)
        {
            // Runs before the tooltip is chosen, because the tooltip reads ViewportOnly, which
            // SetViewportOnly has just updated through the class list.
            SetViewportOnly(size == "Viewport Only");
            _appRoot.EnableInClassList("large-3d", size != "Normal");
            _appRoot.EnableInClassList("max-3d", size == "Maximum" || size == "Full Screen" || size == "Viewport Only");
            if (_viewportSizeButton != null)
                _viewportSizeButton.tooltip = ViewportOnly ? "Return to normal viewport (Escape)" :
                    _appRoot.ClassListContains("max-3d") ? "Show only the viewport fullscreen (Escape returns to normal)":
                    "Expand viewport; click again for viewport-only fullscreen";
            // The refit is deferred to a later scheduler tick instead of being called at once, so
            // it runs after the class-list changes above.
            if (_viewport != null) _viewportImage.schedule.Execute(() => _viewport.FitView());
        }
        private void BindBracePosition()
        {
            // InvalidateSliderRanges comes first so the range written here is not treated as
            // already prepared.
            if (_bracePosition == null) return;
            InvalidateSliderRanges();
            // The brace selector is one-based, so 1 maps to index 0, and values of 0 or below are
            // clamped to index 0 too.
            float percent = 100f * DesignLayout.BracePosition(_project.Enclosure, Mathf.Max(0,_selectedBrace.value - 1));
            _sliderModelValues[_bracePosition] = percent;
            // The default 5–95 % range grows only when the real position lies outside it. A brace
            // at 2 % gives a range of 2–95, so the stored value is never clipped.
            _bracePosition.lowValue = Mathf.Min(5f, percent); _bracePosition.highValue = Mathf.Max(95f, percent);
            // Writing without notify keeps this refresh from firing the slider's change callback
            // and recording a spurious edit.
            _bracePosition.SetValueWithoutNotify(percent);
        }
        private void SelectViewportMode(ViewportInteractionMode mode)
        {
            if (_viewport != null) _viewport.SetMode(mode);
            // Only the orbit button carries a highlight; every other mode clears it.
            SetActiveTool(_orbitButton, mode == ViewportInteractionMode.Orbit);
        }
        private void ToggleAnimation()
        {
            // The flag flips even when no viewport exists yet, so the stored state still toggles.
            _animationEnabled = !_animationEnabled;
            if (_viewport != null) _viewport.SetAnimationEnabled(_animationEnabled);
        }
        private static void SetActiveTool(Button button, bool active)
        {
            if (button == null) return;
            if (active) button.AddToClassList("active-tool"); else button.RemoveFromClassList("active-tool");
        }
        private TextField TextInput(string label, Action<string> setter)
        {
            // isDelayed makes the callback fire on commit (Enter or focus loss) rather than on
            // every keystroke. The caller must add the returned field to a parent.
            TextField field = new TextField(label){isDelayed=true}; field.RegisterValueChangedCallback(evt=>Change(()=>setter(evt.newValue)));
            return field;
        }
        private void AppearanceSlider(VisualElement parent,string label,float min,float max,Func<float> get,Action<float> set)
        {
            Slider slider=new Slider(label,min,max){showInputField=true}; slider.AddToClassList("value-slider");
            slider.SetValueWithoutNotify(get()); parent.Add(slider);
            slider.RegisterValueChangedCallback(evt=>Change(()=>set(evt.newValue)));
            // Re-reads the model every 200 ms so changes made elsewhere show up. Setting without
            // notify stops that refresh from feeding back into Change.
            slider.schedule.Execute(()=>slider.SetValueWithoutNotify(get())).Every(200);
        }
        private Slider SliderInput(string label,float minimum,float maximum,Action<float> setter)
        {
            Slider slider=new Slider(label,minimum,maximum){showInputField=true}; slider.AddToClassList("value-slider");
            // A label ending in " · cm" marks a length slider. Its label and original bounds go
            // into userData, and the slider is tracked in _lengthSliders.
            bool length=label.EndsWith(" · cm");
            if(length){slider.userData=Tuple.Create(label,minimum,maximum);_lengthSliders.Add(slider);}
            RegisterConstrainedSlider(slider,minimum,maximum,length,setter); return slider;
        }
        private FloatField FloatInput(VisualElement parent,string label,Func<float> getter,Action<float> setter)
        {
            // The getter is kept in userData so later code can refresh the field from the model.
            FloatField field=new FloatField(label){isDelayed=true,userData=getter}; bool length=label.EndsWith(" · cm");
            if(length) _lengthFields.Add(field,label);
            // For length fields the entered value is divided by LengthScale at edit time. With a
            // LengthScale of 2, an entry of 50 reaches the setter as 25; other fields pass through
            // unchanged.
            field.RegisterValueChangedCallback(evt=>Change(()=>setter(evt.newValue/(length?LengthScale:1f)))); parent.Add(field); return field;
        }
        private IntegerField IntegerInput(VisualElement parent, string label, Action<int> setter)
        {
            IntegerField field = new IntegerField(label) { isDelayed = true }; field.RegisterValueChangedCallback(evt => Change(() => setter(evt.newValue))); parent.Add(field); return field;
        }
        private Toggle ToggleInput(VisualElement parent, string label, Action<bool> setter)
        {
            // Enclosure visibility is refreshed inside the same Change action, right after the
            // setter runs.
            Toggle toggle = new Toggle(label); toggle.RegisterValueChangedCallback(evt => Change(() => { setter(evt.newValue); UpdateEnclosureVisibility(); })); parent.Add(toggle); return toggle;
        }
        /// <summary>
        /// Only the value label is returned, so callers can update the number later while the
        /// caption stays fixed.
        /// </summary>
        private static Label VolumeChip(VisualElement parent, string caption, string value)
        {
            VisualElement chip = new VisualElement(); chip.AddToClassList("volume-chip"); Label captionLabel = new Label(caption); captionLabel.AddToClassList("metric-caption");
            Label valueLabel = new Label(value); valueLabel.AddToClassList("volume-value"); chip.Add(captionLabel); chip.Add(valueLabel); parent.Add(chip); return valueLabel;
        }
        private static Label SectionTitle(string text) { Label label = new Label(text); label.AddToClassList("section-title"); return label; }
        private static Button ActionButton(string text, Action action, string className)
        {
            Button button = new Button(action) { text = text }; button.AddToClassList(className); return button;
        }
        private static Label MetricCard(VisualElement parent, string caption, string value)
        {
            VisualElement card = new VisualElement(); card.AddToClassList("metric-card"); Label captionLabel = new Label(caption); captionLabel.AddToClassList("metric-caption");
            Label valueLabel = new Label(value); valueLabel.AddToClassList("metric-value"); card.Add(captionLabel); card.Add(valueLabel); parent.Add(card); return valueLabel;
        }
        /// <summary>
        /// The primary flag only adds the analysis-primary class for styling; structure and return
        /// value are the same either way.
        /// </summary>
        private static Label AnalysisValue(VisualElement parent, string caption, string value, bool primary = false)
        {
            VisualElement item = new VisualElement(); item.AddToClassList("analysis-value");
            if (primary) item.AddToClassList("analysis-primary");
            Label captionLabel = new Label(caption); captionLabel.AddToClassList("analysis-caption");
            Label valueLabel = new Label(value); valueLabel.AddToClassList("analysis-number");
            item.Add(captionLabel); item.Add(valueLabel); parent.Add(item); return valueLabel;
        }
        private CurvePlotElement GraphCard(VisualElement parent,string title,string detail)
        {
            VisualElement card=new VisualElement();card.AddToClassList("graph-card");
            VisualElement header=new VisualElement();header.AddToClassList("graph-header");
            Label titleLabel=new Label(title);titleLabel.AddToClassList("graph-title");header.Add(titleLabel);
            Label detailLabel=new Label(detail);detailLabel.AddToClassList("graph-detail");header.Add(detailLabel);
            CurvePlotElement curve=new CurvePlotElement();
            // Every graph card forwards frequency picks to the one shared OnFrequencySelected
            // handler.
            curve.FrequencySelected += OnFrequencySelected;
            card.Add(header);card.Add(curve);parent.Add(card);return curve;
        }
        /// <summary>
        /// Magnitude of the complex impedance, √(re² + im²). For example, 3 Ω real and 4 Ω
        /// imaginary give 5 Ω.
        /// </summary>
        private static double ImpedanceMagnitude(ResultPointDto point) => Math.Sqrt(point.ImpedanceRealOhm*point.ImpedanceRealOhm+point.ImpedanceImaginaryOhm*point.ImpedanceImaginaryOhm);
        /// <summary>
        /// Only a null _accountUrl falls back to the default service base; an empty string is used
        /// as it is.
        /// </summary>
        private string UpgradeWebsiteUrl => (_accountUrl ?? "https://api.account-service.example") + "/account/index.html";
        private void ShowUpgradeOptions()
        {
            // Any dialog already shown is removed first, so repeated calls never stack dialogs.
            _upgradeDialog?.RemoveFromHierarchy();
            _upgradeDialog = new VisualElement { name = "studio-upgrade-dialog" };
            _upgradeDialog.AddToClassList("studio-login");
            _upgradeDialog.Add(new Label("Upgrade your ZennoRo studio" ) { name = "upgrade-title" });
            _upgradeDialog.Add(new Label("Choose your licence. Register and purchase securely on our website.") { style = { whiteSpace = WhiteSpace.Normal } });
            // Both plan buttons open the same account page; the choice of plan happens on that
            // site.
            Button basic = ActionButton("BASIC  ↗", () => Application.OpenURL(UpgradeWebsiteUrl), "upgrade-plan"); basic.name = "upgrade-basic";
            _upgradeDialog.Add(basic);
            _upgradeDialog.Add(new Label("Ported designs · Multiple drivers · Cabinet construction"));
            Button pro = ActionButton("PRO  ↗", () => Application.OpenURL(UpgradeWebsiteUrl), "upgrade-plan"); pro.name = "upgrade-pro";
            _upgradeDialog.Add(pro);
            _upgradeDialog.Add(new Label("All Basic features · Advanced geometry · DSP · Manufacturing tools"));
            // The lambda reads the _upgradeDialog field at click time, so it closes whichever
            // dialog is current at that moment.
            _upgradeDialog.Add(ActionButton("Continue designing", () => _upgradeDialog.RemoveFromHierarchy(), "quiet-button"));
            _appRoot.Add(_upgradeDialog);
        }
        /// <summary>
        /// The viewport-only state has no separate flag; it is derived from the root's class list.
        /// </summary>
        public bool ViewportOnly => _appRoot.ClassListContains("viewport-only");
        private void AddViewportQualityControls(VisualElement tools)
        {
            var aa = new DropdownField(EnclosureViewport3D.AaChoices.ToList(), EnclosureViewport3D.SavedAa) { name = "viewport-aa", tooltip = "Anti-aliasing: smooth model edges. Multisampling includes FXAA." };
            var af = new DropdownField(EnclosureViewport3D.AfChoices.ToList(), EnclosureViewport3D.SavedAf) { name = "viewport-af", tooltip = "Anisotropic filtering: sharper textures at oblique viewing angles." };
            aa.AddToClassList("viewport-quality"); af.AddToClassList("viewport-quality");
            // Both callbacks pass both dropdown indexes, so changing one setting resends the
            // other's current choice unchanged.
            aa.RegisterValueChangedCallback(e => _viewport?.SetViewportQuality(aa.index, af.index, true));
            af.RegisterValueChangedCallback(e => _viewport?.SetViewportQuality(aa.index, af.index, true));
            tools.Add(aa); tools.Add(af);
        }
        /// <summary>
        /// Desktop cycles Normal → Full Screen → Viewport Only → Normal. On mobile, any max-3d
        /// state goes straight back to Normal, skipping viewport-only. Any state without max-3d
        /// moves to Full Screen.
        /// </summary>
        public void CycleViewportSize() => SetViewportSize(ViewportOnly ? "Normal" : _appRoot.ClassListContains("max-3d") ?
    (MobileExperience.Enabled ? "Normal" : "Viewport Only") : "Full Screen");
        private void SetViewportOnly(bool enabled)
        {
            // Returning early on no change means the home slot and window size are captured only
            // on a real transition. A second entry would otherwise overwrite them with the
            // fullscreen values.
            if (enabled == ViewportOnly) return;
            if (enabled)
            {
                // Parent and sibling index are saved so leaving viewport-only reinserts the card
                // at the same position.
                _fullscreenCard = _viewportImage.parent; _viewportHome = _fullscreenCard.parent; _viewportHomeIndex = _viewportHome.IndexOf(_fullscreenCard);
                // The windowed size and mode are saved before the switch to a fullscreen window,
                // so they can be restored on exit.
                _windowWidth = Screen.width; _windowHeight = Screen.height; _windowMode = Screen.fullScreenMode;
                _fullscreenCard.RemoveFromHierarchy(); _appRoot.Add(_fullscreenCard);
                // The header is raised above the viewport image while the card fills the root, and
                // sent back on exit.
                _fullscreenCard.Q(className: "viewport-header").BringToFront();
                if (!MobileExperience.Enabled) Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, FullScreenMode.FullScreenWindow);
            }
            else
            {
                _fullscreenCard.RemoveFromHierarchy(); _viewportHome.Insert(_viewportHomeIndex, _fullscreenCard);
                _fullscreenCard.Q(className: "viewport-header").SendToBack();
                if (!MobileExperience.Enabled) Screen.SetResolution(_windowWidth, _windowHeight, _windowMode);
            }
            _appRoot.EnableInClassList("viewport-only", enabled);
            // Keyboard focus goes to the viewport image in both directions.
            _viewportImage.Focus();
        }

        /// <summary>
        /// A missing column or a row too short for that column yields an empty string instead of
        /// throwing.
        /// </summary>
        private static string CsvValue(string key,IReadOnlyDictionary<string,int> header,IReadOnlyList<string> values) {int column;return header.TryGetValue(key,out column)&&column<values.Count?values[column]:"";}
        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same under any locale. An empty or
        /// unparsable cell returns 0, which cannot be told apart from a real zero.
        /// </summary>
        private static float CsvNumber(string key,IReadOnlyDictionary<string,int> header,IReadOnlyList<string> values) {float v;return float.TryParse(CsvValue(key,header,values),NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:0;}
        /// <summary>
        /// Each of these three helpers throws InvalidOperationException with the given text when
        /// the condition is false.
        /// </summary>
        internal static void Check(bool ok,string message) {if(!ok) throw new InvalidOperationException(message);}
        internal static void Verify(bool ok,string reason) {if(!ok) throw new InvalidOperationException(reason);}
        internal static void Ensure(bool ok,string reason) {if(!ok) throw new InvalidOperationException(reason);}
        private Color32[] CaptureViewport(string name,string directory)
        {
            // The viewport is rendered explicitly first, so the texture holds the current frame
            // before it is read back.
            _viewport.RenderForVerification();
            RenderTexture previous=RenderTexture.active,viewTexture=_viewport.ViewTexture;
            // RGB24 drops alpha, so the returned pixels carry no transparency from the render.
            Texture2D result=new Texture2D(viewTexture.width,viewTexture.height,TextureFormat.RGB24,false);
            // The PNG is written as name.png into directory, which must already exist. The pixels
            // returned are the same ones that were saved.
            try{RenderTexture.active=viewTexture;result.ReadPixels(new Rect(0,0,viewTexture.width,viewTexture.height),0,0);result.Apply();File.WriteAllBytes(Path.Combine(directory,name+".png"),result.EncodeToPNG());return result.GetPixels32();}
            finally{RenderTexture.active=previous;Destroy(result);}
        }

        /// <summary>
        /// Plain public fields are the form Unity's serializer reads and writes.
        /// </summary>
        [Serializable] private sealed class AccountConfig
        {
            /// <summary>
            /// When the source gives no value, the defaults are the "live" environment and protocol
            /// 1.
            /// </summary>
            public string serviceUrl = ""; public string licenceEnvironment = "live"; public int licenceProtocol = 1; public string offlinePublicKey = "";
        }

        [Serializable] private sealed class SandboxReply
        { public string environment; public string edition; public int majorVersion; public bool liveLicenceActivated; }
        [Serializable] private sealed class LoginBody
        {
            public string email; public string password; public string releaseId; public string deviceId;
        }
        [Serializable] private sealed class AccountMessage
        {
            public string message;
        }
        [Serializable] private sealed class AccountReply
        {
            /// <summary>
            /// Token, email and edition default to empty strings; the other string fields stay null
            /// when absent.
            /// </summary>
            public string token = ""; public string email = ""; public string edition = ""; public int leaseSeconds;
            public int licenceProtocol; public string environment; public string releaseId; public string ownedEdition;
            public bool updateRequired; public string latestEligibleRelease; public string offlineLicence;
        }
    }
}
