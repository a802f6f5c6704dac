/*
 * Runs when "-verifyMobile" is followed by an output folder. It sizes the demo for a 390×844
 * target unless -screen-width and -screen-height are given, runs the demo's mobile, database and
 * English checks, then shows and captures five mobile pages. Next it applies a synthetic
 * two-finger gesture and checks the camera result, the 1280-pixel view-texture cap and the
 * screenshot count. It then writes PASS.txt and quits with 0. A logged exception quits with 1.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using SubwooferPhysics;

namespace SubwooferPhysics.UnityDemo {
// Verifies the handheld composition and gesture math using offscreen renders.
// It complements, but does not replace, Editor tests and device certification.
public sealed class MobileAcceptance:MonoBehaviour{
 string _directory;
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Bootstrap(){var args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"-verifyMobile");if(i<0||i+1>=args.Length)return;
  Application.logMessageReceived+=(m,s,t)=>{if(t==LogType.Exception)Application.Quit(1);};
  new GameObject("Mobile acceptance").AddComponent<MobileAcceptance>()._directory=Path.GetFullPath(args[i+1]);
 }
 IEnumerator Start(){
  Application.runInBackground=true;Directory.CreateDirectory(_directory);yield return null;yield return null;
  var app=FindAnyObjectByType<SubwooferPhysicsDemo>();var view=FindAnyObjectByType<EnclosureViewport3D>();
  string[] cli=Environment.GetCommandLineArgs();int wi=Array.IndexOf(cli,"-screen-width"),hi=Array.IndexOf(cli,"-screen-height");
  var target=app.PrepareMobileCapture(wi>=0?int.Parse(cli[wi+1]):390,hi>=0?int.Parse(cli[hi+1]):844);yield return null;yield return null;
  app.VerifyMobileForTest();app.VerifyDatabaseForTest();app.VerifyEnglishForTest();
  foreach(string page in new[]{"3D","Settings","Results","Checks","Projects"}){
   // Two frames let the page's layout settle before the mobile checks run again for that page.
   app.ShowMobilePage(page);yield return null;yield return null;app.VerifyMobileForTest();
   // Only the 3D page needs the camera framed and rendered before the capture.
   if(page=="3D"){view.FitView();view.DesignCamera.Render();}
   yield return null;yield return null;
   var old=RenderTexture.active;RenderTexture.active=target;var tex=new Texture2D(target.width,target.height,TextureFormat.RGB24,false);
   tex.ReadPixels(new Rect(0,0,target.width,target.height),0,0);tex.Apply();RenderTexture.active=old;
   // A capture is rejected when fewer than one pixel in twenty differs from the first pixel; at
   // 390×844 that means fewer than 16,458 of 329,160.
   var pixels=tex.GetPixels32();int different=0;foreach(var p in pixels)if(!p.Equals(pixels[0]))different++;if(different<pixels.Length/20)throw new InvalidOperationException("Empty mobile UI capture: "+page);
   File.WriteAllBytes(Path.Combine(_directory,page+".png"),tex.EncodeToPNG());Destroy(tex);
  }
  app.ShowMobilePage("3D");yield return null;yield return null;
  float before=Vector3.Distance(view.DesignCamera.transform.position,view.CameraTarget);
  view.ApplyTwoFingerGesture(new Vector2(100,100),new Vector2(200,100),new Vector2(80,120),new Vector2(240,120));
  // Fails unless the camera ends closer to its target than before and the target is anywhere but
  // the origin.
  if(Vector3.Distance(view.DesignCamera.transform.position,view.CameraTarget)>=before||view.CameraTarget==Vector3.zero)throw new InvalidOperationException("Two-finger zoom/pan failed.");
  if(view.ViewTexture.width>1280||view.ViewTexture.height>1280)throw new InvalidOperationException("Mobile render budget exceeded.");
  // Exactly five PNG files must exist, one per page, so any extra PNG already in the folder also
  // fails the run.
  if(Directory.GetFiles(_directory,"*.png").Length!=5)throw new InvalidOperationException("Missing mobile screenshots.");
  File.WriteAllText(Path.Combine(_directory,"PASS.txt"),"5 mobile pages rendered; 48px navigation targets, hidden manual bend controls, two-finger gesture math and 1280px render cap verified. Desktop preview, not Android device certification.\n");
  Debug.Log("MOBILE PREVIEW ACCEPTANCE PASSED");Application.Quit(0);
 }
}

/// <summary>
/// Enabled scans the command line on every read, because the property caches nothing.
/// </summary>
public static class MobileExperience{
 /// <summary>
 /// True on mobile platforms or when "-mobilePreview", "-mobilePhone" or "-mobileTablet" is passed.
 /// </summary>
 public static bool Enabled=>Application.isMobilePlatform||System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(),a=>a is "-mobilePreview" or "-mobilePhone" or "-mobileTablet");}}
