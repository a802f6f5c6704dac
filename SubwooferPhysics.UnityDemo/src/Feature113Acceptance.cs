/*
 * Runs a command-line regression check when "-verifyFeature113" is followed by an output folder.
 * It applies every driver face design to a default project, cycling through six wood finishes, and
 * checks four things: the design leaves all driver fields except VisualModel unchanged, the
 * viewport has a soft-shadowed spot light and its wood textures, a tint change reuses the existing
 * meshes, and the appearance survives a JSON round trip. Each design saves two PNG captures. A
 * logged exception quits with code 1, and success writes PASS.txt and quits with 0.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections;
using UnityEngine;
using SubwooferPhysics;

namespace SubwooferPhysics.UnityDemo {
public sealed class Feature113Acceptance:MonoBehaviour{string directory;
/// <summary>
/// Returns without doing anything unless the flag has a path argument after it, so ordinary
/// launches are unaffected.
/// </summary>
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Bootstrap(){var args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"-verifyFeature113");if(i<0||i+1>=args.Length)return;Application.logMessageReceived+=(m,s,t)=>{if(t==LogType.Exception)Application.Quit(1);};
new GameObject("Appearance regression").AddComponent<Feature113Acceptance>().directory=Path.GetFullPath(args[i+1]);}
/// <summary>
/// The two empty frames let the scene's own startup run before the demo and viewport are looked up,
/// and animation is switched off so every capture is repeatable.
/// </summary>
IEnumerator Start(){Directory.CreateDirectory(directory);Application.runInBackground=true;yield return null;yield return null;var app=FindAnyObjectByType<SubwooferPhysicsDemo>();var view=FindAnyObjectByType<EnclosureViewport3D>();view.SetAnimationEnabled(false);
// The finish is picked by the design index modulo six, so design index 6 gets "Oak" again.
var finishes=new[]{"Oak","Walnut","Plywood","Honey Oak","Smoked Oak","Black Oak"};for(int i=0;i<DriverPresets.DesignNames.Length;i++){string finish=finishes[i%finishes.Length];var p=SubwooferProjectFile.CreateDefault();p.Enclosure.Finish=finish;
// Takes a snapshot of every public driver field before the design is applied.
var fields=typeof(DriverInputData).GetFields();var physicsBefore=fields.Select(f=>f.GetValue(p.Driver)).ToArray();
DriverPresets.ApplyDesign(p.Driver,i);
// VisualModel is the only field a design may change.
for(int j=0;j<fields.Length;j++)if(fields[j].Name!="VisualModel"&&!Equals(physicsBefore[j],fields[j].GetValue(p.Driver)))throw new Exception("Appearance changed physics");
app.ApplyProjectForVerification(p);view.SetView(15f,35f);view.FitView();yield return null;
if(!view.GetComponentsInChildren<Light>().Any(l=>l.type==LightType.Spot&&l.shadows==LightShadows.Soft))throw new Exception("Missing shadowed spot");
foreach(var mat in view.GetComponentsInChildren<MeshRenderer>().SelectMany(m=>m.sharedMaterials))if(mat.HasProperty("_UseWoodMaps")&&mat.GetFloat("_UseWoodMaps")>0f&&mat.GetTexture("_WoodColor")==null)throw new Exception("Missing wood texture");
Capture(view,"design-"+(i+1)+"-"+finish);var instances=view.GetComponentsInChildren<MeshFilter>().Select(f=>f.sharedMesh).ToArray();
p.Enclosure.FinishTint=.4f;p.Enclosure.FinishHue=190;p.Enclosure.FinishBrightness=1.2f;view.RefreshAppearance();
// Compares the meshes by reference, so the check passes only if RefreshAppearance kept the same
// mesh instances.
if(!instances.SequenceEqual(view.GetComponentsInChildren<MeshFilter>().Select(f=>f.sharedMesh)))throw new Exception("Tint rebuilt geometry");
Capture(view,"tinted-"+(i+1));
var serialized=JsonUtility.FromJson<SubwooferProjectFile>(JsonUtility.ToJson(p));
if(serialized.Enclosure.FinishTint!=.4f||serialized.Driver.VisualModel!=p.Driver.VisualModel)throw new Exception("Appearance serialization");
}File.WriteAllText(Path.Combine(directory,"PASS.txt"),DriverPresets.DesignNames.Length+" face designs preserve driver parameters; wood maps loaded; shadowed spot; tint preserves mesh instances; appearance JSON roundtrip.");Application.Quit(0);}
/// <summary>
/// Renders first, then reads the view texture and converts each pixel from linear to gamma before
/// PNG encoding, restoring the previously active RenderTexture in between.
/// </summary>
void Capture(EnclosureViewport3D view,string name){view.RenderForVerification();var old=RenderTexture.active;RenderTexture.active=view.ViewTexture;var image=new Texture2D(view.ViewTexture.width,view.ViewTexture.height,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,image.width,image.height),0,0);image.Apply();RenderTexture.active=old;var colors=image.GetPixels();for(int i=0;i<colors.Length;i++)colors[i]=colors[i].gamma;image.SetPixels(colors);image.Apply();File.WriteAllBytes(Path.Combine(directory,name+".png"),image.EncodeToPNG());Destroy(image);}}
}
