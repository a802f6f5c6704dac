/*
 * Runs the studio session check when a development build is started with -verifyStudio followed by
 * an output folder, then exits with a status code. Bootstrap creates the component and hooks the
 * log, Start runs the demo's verification coroutine, and Capture saves a render texture as a PNG.
 */
namespace SubwooferPhysics.UnityDemo {
    using System;
    using System.Collections;
    using System.IO;
    using SubwooferPhysics.Contracts;
    using UnityEngine;

    /// <summary>Development-build verification run of the studio session.</summary>
    public sealed class StudioAcceptance : MonoBehaviour {
        [RuntimeInitializeOnLoadMethod]
        private static void Bootstrap() {
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-verifyStudio");
            if (!Debug.isDebugBuild || index < 0 || index + 1 >= args.Length) return;
            // Any exception reaching the Unity log ends the run with exit code 1.
            Application.logMessageReceived += delegate(string _, string __, LogType type) { if (type == LogType.Exception) Application.Quit(1); };
            new GameObject("Studio acceptance").AddComponent<StudioAcceptance>().directory = Path.GetFullPath(args[index + 1]);
        }
        private string directory;
        private IEnumerator Start() {
            Directory.CreateDirectory(directory);
            Application.runInBackground = true;
            // Lets one frame pass before the demo is looked up.
            yield return null;
            yield return FindAnyObjectByType<SubwooferPhysicsDemo>().VerifyStudioSession(directory);
            Application.Quit(0);
        }
        public static void Capture(RenderTexture target, string directory, string name) {
            RenderTexture previous = RenderTexture.active;
            // ReadPixels reads from the active render texture, so target is made active and the
            // previous one is restored afterwards.
            RenderTexture.active = target;
            Texture2D image = new(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            // The temporary texture is destroyed once its PNG is written.
            Destroy(image);
        }
    }
}
