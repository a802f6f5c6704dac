/*
 * Checks the 3D view built by `EnclosureViewport3D` by finding children of the "Parametric
 * cabinet" transform by name and inspecting their meshes. Drags are simulated as UI pointer
 * events: a world point is projected through `DesignCamera` into the viewport image's content
 * rectangle. The placement and brace tests partly bypass the view and call `PlacementRules`,
 * `DesignLayout` and `BraceGeometry` on a project directly. Mesh checks cover triangle counts,
 * winding against vertex normals, and exact axis normals on flat faces.
 */
using System.Linq;
using SubwooferPhysics.UnityDemo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Jobs A10–A13: the 3D view builds the model, places parts, previews braces and moves the camera.</summary>
public class ViewportTests
{
    /// <summary>
    /// `Find` returns null for an absent child, which the brace tests use to show that no preview
    /// exists.
    /// </summary>
    static Transform Cabinet(Designer d) => d.Field<EnclosureViewport3D>("_viewport").transform.Find("Parametric cabinet");

    /// <summary>A user's pointer press, move or release over a world point of the view.</summary>
    static void Pointer<T>(Designer d, Vector3 world) where T : PointerEventBase<T>, new()
    {
        var image = d.Field<Image>("_viewportImage");
        // Viewport coordinates run from 0 to 1 with y pointing up.
        Vector3 v = d.Field<EnclosureViewport3D>("_viewport").DesignCamera.WorldToViewportPoint(world);
        // Scaled to the image's content size with y flipped, because UI Toolkit y grows downward,
        // then turned into panel coordinates.
        var position = image.LocalToWorld(new Vector2(v.x * image.contentRect.width, (1 - v.y) * image.contentRect.height));
        // Button 0 is the primary button; the pooled event is returned when the method ends.
        using var e = PointerEventBase<T>.GetPooled(new Event { button = 0, mousePosition = position });
        e.target = image;
        image.SendEvent(e);
        d.Frames(1);
    }

    static void Drag(Designer d, Vector3 from, Vector3 to)
    {
        Pointer<PointerDownEvent>(d, from);
        Pointer<PointerMoveEvent>(d, to);
        Pointer<PointerUpEvent>(d, to);
    }

