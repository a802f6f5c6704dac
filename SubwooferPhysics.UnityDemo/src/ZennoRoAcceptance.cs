/*
 * Runs an end-to-end check of the demo in any build started with -verifyZennoRo followed by an
 * output folder, writing screenshots and a PASS.txt. Start drives the app and viewport through
 * eight slot-layout and mouth-radius cases with a winding check on rounded meshes. It then checks
 * a sealed cabinet's rear panel, the rebuild debounce, two menu screenshots, and a studio lighting
 * profile round trip. A failed Require throws, and the log hook set in Bootstrap turns that into
 * exit code 1; success exits with 0.
 */
namespace SubwooferPhysics.UnityDemo {
    using System;
    using System.Collections;
    using System.IO;
    using SubwooferPhysics.Contracts;
    using UnityEngine;

    /// <summary>Checks every complete layout and radius set with rendered orientations.</summary>
    public sealed class ZennoRoAcceptance : MonoBehaviour {
        [RuntimeInitializeOnLoadMethod]
        private static void Bootstrap() {
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-verifyZennoRo");
            if (index < 0 || index + 1 >= args.Length) return;
            Application.logMessageReceived += delegate(string _, string __, LogType type) { if (type == LogType.Exception) Application.Quit(1); };
            new GameObject("ZennoRo acceptance").AddComponent<ZennoRoAcceptance>().directory = Path.GetFullPath(args[index + 1]);
        }
        /// <summary>
        /// Throws with the given message, and the logged exception ends the run through the
        /// Bootstrap hook.
        /// </summary>
        private static void Require(bool ok, string message) { if (!ok) throw new Exception(message); }
        private string directory;
        private RenderTexture capture;

