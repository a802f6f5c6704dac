/*
 * Builds and arranges extra geometry for the enclosure viewer: exploded-view offsets, reference
 * driver meshes, a temporary brace preview and an extruded slot wall. The driver builders load
 * reference asset parts, rescale them from the driver radius and depth, and share lazily created
 * textured materials. ShowNewBraceCandidate briefly swaps _project and _wood so the usual brace
 * builder draws a candidate, then moves the new children under a preview root. BeginNewBraceDrag
 * needs that preview to exist; it sets up a drag plane and captures the pointer. MoveNewBraceDrag
 * then reports design-local points through NewBraceDragged until EndNewBraceDrag clears the drag
 * flag.
 */
using System;
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo;

/// <summary>Split-viewer interface and pointer interaction for the live Cabinet Designer model.</summary>
public sealed partial class EnclosureViewport3D : MonoBehaviour
{
    /// <summary>
    /// Each part is set from its rest position plus an offset, so repeated calls never add up. The
    /// floor stays put; every other part is lifted by gap and then pushed along its own side. With
    /// gap 0.1, "Left panel" ends at rest + (-0.1, 0.1, 0). The top rises 2·gap, while "Bottom" and
    /// the feet cancel the lift and stay at rest.
    /// </summary>
    private void ApplyExplodedTransforms()
    {
        float gap = ExplodedGap;
        foreach (KeyValuePair<Transform, Vector3> pair in _explodedRest)
        {
            Transform part = pair.Key;
            // Parts whose Transform has been destroyed compare equal to null and are skipped.
            if (part == null) continue;
            Vector3 direction = Vector3.zero;
            if (part.name != "Floor")
            {
                direction = Vector3.up * gap;
                if (part.name == "Left panel") direction += Vector3.left * gap;
                else if (part.name == "Right panel") direction += Vector3.right * gap;
                else if (part.name == "Front panel assembly") direction += Vector3.back * gap;
                else if (part.name == "Back panel") direction += Vector3.forward * gap;
                else if (part.name == "Removable top" || part.name == "Top panel assembly") direction += Vector3.up * gap;
                else if (part.name == "Bottom" || part == _feetRoot) direction -= Vector3.up * gap;
                else
                {
                    // Parts matched by nothing, not even a visible opening, keep only the upward
                    // lift.
                    DesignOpening? opening = _visibleOpenings.Find(candidate => candidate.Name == part.name);
                    if (opening != null)
                    {
                        MountFrame frame = MountFrame.ForOpening(_project.Enclosure, opening);
                        // Opening-mounted parts move against their mount frame's N axis by 1.8
                        // times the gap, on top of the lift.
                        direction -= Vector(frame.N) * gap * 1.8f;
                    }
                }
            }
            part.localPosition = pair.Value + direction;
        }
    }

    /// <summary>
    /// Samples the cone's underside depth at an authored radius. It reads profile vertices with x ≥
    /// 0 and y ≈ 0, takes the nearest radius at or below and at or above sourceRadius, and
    /// interpolates between them. Example: lower x=30 at z=5 and upper x=35 at z=7 give t=0.56 at
    /// 32.8, so 6.12.
    /// </summary>
    private static float ConeUndersideAt(float sourceRadius)
    {
        float lowerSource = float.NegativeInfinity;
        float upperSource = float.PositiveInfinity;
        float lowerDepth = 0f;
        float upperDepth = 0f;
        foreach (Vector3 vertex in MaxReferenceDriverAssets.Load("ultimax-woven")[0].Vertices)
        {
            if (vertex.x < 0f || Mathf.Abs(vertex.y) > 0.001f) continue;
            // A radius closer to the target by more than the tolerance replaces the lower sample;
            // a duplicate radius keeps the deepest z.
            if (vertex.x <= sourceRadius + 0.0001f && vertex.x > lowerSource + 0.0001f) { lowerSource = vertex.x; lowerDepth = vertex.z; }
            else if (vertex.x <= sourceRadius + 0.0001f && Mathf.Abs(vertex.x - lowerSource) < 0.0001f) lowerDepth = Mathf.Max(lowerDepth, vertex.z);
            if (vertex.x >= sourceRadius - 0.0001f && vertex.x < upperSource - 0.0001f) { upperSource = vertex.x; upperDepth = vertex.z; }
            else if (vertex.x >= sourceRadius - 0.0001f && Mathf.Abs(vertex.x - upperSource) < 0.0001f) upperDepth = Mathf.Max(upperDepth, vertex.z);
        }
        // Throws when every profile vertex lies on one side of the requested radius.
        if (float.IsInfinity(lowerSource) || float.IsInfinity(upperSource)) throw new InvalidOperationException("Voice coil lies outside the authored cone.");
        // An exact hit makes both bounds the same radius, so the deeper sample is returned instead
        // of dividing by zero.
        return upperSource - lowerSource < 0.0001f
            ? Mathf.Max(lowerDepth, upperDepth)
            : Mathf.Lerp(lowerDepth, upperDepth, (sourceRadius - lowerSource) / (upperSource - lowerSource));
    }

