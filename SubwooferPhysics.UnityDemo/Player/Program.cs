using SubwooferPhysics.UnityDemo;
using UnityEngine;

// The scene held one GameObject carrying the app; the stand-in's player loop runs it until Application.Quit.
return StandInPlayer.Run(() => new GameObject("Subwoofer Physics").AddComponent<SubwooferPhysicsDemo>());
