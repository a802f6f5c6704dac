/*
 * Builds the demo's UI Toolkit interface on a runtime panel and gates its controls by account
 * edition. Start lays out the header and workspace, hooks the 3D viewport's selection, drag and
 * rejection callbacks into the project, runs the setup passes and a first calculation, then hands
 * over to the account layer. InitializeAccounts checks the bundled account config and moves every
 * existing child of the root into one licensed container under an account bar. It then polls
 * TickAccount every second. UpdateAccountAccess turns the shared sign-in state (token and lease,
 * offline proof, Free choice, edition) into enabled states, status text and choice lists.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Sent as releaseId with the vault login and passed to the offline licence; StudioVersion
        /// aliases it, so both always read the same value.
        /// </summary>
        public const string LicensedReleaseId = "1.17.0";
        public const string StudioVersion = LicensedReleaseId;

        /// <summary>
        /// Stays null unless the configured service URL passes every check in InitializeAccounts;
        /// while null, no offline licence is created and no vault login is attempted.
        /// </summary>
        private string _accountUrl;
        private string _accountToken;
        private string _accountEmail;
        private WindowsOfflineLicence _offlineLicence;
        /// <summary>
        /// Rebuilt on each UpdateAccountAccess call, and set only while there is no valid online
        /// session and the offline licence yields a proof.
        /// </summary>
        private OfflineLicenceProof _offlineProof;
        /// <summary>
        /// Only takes effect while SignedIn; EffectiveEdition reports Free otherwise, whatever this
        /// holds.
        /// </summary>
        private ZennoRoEdition _edition = ZennoRoEdition.Free;
        /// <summary>
        /// Compared with Time.realtimeSinceStartupAsDouble, so it is seconds since application
        /// start, not wall-clock time.
        /// </summary>
        private double _leaseUntil;
        private double _nextAccountRefresh;
        /// <summary>
        /// Set once in InitializeAccounts; until then the driver and port limits stay at 8,
        /// geometry editing is allowed and UpdateAccountAccess returns at once.
        /// </summary>
        private bool _licensingReady;
        /// <summary>
        /// Checked by both TickAccount and the Refresh licence button so that only one session
        /// request runs at a time.
        /// </summary>
        private bool _accountBusy;
        private bool _freeSelected;
        /// <summary>
        /// When true, the offline licence and the stored-credential login are skipped and the
        /// status line gains a SANDBOX prefix.
        /// </summary>
        private bool _sandboxAccounts;
        /// <summary>
        /// True only for licenceProtocol 2; any other value makes InitializeAccounts reject the
        /// config.
        /// </summary>
        private bool _versionedAccounts;
        private int _accountGeneration;
        private VisualElement _licensedWorkspace;
        private VisualElement _accountDialog;
        private Label _accountStatus;
        private Label _loginMessage;
        private TextField _loginEmail;
        private TextField _loginPassword;
        private Button _signInButton;
        private Button _registerButton;
        /// <summary>
        /// Hold the vault credentials while the automatic login request is in flight.
        /// </summary>
        private string _pendingLoginEmail;
        private string _pendingLoginPassword;
        private VisualElement _autoToolbar;
        private FloatField _autoPower;
        private VisualElement _autoDisplacementSection;
        private FloatField _autoDisplacement;
        private Label _autoDisplacementNotice;
        private Button _autoCalculate;
        private Button _autoCancel;
        private Button _autoApply;
        private Button[] _autoGoals;
        private Label _autoRating;
        private Label _autoMessage;
        private Label _autoSummary;
        private Foldout _autoProposalFold;
        private AutoDesignSpec _autoSpec;
        private AutoDesignProposal _autoProposal;
        private Task<AutoDesignProposal> _autoTask;
        private CancellationTokenSource _autoCancellation;
        private string _autoSnapshot;
        private string _autoObservedProject;
        private int _autoProgress;
        private bool _autoDestroyed;
        private VisualElement _braceEditor;
        private Label _braceName;
        private Label _braceFeedback;
        private DropdownField _braceTypeChoice;
        private DropdownField _braceBackingChoice;
        private VisualElement _rodControls;
        private FloatField _rodDiameter;
        private FloatField _rodY;
        private FloatField _braceReliefClearance;
        private bool _bindingBrace;
        private Button _addHorizontalOpenBrace;
        private Button _addVerticalOpenBrace;
        private Button _addTransverseOpenBrace;
        private Label _comparisonSummary;
        private Toggle _comparisonDrive;
        private SimulationResultDto _comparisonResult;
        private VisualElement _customInputs;
        private VisualElement _prefabInputs;
        private VisualElement _prefabPorts;
        private Button _customTab;
        private Button _prefabTab;
        private DropdownField _prefabPosition;
        private DropdownField _prefabMountFace;
        private Slider _prefabTune;
        private FloatField _prefabTuneNumber;
        private FloatField _prefabDisplacement;
        private Label _prefabReference;
        private Label _conceptStatus;
        private CurvePlotElement _portPlot;
        private VisualElement _portUpgradeOverlay;
        private bool? _portGraphUnlocked;
        private Label _analysisSummary;
        private Label _portGuidance;
        private DropdownField _interfaceScale;
        private DropdownField _dspPreset;
        private Toggle _dspBypass;
        private const string InterfaceScaleKey = "ZennoRo.InterfaceScale";
        private Slider _sliderRangeOwner;
        private int _sliderRangeRevision;
        private bool _changingSlider;
        private bool _sliderDragActive;
        private DropdownField _driverMountFace;
        private Toggle _invertedDriver;
        private DropdownField _databaseManufacturer;
        private DropdownField _databaseDriver;
        private Label _databaseMessage;
        private DriverDatabaseRecord _databaseSelection;
        private IntegerField _importCoils;
        private DropdownField _importConnection;
        private FloatField _importFrame;
        private FloatField _importCutout;
        private FloatField _importDepth;
        private FloatField _importDisplacement;
        private VisualElement _importDetails;
        private Toggle _databaseIncludeIncomplete;
        private Toggle _importKnownDisplacement;
        private TextField _importDisplacementSource;
        private VisualElement _databaseControls;
        private VisualElement _edgeEditor;
        private Label _edgeName;
        private Label _edgeLimit;
        private Slider _edgeSlider;
        private DropdownField _cabinetRadiusSelector;
        private string _radiusBaffleFace;
        private bool _bindingEdge;
        private IVisualElementScheduledItem _edgePending;
        private float _edgeRequested;
        private Button _explodeButton;
        private VisualElement _mobileFiles;
        private VisualElement _mobileNav;
        private ScrollView _mobileAnalysis;
        private Label _mobileMessage;
        private TextField _mobileName;
        private VisualElement _mobileLibrary;
        private int _mobileWidth;
        private int _mobileHeight;
        private RenderTexture _mobileCapture;
        private DropdownField _newBraceType;
        private DropdownField _newBraceOrientation;
        private FloatField _newBraceAnchor;
        private FloatField[] _newRodPosition;
        private Label _newBraceStatus;
        private Button _placeNewBrace;
        private SubwooferProjectFile _braceCandidate;
        private string _braceCandidateSnapshot;
        private bool _bindingNewBrace;
        private bool _previousInspection;
        private VisualElement _projectPicker;
        private Button _undoProject;
        private Button _redoProject;
        private Label _saveState;
        private bool _restoringHistory;
        private string _activeProjectPath;
        private string _projectSaveError;
        private float _nextRecovery;
        private VisualElement _switchPrompt;
        private string _recoveryOverride;
        private ScrollView _sheetOverview;
        private VisualElement _accountOverlay;
        private Label _sourcePower;
        private FloatField _powerPerWoofer;
        private VisualElement _studioRail;
        private Label _studioEditionBadge;
        private Button _studioDesign;
        private Button _studioAnalyse;
        private bool _changePending;
        private float _changeDue;
        private string _changeSnapshot;
        private EnclosureInputData _changeGeometry;
        private ScrollView _modelDrawer;
        private Foldout _selectionFold;
        private VisualElement _manufacturing;
        private VisualElement _helpPopup;
        private Label _viewportNotice;
        private Label _designGuide;
        private IVisualElementScheduledItem _noticeTimer;
        private bool _revealModelSelection;
        private SimulationResultDto _result;
        private PanelSettings _panelSettings;
        private bool _initialized;
        private bool _binding;
        private Toggle _hideTop;
        private Toggle _corners;
        private Label _cornerSummary;
        private IntegerField _portCount;
        private IntegerField _selectedBrace;
        private Toggle _doubleBaffle;
        private Toggle _decorativeBaffle;
        private Toggle _dualOpposed;
        private FloatField _decorativeThickness;
        private FloatField _decorativeHole;
        private Toggle _slotRounded;
        private Toggle _feet;
        private DropdownField _finish;
        private DropdownField _units;
        private DropdownField _mountFace;
        private DropdownField _footModel;
        private PlacementRules.DragSession _dragSession;
        private DropdownField _slotLayout;
        private Toggle _horizontalSlot;
        private VisualElement _appRoot;
        private Slider _flareRadius;
        private Slider _bracePosition;
        private Slider _cornerSize;
        private Slider _outerRadius;
        private Slider _slotInnerRadius;
        private Slider _slotMouthA;
        private Slider _slotMouthB;
        private TextField _projectName;
        private DropdownField _driverPreset;
        private TextField _filePath;
        private TextField _manufacturer;
        private TextField _model;
        private DropdownField _enclosureKind;
        private Slider _width;
        private Slider _height;
        private Slider _depth;
        private Slider _wallThickness;
        private Slider _tuning;
        private DropdownField _portShape;
        private Slider _portDiameter;
        private Slider _slotWidth;
        private Slider _slotHeight;
        private IntegerField _portFoldCount;
        private Slider _portClearance;
        private Slider _braceOpenArea;
        private DropdownField _highPassSlope;
        private DropdownField _lowPassSlope;
        private Slider _voltage;
        private Slider _sourceResistance;
        private VisualElement _tuningControls;
        private VisualElement _circularPortControls;
        private VisualElement _slotPortControls;
        private VisualElement _radiatorControls;
        private VisualElement _sealedControls;
        private Label _grossVolume;
        private Label _netVolume;
        private Label _portLength;
        private Label _portPath;
        private IntegerField _radiatorCount;
        private IntegerField _coilCount;
        private DropdownField _coilConnection;
        private IntegerField _seriesDrivers;
        private IntegerField _parallelBranches;
        private Label _status;
        private Label _projectPath;
        private Label _maxSpl;
        private Label _maxImpedance;
        private Label _maxExcursion;
        private Label _maxSecondary;
        private Label _diagnosticBadge;
        private VisualElement _diagnosticList;
        private VisualElement _cutList;
        private CurvePlotElement _splPlot;
        private CurvePlotElement _impedancePlot;
        private CurvePlotElement _excursionPlot;
        private Label _analysisFrequency;
        private Label _analysisSpl;
        private Label _analysisPhase;
        private Label _analysisImpedance;
        private Label _analysisExcursion;
        private Label _analysisSecondary;
        private Label _analysisDelay;
        private Image _viewportImage;
        private Label _viewportMetrics;
        private EnclosureViewport3D _viewport;
        private Toggle _highPassEnabled;
        private Slider _highPassFrequency;
        private Toggle _lowPassEnabled;
        private Slider _lowPassFrequency;
        private Toggle _peqEnabled;
        private Slider _peqFrequency;
        private Slider _peqQ;
        private Slider _peqGain;
        private Button _orbitButton;
        private Button _viewportSizeButton;
        private string _lastRecalculationError;
        private VisualElement _upgradeDialog;
        private VisualElement _viewportHome;
        private VisualElement _fullscreenCard;
        private int _viewportHomeIndex;
        private int _windowWidth;
        private int _windowHeight;
        private FullScreenMode _windowMode;
        /// <summary>
        /// Needs both a token and an unexpired lease: with a lease up to 3600 s, the check fails at
        /// 3601 s even though the token is still held.
        /// </summary>
        private bool OnlineSignedIn =>
            !string.IsNullOrEmpty(_accountToken) && Time.realtimeSinceStartupAsDouble < _leaseUntil;
        /// <summary>
        /// An unexpired online session or an offline proof counts as signed in; the two are never
        /// required together.
        /// </summary>
        private bool SignedIn => OnlineSignedIn || _offlineProof != null;
        private bool HasFreeAccess => SignedIn || _freeSelected;
        private ZennoRoEdition EffectiveEdition => SignedIn ? _edition : ZennoRoEdition.Free;
        /// <summary>
        /// After licensing is ready, only Pro gets 8 drivers and every other edition gets 2; before
        /// that the limit is 8.
        /// </summary>
        private int MaximumDriverCount =>
            _licensingReady && EffectiveEdition != ZennoRoEdition.Pro ? 2 : 8;
        /// <summary>
        /// Before licensing is ready or for Pro the limit is 8; Basic with an aero port gets 3;
        /// Basic with any other shape, and all of Free, get 2.
        /// </summary>
        private int MaximumPortCount =>
            !_licensingReady || EffectiveEdition == ZennoRoEdition.Pro ? 8 :
            EffectiveEdition == ZennoRoEdition.Basic && _project.Enclosure.PortShape == "aero" ? 3 : 2;

        /// <summary>
        /// Builds the interface on its panel: header and workspace, the 3D view with its callbacks,
        /// the studio passes, the first calculation, then the project workflow and the accounts.
        /// On mobile the desktop passes return at once and the mobile layout comes after the
        /// accounts, so its page navigation stays outside the licensed workspace.
        /// </summary>
        private void Start()
        {
            // Built at runtime and scaled against a 1440x900 reference, so on a 2880x1800 screen
            // the interface draws at twice its size.
            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            _panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _panelSettings.referenceResolution = new Vector2Int(1440, 900);
            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = _panelSettings;
            _appRoot = document.rootVisualElement;
            _appRoot.style.flexGrow = 1;

            var header = new VisualElement();
            header.AddToClassList("header");
            header.Add(new Image { name = "zennoro-logo" });
            // isDelayed commits the name on Enter or loss of focus, so Change runs once per edit
            // instead of once per keystroke.
            _projectName = new TextField("Project") { value = _project.ProjectName, isDelayed = true };
            _projectName.RegisterValueChangedCallback(evt => Change(() => _project.ProjectName = evt.newValue));
            header.Add(_projectName);
            var actions = new VisualElement();
            actions.AddToClassList("header-actions");
            actions.Add(ActionButton("New", ResetProject, "quiet-button"));
            actions.Add(ActionButton("Open", LoadProject, "quiet-button"));
            actions.Add(ActionButton("Save", SaveProject, "quiet-button"));
            actions.Add(ActionButton("Export CSV", ExportResults, "quiet-button"));
            // The insights ScrollView is looked up when the button is clicked, so it only has to
            // exist by then, not while the header is built.
            actions.Add(ActionButton("Cut List", () => _appRoot.Q<ScrollView>(null, "insights-panel").ScrollTo(_cutList), "quiet-button"));
            actions.Add(ActionButton("Editions", ShowUpgradeOptions, "quiet-button"));
            header.Add(actions);
            _appRoot.Add(header);
            var workspace = new VisualElement();
            workspace.AddToClassList("workspace");
            workspace.Add(BuildInputPanel());
            workspace.Add(BuildResultsPanel());
            workspace.Add(BuildInsightsPanel());
            _appRoot.Add(workspace);

            _viewport = new GameObject("Enclosure viewport").AddComponent<EnclosureViewport3D>();
            // The callback's bool picks the target: true stores the index as the selected driver,
            // false as the selected port; the mount-face control is then rebound to match.
            _viewport.Initialize(_viewportImage, OnPlacementChanged, (driver, index) =>
            {
                if (driver) _project.SelectedDriver = index; else _project.SelectedPort = index;
                BindMountFace();
            });
            _viewport.BraceSelected = SelectEditableBrace;
            _viewport.EdgeSelected = SelectEditableEdge;
            _viewport.PlacementRejected = NotifyViewport;
            // A drag writes into the project as it goes; its release ends the session and
            // recalculates, which records the undo step.
            _viewport.PlacementFinished = () => { _dragSession = null; Recalculate(false); };

            // These passes operate on the controls built above, and BindFromProject fills those
            // controls from the project before the first Recalculate reads them.
            ConfigureZennoRo();
            ConfigureStudioInterface();
            InitializeConceptInterface();
            InitializeAutoDesignToolbar();
            BindFromProject();
            Recalculate(false);
            InitializeProjectWorkflow();
            // Accounts come after all desktop passes because InitializeAccounts moves every child
            // the root has so far into the licensed workspace; the background added afterwards
            // stays outside it.
            InitializeAccounts();
            ConfigureStudioAccountBar();
            if (MobileExperience.Enabled) InitializeMobile();
            ShowStartupBrand();
            gameObject.AddComponent<DeepGridBackground>().Initialize(_appRoot);
            // Set last, after every pass and the first calculation have run.
            _initialized = true;
        }

        private void InitializeAccounts()
        {
            // A missing asset falls back to a default AccountConfig, which must still pass the
            // same environment, protocol and URL checks.
            var config = Resources.Load<TextAsset>("ZennoRoAccount");
            try
            {
                var values = config == null
                    ? new AccountConfig()
                    : JsonUtility.FromJson<AccountConfig>(config.text);
                var candidate = values.serviceUrl;
                _versionedAccounts = values.licenceProtocol == 2;
                // Anything other than the live environment with protocol 2 throws; the empty catch
                // swallows it, leaving _accountUrl and the offline licence unset while the account
                // bar is still built.
                if (values.licenceEnvironment != "live" || !_versionedAccounts)
                    throw new System.InvalidOperationException("Release builds require versioned live accounts.");
                // The URL must be absolute and carry no user info, query or fragment. It must use
                // https, or http to a loopback host in a debug build only. && binds tighter than
                // ||, so the debug clause forms one alternative on its own.
                if (System.Uri.TryCreate(candidate, System.UriKind.Absolute, out var uri) &&
                    string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) &&
                    string.IsNullOrEmpty(uri.Fragment) &&
                    (uri.Scheme == "https" || Debug.isDebugBuild && uri.Scheme == "http" && uri.IsLoopback))
                {
                    // Trailing slashes are trimmed so that request paths beginning with a slash
                    // join without a doubled separator.
                    _accountUrl = candidate.TrimEnd('/');
                    if (!_sandboxAccounts)
                        _offlineLicence = new WindowsOfflineLicence(
                            _accountUrl, values.offlinePublicKey, LicensedReleaseId);
                }
            }
            catch { }

            // The original interface is the licensed workspace; keep it intact beneath
            // the account menu rather than changing its controls or layout.
            _licensedWorkspace = new VisualElement { style = { flexGrow = 1 } };
            // The children are snapshotted with ToArray first, because Add reparents each child
            // and would change the collection being enumerated.
            foreach (var child in _appRoot.Children().ToArray())
                _licensedWorkspace.Add(child);
            _appRoot.Add(_licensedWorkspace);
            // Lifting the header back out puts it above the workspace, so disabling the workspace
            // does not disable the header's actions.
            var header = _licensedWorkspace.Q(null, "header");
            if (header != null) _appRoot.Insert(0, header);

            var accountBar = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap }
            };
            _accountStatus = new Label("Sign in to use ZennoRo");
            accountBar.Add(_accountStatus);
            accountBar.Add(ActionButton("Account", ShowAccountDialog, "quiet-button"));
            // Ignored while a request is running or when there is no token.
            accountBar.Add(ActionButton("Refresh licence", () => { if (!_accountBusy && _accountToken != null) StartCoroutine(AccountRequest("/v1/session", null)); }, "quiet-button"));
            // These two actions sit on the account bar outside the workspace, so they stay usable
            // when the workspace is disabled for a project above the user's edition, as the status
            // text suggests.
            accountBar.Add(ActionButton("Save project copy", () => { if (!RequireEdition(ZennoRoEdition.Free)) return;
                ShowProjectPicker(true); }, "quiet-button"));
            accountBar.Add(ActionButton("New sealed project", () =>
            {
                if (!RequireEdition(ZennoRoEdition.Free)) return;
                RequestProjectSwitch(ResetProjectNow);
            }, "quiet-button"));
            accountBar.Add(ActionButton("Sign out", SignOut, "quiet-button"));
            // Inserted at index 0 after the header, so the final order is account bar, header,
            // workspace.
            _appRoot.Insert(0, accountBar);

            // Must be set before the callbacks and UpdateAccountAccess below, which both depend on
            // it.
            _licensingReady = true;
            // Evaluated on every viewport edit attempt, so an edition or project change takes
            // effect without re-registering.
            _viewport.CanEditGeometry = () =>
                !_licensingReady ||
                (HasFreeAccess && EditionPolicy.Allows(EffectiveEdition, EditionPolicy.Required(_project)));
            // Radius editing needs a real sign-in at Pro level; a Free choice alone never allows
            // it.
            _viewport.CanEditRadii = () => SignedIn && EffectiveEdition == ZennoRoEdition.Pro;
            // In the editor and debug builds Free access starts granted.
            _freeSelected = true;
            UpdateAccountAccess();
            // Outside the editor and debug builds an explicit Free choice is required before editing.
            if (!Application.isEditor && !Debug.isDebugBuild)
            {
                // Release builds withdraw the Free access and open the account dialog after 5.4
                // seconds if the user has not signed in by then.
                _freeSelected = false;
                UpdateAccountAccess();
                _appRoot.schedule.Execute(() => { if (!SignedIn) ShowAccountDialog(); })
                    .StartingIn(5400);
            }
            // The one-second tick keeps gating current as online leases and offline proofs expire.
            _appRoot.schedule.Execute(TickAccount).Every(1000);

            // Stored credentials trigger an automatic login, but only when a service URL was
            // accepted and sandbox accounts are off.
            if (_accountUrl != null && !_sandboxAccounts &&
                WindowsAccountVault.Load(_accountUrl, out var email, out var password))
            {
                _pendingLoginEmail = email;
                _pendingLoginPassword = password;
                StartCoroutine(AccountRequest("/v1/login", JsonUtility.ToJson(new LoginBody
                {
                    email = email,
                    password = password,
                    releaseId = LicensedReleaseId
                })));
            }
        }

        /// <summary>
        /// Recomputes access on each tick, then starts a session refresh once _nextAccountRefresh
        /// has passed, provided a token exists and no request is running.
        /// </summary>
        private void TickAccount()
        {
            UpdateAccountAccess();
            if (_accountToken != null && !_accountBusy && Time.realtimeSinceStartupAsDouble >= _nextAccountRefresh)
                StartCoroutine(AccountRequest("/v1/session", null));
        }

        /// <summary>
        /// Turns the current sign-in state into the workspace's enabled state, the status line and
        /// edition-dependent choices; safe to call repeatedly and a no-op before licensing is
        /// ready.
        /// </summary>
        private void UpdateAccountAccess()
        {
            if (!_licensingReady) return;
            // Clearing the proof first stops an expired offline licence from counting; an offline
            // licence is only consulted when no online session is valid, so online always takes
            // priority.
            _offlineProof = null;
            if (!OnlineSignedIn && _offlineLicence != null &&
                _offlineLicence.TryGet(out var proof))
            {
                _offlineProof = proof;
                // Enum.Parse throws for a name that is not a ZennoRoEdition member.
                _edition = (ZennoRoEdition)System.Enum.Parse(typeof(ZennoRoEdition), proof.Edition);
                // The offline proof supplies both edition and email, replacing any values left
                // from an earlier online session.
                _accountEmail = proof.Email;
            }
            UpdateProConstructionAccess();
            var required = EditionPolicy.Required(_project);
            // For example, a signed-in Basic user opening a project that requires Pro gets a
            // disabled workspace and a save state of "View only · Requires Pro".
            _licensedWorkspace.SetEnabled(HasFreeAccess && EditionPolicy.Allows(EffectiveEdition, required));
            if (HasFreeAccess && !EditionPolicy.Allows(EffectiveEdition, required) && _saveState != null)
                _saveState.text = "View only · Requires " + required;
            // Signed out, the text depends on the Free choice; signed in, it shows email and
            // edition, then a requirement warning, the offline expiry or "Verified", then the
            // licence notice.
            _accountStatus.text = !SignedIn
                ? _freeSelected
                    ? "FREE · No account required" + (required == ZennoRoEdition.Free ? ""
                        : " · This project requires " + required + ". Save a copy or start a new sealed project.")
                    : "Choose Free, or sign in for Basic / Pro · Your project is retained"
                : (_sandboxAccounts ? "SANDBOX · " : "") + _accountEmail + " · " + _edition.ToString().ToUpperInvariant() +
                  (!EditionPolicy.Allows(_edition, required)
                        ? " · This project requires " + required + ". Save a copy or start a new sealed project."
                        : !OnlineSignedIn
                            ? " · Offline until " + System.DateTimeOffset.FromUnixTimeSeconds(_offlineProof.Expires).ToLocalTime().ToString("g")
                            : " · Verified") +
                  _accountLicenceNotice;
            UpdateStudioEditionBadge();
            UpdateProAccountButton();
            UpdatePortGraphAccess();
            // A downgrade below Pro closes any open edge editor, because radius editing is
            // Pro-only.
            if (EffectiveEdition != ZennoRoEdition.Pro && _viewport.SelectedEdgeId >= 0)
                CloseEdgeEditor();
            // Foldouts are matched by their title text, so renaming a section changes which gate
            // applies to it; ToList snapshots the query first.
            foreach (var folder in _licensedWorkspace.Query<Foldout>().ToList())
            {
                if ((folder.text ?? "").Contains("· BASIC"))
                    folder.SetEnabled(SignedIn && EffectiveEdition >= ZennoRoEdition.Basic);
                if (folder.text == "Ports & Tuning")
                    folder.SetEnabled(HasFreeAccess);
                if ((folder.text ?? "").Contains("DSP filters") || folder.text == "Driver Appearance - PRO" || folder.text == "Cabinet Radii - PRO")
                    folder.SetEnabled(SignedIn && EffectiveEdition == ZennoRoEdition.Pro);
            }
            // Free gets a shorter finish and port-shape list; the passive radiator enclosure is
            // only offered from Pro upward.
            bool free = EffectiveEdition == ZennoRoEdition.Free;
            _finish.choices = new List<string>(free ? new[] { "MDF", "Oak", "Plywood" } :
                new[] { "MDF", "Oak", "Honey Oak", "Smoked Oak", "Black Oak", "Walnut", "Plywood", "Piano Gloss Black" });
            _enclosureKind.choices = new List<string>(EffectiveEdition >= ZennoRoEdition.Pro ?
                new[] { "Bass-reflex", "Sealed", "Passive radiator" } : new[] { "Bass-reflex", "Sealed" });
            // The current kind is mapped back to its label without firing the change callback, so
            // refreshing the choice list never edits the project.
            _enclosureKind.SetValueWithoutNotify(_project.Enclosure.Kind == "sealed" ? "Sealed" :
                _project.Enclosure.Kind == "passive-radiator" ? "Passive radiator" : "Bass-reflex");
            _portShape.choices = new List<string>(free ? new[] { "Slot port", "Round" } :
                new[] { "Slot port", "Round", "Aero port" });
            // Free is limited to four faces; other editions get every face for a shared slot,
            // otherwise the port faces.
            _mountFace.choices = new List<string>(free ? new[] { "Front", "Right", "Left", "Top" } :
                _project.Enclosure.UsesSharedSlot ? MountFrame.Faces : MountFrame.PortFaces);
            // Mount-face choice needs access and no dual-side slot, and under Free it is only
            // available for a circular port.
            _mountFace.SetEnabled(HasFreeAccess && !_project.Enclosure.UsesDualSideSlot && (!free || _project.Enclosure.PortShape == "circular"));
            UpdateEditionRanking();
        }
    }
}