        private IEnumerator Start() {
            Directory.CreateDirectory(directory);
            Application.runInBackground = true;
            yield return null;
            // Two frames pass before the app and viewport are looked up.
            yield return null;
            SubwooferPhysicsDemo app = FindAnyObjectByType<SubwooferPhysicsDemo>();
            EnclosureViewport3D view = FindAnyObjectByType<EnclosureViewport3D>();
            capture = app.PrepareZennoRoCapture();
            app.VerifyZennoRoLayout();
            view.SetAnimationEnabled(false);
            foreach (string layout in new[] { "side-left", "side-right", "center", "dual-side" }) {
                // Each layout is built with mouth radii of 0 and 0.04 on both sides, giving 8
                // cases.
                foreach (float radius in new[] { 0, .04f }) {
                    SubwooferProjectFile project = SubwooferProjectFile.CreateDefault();
                    EnclosureInputData e = project.Enclosure;
                    e.ExternalWidthCentimeter = 120;
                    e.ExternalHeightCentimeter = 80;
                    e.ExternalDepthCentimeter = 70;
                    e.SlotLayout = layout;
                    e.SlotMouthRadiiMeter = new[] { radius, radius };
                    e.BraceCount = 0;
                    e.Finish = "Oak";
                    // Arrange must succeed; its error text becomes the failure message.
                    Require(PlacementRules.Arrange(project, out string layoutError), layoutError);
                    app.ApplyProjectForVerification(project);
                    view.SetView(35, 35);
                    view.FitView();
                    yield return null;
                    foreach (MeshFilter filter in view.transform.Find("Parametric cabinet").GetComponentsInChildren<MeshFilter>(true)) {
                        Mesh mesh = filter.sharedMesh;
                        // Only meshes named Rounded shell… or Individually rounded slot wall are
                        // checked.
                        if (!mesh.name.StartsWith("Rounded shell") && mesh.name != "Individually rounded slot wall") continue;
                        Vector3[] p = mesh.vertices, n = mesh.normals;
                        int[] t = mesh.triangles;
                        for (int i = 0; i < t.Length; i += 3) {
                            int a = t[i], b = t[i + 1], c = t[i + 2];
                            // The face normal from vertex order is dotted with the summed vertex
                            // normals; a negative result means the triangle's winding disagrees
                            // with its lighting normals.
                            Require(Vector3.Dot(Vector3.Cross(p[b] - p[a], p[c] - p[a]), n[a] + n[b] + n[c]) >= -1e-10f, "Reversed triangle: " + mesh.name);
                        }
                    }
                    yield return null;
                    view.RenderForVerification();
                    yield return null;
                    // Files are named like center-0.04.
                    Capture(layout + "-" + radius.ToString("F2"));
                }
            }
            SubwooferProjectFile sealedProject = SubwooferProjectFile.CreateDefault();
            sealedProject.Enclosure.Kind = "sealed";
            sealedProject.Enclosure.BraceCount = 0;
            app.ApplyProjectForVerification(sealedProject);
            yield return null;
            Bounds r = view.transform.Find("Parametric cabinet").Find("Back panel").GetComponent<Renderer>().bounds;
            // The back panel's far Z must equal half the external depth in metres; for example, 70
            // cm gives 0.35.
            Require(Math.Abs(r.max.z - sealedProject.Enclosure.ExternalDepthCentimeter / 200) < 1e-5, "Rear panel outside cabinet envelope.");

            int builds = view.GeometryBuildCount;
            float width = sealedProject.Enclosure.ExternalWidthCentimeter;
            // Four width edits 0.15 s apart must not trigger a rebuild while input continues.
            for (int i = 0; i < 4; i++) {
                app.SetWidthForZennoRoTest(width + i + 1);
                yield return new WaitForSecondsRealtime(.15f);
                Require(view.GeometryBuildCount == builds, "Rebuilt during active input.");
            }
            // Together with the next waits, this requires the single rebuild to land between about
            // 0.6 s and 1.1 s after the last edit.
            yield return new WaitForSecondsRealtime(.6f);
            Require(view.GeometryBuildCount == builds, "Rebuilt before idle timeout.");
            yield return new WaitForSecondsRealtime(.5f);
            Require(view.GeometryBuildCount == builds + 1, "Debounce must rebuild exactly once.");

            // The model menu and the cut list are each captured after two frames.
            app.SetViewportSize("Normal");
            app.OpenZennoRoModelForTest();
            yield return null;
            yield return null;
            Capture("normal-model-menu");
            app.OpenZennoRoCutListForTest();
            yield return null;
            yield return null;
            Capture("cut-list");

            ZennoRoStudioProfile saved = ZennoRoStudioProfile.Capture(view);
            // The profile goes through JsonUtility and back onto the view, then is captured again
            // for comparison.
            JsonUtility.FromJson<ZennoRoStudioProfile>(JsonUtility.ToJson(saved)).Apply(view);
            ZennoRoStudioProfile round = ZennoRoStudioProfile.Capture(view);
            Require(round.Lights.Length == saved.Lights.Length && Math.Abs(round.Exposure - saved.Exposure) < .0001, "Studio profile round trip.");
            for (int i = 0; i < saved.Lights.Length; i++) {
                ZennoRoStudioProfile.Lamp expected = saved.Lights[i], actual = round.Lights[i];
                // Rotations are compared as the angle between quaternions, so different Euler
                // triples for the same rotation still pass.
                Require(expected.Name == actual.Name && expected.Type == actual.Type && expected.Shadows == actual.Shadows &&
                    Vector3.Distance(expected.Position, actual.Position) < 1e-4f &&
                    Quaternion.Angle(Quaternion.Euler(expected.Rotation), Quaternion.Euler(actual.Rotation)) < .05f &&
                    Math.Abs(expected.Intensity - actual.Intensity) < 1e-4 && Math.Abs(expected.Angle - actual.Angle) < .001,
                    "Studio light round trip: " + expected.Name);
            }
            yield return null;
            // Written only after every check has passed.
            File.WriteAllText(Path.Combine(directory, "PASS.txt"), "ZennoRo: 8 slot layouts/radii with face-normal checks; rear envelope; layout grouping; debounce timing and single rebuild; studio profile round trip.");
            Application.Quit(0);
        }
        /// <summary>
        /// Same read-back as StudioAcceptance.Capture, but always from the capture texture prepared
        /// in Start.
        /// </summary>
        private void Capture(string name) {
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = capture;
            Texture2D image = new(capture.width, capture.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            Destroy(image);
        }
    }
}
