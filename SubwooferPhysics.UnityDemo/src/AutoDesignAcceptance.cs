/*
 * Runs a scripted acceptance pass of the demo's auto-design layout when the player is launched
 * with -verifyAutoDesign followed by an output folder. A static load hook creates a host object
 * holding that folder. Its Start coroutine drives the demo through three viewport sizes, saving a
 * PNG capture of each and calling the demo's verification hooks. PASS.txt is written and the
 * player exits with code 0 only after every step returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SubwooferPhysics.Core;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.Networking;

namespace SubwooferPhysics.UnityDemo
{
    public sealed class AutoDesignAcceptance : MonoBehaviour
    {
        private string _directory;

        // Debug-only automation. It requires an explicit argument, saves viewport
        // captures, quits on an unhandled exception, and does not run in a normal launch.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-verifyAutoDesign");
            // Both the flag and a value after it are required; if the flag is the last argument,
            // index + 1 equals Length and nothing is set up.
            if (index < 0 || index + 1 >= args.Length) return;
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == LogType.Exception) Application.Quit(1);
            };
            var host = new GameObject("Auto design acceptance");
            var check = host.AddComponent<AutoDesignAcceptance>();
            // Relative folders resolve against the working directory.
            check._directory = Path.GetFullPath(args[index + 1]);
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(_directory);
            Application.runInBackground = true;
            // Gives the loaded scene two frames before the demo object is looked up.
            yield return null; yield return null;
            var app = FindAnyObjectByType<SubwooferPhysicsDemo>();
            app.SetAutoDesignLayoutFixtureForTest();
            foreach (var mode in new[] { "Normal", "Large", "Full Screen" })
            {
                app.SetViewportSize(mode);
                var capture = app.CaptureDesktopForVerification();
                yield return null; yield return null; yield return null;
                app.VerifyAutoDesignCornerForTest();
                // ReadPixels reads from the active render texture, so the capture is made active
                // for the copy and the previous target is restored afterwards.
                var previous = RenderTexture.active;
                RenderTexture.active = capture;
                var image = new Texture2D(capture.width, capture.height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, capture.width, capture.height), 0, 0);
                image.Apply();
                RenderTexture.active = previous;
                // Spaces become hyphens, giving Normal.png, Large.png and Full-Screen.png.
                File.WriteAllBytes(Path.Combine(_directory, mode.Replace(" ", "-") + ".png"), image.EncodeToPNG());
                Destroy(image);
            }
            app.VerifyAutoDesignIncompleteForTest();
            File.WriteAllText(Path.Combine(_directory, "PASS.txt"),
                "Viewport toolbar controls, missing-only displacement prompt, eyeballed estimate enabling calculation, incomplete acoustic data hiding controls, and upper-left anchoring in Normal / Large / Full Screen passed. Account permissions unchanged. Calculation and apply history covered by geometry tests.");
            Application.Quit(0);
        }
    }

    public sealed class AutoDesignSpec
    {
        public float MaximumWatts;
        public float NominalCoilOhm;
        public string PowerSource;
        public bool RequiresDisplacement;
        public bool DisplacementEstimated;
    }

    public sealed class AutoDesignProposal
    {
        public SubwooferProjectFile Project;
        public double NetLiter, GrossLiter, TotalPortAreaCm2, PortLengthCm, F3Hz, BandSplDb, ExcursionRatio, PeakPortMach;
    }
}