    /// <summary>
    /// Lathes a closed ring profile whose base follows the cone underside. At radius 160, inner and
    /// outer equal 32.8 and 35.52, the same authored radii sampled here. The depths are scaled by
    /// radius/160, like the cone mesh, so the former meets the cone at any size.
    /// </summary>
    private void MtxVoiceCoil(Transform moving, float radius, float depth)
    {
        const float authoredStart = 32.8f;
        const float authoredEnd = 35.52f;
        float inner = radius * 0.205f;
        float outer = radius * 0.222f;
        float innerDepth = (ConeUndersideAt(authoredStart) + 0.02f) * radius / 160f;
        float outerDepth = (ConeUndersideAt(authoredEnd) + 0.02f) * radius / 160f;
        // The top is kept at least 0.001 above the base, so a shallow depth cannot flip or
        // collapse the profile.
        float exposedTop = Mathf.Max(depth * 0.65f, innerDepth + 0.001f);
        // The first point is repeated to close the lathed outline.
        Lathe("Moving voice coil former", new[] { new Vector2(inner, innerDepth), new Vector2(outer, outerDepth), new Vector2(outer, exposedTop), new Vector2(inner, exposedTop), new Vector2(inner, innerDepth) }, _copper, moving);
    }

    private void MaxWovenCone(Transform moving, float radius)
    {
        // The cone material is created once and reused by later builds.
        if (_referenceCone == null) { _referenceCone = ReferenceSurface("cone", .09f, .5f); _referenceCone.SetFloat("_LocalMaps", 1); }
        var part = MaxReferenceDriverAssets.Load("ultimax-woven")[0];
        var mesh = new Mesh { name = "3ds Max 2025 · " + part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // Only positions are scaled; a uniform scale leaves normal directions unchanged.
        mesh.vertices = Array.ConvertAll(part.Vertices, vertex => vertex * (radius / 160f));
        mesh.normals = part.Normals;
        var outsideTriangles = new List<int>();
        var insideTriangles = new List<int>();
        for (int i = 0; i < part.Triangles.Length; i += 3)
        {
            int a = part.Triangles[i], b = part.Triangles[i + 1], c = part.Triangles[i + 2];
            // Faces are sorted by the z sign of their authored winding normal: negative z goes to
            // submesh 0 (cone texture), the rest to submesh 1.
            var target = Vector3.Cross(part.Vertices[b] - part.Vertices[a], part.Vertices[c] - part.Vertices[a]).z < 0f ? outsideTriangles : insideTriangles;
            target.Add(a); target.Add(b); target.Add(c);
        }
        mesh.subMeshCount = 2;
        mesh.SetTriangles(outsideTriangles, 0);
        mesh.SetTriangles(insideTriangles, 1);
        mesh.RecalculateBounds();
        var cone = MeshObject("Max 2025 woven cone", mesh, _referenceCone, moving);
        // Material order matches the submesh indices, so inward-facing triangles render with
        // _rubber.
        cone.GetComponent<MeshRenderer>().sharedMaterials = new[] { _referenceCone, _rubber };
    }

    /// <summary>
    /// Builds a wood-map material whose colour, ARM and normal textures are loaded from Resources
    /// by surface name. tile sets _TextureMeters and strength sets _NormalStrength. A missing
    /// texture throws rather than leaving the material untextured.
    /// </summary>
    private Material ReferenceSurface(string surface, float tile, float strength)
    {
        var m = Material(new(.9f, .9f, .9f)); m.SetFloat("_UseWoodMaps", 1f); m.SetFloat("_Finish", 0f); m.SetFloat("_TextureMeters", tile); m.SetFloat("_NormalStrength", strength);
        foreach (var (name, suffix) in new[] { ("_WoodColor", "diff"), ("_WoodARM", "arm"), ("_WoodNormal", "nor") })
        {
            var texture = Resources.Load<Texture2D>($"ReferenceDrivers/Textures/{surface}_{suffix}");
            if (texture == null) throw new InvalidOperationException($"Missing driver texture: {surface}_{suffix}");
            m.SetTexture(name, texture);
        }
        return m;
    }

    private void ReferenceMotorAndBasket(Transform parent, float r, float depth, string style)
    {
        // All seven reference materials are created together and only checked through
        // _referenceCast.
        if (_referenceCast == null) { _referenceCast = ReferenceSurface("cast", .035f, .2f); _referenceMtxCast = ReferenceSurface("mtx-cast", .035f, .2f); _referenceSpider = ReferenceSurface("spider", .025f, .65f); _referenceMtxSpider = ReferenceSurface("mtx-spider", .025f, .65f); _referenceMotor = ReferenceSurface("brushed", .075f, .15f); _referenceRubber = ReferenceSurface("rubber", .035f, .28f); _referenceChrome = ReferenceSurface("chrome", .035f, .08f); }
        var magnetAssembly = new GameObject("Magnet length assembly").transform;
        magnetAssembly.SetParent(parent, false);
        float magnetLength = _project.Driver.MagnetLengthScale;
        // Magnet parts sit under this child, so the length scale stretches only them. The z shift
        // moves the shortened assembly: length 0.8 with depth 0.2 shifts it by 0.022.
        magnetAssembly.localScale = new(1f, 1f, magnetLength);
        magnetAssembly.localPosition = new(0f, 0f, depth * .55f * (1f - magnetLength));
        // The clamped diameter scale is also capped by 0.82 divided by the style's motor radius
        // ratio.
        float magnetRatio = Mathf.Min(Mathf.Clamp(_project.Driver.MagnetDiameterScale, .5f, 1.6f), .82f / (float)DriverPresets.MotorRadiusRatio(style));
        float armWidth = Mathf.Clamp(_project.Driver.BasketSpokeThicknessScale, .5f, 2.5f);
        int armCount = style == "wide-cast-vented" ? 8 : 6;
        // The vented style uses 8 arms offset by half a spacing; other styles use 6 arms starting
        // at angle 0.
        float armPhase = style == "wide-cast-vented" ? Mathf.PI / armCount : 0f;
        float basketRatio = (float)DriverPresets.ReferenceBasketRadialScale(style, _project.Driver.FrameDiameterCentimeter, _project.Driver.CutoutDiameterCentimeter, armWidth);
        foreach (var part in MaxReferenceDriverAssets.Load(style))
        {
            var vertices = new Vector3[part.Vertices.Length]; var normals = new Vector3[vertices.Length];
            // Radial scale is r/160 times the magnet ratio for category 2 or the basket ratio
            // otherwise; z is scaled by depth/200.
            float scale = r / 160f * (part.Category == 2 ? magnetRatio : basketRatio), length = depth / 200f;
            for (int i = 0; i < vertices.Length; i++)
            {
                var vertex = part.Vertices[i]; var normal = part.Normals[i];
                if (part.Name.EndsWith("Basket_Arms"))
                {
                    // Snaps the vertex angle to its nearest arm centerline, so the tangent below
                    // is perpendicular to that arm.
                    float angle = Mathf.Round((Mathf.Atan2(vertex.y, vertex.x) - armPhase) * armCount / (2f * Mathf.PI)) * 2f * Mathf.PI / armCount + armPhase;
                    var tangent = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
                    // Widens only the sideways offset from the arm centerline: with armWidth 1.5,
                    // an offset of 2 becomes 3.
                    vertex += tangent * (Vector3.Dot(vertex, tangent) * (armWidth - 1f));
                    // Normals take the inverse sideways factor, then the inverse of the axis
                    // scales, so shading stays correct after the stretch.
                    normal += tangent * (Vector3.Dot(normal, tangent) * ((1f / armWidth) - 1f));
                }
                vertices[i] = new(vertex.x * scale, vertex.y * scale, vertex.z * length);
                normals[i] = new(normal.x / scale, normal.y / scale, normal.z / length);
                normals[i] = normals[i].normalized;
            }
            var mesh = new Mesh { name = "3ds Max 2025 · " + part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = vertices; mesh.triangles = part.Triangles; mesh.normals = normals; mesh.RecalculateBounds();
            // The category sets the default material; the overrides below run in order, so a later
            // match wins.
            var material = part.Category == 0 ? _referenceCast : part.Category == 1 ? _referenceSpider : _referenceMotor;
            if (style == "wide-cast-vented" && part.Category == 0 && !part.Name.EndsWith("Basket_Rim")) material = _referenceMtxCast;
            if (style == "wide-cast-vented" && part.Category == 1) material = _referenceMtxSpider;
            if (part.Name.EndsWith("BindingPosts")) material = _referenceChrome;
            if (style == "wide-cast-vented" && part.Name.EndsWith("Motor_Cover")) material = _referenceRubber;
            // Magnet-category parts go under the length assembly; every other part attaches
            // straight to parent.
            MeshObject("Reference Max " + part.Name, mesh, material, part.Category == 2 ? magnetAssembly : parent);
        }
    }

    /// <summary>Removes only the detached brace phantom, preserving the committed model.</summary>
    public void ClearNewBraceCandidate()
    {
        // Drag state is reset even when no preview exists.
        _newBraceDragging = false;
        _newBraceProject = null;
        if (_newBraceRoot == null) return;
        foreach (var meshFilter in _newBraceRoot.GetComponentsInChildren<MeshFilter>())
        {
            // Each preview mesh is taken out of _meshes before release, so shared mesh tracking no
            // longer holds it.
            _meshes.Remove(meshFilter.sharedMesh);
            Release(meshFilter.sharedMesh);
        }
        // The root is hidden before being handed to Release.
        _newBraceRoot.SetActive(false);
        Release(_newBraceRoot);
        _newBraceRoot = null;
    }

    /// <summary>Shows a candidate brace as a tinted preview while leaving the committed model unchanged.</summary>
    public void ShowNewBraceCandidate(SubwooferProjectFile candidate, int index, bool valid)
    {
        // Any earlier preview is removed first, so only one candidate exists at a time.
        ClearNewBraceCandidate();
        if (_design == null) return;
        var committedProject = _project;
        var committedWood = _wood;
        var committedDesignChildren = new HashSet<Transform>();
        // Snapshot of the committed children, used to pick out the ones CreateSolidBrace adds.
        foreach (Transform sourcePart in _design.transform) committedDesignChildren.Add(sourcePart);
        if (_newBraceMaterial == null) _newBraceMaterial = Material(new Color(0.1f, 0.85f, 0.55f));
        Color candidateColor = valid ? new Color(0.1f, 0.85f, 0.55f)
            : new Color(1f, 0.14f, 0.1f);
        // The shared preview material is recoloured on each call: green when valid, red when not.
        _newBraceMaterial.SetColor("_Color", candidateColor);
        _newBraceRoot = new GameObject("New brace preview");
        _newBraceRoot.transform.SetParent(_design.transform, false);
        try
        {
            // CreateSolidBrace reads _project and _wood, so the candidate and the tint stand in
            // for the committed state during this call.
            _project = candidate;
            _wood = _newBraceMaterial;
            CreateSolidBrace(index);
        }
        finally
        {
            // Runs even if building throws, so the committed project and material are always
            // restored.
            _project = committedProject;
            _wood = committedWood;
            // Keep only meshes created under the preview; leave committed geometry rooted as-is.
            var candidateParts = new List<Transform>();
            // New children are collected first and reparented after, because reparenting would
            // change the child list being enumerated.
            foreach (Transform generatedPart in _design.transform)
                if (generatedPart != _newBraceRoot.transform && !committedDesignChildren.Contains(generatedPart))
                    candidateParts.Add(generatedPart);
            foreach (var candidatePart in candidateParts)
                candidatePart.SetParent(_newBraceRoot.transform, false);
        }
        // Set only after a successful build; if the build throws, _newBraceProject stays null and
        // dragging cannot start.
        _newBraceProject = candidate;
        _newBraceIndex = index;
    }

    /// <summary>
    /// Returns false without a preview, so the caller can route the event elsewhere. A rod drags in
    /// the plane across its axis, through its centre. Other braces drag in a plane holding the
    /// brace axis, turned toward the camera, through the anchor point on that axis.
    /// </summary>
    private bool BeginNewBraceDrag(PointerDownEvent e)
    {
        if (_newBraceRoot == null || _newBraceProject == null) return false;
        var enclosure = _newBraceProject.Enclosure;
        var normal = Vector3.zero;
        // Axis returns a component index, giving a unit vector along the brace axis in design
        // space.
        normal[BraceGeometry.Axis(enclosure, _newBraceIndex)] = 1;
        bool rod = BraceGeometry.Type(enclosure, _newBraceIndex) == "Rod";
        var dragDirection = _design.transform.InverseTransformDirection(_camera.transform.forward);
        if (rod) dragDirection = normal;
        else
        {
            dragDirection -= normal * Vector3.Dot(dragDirection, normal);
            // When the camera looks almost down the axis, the projected length is under 0.1, so a
            // fixed perpendicular direction is used.
            if (dragDirection.sqrMagnitude < .01f) dragDirection = normal.x > .5f ? Vector3.forward : Vector3.right;
        }
        var anchor = rod ? Vector(BraceGeometry.RodCenter(enclosure, _newBraceIndex)) : normal * (float)BraceGeometry.Anchor(enclosure, _newBraceIndex);
        // The plane is built in design space and converted to world space for raycasting with
        // pointer rays.
        _newBraceDragPlane = new(_design.transform.TransformDirection(dragDirection.normalized), _design.transform.TransformPoint(anchor));
        _newBraceDragging = true;
        // Captures the pointer so moves and release outside the image still reach this drag.
        PointerCaptureHelper.CapturePointer(_image, e.pointerId);
        e.StopPropagation();
        return true;
    }

    private bool MoveNewBraceDrag(PointerMoveEvent e)
    {
        if (!_newBraceDragging) return false;
        // A ray that misses the plane raises no event, but the move is still consumed.
        if (_newBraceDragPlane.Raycast(PointerRay(new(e.localPosition.x, e.localPosition.y)), out float distance))
        {
            var local = _design.transform.InverseTransformPoint(PointerRay(new(e.localPosition.x, e.localPosition.y)).GetPoint(distance));
            // Reports the hit in design-local coordinates.
            NewBraceDragged?.Invoke(new(local.x, local.y, local.z));
            _newBraceDragging = true;
        }
        e.StopPropagation();
        return true;
    }

    private bool EndNewBraceDrag(PointerUpEvent e)
    {
        if (!_newBraceDragging) return false;
        _newBraceDragging = false;
        // Capture is released only if this image still holds it.
        if (PointerCaptureHelper.HasPointerCapture(_image, e.pointerId))
            PointerCaptureHelper.ReleasePointer(_image, e.pointerId);
        e.StopPropagation();
        return true;
    }

    /// <summary>
    /// Drops consecutive points closer than 1e-8 in summed |dx|+|dz|, plus a closing point equal to
    /// the first. Walls then run from -height/2 to height/2, shifted by -mouth in x. Caps come from
    /// SlotWallEdges.Triangles at both heights. Vertices are never shared, so each triangle keeps
    /// its own normals.
    /// </summary>
    private static Mesh ExtrudeEditedSlot(List<SlotPoint> polygon, float mouth, float height)
    {
        var cleaned = new List<SlotPoint>();
        foreach (var p in polygon)
            if (cleaned.Count == 0 || Mathf.Abs((float)p.X - (float)cleaned[^1].X) + Mathf.Abs((float)p.Z - (float)cleaned[^1].Z) > 1e-8f)
                cleaned.Add(p);
        if (cleaned.Count > 1 && Mathf.Abs((float)cleaned[0].X - (float)cleaned[^1].X) + Mathf.Abs((float)cleaned[0].Z - (float)cleaned[^1].Z) < 1e-8f)
            cleaned.RemoveAt(cleaned.Count - 1);
        polygon = cleaned;
        var vertices = new List<Vector3>(); var triangles = new List<int>(); var normals = new List<Vector3>();
        // The signed area's sign flips the edge normals so both windings give normals on the same
        // side.
        int winding = Math.Sign(SharedSlotGeometry.SignedArea(polygon)); int count = polygon.Count;
        var edgeNormals = new Vector3[count];
        for (int i = 0; i < count; i++)
        { var a = polygon[i]; var b = polygon[(i + 1) % count]; var direction = new Vector3((float)(b.Z - a.Z), 0f, (float)(a.X - b.X)); edgeNormals[i] = direction.normalized * winding; }
        for (int i = 0; i < count; i++)
        {
            var p = polygon[i]; var next = polygon[(i + 1) % count]; var normal = edgeNormals[i];
            var startNormal = normal; var endNormal = normal;
            // Neighbouring edges whose normals have a dot above 0.9 (under about 26°) get an
            // averaged normal at the shared corner; sharper corners stay hard.
            if (Vector3.Dot(normal, edgeNormals[(i + count - 1) % count]) > .9f) startNormal = (normal + edgeNormals[(i + count - 1) % count]).normalized;
            if (Vector3.Dot(normal, edgeNormals[(i + 1) % count]) > .9f) endNormal = (normal + edgeNormals[(i + 1) % count]).normalized;
            Vector3[] q = { new((float)p.X - mouth, -height / 2, (float)p.Z), new((float)next.X - mouth, -height / 2, (float)next.Z), new((float)next.X - mouth, height / 2, (float)next.Z), new((float)p.X - mouth, height / 2, (float)p.Z) };
            Vector3[] wallNormals = { startNormal, endNormal, endNormal, startNormal };
            // Triangle order is chosen so each wall's face winding agrees with its edge normal.
            int[] pattern = Vector3.Dot(Vector3.Cross(q[1] - q[0], q[2] - q[0]), normal) > 0 ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 };
            foreach (int j in pattern) { triangles.Add(vertices.Count); vertices.Add(q[j]); normals.Add(wallNormals[j]); }
        }
        var shell = SlotWallEdges.Triangles(polygon);
        for (int face = 0; face < shell.Count; face += 3)
            foreach (int sign in new[] { -1, 1 })
            {
                var v = new Vector3[3];
                for (int j = 0; j < 3; j++) { var p = polygon[shell[face + j]]; v[j] = new((float)p.X - mouth, sign * height / 2, (float)p.Z); }
                var outward = Vector3.Cross(v[1] - v[0], v[2] - v[0]);
                // Collinear cap triangles have no area and are skipped.
                if (outward.sqrMagnitude < 1e-20f) continue;
                // Swaps two corners so each cap faces down at the bottom (-1) and up at the top
                // (+1).
                if (Vector3.Dot(Vector3.Cross(v[1] - v[0], v[2] - v[0]), Vector3.up * sign) < 0) (v[1], v[2]) = (v[2], v[1]);
                foreach (var vertex in v) { triangles.Add(vertices.Count); vertices.Add(vertex); normals.Add(Vector3.up * sign); }
            }
        var mesh = new Mesh { name = "Individually rounded slot wall", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); return mesh;
    }
}
