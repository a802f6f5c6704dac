/*
 * Drives the interactive 3D enclosure viewport: it turns pointer, touch and wheel input into
 * orbit, pan, zoom, part dragging and brace dragging; animates cones and surrounds from the
 * complex displacement of the current operating point; and animates the exploded view together
 * with the camera. Down decides the gesture by setting the flags _dragging, _panning, _partDrag,
 * _braceDrag and _multiTouch, Move acts on them while the pointer is captured, and Up or
 * CancelPointers commits and clears them. Update advances the explosion every frame before it
 * animates motion, and OnDestroy unregisters the same callbacks and frees the GPU and scene
 * objects the viewport owns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SubwooferPhysics.Core;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        /// <summary>
        /// Builds a triangular prism whose right angle sits at (x, z), with legs of length size
        /// running toward -x when sx is 1 and toward -z when sz is 1; for example, sx = 1 and size
        /// = 0.05 put the second corner at x - 0.05.
        /// </summary>
        void Corner(float x, float z, float height, float size, int sx, int sz)
        {
            float bottom = -height / 2f, top = height / 2f;
            var corners = new[]
            {
                new Vector3(x, bottom, z),
                new Vector3(x - sx * size, bottom, z),
                new Vector3(x, bottom, z - sz * size),
                new Vector3(x, top, z),
                new Vector3(x - sx * size, top, z),
                new Vector3(x, top, z - sz * size)
            };
            // Eight triangles: the bottom and top caps, then each of the three rectangular sides
            // split into two. Every index gets its own vertex below, so no vertex is shared and
            // RecalculateNormals gives flat faces with hard edges.
            int[] order = { 0, 2, 1, 3, 4, 5, 0, 1, 4, 0, 4, 3, 1, 2, 5, 1, 5, 4, 2, 0, 3, 2, 3, 5 };
            var vertices = new Vector3[order.Length];
            var triangles = new int[order.Length];
            float centerY = (float)_project.Enclosure.InnerCenterYMeter;
            for (int i = 0; i < order.Length; i++)
            {
                vertices[i] = corners[order[i]];
                // Lifts the prism, which is centred on y = 0, so that it is centred on the
                // enclosure's inner cavity.
                vertices[i].y += centerY;
                triangles[i] = i;
            }
            var mesh = new Mesh { name = "45 degree triangular insert" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            MeshObject("45 degree corner", mesh, _edge, _design.transform);
        }

        void Update()
        {
            // Runs before the early return so the explode animation still plays when nothing is
            // playing or no project is loaded; it uses unscaled time, while cone motion below uses
            // scaled time.
            AdvanceExplosion(Time.unscaledDeltaTime);
            if (_project == null || !_playing || _point == null)
                return;
            // Advances 0.8 cycles per second (2π·0.8 rad/s) and wraps into [0, 2π) so the phase
            // never grows without bound.
            _phase = Mathf.Repeat(_phase + Time.deltaTime * 2f * Mathf.PI * 0.8f, 2f * Mathf.PI);
            ApplyMotion(1f);
        }

        public void EvaluateMotionForTest(float phase)
        {
            _phase = phase;
            ApplyMotion(1f);
        }

        /// <summary>
        /// Returns the cone's full local z, which is its rest z plus the animated offset, not the
        /// offset alone.
        /// </summary>
        public float FirstConeOffset => _motion.Count != 0 ? _motion[0].Cone.localPosition.z : 0f;

        /// <summary>
        /// enabled scales every offset: 1 gives full motion and 0 puts every cone and surround back
        /// at rest.
        /// </summary>
        void ApplyMotion(float enabled)
        {
            foreach (var motion in _motion)
            {
                double real = _point == null ? 0d : motion.Passive ? _point.PassiveRadiatorDisplacementPeakRealMeter : _point.ConeDisplacementPeakRealMeter;
                double imaginary = _point == null ? 0d : motion.Passive ? _point.PassiveRadiatorDisplacementPeakImaginaryMeter : _point.ConeDisplacementPeakImaginaryMeter;
                // Magnitude of the complex displacement phasor.
                double peak = Math.Sqrt(real * real + imaginary * imaginary);
                // Visual amplitude is 45% of the surround width, clamped to 0.0005–0.012; for
                // example, Outer − Inner = 0.02 gives 0.009.
                float travel = Mathf.Min(0.012f, Mathf.Max(0.0005f, (motion.Outer - motion.Inner) * 0.45f));
                // Maps the physical peak onto that travel, but never magnifies by more than 5×: a
                // peak of 0.003 against a travel of 0.009 gives scale 3, while a peak of 0.001
                // would give 9 and is capped to 5.
                double scale = peak > 0d ? Math.Min(5d, travel / peak) : 0d;
                // Real part of X·e^{iφ}, so the displacement's phase relative to the drive shows
                // up as a time shift.
                float offset = enabled * (float)((real * Math.Cos(_phase) - imaginary * Math.Sin(_phase)) * scale);
                if (motion.Inverted)
                    offset = -offset;
                // Vector3.back is −z, so a positive offset lowers the cone's local z, the same
                // direction the surround vertices move below.
                motion.Cone.localPosition = motion.Rest + Vector3.back * offset;
                // Always deforms from a copy of the rest vertices, so offsets never accumulate
                // from frame to frame.
                var vertices = (Vector3[])motion.Vertices.Clone();
                for (int i = 0; i < vertices.Length; i++)
                {
                    float radius = Mathf.Sqrt(vertices[i].x * vertices[i].x + vertices[i].y * vertices[i].y);
                    // The weight is 1 at the inner edge, where the surround meets the cone, and
                    // falls to 0 at the outer edge, where it stays fixed, so the surround
                    // stretches between them.
                    vertices[i].z -= offset * Mathf.Clamp01((motion.Outer - radius) / (motion.Outer - motion.Inner));
                }
                motion.Surround.vertices = vertices;
                motion.Surround.RecalculateNormals();
                motion.Surround.RecalculateBounds();
            }
        }

        void Resize(GeometryChangedEvent e)
        {
            if (_camera == null || e.newRect.height <= 0f || e.newRect.width <= 0f)
                return;
            // Matches the camera's aspect to the panel so the rendered image is not stretched.
            _camera.aspect = e.newRect.width / e.newRect.height;
            // Renders at 1.5× the panel width for sharpness. Mobile clamps this to 360–1280;
            // desktop uses at least 800 and at most the screen width held within 2400–4096. For
            // example, a 1000×500 desktop panel gives width 1500 and, from aspect 2, height 750.
            int width = Mathf.Clamp(Mathf.RoundToInt(e.newRect.width * 1.5f),
                MobileExperience.Enabled ? 360 : 800,
                MobileExperience.Enabled ? 1280 : Mathf.Clamp(Screen.width, 2400, 4096));
            int height = Mathf.Clamp(Mathf.RoundToInt(width / _camera.aspect), 100,
                MobileExperience.Enabled ? 1280 : Mathf.Clamp(Screen.height, 1800, 4096));
            // Resizes only when the size changes, and releases the GPU texture first because the
            // dimensions cannot change on a created texture.
            if (_texture.height != height || _texture.width != width)
            {
                _texture.Release();
                _texture.width = width;
                _texture.height = height;
                _texture.Create();
            }
            if (MobileExperience.Enabled)
                FitView();
        }

        void Down(PointerDownEvent e)
        {
            if (!_image.enabledInHierarchy)
                return;
            var position = new Vector2(e.position.x, e.position.y);
            var local = new Vector2(e.localPosition.x, e.localPosition.y);
            // In the exploded view, a left press only orbits: picking, placement and brace editing
            // are skipped.
            if (e.button == 0 && Exploded)
            {
                _partDrag = false;
                _braceDrag = -1;
                _panning = false;
                _dragging = true;
                _pointer = position;
                _image.CapturePointer(e.pointerId);
                e.StopPropagation();
                return;
            }
            if (e.button == 0 && BeginNewBraceDrag(e))
                return;
            if (e.pointerType == "touch")
            {
                // Tracks every touch by pointer id; once a second finger lands, any drag in
                // progress is dropped and Move treats the touches as a pinch and pan.
                _touches[e.pointerId] = position;
                _image.CapturePointer(e.pointerId);
                if (_touches.Count > 1)
                {
                    _partDrag = false;
                    _dragging = false;
                    _multiTouch = true;
                    e.StopPropagation();
                    return;
                }
            }
            if (e.button != 0 && e.button != 1 && e.button != 2)
                return;
            _image.Focus();
            // Middle button, or right button with Shift, pans; a right press without Shift falls
            // through to orbit.
            _panning = e.button == 2 || e.button == 1 && e.shiftKey;
            _partDrag = false;
            if (e.button == 0 && SelectEdge(local))
            {
                _dragging = false;
                e.StopPropagation();
                return;
            }
            if (e.button == 0 && PickOpening(local, out DesignOpening opening, out Vector2 point))
            {
                // Starts dragging an existing part only when the hit point lies inside the
                // opening. The grab offset keeps the grabbed spot under the pointer, so the part
                // does not jump to centre on it.
                if (opening.Contains(point.x, point.y))
                {
                    _dragFace = opening.Face;
                    _selected?.Invoke(opening.Driver, opening.Index);
                    _dragDriver = opening.Driver;
                    _partDrag = true;
                    _selectionDriver = opening.Driver;
                    _selectionIndex = opening.Index;
                    _grabOffset = point - new Vector2((float)opening.X, (float)opening.Y);
                }
                // A face hit outside any opening places a new item at once in the placement modes;
                // in SelectAndTransform it falls through to orbiting instead.
                if (!_partDrag && _mode != ViewportInteractionMode.SelectAndTransform)
                {
                    _dragDriver = _mode == ViewportInteractionMode.PlaceDriver;
                    _grabOffset = Vector2.zero;
                    PlaceAt(point);
                    e.StopPropagation();
                    return;
                }
            }
            // With no part drag, the press orbits or pans, and a left press may also start a brace
            // drag.
            _dragging = !_partDrag;
            _pointer = position;
            _image.CapturePointer(e.pointerId);
            if (!_partDrag && e.button == 0)
                BeginBraceDrag(local);
            e.StopPropagation();
        }

        bool DragFacePoint(Vector2 local, out Vector2 point)
        {
            point = Vector2.zero;
            if (_project == null)
                return false;
            Rect rect = _image.contentRect;
            if (rect.width <= 0f || rect.height <= 0f)
                return false;
            // The panel's local y runs downward while viewport y runs upward, hence the flip.
            Ray ray = _camera.ViewportPointToRay(new Vector3(local.x / rect.width, 1f - local.y / rect.height, 0f));
            MountFrame frame = MountFrame.For(_project.Enclosure, _dragFace);
            Vector3 normal = _design.transform.TransformDirection(Vector(frame.N));
            // Rejects rays that are nearly parallel to the face or run the wrong way along its
            // normal, where a tiny pointer move would send the hit point far away.
            if (Vector3.Dot(ray.direction, normal) <= 0.05f)
                return false;
            var plane = new Plane(-normal, _design.transform.TransformPoint(Vector(frame.Origin)));
            if (!plane.Raycast(ray, out float enter))
                return false;
            // Converts the hit back into design-local space and then into the face's own 2D frame,
            // the same coordinates the openings use.
            Vector3 hit = _design.transform.InverseTransformPoint(ray.GetPoint(enter));
            SpatialPoint onFace = frame.Local(new SpatialPoint(hit.x, hit.y, hit.z));
            point = new Vector2((float)onFace.X, (float)onFace.Y);
            return true;
        }

        void PlaceAt(Vector2 point)
        {
            point -= _grabOffset;
            MountFrame frame = MountFrame.For(_project.Enclosure, _dragFace);
            // Normalises to half-extents, so the face centre is 0 and its edges are ±1; for
            // example, a face 0.4 wide and a point at x = 0.1 give 0.5.
            _placed?.Invoke(point.x / (float)(frame.Width / 2d), point.y / (float)(frame.Height / 2d), _dragDriver);
        }

        void Move(PointerMoveEvent e)
        {
            if (MoveNewBraceDrag(e))
                return;
            var position = new Vector2(e.position.x, e.position.y);
            var local = new Vector2(e.localPosition.x, e.localPosition.y);
            // Hover highlighting runs only while nothing is captured; when no edge is under the
            // pointer, it falls back to the selected edge.
            if (!Exploded && _newBraceRoot == null && !_image.HasPointerCapture(e.pointerId))
            {
                int edge = PickEdge(local);
                ShowEdge(edge >= 0 ? edge : SelectedEdgeId);
            }
            if (e.pointerType == "touch" && _touches.ContainsKey(e.pointerId))
            {
                // Snapshots the touch positions before and after this finger's update; updating an
                // existing key keeps the enumeration order, so index 0 and 1 refer to the same
                // fingers in both lists.
                var before = new List<Vector2>(_touches.Values);
                _touches[e.pointerId] = position;
                var after = new List<Vector2>(_touches.Values);
                if (_multiTouch)
                {
                    if (after.Count == 2)
                        ApplyTwoFingerGesture(before[0], before[1], after[0], after[1]);
                    e.StopPropagation();
                    return;
                }
            }
            if (!_image.HasPointerCapture(e.pointerId))
                return;
            if (_braceDrag >= 0)
            {
                MoveBrace(local, false);
                e.StopPropagation();
                return;
            }
            if (_partDrag)
            {
                if (DragFacePoint(local, out Vector2 point))
                {
                    PlaceAt(point);
                    // Records when the last drag placement happened.
                    _lastDragTime = Time.unscaledTime;
                }
                e.StopPropagation();
                return;
            }
            if (!_dragging)
                return;
            Vector2 delta = position - _pointer;
            _pointer = position;
            if (_panning)
            {
                // The pan step scales with orbit distance so the scene moves at a similar
                // on-screen rate at any zoom.
                PanWorld((-_camera.transform.right * delta.x + _camera.transform.up * delta.y) * _distance * 0.0015f);
                return;
            }
            // 0.3° of yaw and 0.25° of pitch per pixel; pitch stays within −30° to 85° so the
            // orbit can never flip over the top.
            _yaw += delta.x * 0.3f;
            _pitch = Mathf.Clamp(_pitch - delta.y * 0.25f, -30f, 85f);
            UpdateCamera();
        }

        void Up(PointerUpEvent e)
        {
            if (EndNewBraceDrag(e))
                return;
            if (e.pointerType == "touch")
            {
                _touches.Remove(e.pointerId);
                if (_multiTouch)
                {
                    if (_image.HasPointerCapture(e.pointerId))
                        _image.ReleasePointer(e.pointerId);
                    if (_touches.Count == 0)
                        _multiTouch = false;
                    e.StopPropagation();
                    return;
                }
            }
            var local = new Vector2(e.localPosition.x, e.localPosition.y);
            // Places once more at the release point so the final position matches where the
            // pointer was let go.
            if (_partDrag && DragFacePoint(local, out Vector2 point))
                PlaceAt(point);
            if (_braceDrag >= 0)
            {
                MoveBrace(local, true);
                // The index is kept before _braceDrag is reset so BraceSelected still gets it;
                // PlacementFinished is raised first.
                int brace = _braceDrag;
                _braceDrag = -1;
                PlacementFinished?.Invoke();
                BraceSelected?.Invoke(brace);
            }
            if (_partDrag)
                PlacementFinished?.Invoke();
            _partDrag = false;
            _dragging = false;
            if (_image.HasPointerCapture(e.pointerId))
                _image.ReleasePointer(e.pointerId);
        }

        public void ApplyTwoFingerGesture(Vector2 oldA, Vector2 oldB, Vector2 newA, Vector2 newB)
        {
            float oldSpan = Vector2.Distance(oldA, oldB);
            float newSpan = Vector2.Distance(newA, newB);
            // Spans of 4 px or less are ignored so the ratio is not taken over tiny or zero
            // distances.
            if (oldSpan > 4f && newSpan > 4f)
                _distance = Mathf.Clamp(_distance * oldSpan / newSpan, 0.3f, 8f);
            // Pans by the movement of the two fingers' midpoint.
            Vector2 shift = (newA + newB - oldA - oldB) / 2f;
            PanWorld((-_camera.transform.right * shift.x + _camera.transform.up * shift.y) * _distance * 0.0015f);
        }

        void CancelPointers()
        {
            // Raises PlacementFinished for any drag that was in progress, so listeners see it end
            // even though no pointer-up arrives.
            if (_braceDrag >= 0)
            {
                _braceDrag = -1;
                PlacementFinished?.Invoke();
            }
            if (_partDrag)
                PlacementFinished?.Invoke();
            // Collects the ids before clearing, and adds the mouse id, so every capture this view
            // may hold is released.
            var pointerIds = new List<int>(_touches.Keys);
            pointerIds.Add(PointerId.mousePointerId);
            _touches.Clear();
            _multiTouch = false;
            _partDrag = false;
            _dragging = false;
            foreach (int pointerId in pointerIds)
            {
                if (_image.HasPointerCapture(pointerId))
                    _image.ReleasePointer(pointerId);
            }
        }

        void OnApplicationFocus(bool focused)
        {
            _windowFocused = focused;
            // When the window loses focus, pointer-up events may never arrive, so every gesture is
            // cancelled.
            if (!focused)
                CancelPointers();
        }

        /// <summary>
        /// Normal on the rounded edge of a slot, where side is the ±1 sign of the wall. Once the
        /// depth reaches the radius, or there is no radius, the normal is purely sideways.
        /// Otherwise it follows the circle: radius 1 and depth 0.4 give inset 0.6 and the normal
        /// (−0.8·side, 0, −0.6).
        /// </summary>
        static Vector3 SlotEdgeNormal(int side, float depth, float radius)
        {
            if (radius <= 0f || depth >= radius)
                return new Vector3(-side, 0f, 0f);
            float inset = radius - depth;
            return new Vector3(-side * Mathf.Sqrt(Mathf.Max(0f, radius * radius - inset * inset)), 0f, -inset).normalized;
        }

        public void ReplayDragForTest(Vector3 start, Vector3 end)
        {
            // The test points are in design-local space and are moved into world space before they
            // are projected.
            start = _design.transform.TransformPoint(start);
            end = _design.transform.TransformPoint(end);
            SendPointerForTest(EventType.MouseDown, start);
            SendPointerForTest(EventType.MouseDrag, end);
            SendPointerForTest(EventType.MouseUp, end);
        }

        void SendPointerForTest(EventType type, Vector3 world)
        {
            Vector3 viewport = _camera.WorldToViewportPoint(world);
            // World to viewport, then to panel-local with y flipped, then to panel coordinates as
            // a real pointer would report them.
            Vector2 panel = _image.LocalToWorld(new Vector2(viewport.x * _image.contentRect.width, (1f - viewport.y) * _image.contentRect.height));
            // A legacy Event is built only because the pooled pointer events can be created from
            // one; the using blocks return each event to its pool.
            var evt = new Event { type = type, button = 0, mousePosition = panel };
            if (type == EventType.MouseDown)
            {
                using (var down = PointerDownEvent.GetPooled(evt))
                {
                    down.target = _image;
                    _image.SendEvent(down);
                }
            }
            else if (type == EventType.MouseUp)
            {
                using (var up = PointerUpEvent.GetPooled(evt))
                {
                    up.target = _image;
                    _image.SendEvent(up);
                }
            }
            else
            {
                using (var move = PointerMoveEvent.GetPooled(evt))
                {
                    move.target = _image;
                    _image.SendEvent(move);
                }
            }
        }

        void Wheel(WheelEvent e)
        {
            // Each wheel unit moves the camera 0.06 closer or farther, within 0.5–5.
            _distance = Mathf.Clamp(_distance + e.delta.y * 0.06f, 0.5f, 5f);
            UpdateCamera();
            e.StopPropagation();
        }

        void UpdateCamera()
        {
            if (_camera == null)
                return;
            // Orbits around _cameraTarget: the offset −z·distance is rotated by pitch and then
            // yaw, so a positive pitch puts the camera above the target.
            _camera.transform.position = _cameraTarget + Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.back * _distance;
            _camera.transform.LookAt(_cameraTarget);
            Transform floor = _design == null ? null : _design.transform.Find("Floor");
            if (floor != null)
                floor.gameObject.SetActive(_camera.transform.position.y > floor.position.y + 0.015f);
        }

        static void Release(UnityEngine.Object item)
        {
            if (item == null)
                return;
            // Destroy is deferred to the end of the frame and is not allowed in edit mode, where
            // DestroyImmediate is used instead.
            if (Application.isPlaying)
            {
                Destroy(item);
                return;
            }
            DestroyImmediate(item);
        }

        void OnDestroy()
        {
            if (_image != null)
            {
                _image.UnregisterCallback<PointerDownEvent>(Down);
                _image.UnregisterCallback<PointerMoveEvent>(Move);
                _image.UnregisterCallback<PointerUpEvent>(Up);
                _image.UnregisterCallback<WheelEvent>(Wheel);
                _image.UnregisterCallback<GeometryChangedEvent>(Resize);
            }
            if (_texture != null)
            {
                // Frees the texture's GPU memory before the texture object itself is destroyed.
                _texture.Release();
                Release(_texture);
            }
            foreach (var mesh in _meshes)
                Release(mesh);
            foreach (var material in _materials)
                Release(material);
            if (_studioEnvironment != null)
                Release(_studioEnvironment);
            if (_studioBackdropMesh != null)
                Release(_studioBackdropMesh);
            var volume = GetComponent<UnityEngine.Rendering.Volume>();
            if (volume != null && volume.profile != null)
                Release(volume.profile);
        }

        /// <summary>
        /// Stays true while the collapse animation is still running, so input keeps its
        /// exploded-view behaviour until the parts are fully back.
        /// </summary>
        public bool Exploded => _explodeRequested || _explodeAmount > 0f;

        public bool ExplodeRequested => _explodeRequested;

        float ExplodedGap
        {
            get
            {
                if (_project == null)
                    return 0f;
                float largest = Mathf.Max(_project.Enclosure.ExternalWidthCentimeter,
                    Mathf.Max(_project.Enclosure.ExternalHeightCentimeter, _project.Enclosure.ExternalDepthCentimeter));
                // Scales with the largest outer dimension in centimetres, with a floor of 0.12: 60
                // cm gives 0.21, while 20 cm gives 0.07 and is raised to 0.12. The result is then
                // multiplied by the current explode amount.
                return Mathf.Max(0.12f, largest * 0.0035f) * _explodeAmount;
            }
        }

        public void SetExploded(bool value, bool animate = true)
        {
            // Clears any pending new-brace candidate and any edge highlight before switching
            // views.
            ClearNewBraceCandidate();
            _explodeRequested = value;
            ShowEdge(-1);
            float target = value ? 1f : 0f;
            if (!animate || _design == null)
            {
                _explodeAnimating = false;
                _explodeAmount = target;
                ApplyExplodedTransforms();
                ApplyInspectionPanelMode();
                FitView();
                return;
            }
            _explodeFrom = _explodeAmount;
            _explodeElapsed = 0f;
            // 0.85 s for a full swing, shortened in proportion to the remaining distance but never
            // below 0.15 of it, which is about 0.13 s.
            _explodeDuration = 0.85f * Mathf.Max(0.15f, Mathf.Abs(target - _explodeFrom));
            _explodeCameraFromTarget = _cameraTarget;
            _explodeCameraFromDistance = _distance;
            // Sets the end state briefly so FitView can frame it, stores that framing as the
            // camera's destination, and then restores the start values so the animation moves from
            // the current view to the fitted one.
            _explodeAmount = target;
            FitView();
            _explodeCameraToTarget = _cameraTarget;
            _explodeCameraToDistance = _distance;
            _explodeAmount = _explodeFrom;
            _cameraTarget = _explodeCameraFromTarget;
            _distance = _explodeCameraFromDistance;
            UpdateCamera();
            // Does not animate when start and target already match within 1e-6.
            _explodeAnimating = Mathf.Abs(target - _explodeFrom) > 1e-06f;
            ApplyInspectionPanelMode();
        }

        void AdvanceExplosion(float elapsed)
        {
            if (!_explodeAnimating)
                return;
            // Negative frame times are ignored, so the animation never runs backwards.
            _explodeElapsed += Mathf.Max(0f, elapsed);
            float t = Mathf.Clamp01(_explodeElapsed / _explodeDuration);
            // Smoothstep easing: t = 0.25 gives 0.15625 and t = 0.5 gives 0.5, so the motion
            // starts and stops gently.
            float eased = t * t * (3f - 2f * t);
            _explodeAmount = Mathf.Lerp(_explodeFrom, _explodeRequested ? 1f : 0f, eased);
            _cameraTarget = Vector3.Lerp(_explodeCameraFromTarget, _explodeCameraToTarget, eased);
            _distance = Mathf.Lerp(_explodeCameraFromDistance, _explodeCameraToDistance, eased);
            ApplyExplodedTransforms();
            UpdateCamera();
            if (t >= 1f)
            {
                _explodeAnimating = false;
                // The inspection panel mode is applied once more when the animation ends, since
                // Exploded may have changed now that the amount has settled.
                ApplyInspectionPanelMode();
            }
        }

        void RegisterExplodedParts()
        {
            // Cleared first so parts that have been removed drop out; only direct children of the
            // design root are recorded as movable parts.
            _explodedRest.Clear();
            foreach (Transform part in _design.transform)
                _explodedRest[part] = part.localPosition;
            ApplyExplodedTransforms();
        }
    }
}
