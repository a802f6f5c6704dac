/*
 * Runs a scripted check of the brace editor, top-panel inspection and rounded-corner rendering,
 * but only when the player is started with -verifyBracing27 followed by an output directory.
 * Bootstrap runs after the scene loads, creates a host object and stores the directory. Unity then
 * runs Start as a coroutine, which finds the demo app and the 3D viewport, applies three test
 * cabinets in turn, drives rod drags and camera changes, and saves PNG images through Capture. A
 * failed check throws, and the log hook turns that logged exception into exit code 1. Reaching the
 * end writes PASS.txt and exits with 0.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    public sealed class Bracing27Acceptance : MonoBehaviour
    {
        /// <summary>
        /// Absolute output folder for the PNG captures and PASS.txt; Bootstrap sets it right after
        /// AddComponent, before Start runs.
        /// </summary>
        private string directory;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            string[] args = Environment.GetCommandLineArgs();
            // The argument after the flag is read as the output directory.
            int index = Array.IndexOf(args, "-verifyBracing27");
            if (index < 0) return;
            // The hook is registered only in verification runs; an exception thrown inside the
            // Start coroutine is logged as LogType.Exception, so any failed check ends the process
            // with status 1.
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == LogType.Exception) Application.Quit(1);
            };
            Bracing27Acceptance test = new GameObject("Bracing and corner regression").AddComponent<Bracing27Acceptance>();
            test.directory = Path.GetFullPath(args[index + 1]);
        }

        /// <summary>
        /// Base cabinet for every scenario: a sealed 88.8 × 48.0 × 62.3 cm box with the decorative
        /// baffle, double baffle, corner inserts and braces all off and the top panel hidden.
        /// DriverPlacements[0] is indexed only after PrepareLayout, then set to X = 0, Y = 0.
        /// </summary>
        public static SubwooferProjectFile Cabinet()
        {
            SubwooferProjectFile result = SubwooferProjectFile.CreateDefault();
            EnclosureInputData cabinet = result.Enclosure;
            cabinet.Kind = "sealed";
            cabinet.ExternalWidthCentimeter = 88.8f;
            cabinet.ExternalHeightCentimeter = 48.0f;
            cabinet.ExternalDepthCentimeter = 62.3f;
            cabinet.DecorativeBaffle = false;
            cabinet.DoubleBaffle = false;
            cabinet.CornerInserts = false;
            cabinet.BraceCount = 0;
            result.HideTopPanel = true;
            result.PrepareLayout();
            result.DriverPlacements[0].X = 0;
            result.DriverPlacements[0].Y = 0;
            return result;
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(directory);
            Application.runInBackground = true;
            // Two frames pass before the scene's demo and viewport components are looked up.
            yield return null;
            yield return null;
            SubwooferPhysicsDemo app = FindAnyObjectByType<SubwooferPhysicsDemo>();
            EnclosureViewport3D view = FindAnyObjectByType<EnclosureViewport3D>();
            yield return app.SignInForBracingVerification27();
            RenderTexture ui = app.PrepareZennoRoCapture();
            // Animation is turned off so each capture shows a still view.
            view.SetAnimationEnabled(false);
            app.ApplyProjectForVerification(Cabinet());
            app.VerifyBracing27Controls();
            yield return new WaitForSeconds(0.2f);
            app.VerifyBraceEditorVisible27();
            yield return null;
            yield return null;
            view.SetView(25, 55);
            view.FitView();
            yield return null;
            view.RenderForVerification();
            yield return null;
            // Viewport captures are gamma-converted; the UI texture is saved as read.
            Capture(view.ViewTexture, "rod-horizontal", true);
            Capture(ui, "bracing-controls", false);
            EnclosureInputData cabinetInput = app.BracingProject27.Enclosure;
            // The drag starts at rod 0's current centre, with X fixed at 0.15 and Y and Z taken
            // from the rod.
            SpatialPoint before = BraceGeometry.RodCenter(cabinetInput, 0);
            Vector3 start = new Vector3(0.15f, (float)before.Y, (float)before.Z);
            // The drag asks for +0.04 in Y and −0.03 in Z. The check below needs at least 0.025
            // and 0.015 of that, so a move that falls short by up to 0.015 on each axis still
            // passes.
            Vector3 dragged = start + new Vector3(0, 0.04f, -0.03f);
            // The build count is saved so the check below can show that a preview does not rebuild
            // geometry.
            int buildsBefore = view.GeometryBuildCount;
            view.PreviewBraceForVerification(start, dragged);
            if (!view.BraceDragActive || !view.BracePreviewValid || view.GeometryBuildCount != buildsBefore)
                throw new Exception("Rod pointer preview failed.");
            view.DropBraceForVerification(dragged);
            yield return null;
            SpatialPoint after = BraceGeometry.RodCenter(app.BracingProject27.Enclosure, 0);
            if (after.Y - before.Y < 0.025 || before.Z - after.Z < 0.015)
                throw new Exception("Rod drag did not move both free coordinates.");
            start = new Vector3(0.15f, (float)after.Y, (float)after.Z);
            // A 0.40 rise in Y must give an invalid preview. The JSON snapshot taken first proves
            // that dropping at that point leaves the project unchanged.
            dragged = start + new Vector3(0, 0.40f, 0);
            string stable = app.BracingProject27.ToJson();
            view.PreviewBraceForVerification(start, dragged);
            if (!view.BraceDragActive || view.BracePreviewValid)
                throw new Exception("Invalid rod pointer preview not rejected.");
            view.DropBraceForVerification(dragged);
            yield return null;
            if (app.BracingProject27.ToJson() != stable)
                throw new Exception("Invalid rod drop changed project.");
            app.BraceChoiceForVerification(null, "Horizontal");
            yield return null;
            yield return null;
            view.RenderForVerification();
            Capture(view.ViewTexture, "rod-vertical", true);
            app.VerifyTopReset27();
            yield return null;
            yield return null;
            view.SetView(155, 35);
            view.FitView();
            yield return null;
            view.RenderForVerification();
            // After VerifyTopReset27 and the 155°, 35° view, only the back panel may be hidden.
            if (view.LidHidden || view.FrontHidden || !view.BackHidden)
                throw new Exception("Top inspection must hide only the back panel.");
            Capture(view.ViewTexture, "top-inspection-back", true);
            // Second scenario: two drivers in series in a bass-reflex box with an 8 cm circular
            // port tuned to 30 Hz. The first driver is moved to the top face before
            // PlacementRules.Arrange, and the render must still show two drivers and one port.
            SubwooferProjectFile dual = Cabinet();
            dual.Wiring.SeriesDrivers = 2;
            dual.Enclosure.Kind = "bass-reflex";
            dual.Enclosure.PortShape = "circular";
            dual.Enclosure.PortDiameterCentimeter = 8.0f;
            dual.Enclosure.TuningHz = 30.0f;
            dual.PrepareLayout();
            dual.DriverPlacements[0].Face = "Top";
            string message;
            if (!PlacementRules.Arrange(dual, out message)) throw new Exception(message);
            app.ApplyProjectForVerification(dual);
            yield return null;
            yield return null;
            view.SetView(25, 25);
            view.FitView();
            yield return null;
            view.RenderForVerification();
            if (view.FrontHidden || !view.BackHidden || view.VisibleDriverCount != 2 || view.VisiblePortCount != 1)
                throw new Exception("Front driver or port lost during top inspection.");
            Capture(view.ViewTexture, "top-front-driver-port", true);
            // Third scenario: the top panel is shown and edge rounding is enabled. Edge 5 gets a
            // 0.171 m radius, and edges 6 and 10 get 0.025 m.
            SubwooferProjectFile corner = Cabinet();
            corner.HideTopPanel = false;
            EnclosureInputData edgedCabinet = corner.Enclosure;
            CabinetEdges.Enable(edgedCabinet);
            edgedCabinet.EdgeRadiiMeter[5] = 0.171f;
            edgedCabinet.EdgeRadiiMeter[6] = edgedCabinet.EdgeRadiiMeter[10] = 0.025f;
            app.ApplyProjectForVerification(corner);
            view.SetView(145, 35);
            view.FitView();
            yield return null;
            yield return null;
            view.RenderForVerification();
            Capture(view.ViewTexture, "continuous-corner", true);
            view.FocusCorner27();
            yield return null;
            view.RenderForVerification();
            Capture(view.ViewTexture, "continuous-corner-detail", true);
            app.VerifyPicker27();
            yield return null;
            yield return null;
            Capture(ui, "compact-project-picker", false);
            app.VerifyPickerSize27();
            // PASS.txt is written only when every earlier check has passed, because any throw ends
            // the coroutine before this line.
            File.WriteAllText(Path.Combine(directory, "PASS.txt"), "Rod controls, orientation, diameter, position, save/load, top mounting reset, back inspection, merged controls, compact picker and corner render passed.");
            Application.Quit(0);
        }

        /// <summary>
        /// Copies a render texture to a CPU-side RGB24 image by making the texture active and
        /// calling ReadPixels. It can convert the pixels from linear to gamma space, writes
        /// name.png into the output folder and then destroys the temporary image.
        /// </summary>
        private void Capture(RenderTexture target, string name, bool gamma)
        {
            RenderTexture current = RenderTexture.active;
            RenderTexture.active = target;
            Texture2D image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
            image.Apply();
            // The previously active render texture is restored straight after the read, so later
            // rendering targets what it did before.
            RenderTexture.active = current;
            if (gamma)
            {
                Color[] pixels = image.GetPixels();
                for (int index = 0; index < pixels.Length; index++) pixels[index] = pixels[index].gamma;
                image.SetPixels(pixels);
                image.Apply();
            }
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            Destroy(image);
        }
    }
}
