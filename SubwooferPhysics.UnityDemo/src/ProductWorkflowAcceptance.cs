/*
 * Runs a workflow check when the app is started with "-verifyWorkflow <folder>". After the scene
 * loads, Bootstrap attaches this component. Its Start coroutine waits, runs the demo's
 * VerifyProjectWorkflow, and on desktop saves screenshots of the interface and the project picker.
 * It then writes PASS.txt and quits with exit code 0. Any logged exception quits with code 1, so
 * PASS.txt is written only when every earlier step finished without one.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>CI-only journey through the user-facing save, conflict, undo/redo and recovery features.</summary>
    public sealed class ProductWorkflowAcceptance : MonoBehaviour
    {
        /// <summary>
        /// The absolute output folder taken from the argument after "-verifyWorkflow".
        /// </summary>
        private string _directory;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            int option = Array.IndexOf(args, "-verifyWorkflow");
            // With no flag, or a flag with no folder after it, nothing is set up and the app runs
            // normally.
            if (option < 0 || option + 1 >= args.Length) return;
            // The handler stays attached for the life of the process, so any later exception also
            // ends the run with code 1.
            Application.logMessageReceived += (_, _, type) => { if (type == LogType.Exception) Application.Quit(1); };
            new GameObject("Product workflow acceptance").AddComponent<ProductWorkflowAcceptance>()._directory =
                Path.GetFullPath(args[option + 1]);
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_directory);
            Application.runInBackground = true;
            yield return null;
            // Two frames pass before the demo object is looked up and driven.
            yield return null;
            var application = FindAnyObjectByType<SubwooferPhysicsDemo>();
            application.VerifyProjectWorkflow(_directory);
            if (!MobileExperience.Enabled)
            {
                var capture = application.CaptureDesktopForVerification();
                // Two frames pass after each UI change before the texture is read.
                yield return null;
                yield return null;
                Capture(capture, "interface");
                application.OpenProjectPickerForVerification();
                yield return null;
                yield return null;
                Capture(capture, "project-picker");
            }
            File.WriteAllText(Path.Combine(_directory, "PASS.txt"),
                "Pending save, undo/redo, recovery, backup, switch guard, two-project save/open, project picker, metric/imperial slider clamping, header help, hidden comparisons and construction report passed.");
            Application.Quit(0);
        }

        private void Capture(RenderTexture capture, string name)
        {
            // The active render texture is swapped only while reading pixels and then restored.
            // The temporary Texture2D is destroyed after its PNG is written.
            var previous = RenderTexture.active;
            RenderTexture.active = capture;
            var image = new Texture2D(capture.width, capture.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, capture.width, capture.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            File.WriteAllBytes(Path.Combine(_directory, name + ".png"), image.EncodeToPNG());
            Destroy(image);
        }
    }
}
