/*
 * Builds the brace meshes in the 3D enclosure view and lets the user drag braces, drivers and
 * ports by pointer. CreateSolidBrace turns BraceGeometry solids into child meshes under _design,
 * each named "Brace {index} …". BeginBraceDrag picks a brace with a pointer ray and sets up a drag
 * plane and a PlacementRules.DragSession. MoveBrace and MoveRod then check each pointer position,
 * briefly swap a preview enclosure into _project, rebuild the brace pieces and tint them green or
 * red. _bracePieces holds the transforms of the dragged brace and is refilled after every rebuild.
 * The *ForVerification members drive the same paths, through SendPointerForTest calls or by
 * invoking the selection and placement callbacks directly.
 */
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        public System.Action<int> BraceSelected;
        /// <summary>
        /// _braceMoved records that a drag step has happened, so a commit without movement is
        /// ignored. The rod fields hold the rod's starting centre, the gap between the grab point
        /// and that centre, and the last previewed centre with its validity.
        /// </summary>
        Plane _bracePlane; bool _braceMoved; Vector3 _rodOriginal, _rodPointerOffset, _rodPreview; bool _rodPreviewValid;
        /// <summary>
        /// _braceOffset is the gap between the pointer's coordinate along the brace axis at grab
        /// time and the brace's starting position, so the brace does not jump to the pointer.
        /// _braceOriginal is the position restored when a commit is rejected.
        /// </summary>
        float _braceOffset, _braceOriginal; PlacementRules.DragSession _braceSession;
        public double BracePreviewAnchorForVerification => _bracePreviewAnchor;
        /// <summary>
        /// Points are given in design-local coordinates and converted to world space before being
        /// sent.
        /// </summary>
        public void ClickBraceForVerification(Vector3 point) { SendPointerForTest(EventType.MouseDown, _design.transform.TransformPoint(point)); SendPointerForTest(EventType.MouseUp, _design.transform.TransformPoint(point)); }
        Material _spiderMaterial, _copper; public System.Func<bool> CanEditGeometry, CanEditRadii; public System.Action<int, string> EdgeSelected; LineRenderer _edgeLine;
        void CreateSolidBrace(int index, double? preview = null)
        {
            EnclosureInputData enclosure = _project.Enclosure;
            // A preview anchor overrides the stored anchor, so the brace can be drawn at a
            // position not yet written to the enclosure.
            double anchor = preview ?? BraceGeometry.Anchor(enclosure, index);
            Vector3 offset = Vector3.zero;
            // The offset lies only on the brace's axis. Vertices are stored relative to it and the
            // object is placed back at it, so the mesh origin sits on the brace's anchor plane.
            offset[BraceGeometry.Axis(enclosure, index)] = (float)anchor;
            // Only non-rod braces in bass-reflex enclosures receive the port's physical length;
            // every other case passes zero.
            float portLength = BraceGeometry.Type(enclosure, index) != "Rod" && enclosure.Kind == "bass-reflex" ? enclosure.CalculatePortPhysicalLengthMeter() : 0f;
            // The brace is rebuilt on its own only when the preview anchor differs from the stored
            // one by more than 1e-7. Otherwise this brace's entry from the full build is reused.
            List<BraceGeometry.Solid> solids = preview.HasValue && System.Math.Abs(anchor - BraceGeometry.Anchor(enclosure, index)) > 1e-7
                ? BraceGeometry.BuildOne(enclosure, index, portLength, anchor) : BraceGeometry.Build(enclosure, portLength)[index];
            int pieceNumber = 0;
            // An open-window brace with no rear top inset is first tried as one continuous panel.
            // The clipped variant is used when a shared slot, component relief or a bottom backing
            // applies. If that mesh comes back null, the code falls through to building each solid
            // separately.
            if (BraceGeometry.Type(enclosure, index) == "Open window" && System.Math.Abs(enclosure.RearTopInsetCentimeter) < 1e-4f)
            {
                Mesh continuous = enclosure.UsesSharedSlot || BraceGeometry.HasComponentRelief(enclosure, index) || BraceGeometry.BottomBacked(enclosure, index) ? OpenBraceVisual.Clipped(enclosure, index, anchor, solids) : OpenBraceVisual.Create(enclosure, index, anchor);
                if (continuous != null) { MeshObject($"Brace {index} continuous panel", continuous, _wood, _design.transform); return; }
            }
            foreach (var solid in solids)
            {
                // Axis-aligned boxes become rounded box meshes sized from their min/max extents,
                // with 0.002 passed as the rounding argument, and are positioned at the box
                // centre.
                if (IsAxisAlignedBox(solid))
                {
                    Vector3 localCenter = new((float)((solid.Min.X + solid.Max.X) / 2), (float)((solid.Min.Y + solid.Max.Y) / 2), (float)((solid.Min.Z + solid.Max.Z) / 2));
                    Mesh mesh = VisualRoundBox.Create(new Vector3((float)(solid.Max.X - solid.Min.X), (float)(solid.Max.Y - solid.Min.Y), (float)(solid.Max.Z - solid.Min.Z)), 0.002f); mesh.name = "Brace solid";
                    MeshObject($"Brace {index} part {pieceNumber++}", mesh, _wood, _design.transform).transform.localPosition = localCenter;
                    continue;
                }
                // Any other solid is built by hand. Each face, minus the areas covered by touching
                // solids, is fan-triangulated from its first vertex.
                List<Vector3> vertices = new(), normals = new(); List<int> triangles = new(); List<Vector2> uvs = new();
                foreach (var face in solid.Faces)
                    foreach (var surface in BraceSurface(face, solid, solids))
                    for (int i = 1; i < surface.Count - 1; i++)
                    {
                        // Triangles with a near-zero cross product are degenerate (collinear
                        // points) and are skipped.
                        if (Vector3.Cross(Vector(surface[i]) - Vector(surface[0]), Vector(surface[i + 1]) - Vector(surface[0])).sqrMagnitude < 1e-20f) continue;
                        foreach (var p in new[] { surface[0], surface[i], surface[i + 1] })
                        {
                            // No vertices are shared between triangles, so each face gets its own
                            // flat normal unless one of the overrides below replaces it.
                            triangles.Add(vertices.Count);
                            Vector3 world = Vector(p); vertices.Add(world - offset);
                            Vector3 normal = Vector(face.Boundary.N);
                            // On rod side faces (normal perpendicular to the rod axis), the normal
                            // becomes the direction from the rod centre with its axis component
                            // removed. This makes the faceted rod shade as if it were round.
                            if (BraceGeometry.Type(enclosure, index) == "Rod" && Mathf.Abs(normal[BraceGeometry.Axis(enclosure, index)]) < 0.00001f) { normal = world - Vector(BraceGeometry.RodCenter(enclosure, index)); normal[BraceGeometry.Axis(enclosure, index)] = 0; normal.Normalize(); }
                            // On open-window side faces, the normals of all faces in any solid
                            // that pass through this vertex and are within a dot of 0.94 of this
                            // face are summed. This smooths the shading across seams between
                            // pieces.
                            if (BraceGeometry.Type(enclosure, index) == "Open window" && Mathf.Abs(normal[BraceGeometry.Axis(enclosure, index)]) < 0.00001f)
                            {
                                Vector3 combined = normal;
                                foreach (var other in solids)
                                    foreach (var otherFace in other.Faces)
                                        if (SpatialPoint.Dot(otherFace.Boundary.N, face.Boundary.N) > 0.94 && System.Math.Abs(otherFace.Boundary.Distance(p)) < 1e-6) combined += Vector(otherFace.Boundary.N);
                                normal = combined.normalized;
                            }
                            normals.Add(normal);
                            // Planar UV projection: faces with a dominant X normal use (z,y),
                            // faces with a dominant Y normal use (x,z), and all others use (x,y).
                            // The unshifted coordinates are used so the texture runs on across
                            // pieces.
                            uvs.Add(System.Math.Abs(face.Boundary.N.X) > .5 ? new Vector2(world.z, world.y) : System.Math.Abs(face.Boundary.N.Y) > .5 ? new Vector2(world.x, world.z) : new Vector2(world.x, world.y));
                        }
                    }
                Mesh combinedMesh = new() { name = "Brace solid" };
                combinedMesh.SetVertices(vertices); combinedMesh.SetNormals(normals); combinedMesh.SetTriangles(triangles, 0); combinedMesh.SetUVs(0, uvs); combinedMesh.RecalculateBounds();
                // The mesh is placed back at the axis offset that was subtracted from every
                // vertex.
                MeshObject($"Brace {index} part {pieceNumber++}", combinedMesh, _wood, _design.transform).transform.localPosition = offset;
            }
        }
        /// <summary>
        /// Returns true only when the solid has exactly six faces and six planes, and each plane
        /// normal has exactly one component whose magnitude exceeds 0.999999. A single diagonal
        /// plane makes it false.
        /// </summary>
        static bool IsAxisAlignedBox(BraceGeometry.Solid solid)
        {
            if (solid.Faces == null || solid.Faces.Count != 6 || solid.Planes == null || solid.Planes.Count != 6) return false;
            foreach (var plane in solid.Planes) { var n = plane.N; int dominant = (System.Math.Abs(n.X) > .999999 ? 1 : 0) + (System.Math.Abs(n.Y) > .999999 ? 1 : 0) + (System.Math.Abs(n.Z) > .999999 ? 1 : 0); if (dominant != 1) return false; }
            return true;
        }
        /// <summary>
        /// Starts from the whole face polygon. For each other solid that overlaps the owner and has
        /// a plane exactly opposite this face, it subtracts that solid from every polygon so far.
        /// Hidden contact areas are removed, and the list can end up empty when the face is fully
        /// covered.
        /// </summary>
        static List<List<SpatialPoint>> BraceSurface(CabinetEdges.Face face, BraceGeometry.Solid owner, List<BraceGeometry.Solid> solids)
        {
            var result = new List<List<SpatialPoint>> { face.Points };
            foreach (var other in solids)
            {
                if (ReferenceEquals(other, owner) || !owner.Overlaps(other, 1e-7)) continue;
                // Normals that are almost exactly opposite, with plane offsets that cancel, mean
                // the two faces lie in the same plane facing each other, which is face-to-face
                // contact.
                bool touching = other.Planes.Exists(p => SpatialPoint.Dot(p.N, face.Boundary.N) < -.99999999 && System.Math.Abs(p.D + face.Boundary.D) < 1e-7);
                if (!touching) continue;
                var subtracted = new List<List<SpatialPoint>>();
                foreach (var polygon in result) subtracted.AddRange(CabinetEdges.Subtract(polygon, other.Planes));
                result = subtracted;
            }
            return result;
        }
        /// <summary>
        /// An exact match with the last preview skips the rebuild. Because _bracePreviewAnchor is
        /// reset to NaN at drag start and NaN equals nothing, the first preview always rebuilds.
        /// </summary>
        void PreviewSolidBrace(double anchor)
        {
            if (anchor == _bracePreviewAnchor) return;
            _bracePreviewAnchor = anchor;
            RemoveBracePreviewPieces(); CreateSolidBrace(_braceDrag, anchor);
            // The trailing space in the prefix keeps brace 3 from matching brace 31. The
            // activeSelf check skips the old pieces, which are only deactivated until their
            // deferred destroy runs.
            foreach (Transform child in _design.transform)
                if (child.gameObject.activeSelf && child.name.StartsWith("Brace " + _braceDrag + " ")) _bracePieces.Add(child);
        }

        Camera _camera; RenderTexture _texture; UnityEngine.UIElements.Image _image; GameObject _design, _lid, _frontPanel, _backPanel; bool _inspectionOpen;

        public System.Action PlacementFinished;
        public System.Action<string> PlacementRejected;
        bool _partDrag, _dragDriver; Vector2 _grabOffset; float _lastDragTime;
        SubwooferProjectFile _project;
        System.Action<float, float, bool> _placed;
        bool _selectionDriver; System.Action<bool, int> _selected;
        ViewportInteractionMode _mode; bool _dragging, _panning, _multiTouch; Vector3 _cameraTarget; Vector2 _pointer;
        /// <summary>
        /// Aims the camera at a point inset 0.06, 0.02 and 0.06 from the enclosure's +X/+Y/+Z outer
        /// corner, with fixed yaw, pitch and distance. Centimetres divided by 200 give the half
        /// extent in metres; for example, a 40 cm width gives 0.2 − 0.06 = 0.14.
        /// </summary>
        public void FocusCorner27()
        {
            var e = _project.Enclosure;
            Vector3 nearest = new(e.ExternalWidthCentimeter / 200 - 0.06f, e.ExternalHeightCentimeter / 200 - 0.02f, e.ExternalDepthCentimeter / 200 - 0.06f);
            _cameraTarget = _design.transform.TransformPoint(nearest);
            _yaw = 225; _pitch = 25; _distance = 0.55f; UpdateCamera();
        }
        float _phase;
        SubwooferPhysics.Contracts.ResultPointDto _point;
        Material _wood, _edge, _metal, _rubber, _cone, _magnet, _highlightMaterial, _carbon, _paper, _floor;
        string _geometryKey; Transform _feetRoot;
        float _explodeAmount; bool _explodeRequested, _explodeAnimating; float _explodeFrom, _explodeElapsed, _explodeDuration;
        float _explodeCameraFromDistance, _explodeCameraToDistance; Vector3 _explodeCameraFromTarget, _explodeCameraToTarget;
        Material _referenceCast, _referenceMtxCast, _referenceSpider, _referenceMtxSpider, _referenceMotor, _referenceRubber, _referenceChrome, _referenceCone;
        GameObject _newBraceRoot; Material _newBraceMaterial; bool _newBraceDragging; SubwooferProjectFile _newBraceProject; int _newBraceIndex;
        Plane _newBraceDragPlane;
        public System.Action<SpatialPoint> NewBraceDragged;
        Cubemap _studioEnvironment;
        Mesh _studioBackdropMesh;
        Material _matteHardware, _silver, _ferrite, _woven;

        public bool BracePreviewValid { get; private set; }
        public bool BraceDragActive => _braceDrag >= 0;
        public void PreviewBraceForVerification(Vector3 from, Vector3 to) { SendPointerForTest(EventType.MouseDown, _design.transform.TransformPoint(from)); SendPointerForTest(EventType.MouseDrag, _design.transform.TransformPoint(to)); }
        public void DropBraceForVerification(Vector3 point) { SendPointerForTest(EventType.MouseUp, _design.transform.TransformPoint(point)); }
        /// <summary>
        /// Uses a URP single-camera render request into _texture where the pipeline supports it.
        /// Otherwise it falls back to a direct Camera.Render.
        /// </summary>
        public void RenderForVerification()
        {
            ApplyViewportTextureFiltering();
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = _texture };
            if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(_camera, request)) { UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(_camera, request); return; }
            _camera.Render();
        }

        /// <summary>
        /// Sets the drag face and selection the same way a pointer pick would, then notifies the
        /// _selected listener.
        /// </summary>
        public void BeginComponentForVerification(bool driver, int index)
        {
            var target = _visibleOpenings.Find(v => v.Driver == driver && v.Index == index);
            _dragFace = target.Face; _selectionDriver = driver; _selectionIndex = index; _selected?.Invoke(driver, index);
        }
        public void MoveComponentForVerification(float x, float y, bool driver) { _placed?.Invoke(x, y, driver); }
        public void EndComponentForVerification() { PlacementFinished?.Invoke(); }
        static Vector3 Vector(SpatialPoint p) { return new Vector3((float)p.X, (float)p.Y, (float)p.Z); }
        /// <summary>
        /// Local +Z follows the frame normal N and local up follows the frame's V axis.
        /// </summary>
        static Quaternion Rotation(MountFrame f) { return Quaternion.LookRotation(Vector(f.N), Vector(f.V)); }
        /// <summary>
        /// Faces with no openings get a plain panel, except the back of an enclosure with a rear
        /// slant. Any other face gets a root rotated into the face's mount frame and placed at
        /// mid-depth.
        /// </summary>
        GameObject FacePanel(string name, string face, Vector3 position, Vector3 size, List<DesignOpening> openings)
        {
            var faceOpenings = openings.FindAll(o => o.Face == face);
            // The port view uses the first opening's depth, or 0 when the face has no openings.
            var e = _project.Enclosure.PortView(face, faceOpenings.Count == 0 ? 0 : faceOpenings[0].Depth); var f = MountFrame.For(_project.Enclosure, face);
            if (faceOpenings.Count == 0 && (!_project.Enclosure.HasRearSlant || face != "Back")) return Panel(name, position, size, _wood);
            var root = new GameObject(name); root.transform.SetParent(_design.transform, false);
            root.transform.localRotation = Rotation(f); root.transform.localPosition = Vector(f.Point(0, 0, f.Depth / 2));
            // The sloped rear panel is a slab of wall thickness whose far side lies on the frame's
            // origin plane; half the depth back from the root.
            if (faceOpenings.Count == 0) Box("Sloped rear panel surface", new Vector3(0, 0, (float)(-f.Depth / 2 + e.WallThicknessCentimeter / 200)), new Vector3((float)f.Width, (float)f.Height, e.WallThicknessCentimeter / 100), _wood, root.transform);
            else
                 Baffle((float)f.Width, (float)f.Height, (float)f.Depth, e.WallThicknessCentimeter / 100, faceOpenings, 0, false, e, root.transform);
            return root;
        }
        // Update only the selected driver/port transform for immediate feedback.
        public void PreviewPlacement(bool driver, int index)
        {
            var target = _visibleOpenings.Find(v => v.Driver == driver && v.Index == index);
            // Rectangular openings and unknown targets are not previewed here.
            if (target == null || target.Rectangular) return;
            var placement = driver ? _project.DriverPlacements[index] : _project.PortPlacements[index];
            var e = _project.Enclosure;
            var f = MountFrame.ForOpening(e, target);
            target.X = placement.X * f.Width / 2; target.Y = placement.Y * f.Height / 2;
            var child = _design.transform.Find(target.Name); child.localPosition = Vector(f.Point(target.X, target.Y, target.MountZ));
            // Ports are turned in quarter steps by how far their path direction index has moved
            // from the index recorded when the port was first built.
            if (!driver && _initialDirections.TryGetValue(target.Name, out var initialDirection)) child.localRotation = Rotation(f) * Quaternion.AngleAxis(90 * (RoundPortPath.DirectionIndex(e.PortView(target.Face, target.Depth), target.X, target.Y) - initialDirection), Vector3.forward);
        }
        /// <summary>
        /// Converts pixel coordinates inside the image's content rect to viewport coordinates. Y is
        /// flipped because UI Toolkit y grows downward and viewport y grows upward.
        /// </summary>
        Ray PointerRay(Vector2 local) { return _camera.ViewportPointToRay(new Vector3(local.x / _image.contentRect.width, 1 - local.y / _image.contentRect.height, 0)); }
        /// <summary>
        /// Returns the opening closest along the pointer ray whose outline contains the hit point,
        /// along with that point in the opening's frame coordinates.
        /// </summary>
        bool PickOpening(Vector2 local, out DesignOpening picked, out Vector2 point)
        {
            picked = null; point = Vector2.zero; float nearest = float.MaxValue; var ray = PointerRay(local);
            foreach (var candidate in _visibleOpenings)
            {
                bool top = System.Array.Exists(_project.DriverPlacements, p => p.Face == "Top");
                // With inspection open, the back face is not pickable when a driver sits on the
                // top, and the top face is not pickable otherwise.
                if (_inspectionOpen && ((top && candidate.Face == "Back") || (!top && candidate.Face == "Top"))) continue;
                var f = MountFrame.ForOpening(_project.Enclosure, candidate); Vector3 normal = _design.transform.TransformDirection(Vector(f.N));
                // Only faces the ray travels along (dot with the frame normal of at least 0.05)
                // are considered. Grazing and reversed faces are skipped.
                if (Vector3.Dot(ray.direction, normal) < .05f) continue;
                var plane = new Plane(-normal, _design.transform.TransformPoint(Vector(f.Origin)));
                if (!plane.Raycast(ray, out float distance) || distance >= nearest) continue;
                Vector3 local3 = _design.transform.InverseTransformPoint(ray.GetPoint(distance));
                var p = f.Local(new SpatialPoint(local3.x, local3.y, local3.z));
                if (!candidate.Contains(p.X, p.Y)) continue;
                nearest = distance; picked = candidate; point = new Vector2((float)p.X, (float)p.Y);
            }
            return picked != null;
        }

        /// <summary>
        /// Brace dragging works only while the top panel is hidden. The nearest brace child whose
        /// renderer bounds the ray hits is chosen.
        /// </summary>
        void BeginBraceDrag(Vector2 local)
        {
            _braceDrag = -1; _braceMoved = false; if (!_project.HideTopPanel) return;
            var ray = PointerRay(local); float nearest = float.MaxValue; Transform hit = null;
            foreach (Transform child in _design.transform)
                if (child.name.StartsWith("Brace ") && child.GetComponent<Renderer>().bounds.IntersectRay(ray, out float d) && d < nearest) { hit = child; nearest = d; }
            if (hit == null) return;
            // The open face is the back when a driver sits on the top, and the top otherwise.
            var frame = MountFrame.For(_project.Enclosure, System.Array.Exists(_project.DriverPlacements, p => p.Face == "Top") ? "Back" : "Top");
            var plane = new Plane(_design.transform.TransformDirection(Vector(frame.N)), _design.transform.TransformPoint(Vector(frame.Origin)));
            // The pointer must cross that open face at or before the brace hit, within the outer
            // width and depth, so it reaches the brace through the opening.
            if (!plane.Raycast(ray, out float distance) || distance > nearest) return;
            var contact = _design.transform.InverseTransformPoint(ray.GetPoint(distance));
            if (Mathf.Abs(contact.x) > _project.Enclosure.ExternalWidthCentimeter / 200 || Mathf.Abs(contact.z) > _project.Enclosure.ExternalDepthCentimeter / 200) return;
            // The index is parsed from the "Brace N …" name. Without BraceGeometry, braces move
            // along z (axis 2).
            _braceDrag = int.Parse(hit.name.Split(' ')[1]); _braceAxis = BraceGeometry.Enabled(_project.Enclosure) ? BraceGeometry.Axis(_project.Enclosure, _braceDrag) : 2;
            _braceOriginal = hit.localPosition[_braceAxis]; if (BraceGeometry.Enabled(_project.Enclosure)) _braceOriginal = (float)BraceGeometry.Anchor(_project.Enclosure, _braceDrag); _bracePreviewAnchor = double.NaN;
            Vector3 axis = _design.transform.TransformDirection(_braceAxis == 0 ? Vector3.right : (_braceAxis == 1 ? Vector3.up : Vector3.forward));
            // The drag plane contains the brace axis. Its normal is the ray direction with the
            // axis component removed, and it passes through the grab point, so pointer motion maps
            // onto the axis.
            Vector3 horizontal = ray.direction - axis * Vector3.Dot(ray.direction, axis); _bracePlane = new Plane(horizontal.normalized, ray.GetPoint(nearest));
            _braceSession = new PlacementRules.DragSession(_project);
            _bracePieces.Clear(); foreach (Transform child in _design.transform) if (child.gameObject.activeSelf && child.name.StartsWith("Brace " + _braceDrag + " ")) _bracePieces.Add(child);
            if (BraceGeometry.Type(_project.Enclosure, _braceDrag) == "Rod")
            {
                _rodOriginal = Vector(BraceGeometry.RodCenter(_project.Enclosure, _braceDrag)); _rodPreview = _rodOriginal; _rodPreviewValid = true;
                // Rods are dragged on a plane perpendicular to their axis unless the view is
                // nearly side-on to it (|dot| ≤ 0.15), in which case a camera-facing plane is
                // used.
                Vector3 rodPlaneNormal = Mathf.Abs(Vector3.Dot(ray.direction, axis)) > .15f ? axis : _camera.transform.forward;
                _bracePlane = new Plane(rodPlaneNormal, ray.GetPoint(nearest));
                _rodPointerOffset = _design.transform.InverseTransformPoint(ray.GetPoint(nearest)) - _rodOriginal;
            }
            // Clearing _dragging here keeps the brace drag from also orbiting the camera.
            if (BracePoint(local, out float z)) _braceOffset = z - _braceOriginal; _dragging = false;
        }
        bool BracePoint(Vector2 local, out float z)
        {
            // Without BraceGeometry, the pointer is projected onto a horizontal plane a quarter of
            // the outer height above the design origin.
            Plane plane = BraceGeometry.Enabled(_project.Enclosure) ? _bracePlane : new Plane(Vector3.up, _design.transform.TransformPoint(new Vector3(0, _project.Enclosure.ExternalHeightCentimeter / 400, 0)));
            Ray ray = PointerRay(local); z = 0; if (!plane.Raycast(ray, out var distance)) return false;
            z = _design.transform.InverseTransformPoint(ray.GetPoint(distance))[_braceAxis]; return true;
        }
        void MoveBrace(Vector2 local, bool commit)
        {
            // Returns early when editing is gated off. A commit with no prior drag step does
            // nothing, so a plain click leaves the brace untouched.
            if (CanEditGeometry != null && !CanEditGeometry()) return;
            if (commit && !_braceMoved) return;
            if (!commit) _braceMoved = true;
            if (BraceGeometry.Type(_project.Enclosure, _braceDrag) == "Rod") { MoveRod(local, commit); return; }
            if (!BracePoint(local, out float z)) return;
            if (BraceGeometry.Enabled(_project.Enclosure))
            {
                // The anchor is rounded to two decimals; for example, z − offset = 0.1234 gives
                // 0.12.
                float anchor = Mathf.Round((z - _braceOffset) * 100) / 100;
                bool valid = _braceSession.TryBraceAnchor(_braceDrag, anchor, commit);
                BracePreviewValid = valid;
                if (commit && !valid) PlacementRejected?.Invoke("Brace placement blocked by a component or curved wall. Move it to a clear section. Previous position retained.");
                // While a valid preview is drawn, the session's preview enclosure stands in so
                // CreateSolidBrace sees the new geometry. The finally block restores the live
                // enclosure even if building throws.
                EnclosureInputData saved = _project.Enclosure;
                if (valid)
                    _project.Enclosure = _braceSession.BracePreviewEnclosure ?? saved;
                try
                {
                    // A rejected commit redraws the brace at its starting anchor.
                    PreviewSolidBrace(commit && !valid ? _braceOriginal : anchor);
                }
                finally { _project.Enclosure = saved; }
                // A MaterialPropertyBlock tints the pieces without changing the shared wood
                // material.
                var solidBlock = new MaterialPropertyBlock(); solidBlock.SetColor("_Color", valid ? new Color(.08f, .65f, .25f) : new Color(.8f, .035f, .025f));
                foreach (var piece in _bracePieces) if (piece != null && piece.TryGetComponent(out Renderer solidRenderer)) solidRenderer.SetPropertyBlock(solidBlock);
                return;
            }
            // Without BraceGeometry, the target is measured from the front edge: local z plus half
            // the depth, rounded to 0.01. For example, with a 40 cm depth and z − offset = −0.05,
            // the target is 0.15.
            float target = Mathf.Round((z - _braceOffset + _project.Enclosure.ExternalDepthCentimeter / 200) * 100) / 100;
            bool okay = _braceSession.TryBrace(_braceDrag, target, commit);
            if (commit && !okay) PlacementRejected?.Invoke("Brace placement blocked. Move it away from the woofer, port or curved wall. Previous position retained.");
            BracePreviewValid = okay;
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", okay ? new Color(.08f, .65f, .25f) : new Color(.8f, .035f, .025f));
            foreach (var piece in _bracePieces)
                if (piece != null && piece.TryGetComponent(out Renderer renderer))
                {
                    // Pieces are moved directly, not rebuilt. On a rejected commit they return to
                    // _braceOriginal, which on this path is the hit piece's starting local z.
                    Vector3 local3 = piece.localPosition; local3.z = commit && !okay ? _braceOriginal : target - _project.Enclosure.ExternalDepthCentimeter / 200;
                    piece.localPosition = local3; renderer.SetPropertyBlock(block);
                }
        }

        /// <summary>
        /// The grab offset is subtracted, the axis coordinate is pinned, and the other two
        /// coordinates are snapped. The rod is rebuilt only when the snapped target changes.
        /// </summary>
        void MoveRod(Vector2 local, bool commit)
        {
            Ray ray = PointerRay(local);
            if (!_bracePlane.Raycast(ray, out float distance)) return;
            Vector3 target = _design.transform.InverseTransformPoint(ray.GetPoint(distance)) - _rodPointerOffset;
            target[_braceAxis] = _rodOriginal[_braceAxis];
            for (int axis = 0; axis < 3; axis++) if (axis != _braceAxis) target[axis] = (float)BraceGeometry.SnapPosition(target[axis]);
            EnclosureInputData saved = _project.Enclosure;
            if (target != _rodPreview)
            {
                // Validation runs on a copy with the new centre while that copy is swapped into
                // the project. The live enclosure is restored afterwards.
                EnclosureInputData preview = saved.Copy(); BraceGeometry.SetRodCenter(preview, _braceDrag, new SpatialPoint(target.x, target.y, target.z));
                _project.Enclosure = preview;
                try { _rodPreviewValid = PlacementRules.Validate(_project, out _); RebuildRodPreview(); } finally { _project.Enclosure = saved; }
                _rodPreview = target;
            }
            BracePreviewValid = _rodPreviewValid;
            if (commit)
            {
                // saved is the live enclosure, so a valid commit writes the new centre into it in
                // place. An invalid one rebuilds the rod from its stored centre.
                if (_rodPreviewValid) BraceGeometry.SetRodCenter(saved, _braceDrag, new SpatialPoint(target.x, target.y, target.z));
                else { PlacementRejected?.Invoke("The rod intersects a component or another brace. Previous position retained."); RebuildRodPreview(); }
            }
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", _rodPreviewValid ? new Color(.08f, .65f, .25f) : new Color(.8f, .035f, .025f));
            foreach (var piece in _bracePieces) if (piece != null && piece.TryGetComponent(out Renderer renderer)) renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Each piece's mesh is removed from _meshes and destroyed along with the piece.
        /// Deactivating first hides the piece straight away, because Object.Destroy is deferred to
        /// the end of the frame.
        /// </summary>
        void RemoveBracePreviewPieces()
        {
            foreach (var piece in _bracePieces)
                if (piece != null)
                {
                    if (piece.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
                    {
                        var mesh = filter.sharedMesh;
                        _meshes.Remove(mesh);
                        Object.Destroy(mesh);
                    }
                    piece.gameObject.SetActive(false);
                    Object.Destroy(piece.gameObject);
                }
            _bracePieces.Clear();
        }

        /// <summary>
        /// Rebuilds from whatever enclosure _project holds at the time of the call, which may be a
        /// swapped-in preview, and then refills _bracePieces.
        /// </summary>
        void RebuildRodPreview()
        {
            RemoveBracePreviewPieces();
            CreateSolidBrace(_braceDrag);
            foreach (Transform child in _design.transform) if (child.gameObject.activeSelf && child.name.StartsWith("Brace " + _braceDrag + " ")) _bracePieces.Add(child);
        }
    }
}
