/*
 * Sets up the enclosure viewport's studio look and render quality. Initialization configures the
 * camera, URP post-processing, trilight ambient lighting and a procedurally baked HDR cubemap of
 * softboxes that serves as the reflection source. It then tunes shared materials and optionally
 * applies a JSON studio profile. Cabinet finish names map to colours, smoothness values and wood
 * texture sets on the _wood and _edge materials, and RefreshAppearance re-runs that mapping.
 * Antialiasing and anisotropy menu indices become MSAA sample counts and filtering limits, saved
 * in PlayerPrefs except during -verify runs. Face polygons near rounded edges are split along
 * axis-aligned planes, then fan-triangulated into EmitTriangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        /// <summary>
        /// The FXAA default is set before SetViewportQuality, which may replace it and reallocate
        /// _texture. Passing persist false keeps startup from rewriting saved preferences. The
        /// studio profile is applied last, so it can override the finish values set above. The
        /// camera is disabled, so it does not render automatically each frame.
        /// </summary>
        void InitializeStudio()
        {
            _camera.allowHDR = true; _camera.allowMSAA = true;
            _camera.backgroundColor = new Color(.018f,.029f,.04f); _camera.fieldOfView = 24; _camera.enabled = false;
            var extra = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(_camera);
            extra.renderPostProcessing = true; extra.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing;
            SetViewportQuality(SavedAa, SavedAf, false);
            // A global Volume with a runtime-created profile applies tonemapping, grading and
            // vignette wherever the camera is. Add(false) creates each component, and its
            // parameters are then overridden explicitly.
            var volume = gameObject.AddComponent<UnityEngine.Rendering.Volume>(); volume.isGlobal = true; volume.profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
            volume.profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(false).mode.Override(UnityEngine.Rendering.Universal.TonemappingMode.ACES);
            var grading = volume.profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(false); grading.contrast.Override(9); grading.saturation.Override(-3); grading.postExposure.Override(.12f);
            var vignette = volume.profile.Add<UnityEngine.Rendering.Universal.Vignette>(false); vignette.intensity.Override(.12f); vignette.smoothness.Override(.7f);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.23f,.28f,.36f); RenderSettings.ambientEquatorColor = new Color(.075f,.08f,.1f); RenderSettings.ambientGroundColor = new Color(.025f,.027f,.033f);
            // The probe combines a flat ambient term with two directional terms: a warm one from
            // above and behind on the negative x side, and a weaker cool one from the positive x
            // side.
            var probe = new UnityEngine.Rendering.SphericalHarmonicsL2(); probe.AddAmbientLight(new Color(.065f,.075f,.09f));
            probe.AddDirectionalLight((new Vector3(-.6f,.8f,-.5f)).normalized, new Color(1,.95f,.88f),.065f); probe.AddDirectionalLight((new Vector3(.7f,.35f,.5f)).normalized, new Color(.78f,.87f,1),.035f); RenderSettings.ambientProbe = probe;
            // RGBAHalf keeps values above 1, such as the softbox multipliers of up to 2.8, as HDR.
            // The true flag allocates mipmaps.
            _studioEnvironment = new Cubemap(256, TextureFormat.RGBAHalf, true);
            for (int face=0; face<6; face++)
            {
                var pixels = new Color[256*256];
                for (int y=0; y<256; y++) for (int x=0; x<256; x++)
                {
                    // u and v map pixel centres to the range -1..1. For example, x=0 gives
                    // 0.5/256*2-1 ≈ -0.996. Face indices 0..5 follow the CubemapFace order (+X,
                    // -X, +Y, -Y, +Z, -Z), and each branch builds the direction through that face.
                    float u = (x+.5f)/256f*2-1, v = (y+.5f)/256f*2-1; Vector3 direction = face==0 ? new Vector3(1,-v,-u) : face==1 ? new Vector3(-1,-v,u) : face==2 ? new Vector3(u,1,v) : face==3 ? new Vector3(u,-1,-v) : face==4 ? new Vector3(u,-v,1) : new Vector3(-u,-v,-1); direction.Normalize();
                    // The background blends from near-black below to blue-grey above.
                    // direction.y=-1 gives t=0, the horizon gives 0.5, and straight up gives 1.
                    var color = Color.Lerp(new Color(.018f,.02f,.03f), new Color(.22f,.27f,.36f), Mathf.Clamp01(direction.y*.5f+.5f));
                    // Four softboxes are added on top of the gradient. Each has its own facing,
                    // size and colour, and they sum where they overlap.
                    color += new Color(2.8f,2.65f,2.4f)*Softbox(direction,new Vector3(-.75f,.55f,-.8f),.24f,.6f);
                    color += new Color(1.35f,1.55f,1.85f)*Softbox(direction,new Vector3(.9f,.35f,-.4f),.18f,.55f);
                    color += new Color(1.8f,1.9f,2.1f)*Softbox(direction,new Vector3(.15f,.8f,.65f),.5f,.22f);
                    color += new Color(2.2f,2.25f,2.35f)*Softbox(direction,new Vector3(-.55f,0,-1),.1f,.9f);
                    pixels[y*256+x] = color;
                }
                _studioEnvironment.SetPixels(pixels,(CubemapFace)face);
            }
            // Apply(true,false) regenerates mipmaps and keeps the pixels readable. The cube
            // becomes the custom default reflection and is also bound globally as _StudioCube for
            // custom shaders.
            _studioEnvironment.Apply(true,false); RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom; RenderSettings.customReflectionTexture = _studioEnvironment; RenderSettings.reflectionIntensity = 1; Shader.SetGlobalTexture("_StudioCube", _studioEnvironment);
            _floor.color = new Color(.13f,.145f,.165f); _floor.SetFloat("_Smoothness",.08f); _floor.SetFloat("_Finish",.5f);
            var backdrop = new GameObject("Studio cyclorama"); backdrop.transform.SetParent(transform,false);
            // The mesh is a single quad spanning -1..1 at z=0. Its 1000-unit bounds keep the
            // renderer from being culled by the quad's small real extent.
            _studioBackdropMesh = new Mesh { name = "Viewport studio backdrop" }; _studioBackdropMesh.vertices = new[] { new Vector3(-1,-1,0), new Vector3(1,-1,0), new Vector3(1,1,0), new Vector3(-1,1,0) }; _studioBackdropMesh.triangles = new[] { 0,1,2,0,2,3 }; _studioBackdropMesh.bounds = new Bounds(Vector3.zero, Vector3.one*1000);
            // The material goes into _materials, so ApplyViewportTextureFiltering also updates its
            // textures.
            backdrop.AddComponent<MeshFilter>().sharedMesh = _studioBackdropMesh; Material material = new Material(Resources.Load<Shader>("StudioBackdrop")); _materials.Add(material); var backdropRenderer = backdrop.AddComponent<MeshRenderer>(); backdropRenderer.sharedMaterial = material; backdropRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; backdropRenderer.receiveShadows=false;
            _rubber.color = new Color(.018f,.021f,.025f); _rubber.SetFloat("_Smoothness",.07f); _rubber.SetFloat("_Finish",.28f);
            _cone.color = new Color(.08f,.086f,.096f); _cone.SetFloat("_Metallic",.04f); _cone.SetFloat("_Smoothness",.16f); _cone.SetFloat("_Finish",.3f);
            _carbon.color = new Color(.028f,.035f,.045f); _carbon.SetFloat("_Smoothness",.3f);
            _paper.color = _cone.color; _paper.SetFloat("_Smoothness",.16f); _paper.SetFloat("_Finish",.3f);
            _carbon.color = _cone.color; _carbon.SetFloat("_Smoothness",.16f); _carbon.SetFloat("_Finish",.3f);
            _metal.SetFloat("_Smoothness",.28f); _magnet.SetFloat("_Metallic",.85f); _magnet.SetFloat("_Smoothness",.48f);
            // These four materials exist only after InitializeStudio has run.
            _matteHardware = Material(new Color(.024f,.026f,.029f)); _matteHardware.SetFloat("_Smoothness",.09f); _matteHardware.SetFloat("_Finish",.22f);
            _silver = Material(new Color(.67f,.69f,.72f)); _silver.SetFloat("_Metallic",1); _silver.SetFloat("_Smoothness",.8f);
            _ferrite = Material(new Color(.075f,.077f,.08f)); _ferrite.SetFloat("_Smoothness",.16f); _ferrite.SetFloat("_Finish",.2f);
            _woven = Material(new Color(.32f,.34f,.36f)); _woven.SetFloat("_Finish",.45f); _woven.SetFloat("_Smoothness",.38f);
            // The profile is optional. Without the resource, the values above stay in effect.
            var studioAsset = Resources.Load<TextAsset>("ZennoRoStudio");
            if (studioAsset!=null) JsonUtility.FromJson<ZennoRoStudioProfile>(studioAsset.text).Apply(this);
        }

        /// <summary>
        /// Returns the brightness of a rectangular light seen along direction: 1 at the centre,
        /// fading to 0 at the edges. Directions behind the light return 0. Dividing by dot projects
        /// the direction onto the light's tangent plane, and width and height are half-extents
        /// there. Each axis fades from 0.8 to 1.05 of its extent. For example, a tangent offset
        /// equal to width gives InverseLerp 0.8, SmoothStep 0.896, and a factor of about 0.104.
        /// facing must not be vertical, because sideways comes from a cross product with up.
        /// </summary>
        static float Softbox(Vector3 direction, Vector3 facing, float width, float height)
        {
            facing.Normalize(); float dot = Vector3.Dot(direction,facing); if(dot<=0) return 0;
            Vector3 sideways = Vector3.Cross(Vector3.up,facing).normalized, upward = Vector3.Cross(facing,sideways);
            float u=Mathf.Abs(Vector3.Dot(direction,sideways)/dot)/width, v=Mathf.Abs(Vector3.Dot(direction,upward)/dot)/height;
            return (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.8f,1.05f,u))) * (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.8f,1.05f,v)));
        }

        /// <summary>
        /// Rendering happens only while the window is focused, a project is loaded and the render
        /// texture exists.
        /// </summary>
        void LateUpdate()
        {
            if (_windowFocused && _project is not null && _texture != null && _texture.IsCreated())
                RenderForVerification();
        }

        /// <summary>
        /// The three oak finishes share the oak veneer maps and differ only by lacquer tint.
        /// Finishes without a map get a flat fallback colour and no textures.
        /// </summary>
        void ApplyCabinetFinish(string finish)
        {
            bool wood = finish is "Oak" or "Honey Oak" or "Smoked Oak";
            bool blackOak = finish == "Black Oak";
            bool gloss = finish == "Piano Gloss Black";
            string map = wood ? "oak_veneer_01" : blackOak ? "black_oak_veneer" : finish == "Walnut" ? "walnut_veneer" : finish == "Plywood" ? "plywood" : null;
            var enclosure=_project.Enclosure;
            // The user's hue, tint and brightness tuning multiplies the base colour.
            Color tint=Color.Lerp(Color.white,Color.HSVToRGB(Mathf.Repeat(enclosure.FinishHue,360)/360f,.75f,1),Mathf.Clamp01(enclosure.FinishTint))*Mathf.Clamp(enclosure.FinishBrightness,.25f,2);
            // Tinted lacquer must visibly darken/shift the wood.
            if(finish=="Honey Oak") tint*=new Color(1,.78f,.48f);
            if(finish=="Smoked Oak") tint*=new Color(.42f,.34f,.29f);
            // The fallback colour matters only when map is null. With a map, the base is white
            // times the tint, and the texture supplies the colour.
            Color fallback = wood ? new Color(.52f,.35f,.18f) : blackOak ? new Color(.033f,.027f,.022f) : gloss ? new Color(.009f,.01f,.013f) : new Color(.46f,.305f,.178f);
            foreach (Material m in new[] { _wood, _edge })
            {
                m.color = (map == null ? fallback : Color.white) * tint;
                // Gloss gets _Finish 0 with smoothness 0.9. Every other finish gets _Finish 1 with
                // 0.12.
                m.SetFloat("_Finish", gloss ? 0 : 1);
                m.SetFloat("_Smoothness", gloss ? .9f : .12f);
                m.SetFloat("_NormalStrength",.55f);
                m.SetFloat("_UseWoodMaps", map == null ? 0 : 1);
                // Texture scale is 1.8 for the oak family and walnut, 0.5 for plywood and 1
                // otherwise.
                m.SetFloat("_TextureMeters",wood || finish=="Walnut"?1.8f:finish=="Plywood"?.5f:1);
                if (map != null)
                {
                    // Texture paths are built from the map stem plus fixed suffixes.
                    // Resources.Load yields null when an asset is absent.
                    m.SetTexture("_WoodColor", Resources.Load<Texture2D>("WoodTextures/" + map + "_diff_4k"));
                    m.SetTexture("_WoodARM", Resources.Load<Texture2D>("WoodTextures/" + map + "_arm_4k"));
                    m.SetTexture("_WoodNormal", Resources.Load<Texture2D>("WoodTextures/" + map + "_nor_gl_4k"));
                }
            }
            // MDF is neither a decorative veneer nor a glossy lacquer.
            if (finish == "MDF") {
                _wood.SetFloat("_Finish",1); _wood.SetFloat("_Smoothness",.16f); _wood.SetFloat("_NormalStrength",.38f);
                _wood.color=Color.white*tint; _wood.SetFloat("_UseWoodMaps",1); _wood.SetFloat("_TextureMeters",.38f);
                _wood.SetTexture("_WoodColor",Resources.Load<Texture2D>("WoodTextures/mdf_board_diff"));
                _wood.SetTexture("_WoodARM",Resources.Load<Texture2D>("WoodTextures/mdf_board_arm"));
                _wood.SetTexture("_WoodNormal",Resources.Load<Texture2D>("WoodTextures/mdf_board_nor"));
                _edge.SetFloat("_Finish",7f); _edge.SetFloat("_Smoothness",.09f); _edge.color=fallback*tint*1.06f;
            }
        }
        /// <summary>
        /// Call this after the enclosure's finish or tint fields change. It does nothing without a
        /// project.
        /// </summary>
        public void RefreshAppearance()
        {
            if (_project is not null) ApplyCabinetFinish(_project.Enclosure.Finish);
        }

        /// <summary>
        /// Lines a rectangular hole with four inward-facing quads. They run from 2 mm inside the
        /// mouth to the slot length, capped at 100 mm, so length 0.3 gives a depth of 0.1. Slots no
        /// deeper than the inset produce no mesh. The half-sizes shrink by 0.15 mm so the lining
        /// sits just inside the hole walls.
        /// </summary>
        void StudioSlotMouth(Transform parent, float width, float height, float length)
        {
            // Internal coating begins a few millimetres inside the mouth.
            float inset=.002f, mouth=Mathf.Min(length,.100f); if(mouth<=inset) return;
            float x=width/2-.00015f, y=height/2-.00015f;
            var v=new List<Vector3>(); var t=new List<int>();
            // Four individually coated continuous walls forming a box around the hole.
            AddQuad(v,t,new Vector3(-x,-y,inset),new Vector3(-x,y,inset),new Vector3(-x,y,mouth),new Vector3(-x,-y,mouth));
            AddQuad(v,t,new Vector3(x,y,inset),new Vector3(x,-y,inset),new Vector3(x,-y,mouth),new Vector3(x,y,mouth));
            AddQuad(v,t,new Vector3(-x,-y,inset),new Vector3(x,-y,inset),new Vector3(x,-y,mouth),new Vector3(-x,-y,mouth));
            AddQuad(v,t,new Vector3(x,y,inset),new Vector3(-x,y,inset),new Vector3(-x,y,mouth),new Vector3(x,y,mouth));
            // Normals come from the quads' winding, so the vertex order above decides which side
            // is shaded.
            var mesh=new Mesh{name="Open matte-painted slot mouth"}; mesh.SetVertices(v); mesh.SetTriangles(t,0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            MeshObject("Matte slot entrance coating",mesh,_matteHardware,parent);
        }
        public int AaSelection { get; private set; }
        public int AfSelection { get; private set; }
        // Restored editor sessions may request 4x before its RenderTexture has
        // been reallocated; never report that stale request as the actual MSAA.
        public int EffectiveMsaa => _texture != null ? _texture.antiAliasing : 1;
        /// <summary>
        /// Matches any argument starting with "-verify" (case-sensitive) and is re-evaluated on
        /// every access.
        /// </summary>
        static bool VerificationRun => System.Environment.GetCommandLineArgs().Any(a => a.StartsWith("-verify", StringComparison.Ordinal));
        // Screenshot/verification captures must never inherit antialiasing from
        // the interactive user's saved settings.
        public static int SavedAa => VerificationRun ? (MobileExperience.Enabled ? 2 : 3) : Mathf.Clamp(PlayerPrefs.GetInt("ZennoRo.Viewport.AA", MobileExperience.Enabled ? 2 : 3), 0, 4);
        /// <summary>
        /// The default index 3 means 8x anisotropy.
        /// </summary>
        public static int SavedAf => VerificationRun ? 3 : Mathf.Clamp(PlayerPrefs.GetInt("ZennoRo.Viewport.AF", 3), 0, 4);
        // Unity's top public URP setting is MSAA 8x.
        public static readonly string[] AaChoices = { "AA Off", "AA FXAA", "AA 2x", "AA 4x", "AA 8x" };
        /// <summary>
        /// Each index i above 0 means 1&lt;&lt;i anisotropy, matching both SetViewportQuality and
        /// ApplyViewportTextureFiltering.
        /// </summary>
        public static readonly string[] AfChoices = { "AF Off", "AF 2x", "AF 4x", "AF 8x", "AF 16x" };
        /// <summary>
        /// Requires _texture and _camera to exist. Index mapping: 0 is off, 1 is FXAA only with 1
        /// sample, and 2, 3 and 4 request 2, 4 and 8 samples. The sample count actually used is the
        /// one the platform supports for this descriptor, which may be lower than requested.
        /// </summary>
        public void SetViewportQuality(int aa, int af, bool persist = true)
        {
            AaSelection = Mathf.Clamp(aa, 0, 4); AfSelection = Mathf.Clamp(af, 0, 4);
            int requested = AaSelection < 2 ? 1 : 1 << (AaSelection - 1);
            var descriptor = _texture.descriptor; descriptor.msaaSamples = requested;
            int actual = SystemInfo.GetRenderTextureSupportedMSAASampleCount(descriptor);
            // The texture is released and recreated only when its sample count changes, so
            // repeated calls with the same level keep its contents.
            if (_texture.antiAliasing != actual) { _texture.Release(); _texture.antiAliasing = actual; _texture.Create(); }
            _camera.allowMSAA = actual > 1;
            // FXAA stays on for every index above 0, so MSAA levels combine with it.
            UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(_camera).antialiasing =
                AaSelection == 0 ? UnityEngine.Rendering.Universal.AntialiasingMode.None : UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing;
            // The active URP asset and QualitySettings receive the same sample count.
            // QualitySettings uses 0 rather than 1 to mean off.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset urp) urp.msaaSampleCount = actual;
            QualitySettings.antiAliasing = actual > 1 ? actual : 0;
            QualitySettings.anisotropicFiltering = AfSelection == 0 ? AnisotropicFiltering.Disable : AnisotropicFiltering.ForceEnable;
            // Index 1 gives 2x and index 4 gives 16x. Off uses 1 for both limits.
            int anisotropy = AfSelection == 0 ? 1 : 1 << AfSelection;
            Texture.SetGlobalAnisotropicFilteringLimits(anisotropy, anisotropy);
            // The dirty flag forces the refresh, since ApplyViewportTextureFiltering returns early
            // otherwise.
            _filterDirty = true; ApplyViewportTextureFiltering();
            // Verification runs never write preferences, so captures leave the user's saved
            // settings unchanged.
            if (persist && !VerificationRun) { PlayerPrefs.SetInt("ZennoRo.Viewport.AA", AaSelection); PlayerPrefs.SetInt("ZennoRo.Viewport.AF", AfSelection); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// Only Texture2D values on materials registered in _materials are touched. They get
        /// trilinear filtering and the current anisotropy level.
        /// </summary>
        void ApplyViewportTextureFiltering()
        {
            if (!_filterDirty) return; int anisotropy=AfSelection==0?1:1<<AfSelection;
            foreach(var material in _materials)
                foreach(var property in material.GetTexturePropertyNames())
                    if(material.GetTexture(property) is Texture2D texture)
                    { texture.anisoLevel=anisotropy; texture.filterMode=FilterMode.Trilinear; }
            _filterDirty=false;
        }
        // ---- Bracing ----
        int _braceAxis = 2;
        double _bracePreviewAnchor = double.NaN;
        int _braceDrag = -1;
        readonly List<Transform> _bracePieces = new List<Transform>();

        // ---- Edge tool ----
        public int SelectedEdgeId { get; private set; } = -1;
        readonly List<Handle> _edgeHandles = new List<Handle>();
        readonly LineRenderer[] _perimeterLines = new LineRenderer[4];
        readonly Dictionary<CabinetEdges.Plane, Func<SpatialPoint,SpatialPoint>> _slotSurfaceNormals = new();
        List<DesignOpening> _visibleOpenings = new();
        public EnclosureViewport3D() { }
        readonly Dictionary<string, int> _initialDirections = new();
        string _dragFace = "Front";
        int _selectionIndex = -1;
        bool _playing = true;
        readonly Dictionary<int, Vector2> _touches = new();
        float _yaw = -32, _pitch = 16, _distance = 1.2f;
        readonly List<Material> _materials=new(); readonly List<Mesh> _meshes=new(); readonly List<Motion> _motion=new();
        bool _windowFocused=true;
        readonly Dictionary<Transform,Vector3> _explodedRest=new();
        bool _filterDirty=true;
        /// <summary>
        /// Static, so every viewport instance shares this cache keyed by Bounds.
        /// </summary>
        static readonly Dictionary<Bounds, VisualPanelShape> VisualPanelCache = new();

        /// <summary>
        /// Drops polygons with area below 1e-14. A polygon is subdivided when its plane has a
        /// surfaceNormals entry, or in separate mode when the plane is in the cut region and its
        /// normal is not axis-aligned. An axis normal sums to 1 in absolute components, while
        /// (0.707,0.707,0) sums to 1.414. Subdividing gives edge rounding its own triangles. All
        /// other polygons are triangulated whole.
        /// </summary>
        void SubdivideRoundedPolygon(List<SpatialPoint> polygon, CabinetEdges.Plane plane, bool reverse,
            ref EdgeRoundingContext rounding, ref CutSolidContext cutSolid, ref CutRegionContext cutRegion)
        { if (CabinetEdges.Area(polygon) < 1e-14) return;
            if (rounding.surfaceNormals.ContainsKey(plane) || (rounding.separate && cutRegion.region.Contains(plane) && Math.Abs(plane.N.X)+Math.Abs(plane.N.Y)+Math.Abs(plane.N.Z)>1.001))
            {
                // These are half the external size in metres: 40 cm / 200 = 0.2 m. Thicknesses
                // convert from cm to m by dividing by 100.
                double gx=rounding.enclosure.ExternalWidthCentimeter/200, gy=rounding.enclosure.ExternalHeightCentimeter/200, gz=rounding.enclosure.ExternalDepthCentimeter/200;
                double tw=rounding.enclosure.WallThicknessCentimeter/100, tf=rounding.enclosure.FrontThicknessCentimeter/100;
                // With non-uniform radii, the largest edge radius sets the inset.
                double cutRadius=rounding.radius; if(!rounding.uniform&&rounding.enclosure.EdgeRadiiMeter!=null) foreach(float edgeRadius in rounding.enclosure.EdgeRadiiMeter) cutRadius=Math.Max(cutRadius,edgeRadius);
                // Inner (reverse) surfaces move inward by the wall or front thickness. The cut
                // radius then marks where the flat area ends on each axis.
                double[] min={-gx+(reverse?tw:0)+cutRadius,-gy+(reverse?tw:0)+cutRadius,-gz+(reverse?tf:0)+cutRadius};
                double[] max={gx-(reverse?tw:0)-cutRadius,gy-(reverse?tw:0)-cutRadius,gz-(reverse?tw:0)-cutRadius};
                // In separate mode, the radius is the smaller of 2 mm and 45% of the cut solid's
                // smallest size, and the bounds come from that solid.
                if(rounding.separate) { cutRadius=Math.Min(.002,.45*Math.Min(cutSolid.solid.size.x,Math.Min(cutSolid.solid.size.y,cutSolid.solid.size.z))); min=new[]{cutSolid.solid.min.x+cutRadius,cutSolid.solid.min.y+cutRadius,cutSolid.solid.min.z+cutRadius}; max=new[]{cutSolid.solid.max.x-cutRadius,cutSolid.solid.max.y-cutRadius,cutSolid.solid.max.z-cutRadius}; }
                var subdivided=new List<List<SpatialPoint>>{polygon};
                for(int axis=0;axis<3;axis++)
                {
                    var thresholds=new List<double>{min[axis],max[axis]};
                    // On z, thirteen cuts from each end step across EdgeRadiiMeter[0] and [4] in
                    // twelfths.
                    if(!rounding.uniform&&!rounding.separate&&axis==2)
                        for(int representative=0;representative<=12;representative++)
                        {
                            thresholds.Add(-gz+rounding.enclosure.EdgeRadiiMeter[0]*representative/12f);
                            thresholds.Add(gz-rounding.enclosure.EdgeRadiiMeter[4]*representative/12f);
                        }
                    if(!rounding.uniform&&!rounding.separate)
                        for(int sample=1;sample<8;sample++) {
                            thresholds.Add(min[axis]-cutRadius*sample/8d);
                            thresholds.Add(max[axis]+cutRadius*sample/8d);
                        }
                    foreach(double threshold in thresholds)
                    {
                        var normal=axis==0?new SpatialPoint(1,0,0):axis==1?new SpatialPoint(0,1,0):new SpatialPoint(0,0,1);
                        var boundary=new CabinetEdges.Plane(normal,threshold,-1,default);
                        var split=new List<List<SpatialPoint>>();
                        foreach(var poly in subdivided)
                        {
                            // A polygon lying entirely on one side within 1e-10 passes through
                            // unchanged. A straddling polygon is clipped into both halves, and
                            // slivers below 1e-14 are discarded.
                            double minD=double.PositiveInfinity,maxD=double.NegativeInfinity; foreach(var pt in poly){double d=boundary.Distance(pt);minD=Math.Min(minD,d);maxD=Math.Max(maxD,d);}
                            if(minD>=-1e-10||maxD<=1e-10){split.Add(poly);continue;}
                            var high=CabinetEdges.Clip(poly,boundary,true); var low=CabinetEdges.Clip(poly,boundary,false); if(CabinetEdges.Area(high)>1e-14)split.Add(high); if(CabinetEdges.Area(low)>1e-14)split.Add(low);
                        }
                        subdivided=split;
                    }
                }
                foreach(var poly in subdivided) TriangulatePolygon(poly,plane,reverse,ref rounding,ref cutSolid,ref cutRegion);
                return;
            }
            TriangulatePolygon(polygon,plane,reverse,ref rounding,ref cutSolid,ref cutRegion);
        }

        /// <summary>
        /// Fan-triangulates from vertex 0, so the polygon must be convex. n vertices give up to n-2
        /// triangles. reverse swaps two vertices to flip the winding, and near-degenerate triangles
        /// (squared cross product below 1e-20) are skipped.
        /// </summary>
        void TriangulatePolygon(List<SpatialPoint> polygon, CabinetEdges.Plane plane, bool reverse,
            ref EdgeRoundingContext rounding, ref CutSolidContext cutSolid, ref CutRegionContext cutRegion)
        { var context=new TriangleContext{plane=plane,reverse=reverse};
          for(int i=1;i<polygon.Count-1;i++){
            var t=context.reverse?new[]{polygon[0],polygon[i+1],polygon[i]}:new[]{polygon[0],polygon[i],polygon[i+1]};
            if(Vector3.Cross(Vector(t[1])-Vector(t[0]),Vector(t[2])-Vector(t[0])).sqrMagnitude<1e-20f) continue;
            EmitTriangle(t,0,ref rounding,ref cutSolid,ref cutRegion,ref context);
        } }
    }
}
