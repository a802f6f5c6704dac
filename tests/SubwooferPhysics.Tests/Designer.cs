using System;
using System.IO;
using System.Linq;
using System.Reflection;
using SubwooferPhysics.UnityDemo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubwooferPhysics.Tests;

/// <summary>
/// Starts the designer the way the player does (one GameObject carrying SubwooferPhysicsDemo, then
/// the player loop) with its data folder in a fresh temporary directory, and reads its UI tree.
/// </summary>
public sealed class Designer : IDisposable
{
    public readonly string DataDirectory = Directory.CreateTempSubdirectory("designer-").FullName;
    public SubwooferPhysicsDemo App { get; private set; }
    /// <summary>Every error and exception the player logged.</summary>
    public readonly System.Collections.Generic.List<string> Errors = new();

    /// <param name="arguments">The player's command line after the program name, e.g. "-mobilePreview".</param>
    public Designer(params string[] arguments) : this(null, arguments) { }

    /// <summary>
    /// The test's own call marks the session signed in with <paramref name="edition"/> before the first frame,
    /// as a signed-in session holds it (token, lease, edition, next refresh); nothing in the product grants one.
    /// </summary>
    public Designer(ZennoRoEdition edition, params string[] arguments) : this((ZennoRoEdition?)edition, arguments) { }

    private Designer(ZennoRoEdition? edition, string[] arguments)
    {
        // The app reads its flags from Environment.GetCommandLineArgs(), which a test host cannot
        // pass; the runtime keeps them in one static field.
        CommandLine.SetValue(null, new[] { "SubwooferPhysicsPlayer" }.Concat(arguments).ToArray());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDirectory);
        Application.logMessageReceived += (message, stack, type) => { if (type is LogType.Error or LogType.Exception) Errors.Add(message + "\n" + stack); };
        StandInPlayer.Boot(() =>
        {
            App = new GameObject("Subwoofer Physics").AddComponent<SubwooferPhysicsDemo>();
            if (edition is ZennoRoEdition signedIn) SignIn(signedIn);
        });
        Frames(3);
    }

    static readonly FieldInfo CommandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
    static readonly string[] HostCommandLine = Environment.GetCommandLineArgs();

    public VisualElement Root => Field<VisualElement>("_appRoot");

    private void SignIn(ZennoRoEdition edition)
    {
        double leaseUntil = Time.realtimeSinceStartupAsDouble + 3600;
        foreach (var (name, value) in new (string, object)[] { ("_accountToken", "test session"), ("_leaseUntil", leaseUntil), ("_edition", edition), ("_nextAccountRefresh", leaseUntil) })
            AppField(name).SetValue(App, value);
    }

    private static FieldInfo AppField(string name) => typeof(SubwooferPhysicsDemo).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

    public T Field<T>(string name) => (T)AppField(name).GetValue(App);

    public void Frames(int count, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++) StandInPlayer.Frame(seconds);
    }

    /// <summary>Lets a pending edit pass its one-second settle time.</summary>
    public void Settle() => Frames(3, 0.6f);

    public Button Button(string text) => Root.Query<Button>().ToList().First(b => b.text == text);

    public void Click(VisualElement element)
    {
        using var click = ClickEvent.GetPooled();
        click.target = element;
        element.SendEvent(click);
        Frames(1);
    }

    /// <summary>The user's way past the account dialog without an account: "Continue with Free".</summary>
    public void ContinueWithFree()
    {
        Frames(3, 3f);
        Click(Button("Continue with Free"));
    }

    /// <summary>A Free user's design: Continue with Free, then "New" in the header (the default design uses Pro DSP).</summary>
    public void NewFreeDesign()
    {
        ContinueWithFree();
        Click(Button("New"));
        Settle();
    }

    public string Text(string className) => Root.Q<Label>(null, className).text;

    public void Dispose()
    {
        StandInPlayer.Shutdown();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        CommandLine.SetValue(null, HostCommandLine);
    }
}
