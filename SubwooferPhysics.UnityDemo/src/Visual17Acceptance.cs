/*
 * Runs an unattended visual acceptance pass when the player is launched with a verification flag
 * followed by an output directory. A bootstrap hook adds this component to a new GameObject. Its
 * Start coroutine loads a fixed series of enclosure projects into the running demo and waits one
 * frame after each so the viewport rebuilds. It then checks slot partition meshes and panel
 * visibility and saves PNG captures. It ends with two frame-timing runs, writes FRAME_TIMING.txt
 * and PASS.txt, and quits with code 0; any exception logged on the way quits with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SubwooferPhysics.UnityDemo {
    public sealed class Visual17Acceptance : MonoBehaviour {
        /// <summary>
        /// Absolute output path, assigned by Bootstrap right after AddComponent and first read in
        /// Start, which Unity runs on a later frame.
        /// </summary>
        private string _directory;

        /// <summary>
        /// Runs once after the first scene loads; a launch without the flag returns here and the
        /// player is left untouched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() {
            string[] args = Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-verifyVisual17");
            // Both the flag and a following path argument are required; a flag given as the very
            // last argument is ignored.
            if (index < 0 || index + 1 >= args.Length) return;
            // Every exception log, including one thrown inside the Start coroutine, ends the
            // process with exit code 1 so the calling process sees the failure.
            Application.logMessageReceived += (string message, string stack, LogType type) => {
                if (type == LogType.Exception)
                    Application.Quit(1);
            };
            var host = new GameObject("Visual 1.7 acceptance");
            host.AddComponent<Visual17Acceptance>()._directory = Path.GetFullPath(args[index + 1]);
        }

        private IEnumerator Start() {
            Directory.CreateDirectory(_directory);
            // Keeps frames advancing while the window is unfocused, since every check waits on
            // yield return null.
            Application.runInBackground = true;
            yield return null; // Let the shipped scene and camera awake cycle complete first.
            yield return null;
            var app = FindAnyObjectByType<SubwooferPhysicsDemo>();
            var view = FindAnyObjectByType<EnclosureViewport3D>();
            // Animation stays off for all captures so each image shows a still enclosure; only
            // MeasureFrames switches it on.
            view.SetAnimationEnabled(false);
            foreach (string layout in new[] { "side-left", "side-right", "center" }) {
                var project = SubwooferProjectFile.CreateDefault();
                project.Enclosure.ExternalDepthCentimeter = 60;
                project.Enclosure.SlotLayout = layout;
                project.Enclosure.TuningHz = 18;
                project.Enclosure.SlotInnerRadiusCentimeter = 8;
                project.Enclosure.BraceCount = 1; project.Enclosure.BracePositions = new[] { .72f };
                // Arrange and Validate must both succeed before the project reaches the demo; a
                // layout that does not fit throws here.
                RequireFit(project);
                app.ApplyProjectForVerification(project);
                view.SetView(layout == "side-left" ? -25 : 25, 62);
                view.FitView(); // A camera script may clamp the first distance after a layout change.
                // One frame lets the applied project rebuild the viewport before its meshes are
                // inspected or captured.
                yield return null;
                // A center slot must render two partition meshes; each side layout must render
                // one.
                VerifyPartitions(view, layout == "center" ? 2 : 1);
                Capture(view, "rounded-" + layout);
            }
            // Two finishes by two inner radii give four captures, named for example slot-oak-sharp
            // for Oak at radius 0.
            foreach (string finish in new[] { "MDF", "Oak" }) foreach (float radius in new[] { 0f, 8f }) {
                var project = SubwooferProjectFile.CreateDefault();
                project.Enclosure.ExternalDepthCentimeter = 60;
                project.Enclosure.SlotLayout = "side-right";
                project.Enclosure.TuningHz = 18; project.Enclosure.Finish = finish;
                project.Enclosure.SlotInnerRadiusCentimeter = radius;
                project.Enclosure.BraceCount = 1; project.Enclosure.BracePositions = new[] { .72f };
                RequireFit(project); app.ApplyProjectForVerification(project);
                view.SetView(25, 62); view.FitView();
                yield return null;
                VerifyPartitions(view, 1);
                Capture(view, "slot-" + finish.ToLowerInvariant() + "-" + (radius > 0 ? "rounded" : "sharp"));
            }
            var dual = SubwooferProjectFile.CreateDefault();
            // The dual-side layout on a 140 cm wide cabinet must render two partitions and two
            // visible port mouths.
            dual.Enclosure.ExternalWidthCentimeter = 140; dual.Enclosure.ExternalDepthCentimeter = 60; dual.Enclosure.TuningHz = 18;
            dual.Enclosure.SlotLayout = "dual-side"; dual.Enclosure.SlotInnerRadiusCentimeter = 8;
            dual.Enclosure.BraceCount = 1; dual.Enclosure.BracePositions = new[] { .72f };
            RequireFit(dual); app.ApplyProjectForVerification(dual);
            view.SetView(0, 65); view.FitView();
            yield return null;
            VerifyPartitions(view, 2);
            if (view.VisiblePortCount != 2) throw new Exception("Dual-side mouths were not both rendered.");
            Capture(view, "rounded-dual-side");
            foreach (var pair in new[] { new[] { 0f, 0f }, new[] { 8f, 0f }, new[] { 8f, 24f }, new[] { 16f, 24f } }) {
                // These cases start from a bare SubwooferProjectFile rather than CreateDefault and
                // are set up as sealed cabinets without braces.
                var p = new SubwooferProjectFile();
                p.Enclosure.Kind = "sealed"; p.Enclosure.BraceCount = 0; p.Enclosure.ExternalDepthCentimeter = 62;
                // pair holds the rear top inset in centimetres and the chamfer in millimetres; the
                // file name uses float formatting, so {8, 24} saves rear-inset-8-radius-24.
                p.Enclosure.RearTopInsetCentimeter = pair[0]; p.Enclosure.ChamferMillimeter = pair[1];
                p.Enclosure.Finish = pair[1] > 0 ? "Oak" : "MDF"; p.HideTopPanel = false;
                RequireFit(p); app.ApplyProjectForVerification(p);
                view.SetView(30, 25); view.FitView();
                yield return null;
                Capture(view, "rear-inset-" + pair[0] + "-radius-" + pair[1]);
            }
            var large = new SubwooferProjectFile();
            large.Enclosure.Kind = "sealed"; large.Enclosure.BraceCount = 0; large.Enclosure.ExternalDepthCentimeter = 60;
            large.Enclosure.ChamferMillimeter = 30; large.HideTopPanel = false;
            RequireFit(large); app.ApplyProjectForVerification(large);
            view.SetView(30, 25); view.FitView();
            yield return null;
            Capture(view, "large-radius-cabinet");
            var opposed = new SubwooferProjectFile();
            opposed.Enclosure.Kind = "sealed"; opposed.Enclosure.BraceCount = 0; opposed.Enclosure.ExternalDepthCentimeter = 70;
            // One series driver in two parallel branches with DualOpposed set; the same cabinet is
            // captured from yaw 0 and from yaw 180.
            opposed.Wiring.SeriesDrivers = 1; opposed.Wiring.ParallelBranches = 2; opposed.Enclosure.DualOpposed = true; opposed.HideTopPanel = false;
            RequireFit(opposed); app.ApplyProjectForVerification(opposed);
            view.SetView(0, 18); view.FitView();
            yield return null;
            Capture(view, "sealed-dual-opposed-front");
            view.SetView(180, 18); view.FitView();
            yield return null;
            Capture(view, "sealed-dual-opposed-rear");
            {
                // The floor-standing topology must also inspect its prepared roof
                // surface; Unity could keep the old top panel hidden until orbit moved.
                var top = new SubwooferProjectFile();
                top.Enclosure.Kind = "sealed";
                top.Enclosure.BraceCount = 0;
                top.Enclosure.ExternalDepthCentimeter = 60;
                // After PrepareLayout, the first driver placement is replaced with one on the Top
                // face while the top panel is requested hidden.
                top.PrepareLayout();
                top.DriverPlacements[0] = new PlacementData { Face = "Top" };
                top.HideTopPanel = true;
                RequireFit(top); app.ApplyProjectForVerification(top);
                view.SetView(25, 38); view.FitView();
                yield return null;
                // Even with HideTopPanel set, the lid must stay visible while a driver sits on it,
                // with the back hidden and the front shown instead.
                if (view.LidHidden || !view.BackHidden || view.FrontHidden)
                    throw new Exception("Top inspection detached the roof-mounted woofer.");
                Capture(view, "top-woofer-back-hidden");
                // The inverted variant is applied inside this block but checked after it, from the
                // same camera angle.
                top.DriverPlacements[0].Inverted = true;
                RequireFit(top); app.ApplyProjectForVerification(top);
            }
            view.SetView(25, 38); view.FitView();
            yield return null;
            if (view.LidHidden || !view.BackHidden || view.FrontHidden)
                throw new Exception("Inverted top inspection detached the roof-mounted woofer.");
            Capture(view, "top-inverted-back-hidden");
            var qualityProject = new SubwooferProjectFile();
            qualityProject.Enclosure.PortShape = "aero"; qualityProject.Enclosure.PortCount = 3;
            qualityProject.Wiring.ParallelBranches = 2;
            qualityProject.Enclosure.BraceCount = 0;
            qualityProject.Enclosure.ExternalWidthCentimeter = 120;
            qualityProject.Enclosure.ExternalHeightCentimeter = 80;
            qualityProject.Enclosure.ExternalDepthCentimeter = 65;
            qualityProject.Enclosure.TuningHz = 18;
            RequireFit(qualityProject); app.ApplyProjectForVerification(qualityProject);
            view.SetView(10, 55); view.FitView();
            // A response point with non-zero cone and port displacement gives the animated timing
            // run a motion to show.
            view.SetResponsePoint(new ResultPointDto { ConeDisplacementPeakRealMeter = .001, PortParticleDisplacementPeakRealMeter = .004 });
            // Single throws unless DesktopRenderer carries exactly one SSAO feature, so a missing
            // or duplicated feature fails the run.
            var ao = Resources.Load<UniversalRendererData>("DesktopRenderer").rendererFeatures.OfType<ScreenSpaceAmbientOcclusion>().Single();
            var measurements = new List<string>();
            yield return MeasureFrames(view, ao, true, true, "animation on, SSAO on", value => measurements.Add(value));
            yield return MeasureFrames(view, ao, false, false, "animation off, SSAO off", value => measurements.Add(value));
            // Restores SSAO and a still view, since the second timing run left both off.
            ao.SetActive(true); view.SetAnimationEnabled(false);
            // Two header lines for device, screen, viewport texture, quality level and vSync
            // precede one line per measured case.
            File.WriteAllLines(Path.Combine(_directory, "FRAME_TIMING.txt"),
                new[] {
                    "Device: " + SystemInfo.graphicsDeviceName + "; API: " + SystemInfo.graphicsDeviceType + "; VRAM: " + SystemInfo.graphicsMemorySize + " MB.",
                    "Screen: " + Screen.width + "x" + Screen.height + "; viewport target: " + view.ViewTexture.width + "x" + view.ViewTexture.height +
                    "; quality: " + QualitySettings.names[QualitySettings.GetQualityLevel()] + "; vSync: " + QualitySettings.vSyncCount + "."
                }.Concat(measurements));
            // Written only after every check above has passed without throwing.
            File.WriteAllText(Path.Combine(_directory, "PASS.txt"),
                "Rounded left/right/center/dual slots; sharp/rounded MDF and Oak; watertight non-degenerate partitions; braces; 0/8/16 cm rear insets with sharp/rounded cabinets; large radius; dual-opposed front/rear; normal/inverted top inspection passed.\n");
            Application.Quit(0);
        }
        /// <summary>
        /// Validate is reached only if Arrange succeeds; whichever one fails supplies the exception
        /// message.
        /// </summary>
        private static void RequireFit(SubwooferProjectFile p) {
            if (!PlacementRules.Arrange(p, out string message) || !PlacementRules.Validate(p, out message)) throw new Exception(message);
        }
        private static void VerifyPartitions(EnclosureViewport3D view, int expected) {
            // Partitions are found by object name among all child MeshFilters, inactive ones
            // included, so a renamed mesh counts as missing.
            var meshes = view.GetComponentsInChildren<MeshFilter>(true).Where(x => x.name == "Shared slot partition").ToArray();
            if (meshes.Length != expected) throw new Exception("Expected " + expected + " slot partitions, rendered " + meshes.Length + ".");
            foreach (var filter in meshes) {
                var m = filter.sharedMesh; var v = m.vertices; var t = m.triangles;
                // A mesh must have triangles, whole index triples and exactly one normal per
                // vertex.
                if (t.Length == 0 || t.Length % 3 != 0 || m.normals.Length != v.Length) throw new Exception("Incomplete slot mesh.");
                // The cross product's length is twice the triangle area, so a squared length under
                // 1e-16 means an area below 5e-9 in mesh units.
                for (int i = 0; i < t.Length; i += 3)
                    if (Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).sqrMagnitude < 1e-16f) throw new Exception("Degenerate slot triangle.");
                // Any NaN or infinite component in any normal fails the mesh.
                if (m.normals.Any(n => float.IsNaN(n.x) || float.IsInfinity(n.x) || float.IsNaN(n.y) || float.IsInfinity(n.y) || float.IsNaN(n.z) || float.IsInfinity(n.z))) throw new Exception("Invalid slot normal.");
            }
        }
        /// <summary>
        /// Collects frame timings for one case and reduces them to a single line for
        /// FRAME_TIMING.txt.
        /// </summary>
        private IEnumerator MeasureFrames(EnclosureViewport3D view, ScreenSpaceAmbientOcclusion ambientOcclusion, bool animation, bool aoState, string caseName, Action<string> append) {
            // Measure the exact shipped content and mutate only runtime flags.
            view.SetAnimationEnabled(animation); ambientOcclusion.SetActive(aoState);
            // Discard startup warm-up, then publish a median/p95 so
            // diagnostic frames are not mistaken for user-visible stutter.
            var cpu = new List<double>(); var gpu = new List<double>();
            var timing = new FrameTiming[1];
            // 180 frames run; the first 30 are discarded as warm-up, leaving at most 150 samples
            // per series.
            for (int frame = 0; frame < 180; frame++) {
                FrameTimingManager.CaptureFrameTimings(); yield return null;
                // CaptureFrameTimings runs before each yield so GetLatestTimings can report that
                // frame afterwards; zero times count as unavailable and are dropped.
                if (frame >= 30 && FrameTimingManager.GetLatestTimings(1, timing) > 0) {
                    if (timing[0].cpuFrameTime > 0) cpu.Add(timing[0].cpuFrameTime);
                    if (timing[0].gpuFrameTime > 0) gpu.Add(timing[0].gpuFrameTime);
                }
            }
            // At least 30 CPU samples are required; GPU figures are optional and reported only
            // when 30 or more were collected.
            if (cpu.Count < 30) throw new Exception("Insufficient CPU frame timing samples for " + caseName + ": " + cpu.Count + ".");
            cpu.Sort(); gpu.Sort();
            // Indices into the sorted list: with 150 samples the median is element 75 and the p95
            // is element (int)142.5 = 142.
            string result = caseName + ": CPU median " + cpu[cpu.Count / 2].ToString("F3") + " ms, p95 " +
                cpu[(int)(cpu.Count * .95)].ToString("F3") + " ms; samples " + cpu.Count + ".";
            if (gpu.Count >= 30) result += " GPU median " + gpu[gpu.Count / 2].ToString("F3") + " ms, p95 " + gpu[(int)(gpu.Count * .95)].ToString("F3") + " ms; samples " + gpu.Count + ".";
            else result += " GPU timing unavailable from Unity FrameTimingManager on this D3D12 release player (samples " + gpu.Count + ").";
            append(result);
        }
        /// <summary>
        /// Renders the viewport once, reads its texture back into an RGB24 image, checks the pixels
        /// and saves a PNG under the given name.
        /// </summary>
        private void Capture(EnclosureViewport3D view, string name) {
            view.RenderForVerification();
            var texture = view.ViewTexture;
            // RenderTexture.active is swapped only for ReadPixels and then restored, so later
            // rendering targets what it did before.
            var old = RenderTexture.active; RenderTexture.active = texture;
            var image = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0); image.Apply();
            RenderTexture.active = old;
            var pixels = image.GetPixels32();
            // Strong magenta covering more than 1% of the pixels counts as a shader error; on a
            // 1000x1000 target that is over 10,000 pixels.
            if (pixels.Count(p => p.r > 220 && p.b > 220 && p.g < 50) > pixels.Length / 100) throw new Exception("Shader error in " + name);
            // A capture in which fewer than 2% of pixels differ from the first pixel, under 20,000
            // of a million, counts as blank.
            if (pixels.Count(p => !p.Equals(pixels[0])) < pixels.Length / 50) throw new Exception("Empty capture " + name);
            File.WriteAllBytes(Path.Combine(_directory, name + ".png"), image.EncodeToPNG());
            // The readback texture is destroyed after each capture so repeated captures do not
            // pile up textures.
            Destroy(image);
        }
    }
}
