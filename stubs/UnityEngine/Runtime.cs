// Stand-in for the Unity engine: application, log, clock, screen, settings, PlayerPrefs, Resources and JsonUtility.
// Values that describe a device describe this machine; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static class Application
    {
        private const string ProductName = "SubwooferPhysics";

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Ends the player loop after the current frame with this exit code (the first call wins).</summary>
        public static void Quit(int exitCode = 0) => StandInPlayer.RequestQuit(exitCode);

        public static bool isMobilePlatform => false;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// This is always true here. Unity reports whether the player window currently has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>A per-user folder for the app's data, created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                // Unity's own data path uses a company folder and a product folder, on Windows
                // under AppData\LocalLow. This one has only the product folder under the local
                // application-data folder.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                string path = Path.Combine(root, ProductName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>No browser is opened: the url is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try { handler(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine("Exception in a logMessageReceived handler: " + e); }
            }
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            runInBackground = false;
            targetFrameRate = -1;
        }
    }

    public static class Debug
    {
        /// <summary>True only in a development player, one started with -development.</summary>
        public static bool isDebugBuild => Environment.GetCommandLineArgs().Contains("-development");

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception)
        {
            string condition = exception.GetType().Name + ": " + exception.Message;
            Console.Error.WriteLine(exception.ToString());
            Application.RaiseLog(condition, exception.StackTrace ?? "", LogType.Exception);
        }

        private static void Write(LogType type, object message)
        {
            string condition = message == null ? "Null" : message.ToString();
            string stack = new System.Diagnostics.StackTrace(2, false).ToString();
            if (type == LogType.Error) Console.Error.WriteLine(condition);
            else Console.Out.WriteLine(type == LogType.Warning ? "Warning: " + condition : condition);
            Application.RaiseLog(condition, stack, type);
        }
    }

    /// <summary>The player's clock: it moves only between frames (StandInPlayer).</summary>
    public static class Time
    {
        private static double _time, _unscaledTime;

        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unlike Unity, this moves only between frames and equals unscaledTime. Unity's
        /// realtimeSinceStartup reads the real clock at the moment of the call, so it also advances
        /// within a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)_unscaledTime;
        public static double realtimeSinceStartupAsDouble => _unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float delta)
        {
            unscaledDeltaTime = delta;
            deltaTime = delta * timeScale;
        }

        internal static void Advance(double delta)
        {
            _unscaledTime += delta;
            _time += delta * timeScale;
            frameCount++;
        }

        internal static void Reset()
        {
            _time = _unscaledTime = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>The window: 1920x1080 unless the command line gives -screen-width / -screen-height.</summary>
    public static class Screen
    {
        private static bool _ready;
        private static int _width, _height;
        private static Resolution _display;
        private static FullScreenMode _mode;

        public static int width { get { Ready(); return _width; } }
        public static int height { get { Ready(); return _height; } }
        /// <summary>
        /// This is fixed at 96 here. Unity reports the display's DPI, or 0 when it is unknown.
        /// </summary>
        public static float dpi => 96f;
        /// <summary>
        /// This is always the whole window here. Unity can report a smaller area on devices whose
        /// screen has cut-outs or rounded corners.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static Resolution currentResolution { get { Ready(); return _display; } }
        public static FullScreenMode fullScreenMode { get { Ready(); return _mode; } set { Ready(); _mode = value; } }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Ready();
            // Here the new size and mode apply at once, so width and height change within the
            // calling frame. Unity applies a resolution change only when the current frame ends.
            _width = width;
            _height = height;
            _mode = fullscreenMode;
        }

        private static void Ready()
        {
            if (_ready) return;
            _ready = true;
            var args = Environment.GetCommandLineArgs();
            _width = Argument(args, "-screen-width", 1920);
            _height = Argument(args, "-screen-height", 1080);
            _display = new Resolution { width = _width, height = _height };
            _mode = FullScreenMode.FullScreenWindow;
        }

        private static int Argument(string[] args, string flag, int fallback)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0 ? value : fallback;
        }

        internal static void Reset() => _ready = false;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in (no GPU)";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;

        /// <summary>Nothing is rendered, so any sample count up to 8 is supported: the request is rounded down to a power of two.</summary>
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc)
        {
            int requested = Math.Clamp(desc.msaaSamples, 1, 8);
            int supported = 1;
            while (supported * 2 <= requested) supported *= 2;
            return supported;
        }
    }

    public static class QualitySettings
    {
        private static readonly string[] Levels = { "Stand-in" };

        public static ShadowQuality shadows { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
        public static float shadowDistance { get; set; }
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int vSyncCount { get; set; }

        static QualitySettings() => Reset();

        /// <summary>The project's quality level as the player starts.</summary>
        internal static void Reset()
        {
            shadows = ShadowQuality.All;
            shadowResolution = ShadowResolution.High;
            shadowDistance = 150f;
            antiAliasing = 0;
            anisotropicFiltering = AnisotropicFiltering.Enable;
            vSyncCount = 1;
        }
        public static string[] names => (string[])Levels.Clone();

        /// <summary>The stand-in has a single quality level.</summary>
        public static int GetQualityLevel() => Levels.Length - 1;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    /// <summary>Frame times measured by the player (CPU only: there is no GPU).</summary>
    public static class FrameTimingManager
    {
        private const int Capacity = 256;
        private static readonly List<double> Recorded = new List<double>();
        private static double[] _captured = Array.Empty<double>();

        public static void CaptureFrameTimings() => _captured = Recorded.ToArray();

        /// <summary>Copies up to numFrames of the captured timings, newest first; returns how many were copied.</summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            int count = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)_captured.Length);
            for (int i = 0; i < count; i++)
                timings[i] = new FrameTiming { cpuFrameTime = _captured[_captured.Length - 1 - i], gpuFrameTime = 0 };
            return (uint)count;
        }

        internal static void Record(double milliseconds)
        {
            Recorded.Add(milliseconds);
            if (Recorded.Count > Capacity) Recorded.RemoveAt(0);
        }

        internal static void Reset()
        {
            Recorded.Clear();
            _captured = Array.Empty<double>();
        }
    }

    public sealed class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    /// <summary>Preferences kept in PlayerPrefs.json under Application.persistentDataPath, read on first use.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;
        private static bool _changed;

        public static int GetInt(string key, int defaultValue = 0) => Values().TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values().TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values().TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) => Values().ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Values().Remove(key)) _changed = true;
        }

        public static void Save()
        {
            var root = new JsonObject();
            foreach (var pair in Values())
            {
                var entry = new JsonObject();
                switch (pair.Value)
                {
                    case int i: entry["int"] = i; break;
                    case float f: entry["float"] = f; break;
                    case string s: entry["string"] = s; break;
                }
                root[pair.Key] = entry;
            }
            try
            {
                File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                _changed = false;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new PlayerPrefsException("Could not save PlayerPrefs: " + e.Message);
            }
        }

        /// <summary>
        /// Unity does not keep PlayerPrefs in persistentDataPath. It uses the registry on Windows,
        /// a plist on macOS and a file under ~/.config/unity3d on Linux.
        /// </summary>
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static void Set(string key, object value)
        {
            Values()[key] = value;
            _changed = true;
        }

        private static Dictionary<string, object> Values()
        {
            if (_values != null) return _values;
            _values = new Dictionary<string, object>();
            string path = FilePath;
            if (!File.Exists(path)) return _values;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.Value.TryGetProperty("int", out var i) && i.TryGetInt32(out int iv)) _values[property.Name] = iv;
                    else if (property.Value.TryGetProperty("float", out var f) && f.TryGetSingle(out float fv)) _values[property.Name] = fv;
                    else if (property.Value.TryGetProperty("string", out var s) && s.ValueKind == JsonValueKind.String) _values[property.Name] = s.GetString();
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidOperationException)
            {
                Debug.LogWarning("PlayerPrefs could not be read and start empty: " + e.Message);
            }
            return _values;
        }

        internal static void SaveIfChanged()
        {
            if (!_changed) return;
            try { Save(); }
            catch (PlayerPrefsException e) { Debug.LogWarning(e.Message); }
        }

        internal static void Reset()
        {
            _values = null;
            _changed = false;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public byte[] bytes => _bytes;

        public string text
        {
            get
            {
                using var reader = new StreamReader(new MemoryStream(_bytes), Encoding.UTF8, true);
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>Assets from the "Resources" folder beside the app's assembly; a missing file gives null.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        private static Object Load(string path, Type type)
        {
            string root = Path.Combine(AppContext.BaseDirectory, "Resources");
            string basePath = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            string assetName = Path.GetFileName(path);
            foreach (var (kind, extension) in Kinds(type))
            {
                string file = basePath + extension;
                if (!File.Exists(file)) continue;
                if (Loaded.TryGetValue(file, out var cached) && cached && type.IsInstanceOfType(cached)) return cached;
                Object asset = Read(kind, file, assetName);
                if (asset == null) continue;
                asset.name = assetName;
                Loaded[file] = asset;
                return asset;
            }
            return null;
        }

        private static IEnumerable<(Type kind, string extension)> Kinds(Type type)
        {
            if (type.IsAssignableFrom(typeof(TextAsset)))
                foreach (var extension in new[] { ".json", ".csv", ".txt", ".bytes" }) yield return (typeof(TextAsset), extension);
            if (type.IsAssignableFrom(typeof(StyleSheet))) yield return (typeof(StyleSheet), ".uss");
            // Only .png files are found for textures here. Unity also imports other image formats,
            // such as .jpg, from Resources folders.
            if (type.IsAssignableFrom(typeof(Texture2D))) yield return (typeof(Texture2D), ".png");
            if (type.IsAssignableFrom(typeof(Font))) yield return (typeof(Font), ".ttf");
            if (type.IsAssignableFrom(typeof(Shader))) yield return (typeof(Shader), ".shader");
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) yield return (type, ".asset");
        }

        private static Object Read(Type kind, string file, string assetName)
        {
            if (kind == typeof(TextAsset)) return new TextAsset(File.ReadAllBytes(file));
            // The .uss file's contents are never read; an empty StyleSheet is returned, while
            // Unity's is built from the file's rules. Likewise, the Font below is made from the
            // asset name alone and the .ttf bytes are never read.
            if (kind == typeof(StyleSheet)) return ScriptableObject.CreateInstance<StyleSheet>();
            if (kind == typeof(Texture2D))
            {
                var texture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
                    Debug.LogWarning("Resources: " + file + " is not a readable image.");
                return texture;
            }
            if (kind == typeof(Font)) return new Font(assetName);
            if (kind == typeof(Shader)) return new Shader(assetName, File.ReadAllText(file));
            var asset = World.CreateScriptable(kind, false);
            JsonUtility.OverwriteAsset(File.ReadAllText(file), asset);
            World.AwakeScriptable(asset);
            return asset;
        }

        internal static void Reset() => Loaded.Clear();
    }

    /// <summary>Unity's JSON rules: public and [SerializeField] instance fields (no properties, no static, readonly or
    /// [NonSerialized] fields), [Serializable] classes and structs, arrays and List&lt;T&gt;, enums as numbers; fields
    /// of other types are skipped. System.Text.Json does the text.</summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var writer = new Utf8JsonWriter(stream, options))
                WriteObject(writer, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            object instance = type == typeof(string) ? "" : Activator.CreateInstance(type, true);
            using var document = Parse(json);
            return ReadFields(document.RootElement, type, instance, 0);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json) || objectToOverwrite == null) return;
            if (objectToOverwrite.GetType().IsValueType) throw new ArgumentException("FromJsonOverwrite needs an object of reference type.");
            using var document = Parse(json);
            ReadFields(document.RootElement, objectToOverwrite.GetType(), objectToOverwrite, 0);
        }

        [ThreadStatic] private static bool _subAssets;

        /// <summary>Reads a .asset file: JsonUtility's rules, and a field holding ScriptableObjects (alone, in an array or
        /// a List) takes them embedded as objects, as an asset file holds its sub-assets; "type" names the class when it
        /// is not the field's own.</summary>
        internal static void OverwriteAsset(string json, object asset)
        {
            _subAssets = true;
            try { FromJsonOverwrite(json, asset); }
            finally { _subAssets = false; }
        }

        private static object ReadSubAsset(JsonElement e, Type declared, int depth)
        {
            Type type = declared;
            if (e.TryGetProperty("type", out var named) && named.ValueKind == JsonValueKind.String)
            {
                string typeName = named.GetString();
                type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
                }).FirstOrDefault(t => (t.Name == typeName || t.FullName == typeName) && declared.IsAssignableFrom(t) && !t.IsAbstract);
                if (type == null) throw new ArgumentException("Unknown sub-asset type " + typeName + " for " + declared.Name + ".");
            }
            var instance = World.CreateScriptable(type, false);
            ReadFields(e, type, instance, depth);
            World.AwakeScriptable(instance);
            return instance;
        }

        private static JsonDocument Parse(string json)
        {
            JsonDocument document;
            try { document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return document;
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, bool), FieldInfo[]> FieldCache =
            new System.Collections.Concurrent.ConcurrentDictionary<(Type, bool), FieldInfo[]>();

        private static FieldInfo[] Fields(Type type) => FieldCache.GetOrAdd((type, _subAssets), key => FindFields(key.Item1).ToArray());

        private static IEnumerable<FieldInfo> FindFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(ScriptableObject) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)) break;
                chain.Insert(0, t);
            }
            foreach (var t in chain)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (Serializable(field.FieldType, false)) yield return field;
                }
        }

        private static bool Serializable(Type t, bool element)
        {
            if (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) return true;
            if (t == typeof(string) || t.IsEnum) return true;
            if (t.IsArray) return !element && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !element && Serializable(t.GetGenericArguments()[0], true);
            if (_subAssets && typeof(ScriptableObject).IsAssignableFrom(t)) return true;
            // UnityEngine.Object fields are skipped here, unless they hold sub-assets while an
            // .asset file is read. Unity's JsonUtility writes such a field as an object holding
            // the referenced object's instanceID.
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && (t.IsClass || t.IsValueType) && t.Assembly != typeof(object).Assembly) return true;
            // The engine's own value types (vectors, quaternions, colours...) serialize their fields.
            return t.IsValueType && t.Assembly == typeof(Object).Assembly;
        }

        private static void WriteObject(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (var field in Fields(type))
            {
                object fieldValue = field.GetValue(value);
                if (!IsLeaf(field.FieldType) && depth + 1 > MaxDepth) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, fieldValue, field.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        private static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string)) { writer.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { writer.WriteBooleanValue((bool)value); return; }
            if (type == typeof(float) || type == typeof(double)) { WriteReal(writer, value); return; }
            if (type.IsEnum) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(ulong)) { writer.WriteNumberValue((ulong)value); return; }
            if (type == typeof(char)) { writer.WriteNumberValue((char)value); return; }
            if (type.IsPrimitive) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(writer, item, elementType, depth);
                writer.WriteEndArray();
                return;
            }
            // A null nested class is written as a default instance, as Unity does.
            WriteObject(writer, value ?? Activator.CreateInstance(type, true), type, depth);
        }

        /// <summary>Shortest round-trip text; NaN and infinities, which JSON numbers cannot hold, are written as strings.</summary>
        private static void WriteReal(Utf8JsonWriter writer, object value)
        {
            double check = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (double.IsNaN(check) || double.IsInfinity(check))
                writer.WriteStringValue(double.IsNaN(check) ? "NaN" : check > 0 ? "Infinity" : "-Infinity");
            else if (value is float f) writer.WriteNumberValue(f);
            else writer.WriteNumberValue((double)value);
        }

        private static object ReadFields(JsonElement element, Type type, object instance, int depth)
        {
            if (element.ValueKind != JsonValueKind.Object || depth > MaxDepth) return instance;
            foreach (var field in Fields(type))
            {
                if (!element.TryGetProperty(field.Name, out var property)) continue;
                if (TryRead(property, field.FieldType, field.GetValue(instance), depth + 1, out object value))
                    field.SetValue(instance, value);
            }
            return instance;
        }

        private static bool TryRead(JsonElement e, Type type, object existing, int depth, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) value = e.GetString();
                    else if (e.ValueKind == JsonValueKind.Number || e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) value = e.GetRawText();
                    return value != null;
                }
                if (type == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) value = e.GetBoolean();
                    else if (e.ValueKind == JsonValueKind.Number) value = e.GetDouble() != 0;
                    return value != null;
                }
                if (type == typeof(float) || type == typeof(double))
                {
                    double d;
                    if (e.ValueKind == JsonValueKind.Number) d = e.GetDouble();
                    else if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) d = parsed;
                    else return false;
                    value = type == typeof(float) ? (object)(float)d : d;
                    return true;
                }
                if (type.IsEnum || type.IsPrimitive)
                {
                    if (e.ValueKind != JsonValueKind.Number) return false;
                    Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                    object number = target == typeof(ulong) ? e.GetUInt64() : e.TryGetInt64(out long l) ? l : (object)(long)e.GetDouble();
                    number = Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
                    value = type.IsEnum ? Enum.ToObject(type, number) : number;
                    return true;
                }
                if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    Type elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray())
                        items.Add(TryRead(item, elementType, null, depth, out object read) ? read : Default(elementType));
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(elementType, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                if (typeof(ScriptableObject).IsAssignableFrom(type)) { value = ReadSubAsset(e, type, depth); return true; }
                value = ReadFields(e, type, existing ?? Activator.CreateInstance(type, true), depth);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException || ex is InvalidOperationException)
            {
                value = null;
                return false;
            }
        }

        private static object Default(Type type) =>
            type == typeof(string) ? "" : type.IsValueType ? Activator.CreateInstance(type) : typeof(Object).IsAssignableFrom(type) ? null : Activator.CreateInstance(type, true);
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276
    }

    /// <summary>An input event as IMGUI describes it (used to build UI Toolkit pointer events).</summary>
    public class Event
    {
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }
    }
}
