/*
 * Runs when "-verifyInteraction26" is followed by an output folder. It loads reported-project.json
 * from that folder's parent, applies it to the demo, and captures the slot port from two camera
 * angles. It then writes the demo's interaction measurements to measurements.txt and runs the
 * demo's database-selection check. Finally it writes PASS.txt and quits with 0. Any exception
 * logged along the way quits with 1.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using SubwooferPhysics;

namespace SubwooferPhysics.UnityDemo {
// Starts from the exact flat slot-port project a user reported (reported-project.json) and
// observes geometry and slider state rather than emitting synthetic drags.
public sealed class Interaction26Acceptance:MonoBehaviour{string directory;
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Bootstrap(){
 var args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"-verifyInteraction26");if(i<0||i+1>=args.Length)return;
 // Installed only when the flag is present, so a logged exception ends the run with exit code 1.
 Application.logMessageReceived+=(m,s,t)=>{if(t==LogType.Exception)Application.Quit(1);};
 var go=new GameObject("Interaction regression");go.AddComponent<Interaction26Acceptance>().directory=Path.GetFullPath(args[i+1]);
}
IEnumerator Start(){
 Directory.CreateDirectory(directory);Application.runInBackground=true;yield return null;yield return null;
 var app=FindAnyObjectByType<SubwooferPhysicsDemo>();var view=FindAnyObjectByType<EnclosureViewport3D>();
 // The project file sits beside the output folder, not inside it.
 var path=Path.Combine(Directory.GetParent(directory).FullName,"reported-project.json");
 var project=ProjectStorage.Load(path);app.ApplyProjectForVerification(project);app.PrepareZennoRoCapture();view.SetAnimationEnabled(false);view.SetView(15f,65f);view.FitView();
 // The waited frames and the explicit render make sure the view texture holds the newly framed
 // view before it is read.
 yield return null;yield return null;view.RenderForVerification();yield return null;
 Capture(view,"reported-slot");
 view.SetView(0f,80f);view.FitView();yield return null;view.RenderForVerification();yield return null;Capture(view,"reported-slot-top");
 var m=app.MeasureInteraction26();File.WriteAllText(Path.Combine(directory,"measurements.txt"),m);app.VerifyDatabaseSelection26();
 File.WriteAllText(Path.Combine(directory,"PASS.txt"),"Database selection updates T/S fields; unknown displacement is explicit; incomplete records retain the driver; slot inlet joints are seated; slider hot path is cached.");
 Debug.Log(m);Application.Quit(0);
}
/// <summary>
/// Unlike the Feature113 capture, this one does not render first, so every caller calls
/// RenderForVerification just before it.
/// </summary>
void Capture(EnclosureViewport3D view,string name){
 var old=RenderTexture.active;RenderTexture.active=view.ViewTexture;var tex=new Texture2D(view.ViewTexture.width,view.ViewTexture.height,TextureFormat.RGB24,false);
 tex.ReadPixels(new Rect(0,0,tex.width,tex.height),0,0);tex.Apply();RenderTexture.active=old;
 var colors=tex.GetPixels();for(int i=0;i<colors.Length;i++)colors[i]=colors[i].gamma;tex.SetPixels(colors);tex.Apply();
 File.WriteAllBytes(Path.Combine(directory,name+".png"),tex.EncodeToPNG());Destroy(tex);
}}
}
