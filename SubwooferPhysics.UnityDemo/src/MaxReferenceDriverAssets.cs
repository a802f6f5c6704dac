/*
 * Parses a binary driver mesh from a Resources TextAsset named by style and caches the result per
 * style. It checks the header, counts, indices and vertex values, and throws InvalidDataException
 * on any mismatch, before anything is cached. Output vertices are keyed by source vertex plus
 * smoothing group. A vertex shared by faces in different groups therefore becomes several
 * vertices, each with its own normal. Triangles with smoothing zero get their own flat-shaded
 * vertices.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo {
// Runtime parser for assets emitted by the Max reference-model generator.
// Normals are smoothed per smoothing group and hard edges are split to
// preserve seams without editor-time mesh cleanup.
internal static class MaxReferenceDriverAssets {
 /// <summary>
 /// Later calls for a style return these same arrays, so a caller's changes to them carry over to
 /// every later load.
 /// </summary>
 static readonly Dictionary<string,Part[]>Cache=new Dictionary<string,Part[]>();
 internal sealed class Part{public string Name;public int Category;public Vector3[] Vertices;public Vector3[] Normals;public int[] Triangles;}
 internal static Part[] Load(string style){
  Part[] cached;if(Cache.TryGetValue(style,out cached))return cached;var asset=Resources.Load<TextAsset>("ReferenceDrivers/"+style);if(asset==null)throw new InvalidOperationException("Missing Max 2025 driver asset: "+style);
  using(var r=new BinaryReader(new MemoryStream(asset.bytes))){
   // Rejects the asset unless the magic value, the format version 1 and 2025 all match, followed
   // by the expected datum floats.
   if(r.ReadUInt32()!=0x584D4653u||r.ReadInt32()!=1||r.ReadInt32()!=2025)throw new InvalidDataException("Unsupported Max driver mesh format.");
   if(r.ReadSingle()!=160f||r.ReadSingle()!=200f)throw new InvalidDataException("Unexpected Max driver datum.");
   // A part count must be between 1 and 64.
   int count=r.ReadInt32();if(count<1||count>64)throw new InvalidDataException("Invalid Max part count.");var parts=new Part[count];
   // Names are zero-terminated single-byte strings of at most 128 characters, and each byte is
   // widened straight to a char.
   for(int i=0;i<count;i++){var n=new StringBuilder();byte b;while((b=r.ReadByte())!=0){if(n.Length>=128)throw new InvalidDataException("Invalid part name.");n.Append((char)b);}
    var part=new Part{Name=n.ToString(),Category=r.ReadInt32()};int vertexCount=r.ReadInt32(),triangleCount=r.ReadInt32();
    if(part.Category<0||part.Category>2||vertexCount<3||vertexCount>500000||triangleCount<1||triangleCount>500000)throw new InvalidDataException("Invalid Max mesh dimensions.");
    var pos=new Vector3[vertexCount];for(int v=0;v<vertexCount;v++){pos[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!Finite(pos[v].x)||!Finite(pos[v].y)||!Finite(pos[v].z))throw new InvalidDataException("Invalid Max vertex.");}
    // owners lists, for each vertex, the triangles that use it. faceNormal stores the unnormalised
    // cross product, whose length is twice the triangle's area, so plain smoothing below is
    // weighted by area.
    int[] tri=new int[triangleCount*3];uint[] smooth=new uint[triangleCount];var owners=new List<int>[vertexCount];var faceNormal=new Vector3[triangleCount];
    for(int t=0;t<triangleCount;t++){for(int j=0;j<3;j++){int v=r.ReadInt32();if(v<0||v>=vertexCount)throw new InvalidDataException("Invalid Max triangle.");tri[t*3+j]=v;if(owners[v]==null)owners[v]=new List<int>();owners[v].Add(t);}
     // Rejecting near-zero cross products keeps every face normal safe to normalise later.
     smooth[t]=r.ReadUInt32();faceNormal[t]=Vector3.Cross(pos[tri[t*3+1]]-pos[tri[t*3]],pos[tri[t*3+2]]-pos[tri[t*3]]);if(faceNormal[t].sqrMagnitude<1e-14f)throw new InvalidDataException("Degenerate Max triangle: "+part.Name);}
    var outVertices=new List<Vector3>();var outNormals=new List<Vector3>();var map=new Dictionary<ValueTuple<int,ulong>,int>();
    // For smoothing zero the key is (t+1)<<32; for example triangle 0 gives 1<<32. A 32-bit mask
    // fits in the low bits, so this key is unique per triangle and never collides with a smoothed
    // key.
    for(int t=0;t<triangleCount;t++)for(int j=0;j<3;j++){int v=tri[t*3+j];uint smoothing=smooth[t];var key=new ValueTuple<int,ulong>(v,smoothing==0?((ulong)t+1)<<32:smoothing);if(map.TryGetValue(key,out var index))continue;
     // A neighbour counts when its mask shares at least one bit with this triangle's mask; the
     // masks need not be equal.
     Vector3 normal=Vector3.zero;if(smoothing==0)normal=faceNormal[t];else foreach(int owner in owners[v]){if((smooth[owner]&smoothing)==0)continue;
      // Basket arms use angle-weighted face normals.
      if(part.Name.EndsWith("Basket_Arms")){int local=0;while(tri[owner*3+local]!=v)local++;Vector3 a=pos[tri[owner*3+(local+1)%3]]-pos[v],c=pos[tri[owner*3+(local+2)%3]]-pos[v];normal+=faceNormal[owner].normalized*Mathf.Acos(Mathf.Clamp(Vector3.Dot(a.normalized,c.normalized),-1,1));}
      else normal+=faceNormal[owner];}
     map.Add(key,outVertices.Count);outVertices.Add(pos[v]);outNormals.Add(normal.normalized);}
    // Uses the same key formula as above, so every lookup finds an entry added there.
    int[] triangles=new int[triangleCount*3];for(int t=0;t<triangleCount;t++)for(int j=0;j<3;j++)triangles[t*3+j]=map[new ValueTuple<int,ulong>(tri[t*3+j],smooth[t]==0?((ulong)t+1)<<32:smooth[t])];
    part.Vertices=outVertices.ToArray();part.Normals=outNormals.ToArray();part.Triangles=triangles;parts[i]=part;
   }
   // Trailing bytes reject the whole asset; only a fully consumed stream is cached.
   if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unexpected Max mesh trailer.");Cache.Add(style,parts);return parts;
  }
 }
 static bool Finite(float v){return!float.IsNaN(v)&&!float.IsInfinity(v);}
}}
