/*
 * Renders a parametric subwoofer cabinet off-screen and shows the result in a UI Toolkit Image.
 * Initialize must run first: it creates the render texture, camera, materials and studio lights,
 * and registers the pointer, wheel, resize and key callbacks. UpdateProject then takes one of two
 * paths. If the same project object arrives with an unchanged geometry key, it only refreshes the
 * feet, finish and inspection panels. Otherwise it tears down the previous design and rebuilds the
 * cabinet, openings, braces, corner inserts, feet and floor. Every mesh made through MeshObject is
 * recorded in _meshes so the next rebuild can release it, and FitView frames the camera around the
 * enclosure's outer box.
 */
using System;
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Real-time 3D view of the enclosure, generated from the project's cabinet model.
    /// </summary>
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        /// <summary>
        /// Must be called before UpdateProject or FitView, which rely on the camera and materials
        /// created here; the placed and selected callbacks are only stored here.
        /// </summary>
        public void Initialize(Image image, Action<float, float, bool> placed, Action<bool, int> selected = null)
        {
            _image = image;
            _placed = placed;
            _selected = selected;
            // The render target is a fixed 1200×700 half-float colour buffer with a 24-bit depth
            // buffer; mobile builds use 2× MSAA instead of 4×.
            var descriptor = new RenderTextureDescriptor(1200, 700, RenderTextureFormat.ARGBHalf, 24)
            {
                msaaSamples = MobileExperience.Enabled ? 2 : 4, useMipMap = false, autoGenerateMips = false
            };
            _texture = new RenderTexture(descriptor) { name = "Enclosure design" };
            _texture.Create();
            var camera = new GameObject("Design camera");
            camera.transform.SetParent(transform, false);
            _camera = camera.AddComponent<Camera>();
            _camera.targetTexture = _texture; _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.037f, 0.055f, 0.080f);
            _camera.fieldOfView = 37f;
            _camera.nearClipPlane = 0.01f; _camera.farClipPlane = 30f;
            // StretchToFill scales the fixed-size texture to whatever size the Image has, without
            // preserving aspect.
            _image.image = _texture; _image.scaleMode = ScaleMode.StretchToFill;
            // Each Material call loads the URPStudio shader and records the material in
            // _materials; the _Finish values 1, 2 and 3 are passed to that shader to choose wood,
            // carbon and paper surfaces.
            _wood = Material(new Color(0.42f, 0.30f, 0.18f));
            _edge = Material(new Color(0.45f, 0.33f, 0.20f));
            _wood.SetFloat("_Finish", 1f);
            _edge.SetFloat("_Finish", 1f);
            _metal = Material(new Color(0.17f, 0.20f, 0.24f));
            _rubber = Material(new Color(0.045f, 0.05f, 0.06f));
            _cone = Material(new Color(0.055f, 0.06f, 0.065f)); _cone.SetFloat("_Metallic", 0.65f); _cone.SetFloat("_Smoothness", 0.45f);
            _magnet = Material(new Color(0.25f, 0.28f, 0.32f));
            _highlightMaterial = Material(new Color(0.16f, 0.78f, 1f));
            _carbon = Material(new Color(0.12f, 0.14f, 0.16f));
            _carbon.SetFloat("_Finish", 2f);
            _carbon.SetFloat("_Smoothness", 0.42f);
            _paper = Material(new Color(0.105f, 0.11f, 0.12f));
            _paper.SetFloat("_Finish", 3f);
            _floor = Material(new Color(0.018f, 0.022f, 0.03f));
            _metal.SetFloat("_Metallic", 0.6f);
            _metal.SetFloat("_Smoothness", 0.35f);

            // These are global RenderSettings and QualitySettings, so they affect every camera in
            // the application, not just this viewport.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.38f, 0.40f, 0.46f);
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
            QualitySettings.shadowDistance = 5f;
            // Mobile overrides the VeryHigh shadow resolution set just above, so this must stay
            // after it.
            if (MobileExperience.Enabled)
            {
                QualitySettings.shadowResolution = ShadowResolution.Medium;
            }
            // Only the key light passes shadow = true, which makes it the one spot light; the fill
            // and rim become shadowless directional lights.
            StudioLight("Warm key", new Vector3(36, -55, 0), new Color(1f, .96f, .9f), 1.22f, true);
            StudioLight("Cool fill", new Vector3(22, 60, 0), new Color(.8f, .88f, 1f), .32f, false);
            StudioLight("Rim", new Vector3(48, 155, 0), new Color(.88f, .94f, 1f), .95f, false);

            InitializeStudio();
            _image.RegisterCallback<PointerDownEvent>(Down);
            _image.RegisterCallback<PointerMoveEvent>(Move);
            _image.RegisterCallback<PointerUpEvent>(Up);
            _image.RegisterCallback<WheelEvent>(Wheel);
            // A cancelled pointer clears any drag state so a lost capture cannot leave the view
            // orbiting or panning.
            _image.RegisterCallback<PointerCancelEvent>(_ => CancelPointers());
            _image.RegisterCallback<GeometryChangedEvent>(Resize);
            _image.focusable = true;
            // Pressing F reframes the cabinet; StopPropagation keeps the key from reaching other
            // UI handlers.
            _image.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.F) { FitView(); e.StopPropagation(); } });
        }

        /// <summary>
        /// With shadow set, the light becomes a spot with 2.4× intensity, so the key's 1.22 becomes
        /// about 2.93; otherwise it is a directional light whose position is irrelevant.
        /// </summary>
        void StudioLight(string name, Vector3 rotation, Color color, float intensity, bool shadow)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.rotation = Quaternion.Euler(rotation);
            var light = go.AddComponent<Light>();
            light.type = shadow ? LightType.Spot : LightType.Directional;
            light.color = color;
            light.intensity = shadow ? intensity * 2.4f : intensity;
            if (shadow)
            {
                // Position is computed after the rotation so forward already points along the
                // light: the spot sits 2.5 units behind a point 0.45 above the origin, aimed at
                // it.
                go.transform.localPosition = new Vector3(0, .45f, 0) - go.transform.forward * 2.5f;
                light.range = 7f; light.spotAngle = 65f; light.innerSpotAngle = 35f;
            }
            light.shadows = shadow ? LightShadows.Soft : LightShadows.None;
            light.shadowStrength = 0.8f;
            light.shadowBias = 0.005f;
            light.shadowNormalBias = 0.01f;
        }

        /// <summary>
        /// Throws if the shader resource cannot be loaded, which aborts Initialize at its first
        /// material; _filterDirty marks that the material set changed.
        /// </summary>
        Material Material(Color color)
        {
            var shader = Resources.Load<Shader>("URPStudio");
            if (shader == null) throw new InvalidOperationException("Missing design shader");
            var material = new Material(shader) { color = color, enableInstancing = true };
            _materials.Add(material);
            _filterDirty = true;
            return material;
        }
        public void SetMode(ViewportInteractionMode mode) { _mode = mode; }
        /// <summary>
        /// Turning animation off resets moving parts to zero displacement rather than freezing them
        /// mid-stroke.
        /// </summary>
        public void SetAnimationEnabled(bool value) { _playing = value; if (!value) ApplyMotion(0); }
        /// <summary>
        /// Clearing the response point likewise returns the motion to rest.
        /// </summary>
        public void SetResponsePoint(ResultPointDto point) { _point = point; if (point == null) ApplyMotion(0); }
        public void SetTopHidden(bool hidden)
        {
            _inspectionOpen = hidden;
            ApplyInspectionPanelMode();
        }

        /// <summary>
        /// In exploded view every panel and the exploded end faces are shown. When inspection is
        /// open, one panel is removed: the back if any driver sits on the top face, otherwise the
        /// lid. The front panel is never hidden.
        /// </summary>
        void ApplyInspectionPanelMode()
        {
            if (_project == null) return;
            if (_design != null)
                foreach (var face in _design.GetComponentsInChildren<MeshFilter>(true))
                    if (face.name == "Exploded panel end faces")
                        face.gameObject.SetActive(Exploded);
            // Any single top-face driver placement is enough to keep the lid, since hiding it
            // would remove the driver's mounting surface.
            bool topSurfaceTransducer = Array.Exists(
                _project.DriverPlacements, p => p.Face == "Top");
            if (Exploded)
            {
                if (_lid != null) _lid.SetActive(true);
                if (_backPanel != null) _backPanel.SetActive(true);
                if (_frontPanel != null) _frontPanel.SetActive(true);
                return;
            }
            if (_lid != null) _lid.SetActive(!_inspectionOpen || topSurfaceTransducer);
            if (_frontPanel != null) _frontPanel.SetActive(true);
            if (_backPanel != null) _backPanel.SetActive(!_inspectionOpen || !topSurfaceTransducer);
        }
        public void SetView(float yaw, float pitch) { _yaw = yaw; _pitch = pitch; UpdateCamera(); }
        public void PanWorld(Vector3 delta) { _cameraTarget += delta; UpdateCamera(); }
        public Vector3 CameraTarget => _cameraTarget;
        /// <summary>
        /// Height in centimetres ÷ 200 gives half the height in metres; for a 50 cm cabinet on 0.02
        /// m feet the centre is at local y = 0.27, then converted to world space.
        /// </summary>
        public Vector3 CabinetCenter => transform.TransformPoint(new Vector3(0,
            _project == null ? 0f : _project.Enclosure.ExternalHeightCentimeter / 200f + _project.Enclosure.FootHeightMeter, 0));
        /// <summary>
        /// These accessors assume a design with Floor and Bottom children exists; they throw
        /// otherwise.
        /// </summary>
        public float FloorHeightForTest => _design.transform.Find("Floor").GetComponent<Renderer>().bounds.max.y;
        public float BottomHeightForTest => _design.transform.Find("Bottom").GetComponent<Renderer>().bounds.min.y;
        public void ResetCamera() { _cameraTarget = Vector3.zero; _yaw = -32f; _pitch = 16f; FitView(); }
        /// <summary>
        /// Does nothing until a project is loaded. The target is raised by half of (top flank −
        /// foot height), so the framed box runs from the floor to the top of any driver on the top
        /// face.
        /// </summary>
        public void FitView()
        {
            if (_project == null) return;
            _cameraTarget = CabinetCenter;
            var e = _project.Enclosure;
            float topFlank = 0f;
            // An inverted top driver protrudes by its mounting depth plus flange plus 4 mm; an
            // upright one is given a fixed 30 mm.
            foreach (var placement in _project.DriverPlacements)
                if (placement.Face == "Top")
                    topFlank = Mathf.Max(topFlank, placement.Inverted
                        ? _project.Driver.VisualMountingDepthCentimeter / 100f + _project.Driver.FlangeHeightMillimeter / 1000f + 0.004f : 0.030f);
            float foot = e.FootHeightMeter;
            _cameraTarget += Vector3.up * (topFlank - foot) / 2f;
            // The inverse camera rotation turns each corner offset into camera space, where z is
            // depth along the view axis.
            var rotation = Quaternion.Inverse(Quaternion.Euler(_pitch, _yaw, 0));
            float tan = Mathf.Tan(_camera.fieldOfView * Mathf.Deg2Rad / 2f), required = 0.2f;
            // For each of the 8 box corners, distance d must satisfy |y| ≤ tan·(d + z) vertically
            // and |x| ≤ tan·aspect·(d + z) horizontally. Solving for d gives |y|/tan − z, and the
            // largest value over all corners wins, with a floor of 0.2.
            foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
            {
                // Half extents: width/2, half of height plus top flank plus foot, and depth/2 plus
                // 25 mm for parts standing off the faces.
                var local = rotation * new Vector3(sx * e.ExternalWidthCentimeter / 200f,
                    sy * (e.ExternalHeightCentimeter / 100f + topFlank + foot) / 2f,
                    sz * (e.ExternalDepthCentimeter / 200f + 0.025f));
                required = Mathf.Max(required, Mathf.Abs(local.y) / tan - local.z,
                    Mathf.Abs(local.x) / (tan * Mathf.Max(.1f, _camera.aspect)) - local.z);
            }
            // A 3.5% margin keeps the outermost corner off the frame edge; exploded mode lifts the
            // target and backs off by four gaps to fit the separated panels.
            _distance = required * 1.035f;
            if (Exploded) { _cameraTarget += Vector3.up * ExplodedGap; _distance += ExplodedGap * 4; }
            UpdateCamera();
        }

        /// <summary>
        /// Copies the enclosure and resets feet and finish fields to fixed values, so changing only
        /// those does not force a rebuild; the fast path in UpdateProject handles them through
        /// RefreshFeet and ApplyCabinetFinish.
        /// </summary>
        string GeometryKey(SubwooferProjectFile project)
        {
            var key = project.Enclosure.Copy();
            key.Feet = false; key.FootModel = "Isolation feet";
            key.Finish = "MDF";
            key.FinishHue = key.FinishTint = 0; key.FinishBrightness = 1f;
            var model = new SubwooferProjectFile
            {
                Enclosure = key, Driver = project.Driver, Wiring = project.Wiring,
                DriverPlacements = project.DriverPlacements, PortPlacements = project.PortPlacements
            };
            // Selection index and driver flag are part of the key because the selection outline is
            // baked into the rebuilt meshes.
            return JsonUtility.ToJson(model) + "|" + _selectionIndex + "|" + _selectionDriver;
        }
        /// <summary>
        /// The old feet meshes are removed from _meshes before release so a later full rebuild does
        /// not release them a second time; the root is deactivated first so it disappears
        /// immediately.
        /// </summary>
        void RefreshFeet()
        {
            if (_feetRoot != null)
            {
                foreach (var filter in _feetRoot.GetComponentsInChildren<MeshFilter>())
                {
                    _meshes.Remove(filter.sharedMesh);
                    Release(filter.sharedMesh);
                }
                _feetRoot.gameObject.SetActive(false);
                Release(_feetRoot.gameObject);
            }
            _feetRoot = new GameObject("Cabinet feet").transform;
            _feetRoot.SetParent(_design.transform, false);
            var e = _project.Enclosure;
            float h = e.ExternalHeightCentimeter / 100f;
            if (e.Feet) CreateFeet(e.ExternalWidthCentimeter / 100f, h, e.ExternalDepthCentimeter / 100f);
            // The design origin sits at the cabinet centre and the floor is moved by the opposite
            // offset, keeping the floor at parent y = 0: h = 0.5, foot 0.02 gives design y 0.27
            // and floor local y −0.27.
            _design.transform.localPosition = new Vector3(0f, h / 2f + e.FootHeightMeter, 0f);
            var floor = _design.transform.Find("Floor");
            if (floor != null) floor.localPosition = new Vector3(0f, -h / 2f - e.FootHeightMeter, 0f);
        }

        /// <summary>
        /// Only a different object reference clears the selection; mutating the loaded project in
        /// place keeps it.
        /// </summary>
        public void UpdateProject(SubwooferProjectFile project)
        {
            // A selection clears when a different project is loaded.
            if (!ReferenceEquals(_project, project)) _selectionIndex = -1;
            project.PrepareLayout();
            string key = GeometryKey(project);
            // Fast path: same project object, a built design and an identical geometry key, so no
            // meshes are rebuilt.
            if (ReferenceEquals(_project, project) && _design != null && key == _geometryKey)
            {
                _inspectionOpen = project.HideTopPanel;
                RefreshFeet(); ApplyCabinetFinish(project.Enclosure.Finish); ApplyInspectionPanelMode(); UpdateCamera(); return;
            }
            // Reassert the new key only after every fallible mesh piece has been built. A manufacturability exception must
            // not leave the viewport claiming that a failed design is current.
            _geometryKey = null;
            // GeometryBuildCount counts full rebuilds only.
            GeometryBuildCount++;
            // The camera is centred and fitted only for the first project loaded; later rebuilds
            // keep the user's view.
            bool fit = _project == null;
            _project = project; project.PrepareLayout();
            _inspectionOpen = project.HideTopPanel;
            if (fit) _cameraTarget = CabinetCenter;
            // The whole previous design and every tracked mesh are released, and the motion list
            // is cleared because its entries refer to parts of the old design.
            if (_design != null) { _design.SetActive(false); Release(_design); }
            foreach (var old in _meshes) Release(old); _meshes.Clear();
            _motion.Clear();
            _design = new GameObject("Parametric cabinet"); _design.transform.SetParent(transform, false);
            var e = project.Enclosure;
            // All enclosure dimensions arrive in centimetres and are converted to metres here.
            float w = e.ExternalWidthCentimeter / 100f, h = e.ExternalHeightCentimeter / 100f, depth = e.ExternalDepthCentimeter / 100f;
            float th = e.WallThicknessCentimeter / 100f, front = e.FrontThicknessCentimeter / 100f, internalDepth = e.InternalDepthCentimeter / 100f;
            _design.transform.localPosition = new Vector3(0f, h / 2f + e.FootHeightMeter, 0f);
            ApplyCabinetFinish(e.Finish);
            // The floor shader receives the cabinet's half width and half depth.
            _floor.SetVector("_CabinetFootprint", new Vector4(w / 2f, depth / 2f, 0, 0));
            var openings = DesignLayout.Openings(project);
            _visibleOpenings = openings;
            _initialDirections.Clear();
            BuildEdgeShell(openings);
            VisibleDriverCount = 0;
            VisiblePortCount = 0;
            // Each opening gets a parent placed and oriented by its mount frame. A driver is built
            // inside an assembly that is flipped 180° about X when inverted. On passive-radiator
            // enclosures a non-driver opening becomes a passive woofer with a fixed 0.07 depth.
            // Anything else is counted as a port.
            foreach (var opening in openings)
            {
                var parent = new GameObject(opening.Name); parent.transform.SetParent(_design.transform, false);
                var frame = MountFrame.ForOpening(e, opening);
                parent.transform.localPosition = Vector(frame.Point(opening.X, opening.Y, opening.MountZ));
                parent.transform.localRotation = Rotation(frame);
                if (opening.Driver)
                {
                    var driverAssembly = new GameObject("Driver assembly").transform;
                    driverAssembly.SetParent(parent.transform, false);
                    if (opening.Inverted) driverAssembly.localRotation = Quaternion.Euler(180, 0, 0);
                    Woofer(driverAssembly, (float)opening.Width / 2f, (float)opening.Depth, false, opening.Inverted);
                    VisibleDriverCount++;
                }
                else if (e.Kind == "passive-radiator")
                    Woofer(parent.transform, (float)opening.Width / 2f, 0.07f, true, false);
                else
                {
                    VisiblePortCount++;
                    var view = e.PortView(opening.Face, opening.Depth);
                    if (!string.IsNullOrEmpty(opening.SlotBranch))
                        view = SharedSlotGeometry.BranchView(view, opening.SlotBranch);
                    // Port shape precedence: a shared slot wins over a per-opening rectangular
                    // slot, which wins over a round tube.
                    if (e.UsesSharedSlot)
                        SharedSlot(parent.transform, view);
                    else if (opening.Rectangular)
                        Slot(parent.transform, (float)opening.Width, (float)opening.Height, th, view);
                    else
                    {
                        Tube(parent.transform, view, opening.X, opening.Y);
                        // The round-port direction index is stored under the opening's name.
                        _initialDirections[opening.Name] = RoundPortPath.DirectionIndex(view, opening.X, opening.Y);
                    }
                }
                // The outline is drawn only on the opening whose driver flag and index both match
                // the selection. A round opening gets a thin ring 1–2.5 mm outside its radius. A
                // rectangular one gets four bars 2 mm outside the opening plus wall thickness:
                // width 0.1, th 0.018 gives ox = 0.07.
                if (opening.Driver == _selectionDriver && opening.Index == _selectionIndex)
                {
                    if (!opening.Rectangular) Lathe("Selection outline", new[] { new Vector2((float)opening.Width / 2f + .001f, -.008f), new Vector2((float)opening.Width / 2f + .0025f, -.008f) }, _highlightMaterial, parent.transform);
                    else
                    {
                        float ox = (float)opening.Width / 2f + th + 0.002f, oy = (float)opening.Height / 2f + th + 0.002f;
                        foreach (int sign in new[] { -1, 1 })
                        {
                            Box("Selection outline", new Vector3(sign * ox, 0, -.008f), new Vector3(.0015f, 2 * oy, .001f), _highlightMaterial, parent.transform);
                            Box("Selection outline", new Vector3(0, sign * oy, -.008f), new Vector3(2 * ox, .0015f, .001f), _highlightMaterial, parent.transform);
                        }
                    }
                }
            }
            // A brace is either a solid brace or a window brace. The window brace sits behind the
            // front baffle at its layout fraction of the internal depth.
            for (int i = 0; i < e.BraceCount; i++)
            {
                if (BraceGeometry.Enabled(e)) CreateSolidBrace(i);
                else
                {
                    float axial = -depth / 2f + front + DesignLayout.BracePosition(e, i) * internalDepth, braceW = w - 2f * th, braceH = h - 2f * th;
                    // The square root makes the window's area equal the open-area percentage: 49%
                    // gives root 0.7, so each side is 15% of the brace width.
                    float root = Mathf.Sqrt(e.BraceOpenAreaPercent / 100f), sideWidth = braceW * (1f - root) / 2f, railHeight = braceH * (1f - root) / 2f;
                    CreateBrace(i, axial, braceW, braceH, th, sideWidth, railHeight, e);
                }
            }
            if (e.CornerInserts)
            {
                // Each bit of the mask enables one corner; the port length only matters for
                // bass-reflex enclosures.
                int mask = CornerLayout.ActiveMask(e, e.Kind == "bass-reflex" ? e.CalculatePortPhysicalLengthMeter() : 0f);
                for (int i = 0; i < 4; i++)
                {
                    if ((mask & (1 << i)) == 0) continue;
                    // Even i is the left side and i ≥ 2 is the rear. Front corners start at the
                    // inner face of the front baffle, rear ones at the inner face of the back
                    // wall.
                    int sx = i % 2 == 0 ? -1 : 1, sz = i >= 2 ? 1 : -1;
                    Corner(sx * (w / 2f - th), sz < 0 ? -depth / 2f + front : depth / 2f - th, e.InternalHeightCentimeter / 100f, e.CornerSizeCentimeter / 100f, sx, sz);
                }
            }
            // The old feet were children of the released design, so the reference is dropped here
            // to stop RefreshFeet from releasing them again.
            _feetRoot = null;
            RefreshFeet();
            // A 60×60 quad at y = 0 with upward normals, wound so its top face renders.
            var floorMesh = new Mesh { name = "Studio floor plane", vertices = new[] {
                new Vector3(-30, 0, -30), new Vector3(-30, 0, 30), new Vector3(30, 0, 30), new Vector3(30, 0, -30) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
                normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up } };
            floorMesh.RecalculateBounds();
            MeshObject("Floor", floorMesh, _floor, _design.transform).transform.localPosition = new Vector3(0, -h / 2f - e.FootHeightMeter, 0);
            ApplyInspectionPanelMode();
            BuildEdgeHandles();
            RegisterExplodedParts();
            ApplyInspectionPanelMode();
            if (fit) FitView(); else UpdateCamera();
            // After a throw, _geometryKey stays null, so the next UpdateProject takes the full
            // rebuild path even for the same project.
            _geometryKey = key;
        }

        /// <summary>
        /// A side panel whose top rear edge is cut back.
        /// thickness   — panel thickness (X)
        /// height      — face height (Y-range)
        /// depth       — face depth (Z)
        /// frontThickness — depth removed at the front (Z)
        /// rearInset   — Z removed at the top rear edge
        /// </summary>
        void SideWedgePanel(string name, float x, float thickness, float height, float depth, float frontThickness, float rearInset)
        {
            // The eight corners form a box whose two top rear vertices are pulled forward by
            // rearInset. Depth 0.4, front 0.02 and inset 0.05 give zFront −0.18, zRear 0.2 and
            // zRearLid 0.15.
            float t = thickness / 2f;
            float xL = x - t, xR = x + t;
            float yB = -height / 2f, yT = height / 2f;
            float zFront = -depth / 2f + frontThickness;
            float zRear = depth / 2f, zRearLid = depth / 2f - rearInset;
            var v = new[] { new Vector3(xL, yB, zFront), new Vector3(xR, yB, zFront), new Vector3(xL, yT, zFront), new Vector3(xR, yT, zFront), new Vector3(xL, yB, zRear), new Vector3(xR, yB, zRear), new Vector3(xL, yT, zRearLid), new Vector3(xR, yT, zRearLid) };
            var verts = new List<Vector3>(); var tris = new List<int>();
            AddQuad(verts, tris, v[0], v[2], v[3], v[1]); AddQuad(verts, tris, v[4], v[5], v[7], v[6]);
            AddQuad(verts, tris, v[0], v[1], v[5], v[4]); AddQuad(verts, tris, v[2], v[6], v[7], v[3]);
            AddQuad(verts, tris, v[0], v[4], v[6], v[2]); AddQuad(verts, tris, v[1], v[3], v[7], v[5]);
            // Normals are recomputed from the six quads.
            var mesh = new Mesh { name = "Sloped cabinet side" }; mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            MeshObject(name, mesh, _wood, _design.transform);
        }

        /// <summary>
        /// Builds a four-part window brace unless a shared front slot's channels pass through this
        /// brace's plane; in that case the brace is split around them.
        /// </summary>
        void CreateBrace(int index, float z, float width, float height, float thickness, float sideWidth, float railHeight, EnclosureInputData e)
        {
            var intervals = new List<double[]>();
            if (e.UsesSharedSlot && e.SlotMountFace == "Front")
            {
                try
                {
                    float length = e.CalculatePortPhysicalLengthMeter();
                    // z is cabinet-centred, so half the external depth is added to measure it from
                    // the front face.
                    intervals = SharedSlotGeometry.ChannelIntervalsAtZ(e.PortView("Front", length), length, z + e.ExternalDepthCentimeter / 200f);
                }
                catch (InvalidOperationException)
                {
                    // If the slot geometry cannot be computed, the brace falls back to the plain
                    // window.
                    intervals.Clear();
                }
            }
            if (intervals.Count == 0)
            {
                Box("Brace " + index + " left", new Vector3(-width / 2f + sideWidth / 2f, 0, z), new Vector3(sideWidth, height, thickness), _edge);
                Box("Brace " + index + " right", new Vector3(width / 2f - sideWidth / 2f, 0, z), new Vector3(sideWidth, height, thickness), _edge);
                Box("Brace " + index + " lower", new Vector3(0, -height / 2f + railHeight / 2f, z), new Vector3(width - 2f * sideWidth, railHeight, thickness), _edge);
                Box("Brace " + index + " upper", new Vector3(0, height / 2f - railHeight / 2f, z), new Vector3(width - 2f * sideWidth, railHeight, thickness), _edge);
                return;
            }
            // The breakpoints are the outer edges, the inner edges of the side stiles and every
            // clamped channel edge; after sorting, each gap between neighbours is one candidate
            // piece.
            var breaks = new List<float> { -width / 2f, -width / 2f + sideWidth, width / 2f - sideWidth, width / 2f };
            foreach (double[] interval in intervals)
            {
                breaks.Add(Mathf.Clamp((float)interval[0], -width / 2f, width / 2f));
                breaks.Add(Mathf.Clamp((float)interval[1], -width / 2f, width / 2f));
            }
            breaks.Sort();
            int sideIndex = 0;
            for (int i = 0; i < breaks.Count - 1; i++)
            {
                float x0 = breaks[i], x1 = breaks[i + 1];
                // Slivers under 0.2 mm are skipped, and so is any piece whose centre lies inside a
                // channel.
                if (x1 - x0 < 0.0002f) continue;
                float center = (x0 + x1) / 2f;
                bool slot = false;
                foreach (double[] interval in intervals) if (center > interval[0] && center < interval[1]) { slot = true; break; }
                if (slot) continue;
                // Pieces in the side columns are full height; pieces in the middle get only the
                // lower and upper rails, leaving the window open.
                if (!(center > -width / 2f + sideWidth && center < width / 2f - sideWidth))
                    Box("Brace " + index + " side " + (sideIndex++), new Vector3(center, 0, z), new Vector3(x1 - x0, height, thickness), _edge);
                else
                {
                    Box("Brace " + index + " lower " + sideIndex, new Vector3(center, -height / 2f + railHeight / 2f, z), new Vector3(x1 - x0, railHeight, thickness), _edge);
                    Box("Brace " + index + " upper " + (sideIndex++), new Vector3(center, height / 2f - railHeight / 2f, z), new Vector3(x1 - x0, railHeight, thickness), _edge);
                }
            }
        }

        /// <summary>
        /// Boxes have 2 mm rounded edges and default to the design root as parent.
        /// </summary>
        GameObject Box(string name, Vector3 pos, Vector3 size, Material material, Transform parent = null)
        {
            var go = MeshObject(name, VisualRoundBox.Create(size, 0.002f), material, parent ?? _design.transform);
            go.transform.localPosition = pos; return go;
        }
        GameObject Panel(string name, Vector3 pos, Vector3 size, Material material)
        {
            // A zero or negative chamfer falls back to the rounded box.
            if (_project.Enclosure.ChamferMillimeter <= 0) return Box(name, pos, size, material);
            return MeshObject(name, CabinetChamfer.Box(pos, size, _project.Enclosure), material, _design.transform);
        }
        /// <summary>
        /// Every mesh is recorded in _meshes so the next full rebuild releases it.
        /// </summary>
        GameObject MeshObject(string name, Mesh mesh, Material material, Transform parent)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            _meshes.Add(mesh); return go;
        }

        /// <summary>
        /// Profile x is the radius and y the axial z. Each profile point becomes a ring of segments
        /// + 1 vertices, the last duplicating the first at the seam. A 2-point profile at 128
        /// segments gives 258 vertices and 256 triangles.
        /// </summary>
        Mesh Revolve(Vector2[] profile, int segments = 128, bool analytic = false)
        {
            var v = new Vector3[profile.Length * (segments + 1)];
            var t = new List<int>();
            for (int i = 0; i < profile.Length; i++) for (int j = 0; j <= segments; j++)
            {
                float a = Mathf.PI * 2f * j / segments;
                v[i * (segments + 1) + j] = new Vector3(profile[i].x * Mathf.Cos(a), profile[i].x * Mathf.Sin(a), profile[i].y);
                // Quads are emitted between ring i − 1 and ring i, so the first ring and the seam
                // column start no triangles.
                if (i == 0 || j == segments) continue;
                int k = (i - 1) * (segments + 1) + j, l = i * (segments + 1) + j;
                t.Add(k); t.Add(l); t.Add(k + 1); t.Add(k + 1); t.Add(l); t.Add(l + 1);
            }
            var m = new Mesh { name = "Revolved surface", vertices = v, triangles = t.ToArray() };
            if (analytic)
            {
                var normals = new Vector3[v.Length];
                for (int i = 0; i < profile.Length; i++)
                {
                    // The tangent is a central difference, one-sided at the two ends, rotated 90°
                    // into the radial and axial normal components.
                    var tangent = profile[Mathf.Min(i + 1, profile.Length - 1)] - profile[Mathf.Max(0, i - 1)];
                    float nr = -tangent.y, nz = tangent.x;  // outward normal for counter-clockwise revolution about +Z
                    for (int j = 0; j <= segments; j++)
                    {
                        float a = Mathf.PI * 2f * j / segments;
                        normals[i * (segments + 1) + j] = new Vector3(nr * Mathf.Cos(a), nr * Mathf.Sin(a), nz).normalized;
                    }
                }
                m.normals = normals;
            }
            else m.RecalculateNormals();
            m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// Lathe uses the default 128 segments with recomputed normals.
        /// </summary>
        GameObject Lathe(string name, Vector2[] points, Material mat, Transform parent) => MeshObject(name, Revolve(points), mat, parent);
    }
}
