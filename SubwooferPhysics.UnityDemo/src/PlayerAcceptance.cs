/*
 * Runs a scripted acceptance pass inside a built player and ends the process with exit code 0 on
 * success or 1 on the first logged exception. A static hook checks the command line after the
 * first scene loads and creates a persistent host that carries the output directory. The Start
 * coroutine then edits project objects step by step and pushes each one into the demo. Between
 * steps it yields frames, asserts layout, persistence, camera and mesh rules, and calls Capture to
 * render the viewport to a PNG. A PASS.txt file is written only when every step has succeeded.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// A player-visible smoke test that renders design scenarios to screenshots.  It is attached only when
    /// the player starts with -verifyPlayer followed by an output directory.
    /// </summary>
    public sealed class PlayerAcceptance : MonoBehaviour
    {
        /// <summary>
        /// Absolute output path. StartIfRequested sets it right after AddComponent, which is before
        /// Unity calls Start, so Start always sees it filled.
        /// </summary>
        string _directory;

        /// <summary>
        /// Runs once after the first scene loads. It does nothing unless "-verifyPlayer" appears
        /// and is followed by at least one more argument; a trailing flag with no directory is
        /// ignored. The log hook turns any exception log, including those thrown from the Start
        /// coroutine, into Application.Quit(1), so a failed check ends the run with a non-zero
        /// code. DontDestroyOnLoad keeps the host and its coroutine alive if the scene changes. A
        /// relative directory is resolved against the current working directory.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartIfRequested()
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-verifyPlayer");
            if (index < 0 || index + 1 >= args.Length) return;
            Application.logMessageReceived += delegate(string message, string stack, LogType type)
            {
                if (type == LogType.Exception) Application.Quit(1);
            };
            var host = new GameObject("Player acceptance");
            DontDestroyOnLoad(host);
            host.AddComponent<PlayerAcceptance>()._directory = Path.GetFullPath(args[index + 1]);
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so each yield return null lets one frame
        /// pass between project edits and captures. Every check throws InvalidOperationException,
        /// which stops the sequence and triggers the exit-code-1 handler.
        /// </summary>
        IEnumerator Start()
        {
            // Keeps frames advancing when the player window loses focus, so an unattended run does
            // not stall at a yield.
            Application.runInBackground = true;
            Directory.CreateDirectory(_directory);
            // Waits one frame before looking up the demo and viewport components in the loaded
            // scene.
            yield return null;
            var app = FindAnyObjectByType<SubwooferPhysicsDemo>();
            var view = FindAnyObjectByType<EnclosureViewport3D>();

            var project = new SubwooferProjectFile();
            // Turns off automatic round-port routing for the first scenario, which captures the
            // slot port with the lid open.
            project.Enclosure.AutomaticRoundPortRouting = false;
            app.ApplyProjectForVerification(project); yield return null;
            Capture("01-slot-open");

            project.Wiring.ParallelBranches = 2;
            project.Enclosure.PortCount = 2;
            project.Enclosure.PortShape = "aero";
            project.Enclosure.ExternalWidthCentimeter = 110;
            project.Enclosure.ExternalHeightCentimeter = 60;
            project.Enclosure.ExternalDepthCentimeter = 65;
            project.Enclosure.BraceCount = 1;
            project.Enclosure.BracePositions = new float[] { .7f };
            project.Enclosure.CornerInserts = true;
            // PrepareLayout runs before the placements are assigned, and the mirrored driver and
            // port coordinates below replace whatever it produced.
            project.PrepareLayout();
            project.DriverPlacements = new[]
            {
                new PlacementData { X = -.48f, Y = .18f }, new PlacementData { X = .48f, Y = .18f }
            };
            project.PortPlacements = new[]
            {
                new PlacementData { X = -.5f, Y = -.63f }, new PlacementData { X = .5f, Y = -.63f }
            };
            app.ApplyProjectForVerification(project);
            view.SetView(15, 25); view.FitView(); yield return null;
            Capture("02-dual-aero-open");

            view.SetView(0, 75); view.FitView(); yield return null;
            Capture("03-interior-corners-brace");

            project.HideTopPanel = false;
            app.ApplyProjectForVerification(project);
            view.SetView(20, 25); view.FitView(); yield return null;
            Capture("04-lid-closed");

            // Round-trips the dual-aero project through a JSON file. The reloaded copy must still
            // show two drivers and two ports with the lid shown, because HideTopPanel was set to
            // false above.
            string persisted = Path.Combine(_directory, "dual-aero-project.json");
            ProjectStorage.Save(project, persisted);
            project = ProjectStorage.Load(persisted);
            app.ApplyProjectForVerification(project);
            if (view.VisibleDriverCount != 2 || view.VisiblePortCount != 2 || view.LidHidden)
                throw new InvalidOperationException("Persisted player layout differs.");
            // Fixes the cone peak displacement and disables animation so EvaluateMotionForTest
            // gives a deterministic pose. The first cone offset must be -0.005 at phase 0 and
            // +0.005 at phase pi, within 1e-6, so the sign flips across half a cycle.
            view.SetResponsePoint(new SubwooferPhysics.Contracts.ResultPointDto { ConeDisplacementPeakRealMeter = .001 });
            view.SetAnimationEnabled(false);
            view.EvaluateMotionForTest(0f);
            if (Math.Abs(view.FirstConeOffset + .005f) > .000001f) throw new InvalidOperationException("Cone phase zero");
            yield return null; Capture("05-cone-out");
            view.EvaluateMotionForTest(Mathf.PI);
            if (Math.Abs(view.FirstConeOffset - .005f) > .000001f) throw new InvalidOperationException("Cone phase pi");
            yield return null; Capture("06-cone-in");

            project.Enclosure.PortShape = "circular";
            project.HideTopPanel = true;
            app.ApplyProjectForVerification(project); yield return null;
            Capture("07-round");

            project.Enclosure.Kind = "sealed";
            app.ApplyProjectForVerification(project); yield return null;
            Capture("08-sealed");

            project.Enclosure.Kind = "passive-radiator";
            project.Enclosure.RadiatorCount = 2;
            project.Enclosure.ExternalHeightCentimeter = 90;
            project.DriverPlacements = new[] { new PlacementData { X = -.48f, Y = .4f }, new PlacementData { X = .48f, Y = .4f } };
            project.PortPlacements = new[] { new PlacementData { X = -.48f, Y = -.4f }, new PlacementData { X = .48f, Y = -.4f } };
            app.ApplyProjectForVerification(project);
            view.FitView();
            // DesignLayout.Check returns the list of layout problems, and the passive-radiator
            // scenario requires it to be empty before capturing.
            if (DesignLayout.Check(project).Count != 0) throw new InvalidOperationException("PR acceptance layout must be clear.");
            yield return null;
            Capture("09-passive-radiator");

            // Builds one single-driver sealed project per preset index 0, 1 and 2. Captures are
            // named "10-", "11-" and "12-" followed by the preset's VisualModel, and each project
            // is saved under that model name. PlacementRules.Validate must accept the centred
            // driver before it is applied.
            for (int model = 0; model < 3; model++)
            {
                project = new SubwooferProjectFile();
                project.Driver = DriverPresets.Create(model);
                project.Enclosure.Kind = "sealed";
                project.Enclosure.BraceCount = 0;
                project.DriverPlacements = new[]
                {
                    new PlacementData { X = 0, Y = 0 }
                };
                if (!PlacementRules.Validate(project, out var driverError))
                    throw new InvalidOperationException(driverError);
                app.ApplyProjectForVerification(project);
                view.SetAnimationEnabled(false);
                view.SetView(8, 22);
                view.FitView(); yield return null;
                Capture("1" + model.ToString() + "-" + project.Driver.VisualModel);
                ProjectStorage.Save(project, Path.Combine(_directory,
                    project.Driver.VisualModel + "-project.json"));
            }

            // After the loop, project is still the model-2 project, and the drag replay below acts
            // on it.
            view.SetView(0, 0); view.FitView(); yield return null;
            // The drag plane sits at minus half the external depth in metres. For example, a 50 cm
            // cabinet gives -50 / 200 = -0.25.
            float depth = -project.Enclosure.ExternalDepthCentimeter / 200f;
            // Replays a drag from (0, 0) to (0.102, 0.027). The first opening must land on the 1
            // cm grid at (0.10, 0.03) within 1e-5, because 0.102 rounds to 0.10 and 0.027 rounds
            // to 0.03.
            view.ReplayDragForTest(new Vector3(0, 0, depth), new Vector3(.102f, .027f, depth));
            var openings = DesignLayout.Openings(project);
            var dragged = openings[0];
            if (Math.Abs(dragged.X - .10) > .00001 || Math.Abs(dragged.Y - .03) > .00001)
                throw new InvalidOperationException("Pointer drag must select, move and snap on 1 cm grid: " +
                    dragged.X + ", " + dragged.Y);
            // A second drag from the snapped position toward (1, 1), far outside the baffle, must
            // still leave a project that PlacementRules.Validate accepts.
            view.ReplayDragForTest(new Vector3((float)dragged.X, (float)dragged.Y, depth), new Vector3(1, 1, depth));
            if (!PlacementRules.Validate(project, out var clampError))
                throw new InvalidOperationException("Edge-clamped pointer drag: " + clampError);
            yield return null;
            Capture("13-pointer-drag-edge-limit");

            app.VerifyCountRollbackForTest();

            // Four bent-port scenarios run on one project: aero at 45 degrees, circular at 45,
            // circular at 90, then aero at 90. Arrange must succeed after each shape or angle
            // change before the project is applied and captured.
            project = new SubwooferProjectFile();
            project.Driver = DriverPresets.Create(1);
            project.Enclosure.PortShape = "aero";
            project.Enclosure.BraceCount = 0;
            project.Enclosure.RoundPortBendAngleDegree = 45;
            project.Enclosure.TuningHz = 23;
            if (!PlacementRules.Arrange(project, out var fitError))
                throw new InvalidOperationException("Bent aero acceptance: " + fitError);
            app.ApplyProjectForVerification(project);
            view.SetView(-35, 55); view.FitView(); yield return null;
            Capture("14-aero-45-bend");
            ProjectStorage.Save(project, Path.Combine(_directory, "aero-45-project.json"));
            project.Enclosure.PortShape = "circular";
            if (!PlacementRules.Arrange(project, out fitError))
                throw new InvalidOperationException("Bent circular acceptance: " + fitError);
            app.ApplyProjectForVerification(project);
            yield return null;
            Capture("15-round-45-bend");
            project.Enclosure.RoundPortBendAngleDegree = 90;
            if (!PlacementRules.Arrange(project, out fitError))
                throw new InvalidOperationException("90-degree circular acceptance: " + fitError);
            app.ApplyProjectForVerification(project);
            yield return null;
            Capture("16-round-90-bend");
            project.Enclosure.PortShape = "aero";
            if (!PlacementRules.Arrange(project, out fitError))
                throw new InvalidOperationException("90-degree aero acceptance: " + fitError);
            app.ApplyProjectForVerification(project);
            view.SetView(-55, 72); view.FitView(); yield return null;
            Capture("17-aero-90-bend");
            ProjectStorage.Save(project, Path.Combine(_directory, "aero-90-project.json"));

            // The default project is captured first, then with SlotLayout set to side-left, then
            // centre at 60 cm depth. RequireFit must pass each time, and the demo's shared-height
            // check runs on the default.
            project = SubwooferProjectFile.CreateDefault();
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(15, 58); view.FitView(); app.VerifySharedHeightForTest(); yield return null;
            Capture("18-shared-side-right");
            ProjectStorage.Save(project, Path.Combine(_directory, "side-slot-project.json"));
            project.Enclosure.SlotLayout = "side-left";
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            yield return null;
            Capture("19-shared-side-left");
            project.Enclosure.SlotLayout = "center";
            project.Enclosure.ExternalDepthCentimeter = 60;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.FitView(); yield return null;
            Capture("20-shared-center");
            ProjectStorage.Save(project, Path.Combine(_directory, "center-slot-project.json"));

            project = new SubwooferProjectFile();
            project.Enclosure.Kind = "sealed";
            project.Enclosure.BraceCount = 0;
            project.Enclosure.DoubleBaffle = true;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(30, 35); view.FitView(); yield return null;
            Capture("21-double-baffle");
            project.Enclosure.DecorativeBaffle = true;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            // The driver's MountZ must equal the flange height converted from millimetres to
            // metres, within 1e-8. For example, 15 mm must give 0.015. The check runs with the
            // preset flange and again after the flange is set to 15 mm.
            if (Math.Abs(DesignLayout.Openings(project)[0].MountZ -
                    project.Driver.FlangeHeightMillimeter / 1000d) > .00000001)
                throw new InvalidOperationException("Woofer visible face moved with flange depth.");
            project.Driver.FlangeHeightMillimeter = 15;
            if (Math.Abs(DesignLayout.Openings(project)[0].MountZ -
                    project.Driver.FlangeHeightMillimeter / 1000d) > .00000001)
                throw new InvalidOperationException("Deep flange buried the woofer cone.");
            yield return null;
            Capture("22-recessed-woofer");
            app.VerifyVisualOnlyForTest();

            project.Enclosure.Kind = "bass-reflex";
            project.Enclosure.PortShape = "aero";
            project.Enclosure.TuningHz = 19;
            project.Enclosure.ExternalDepthCentimeter = 50;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            // With both baffles present, the first non-driver opening (the aero port) must keep a
            // MountZ of exactly zero.
            if (DesignLayout.Openings(project).Find(o => !o.Driver).MountZ != 0)
                throw new InvalidOperationException("Aero must not be recessed.");
            yield return null;
            Capture("23-baffles-with-proud-aero");
            // Switches to manual routing with the bend starting 11 cm in. The same project is then
            // checked at 45 and 90 degrees, and finally with an 8 mm chamfer.
            project.Enclosure.AutomaticRoundPortRouting = false;
            project.Enclosure.RoundPortBendAngleDegree = 45;
            project.Enclosure.RoundPortBendStartCentimeter = 11;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(-25, 70); view.FitView(); yield return null;
            Capture("24-manual-bend-45");
            project.Enclosure.RoundPortBendAngleDegree = 90;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            yield return null;
            Capture("25-manual-bend-90");
            project.Enclosure.ChamferMillimeter = 8;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(30, 28); view.FitView(); yield return null;
            Capture("26-chamfer");
            ProjectStorage.Save(project, Path.Combine(_directory, "baffles-chamfer-bend-project.json"));
            // After each viewport size change, two frames pass before the texture is measured.
            // Large must be taller than the normal height, and Maximum must be wider than Large.
            int normalHeight = view.ViewTexture.height;
            app.SetViewportSize("Large"); yield return null; yield return null;
            view.FitView();
            if (view.ViewTexture.height <= normalHeight) throw new InvalidOperationException("Large viewport did not expand.");
            Capture("27-large-viewport");
            int largeWidth = view.ViewTexture.width;
            app.SetViewportSize("Maximum"); yield return null; yield return null;
            view.FitView();
            if (view.ViewTexture.width <= largeWidth) throw new InvalidOperationException("Max viewport did not expand width.");
            Capture("28-max-viewport");
            // PanWorld must move the camera position and the camera target by exactly the pan
            // vector, within 1e-5. The target is compared with CabinetCenter plus the pan, so it
            // must start at the cabinet centre.
            Vector3 beforeCamera = view.DesignCamera.transform.position;
            Vector3 pan = new Vector3(.08f, .03f, -.04f);
            view.PanWorld(pan);
            if ((view.DesignCamera.transform.position - beforeCamera - pan).magnitude > .00001f ||
                (view.CameraTarget - view.CabinetCenter - pan).magnitude > .00001f)
                throw new InvalidOperationException("World XYZ camera pan failed.");
            yield return null; Capture("29-camera-xyz");
            // Unity's Vector3 != compares with a small tolerance, so after the reset the target
            // only has to be within that tolerance of the cabinet centre.
            view.ResetCamera();
            if (view.CameraTarget != view.CabinetCenter) throw new InvalidOperationException("Camera reset failed.");

            // Imitates an older project file by deleting the SlotLayout and FlangeHeightMillimeter
            // entries from the JSON. Each pattern also removes the following comma, so the text
            // stays well formed when another field comes after it. FromJson must then fill in
            // "legacy" and a positive flange height.
            string oldJson = System.Text.RegularExpressions.Regex.Replace(project.ToJson(),
                "\"SlotLayout\"\\s*:\\s*\"[^\"]*\",", "");
            oldJson = System.Text.RegularExpressions.Regex.Replace(oldJson,
                "\"FlangeHeightMillimeter\"\\s*:\\s*[^,]+,", "");
            var migrated = SubwooferProjectFile.FromJson(oldJson);
            if (migrated.Enclosure.SlotLayout != "legacy" || migrated.Driver.FlangeHeightMillimeter <= 0)
                throw new InvalidOperationException("Legacy project defaults/migration failed.");

            project = SubwooferProjectFile.CreateDefault();
            project.Enclosure.SlotLayout = "center";
            project.Enclosure.ExternalDepthCentimeter = 50;
            project.Enclosure.TuningHz = 23;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(0, 85); view.FitView();
            // The physical port length must exceed the shared-slot BendZ. Otherwise the
            // centre-split capture would show a straight port.
            if (project.Enclosure.CalculatePortPhysicalLengthMeter() <= SharedSlotGeometry.BendZ(project.Enclosure))
                throw new InvalidOperationException("Split-center test must actually bend.");
            yield return null; Capture("30-center-split");
            ProjectStorage.Save(project, Path.Combine(_directory, "center-split-project.json"));

            project = new SubwooferProjectFile();
            project.Enclosure.PortShape = "aero"; project.Enclosure.BraceCount = 0; project.Enclosure.TuningHz = 20;
            RequireFit(project);
            app.ApplyProjectForVerification(project); view.SetView(20, 72); view.FitView();
            // With a 20 Hz aero port at the default depth, automatic routing must switch the bend
            // on. At 80 cm depth the same port must fit straight, so the bend must be off.
            if (!project.Enclosure.RoundPortBendEnabled) throw new InvalidOperationException("Automatic bend did not activate.");
            yield return null; Capture("31-auto-aero");
            ProjectStorage.Save(project, Path.Combine(_directory, "auto-aero-project.json"));
            project.Enclosure.ExternalDepthCentimeter = 80;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.FitView(); if (project.Enclosure.RoundPortBendEnabled) throw new InvalidOperationException("Deep cabinet should use straight port.");
            yield return null; Capture("32-auto-straight");

            project = SubwooferProjectFile.CreateDefault();
            project.Enclosure.CornerInserts = true;
            project.Enclosure.TuningHz = 40;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(0, 85); view.FitView();
            app.VerifyEnglishForTest();
            // The corner mask is derived from the enclosure and the computed port length. Exactly
            // three corners must remain free for supports at a 40 Hz tuning.
            if (CornerLayout.Count(CornerLayout.ActiveMask(project.Enclosure,
                    project.Enclosure.CalculatePortPhysicalLengthMeter())) != 3)
                throw new InvalidOperationException("Expected three free corner supports.");
            yield return null; Capture("33-slot-three-corners");
            ProjectStorage.Save(project, Path.Combine(_directory, "slot-three-corners-project.json"));
            // Switches the viewport to the driver detail view for the basket and motor capture.
            view.InspectDriverForVerification();
            yield return null; Capture("34-basket-motor-detail");

            project = new SubwooferProjectFile();
            project.Enclosure.PortShape = "aero"; project.Enclosure.PortCount = 2;
            project.Enclosure.BraceCount = 0;
            project.Enclosure.ExternalWidthCentimeter = 110;
            project.Enclosure.ExternalHeightCentimeter = 60;
            project.Enclosure.ExternalDepthCentimeter = 40;
            project.Enclosure.TuningHz = 20;
            RequireFit(project);
            app.ApplyProjectForVerification(project);
            view.SetView(15, 75); view.FitView(); yield return null;
            Capture("35-dual-auto-aero");
            ProjectStorage.Save(project, Path.Combine(_directory, "dual-auto-aero-project.json"));

            // Records the floor height, the cabinet bottom height and the camera position, then
            // adds 20 cm to the cabinet height. Floor and bottom must not move, the bottom must
            // sit at 0 within 1e-6, and the camera must stay put. The camera comparison is Unity's
            // tolerant Vector3 !=.
            var ground = SubwooferProjectFile.CreateDefault();
            ground.Enclosure.Kind = "sealed";
            ground.Enclosure.ChamferMillimeter = 8; RequireFit(ground); app.ApplyProjectForVerification(ground);
            view.SetView(25, 20); view.FitView();
            float floor = view.FloorHeightForTest, bottom = view.BottomHeightForTest;
            Vector3 fixedCamera = view.DesignCamera.transform.position;
            yield return null; Capture("36-ground-before");
            ground.Enclosure.ExternalHeightCentimeter += 20; RequireFit(ground); app.ApplyProjectForVerification(ground);
            if (Math.Abs(view.FloorHeightForTest - floor) > .000001f || Math.Abs(view.BottomHeightForTest - bottom) > .000001f ||
                Math.Abs(bottom) > .000001f || view.DesignCamera.transform.position != fixedCamera)
                throw new InvalidOperationException("Height edits must keep floor, bottom and camera fixed.");
            yield return null; Capture("37-ground-taller");

            // Runs each slot layout with an 8 mm slot roundover, an 8 mm chamfer and both baffles.
            // The side-left case is viewed from -20 degrees and the others from +20. Captures 38
            // to 40 and one saved project per layout.
            foreach (string layout in new[] { "side-right", "side-left", "center" })
            {
                project = SubwooferProjectFile.CreateDefault();
                project.Enclosure.SlotLayout = layout; project.Enclosure.SlotEdgeRoundoverMillimeter = 8;
                project.Enclosure.ChamferMillimeter = 8; project.Enclosure.TuningHz = 40;
                project.Enclosure.DecorativeBaffle = true; project.Enclosure.DoubleBaffle = true;
                RequireFit(project); app.ApplyProjectForVerification(project);
                view.SetView(layout == "side-left" ? -20 : 20, 20); view.FitView();
                yield return null;
                Capture(layout == "side-right" ? "38-rounded-slot-right" :
                    layout == "side-left" ? "39-rounded-slot-left" : "40-rounded-slot-center");
                ProjectStorage.Save(project, Path.Combine(_directory, "rounded-" + layout + "-project.json"));
            }
            // Builds a chamfered box directly, with its metre size matching the 80 x 48 x 50 cm
            // inputs. It must have at least 500 vertices. Every normal must have a non-NaN x and a
            // squared length of at least 0.5, so its length is at least about 0.707.
            Mesh rounded = CabinetChamfer.Box(Vector3.zero, new Vector3(.8f, .48f, .5f),
                new EnclosureInputData { ExternalWidthCentimeter = 80, ExternalHeightCentimeter = 48,
                    ExternalDepthCentimeter = 50, ChamferMillimeter = 8 });
            if (rounded.vertexCount < 500) throw new InvalidOperationException("Roundover has insufficient curve subdivisions.");
            foreach (var normal in rounded.normals)
                if (float.IsNaN(normal.x) || normal.sqrMagnitude < .5f) throw new InvalidOperationException("Invalid rounded surface normal.");
            // Meshes are Unity objects that the garbage collector does not free, so the test mesh
            // is destroyed explicitly.
            Destroy(rounded);
            // Reached only if every earlier check and capture succeeded. The file is written
            // before the process exits with code 0.
            File.WriteAllText(Path.Combine(_directory, "PASS.txt"),
                "Player accepted: 40 rendered desktop scenarios; 1 cm pointer snapping, fixed ground/height/camera, subdivided rounded cabinet and left/right/center slot inlets with layered baffles, plus prior regressions. Mobile testing paused.\n");
            Debug.Log("PLAYER ACCEPTANCE PASSED");
            Application.Quit(0);
        }

        /// <summary>
        /// Turns a failed PlacementRules.Arrange into an exception carrying its error text, which
        /// ends the run through the exception-log handler.
        /// </summary>
        static void RequireFit(SubwooferProjectFile project)
        {
            if (!PlacementRules.Arrange(project, out var error)) throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Renders the viewport on demand and copies its RenderTexture into a CPU texture.
        /// ReadPixels reads from RenderTexture.active, so the previous active target is saved and
        /// restored around the copy. The image is rejected if it is mostly magenta or uniform, and
        /// otherwise written to "&lt;name&gt;.png".
        /// </summary>
        void Capture(string name)
        {
            var view = FindAnyObjectByType<EnclosureViewport3D>();
            view.RenderForVerification();
            var previous = RenderTexture.active;
            RenderTexture.active = view.ViewTexture;
            var shot = new Texture2D(view.ViewTexture.width, view.ViewTexture.height, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0, 0, shot.width, shot.height), 0, 0);
            shot.Apply();
            RenderTexture.active = previous;
            var colors = shot.GetPixels32();
            Color32 first = colors[0];
            bool varied = false;
            int magenta = 0;
            foreach (var color in colors)
            {
                // Counts near-magenta pixels (red and blue above 220, green below 50). The count
                // is then compared with 1% of the pixels using integer division. For example, a
                // 1920 x 1080 image allows up to 20,736 such pixels before failing.
                if (color.r > 220 && color.b > 220 && color.g < 50)
                    magenta++;
            }
            if (magenta > colors.Length / 100)
                throw new InvalidOperationException("Shader error/magenta rendering: " + name);
            // Stops at the first pixel that differs from the first pixel. An image that is one
            // colour everywhere fails, which catches blank or unrendered output.
            for (int i = 0; i < colors.Length; i++)
            {
                if (!colors[i].Equals(first)) { varied = true; break; }
            }
            if (!varied) throw new InvalidOperationException("Uniform/empty rendering: " + name);
            File.WriteAllBytes(Path.Combine(_directory, name + ".png"), shot.EncodeToPNG());
            // Destroys the CPU texture after encoding, because each capture allocates a new one at
            // full viewport size.
            Destroy(shot);
        }
    }
}