    static void AssertWindingsFollowNormals(Transform cabinet)
    {
        // Only the rounded shell and slot-wall meshes are checked here.
        foreach (var filter in cabinet.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh.name.StartsWith("Rounded shell") || f.sharedMesh.name == "Individually rounded slot wall"))
        {
            Vector3[] p = filter.sharedMesh.vertices, n = filter.sharedMesh.normals;
            int[] t = filter.sharedMesh.triangles;
            Assert.Equal(p.Length, n.Length);
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(p[t[i + 1]] - p[t[i]], p[t[i + 2]] - p[t[i]]), n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) >= -1e-10f, "Reversed triangle in " + filter.name);
        }
    }

    [Fact]
    public void TheDefaultDesignBuildsACabinetWithDriverAndPortMeshes()
    {
        using var designer = new Designer();
        var cabinet = Cabinet(designer);

        foreach (var part in new[] { "Front panel assembly", "Woofer 1", "Slot port" })
        {
            var meshes = cabinet.Find(part).GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).ToArray();
            Assert.NotEmpty(meshes);
            // Each part needs vertices and a triangle index count that is a nonzero multiple of 3.
            Assert.All(meshes, m => Assert.True(m.vertexCount > 0 && m.triangles.Length > 0 && m.triangles.Length % 3 == 0, m.name));
        }
        AssertWindingsFollowNormals(cabinet);
        // The rounded boxes' flat faces keep their axis normal up to their corners.
        foreach (var mesh in cabinet.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).Where(m => m.name == "Default 2 mm rounded hard-edge model"))
        {
            Vector3[] p = mesh.vertices, n = mesh.normals;
            int[] t = mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
                for (int a = 0; a < 3; a++)
                    foreach (float side in new[] { mesh.bounds.min[a], mesh.bounds.max[a] })
                        if (Enumerable.Range(i, 3).All(k => Mathf.Abs(p[t[k]][a] - side) < 1e-6f))
                            Assert.All(Enumerable.Range(i, 3), k => Assert.Equal(1f, Mathf.Abs(n[t[k]][a])));
        }
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void ADriverDragMovesByTheGridAndADragOffThePanelIsRefusedWithItsReason()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        // No layout engine: the view gets the size a layout would give it.
        var image = designer.Field<Image>("_viewportImage");
        // Sets the size on the style so the content rectangle used by `Pointer` is not zero.
        image.style.width = 1200; image.style.height = 700;
        var project = designer.Field<SubwooferProjectFile>("_project");
        // `Openings` lists drivers and ports together; this takes the first driver's X.
        double DriverX() => DesignLayout.Openings(project).First(o => o.Driver).X;
        double before = DriverX();
        var woofer = Cabinet(designer).Find("Woofer 1");

        Drag(designer, woofer.position, woofer.position + woofer.right * 0.032f);
        designer.Settle();

        // A 0.032 drag lands as 0.03, so the move is snapped to the grid rather than taken as
        // dragged.
        Assert.Equal(before + 0.03, DriverX(), 6);
        var notice = designer.Field<Label>("_viewportNotice");
        // A valid move keeps the notice hidden.
        Assert.Equal(DisplayStyle.None, notice.style.display.value);

        // Past the panel edge on the slot's side: the clamped spot meets the slot port.
        woofer = Cabinet(designer).Find("Woofer 1");
        var placement = project.DriverPlacements[0].X;
        Drag(designer, woofer.position, woofer.position + woofer.right * 2f);

        // A refused drag leaves the stored placement unchanged and shows the reason in the notice.
        Assert.Equal(placement, project.DriverPlacements[0].X);
        Assert.Equal(DisplayStyle.Flex, notice.style.display.value);
        Assert.StartsWith("Placement blocked", notice.text);
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void ArrangeMovesADriverOffADualSideSlotAndKeepsTheSlotsOnePlacement()
    {
        var project = SubwooferProjectFile.CreateDefault();
        project.Enclosure.ExternalWidthCentimeter = 120; project.Enclosure.ExternalHeightCentimeter = 80; project.Enclosure.ExternalDepthCentimeter = 70;
        project.Enclosure.SlotLayout = "dual-side";
        // The layout is prepared before the driver is moved to 0.9, where it overlaps a slot and
        // fails validation.
        project.PrepareLayout();
        project.DriverPlacements[0].X = 0.9f;
        Assert.False(PlacementRules.Validate(project, out _));

        Assert.True(PlacementRules.Arrange(project, out string reason), reason);

        // One stored port placement still yields two slot openings for the dual-side layout.
        Assert.Single(project.PortPlacements);
        Assert.True(project.DriverPlacements[0].X < 0.9f);
        Assert.Equal(2, DesignLayout.Openings(project).Count(o => !o.Driver));
    }

    [Fact]
    public void AFreeUserGetsTheEditionMessageForBracing()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();

        // In the free edition the brace button opens the account dialog and adds neither a brace
        // nor a preview.
        designer.Click(designer.Button("Preview brace"));

        Assert.NotNull(designer.Root.Q("account-dialog"));
        Assert.Equal(0, designer.Field<SubwooferProjectFile>("_project").Enclosure.BraceCount);
        Assert.Null(Cabinet(designer).Find("New brace preview"));
    }

    [Fact]
    public void BracesArePlacedPreviewedAndRemovedBehindTheGate()
    {
        using var designer = new Designer();
        var view = designer.Field<EnclosureViewport3D>("_viewport");
        // A separate project is used; the view only receives it through `ShowNewBraceCandidate`.
        var project = SubwooferProjectFile.CreateDefault();
        project.Enclosure.Kind = "sealed";

        Assert.True(PlacementRules.TryAddBrace(project, "Window", out string reason), reason);
        Assert.True(PlacementRules.TryAddBrace(project, "Rod", out reason), reason);
        var rod = BraceGeometry.RodCenter(project.Enclosure, 1);
        // Brace 1 is the rod; its centre is kept to compare after removal.
        view.ShowNewBraceCandidate(project, 1, true);
        var preview = Cabinet(designer).Find("New brace preview");
        Assert.True(preview.GetComponentsInChildren<MeshFilter>().Sum(f => f.sharedMesh.triangles.Length) > 0);

        // Removing brace 0 shifts the rod down to index 0.
        BraceGeometry.Remove(project.Enclosure, 0);

        Assert.Equal(1, project.Enclosure.BraceCount);
        Assert.Equal("Rod", BraceGeometry.Type(project.Enclosure, 0));
        // The rod must keep its centre when it moves to index 0; the difference is written as `+
        // rod * -1`.
        Assert.True(CabinetEdges.Length(BraceGeometry.RodCenter(project.Enclosure, 0) + rod * -1) < 1e-6);
        Assert.True(PlacementRules.Validate(project, out reason), reason);
        // After removal only index 0 exists, so removing index 1 throws.
        Assert.Throws<System.InvalidOperationException>(() => BraceGeometry.Remove(project.Enclosure, 1));
        Assert.True(designer.Errors.Count == 0, string.Join("\n", designer.Errors));
    }

    [Fact]
    public void AViewPresetMovesTheCamera()
    {
        using var designer = new Designer();
        designer.NewFreeDesign();
        var camera = designer.Field<EnclosureViewport3D>("_viewport").DesignCamera.transform;
        var start = camera.position;

        designer.Click(designer.Button("Front view"));
        Assert.NotEqual(start, camera.position);
        // The front preset looks along world +Z to within a dot product of 0.999.
        Assert.True(Vector3.Dot(camera.forward, Vector3.forward) > 0.999f);

        designer.Click(designer.Button("Top view"));
        // The top preset looks almost straight down.
        Assert.True(camera.forward.y < -0.99f);
    }
}
