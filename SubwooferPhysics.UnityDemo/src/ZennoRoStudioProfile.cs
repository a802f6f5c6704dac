/*
 * Snapshots the active lights under a viewport, together with its color adjustment values, into a
 * serializable profile, and writes such a profile back onto a viewport. Capture and Apply mirror
 * each other: lights are matched by GameObject name, and exposure, contrast and saturation go
 * through the ColorAdjustments override on the view's Volume.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SubwooferPhysics.UnityDemo {

/// <summary>User-owned studio lighting and image adjustments.</summary>
[Serializable]
public sealed class ZennoRoStudioProfile {
    public Lamp[] Lights;
    public float Exposure, Contrast, Saturation;

    [Serializable]
    public sealed class Lamp {
        public string Name;
        public Vector3 Position, Rotation;
        public Color Color;
        public float Intensity, Range, Angle, InnerAngle, ShadowStrength, Bias, NormalBias;
        public LightType Type;
        public LightShadows Shadows;
    }

    public static ZennoRoStudioProfile Capture(EnclosureViewport3D view) {
        var profile = new ZennoRoStudioProfile();
        // GetComponentsInChildren without includeInactive skips disabled lights, so only active
        // ones are saved.
        profile.Lights = view.GetComponentsInChildren<Light>().Select(l => new Lamp {
            Name = l.name, Position = l.transform.localPosition, Rotation = l.transform.localEulerAngles,
            Color = l.color, Intensity = l.intensity, Range = l.range, Angle = l.spotAngle,
            InnerAngle = l.innerSpotAngle, ShadowStrength = l.shadowStrength, Bias = l.shadowBias,
            NormalBias = l.shadowNormalBias, Type = l.type, Shadows = l.shadows
        }).ToArray();
        // When the profile has no ColorAdjustments, the three values stay at 0.
        if (view.GetComponent<Volume>().profile.TryGet(out ColorAdjustments adjustments)) {
            profile.Exposure = adjustments.postExposure.value;
            profile.Contrast = adjustments.contrast.value;
            profile.Saturation = adjustments.saturation.value;
        }
        return profile;
    }

    public void Apply(EnclosureViewport3D view) {
        // A null Lights array applies nothing, a lamp whose name matches no light is skipped, and
        // lamps with duplicate names all land on the first matching light.
        foreach (var lamp in Lights ?? Array.Empty<Lamp>()) {
            var light = view.GetComponentsInChildren<Light>().FirstOrDefault(x => x.name == lamp.Name);
            if (light == null) continue;
            light.transform.localPosition = lamp.Position;
            light.transform.localEulerAngles = lamp.Rotation;
            light.color = lamp.Color; light.intensity = lamp.Intensity; light.range = lamp.Range;
            light.type = lamp.Type; light.spotAngle = lamp.Angle; light.innerSpotAngle = lamp.InnerAngle;
            light.shadows = lamp.Shadows; light.shadowStrength = lamp.ShadowStrength;
            light.shadowBias = lamp.Bias; light.shadowNormalBias = lamp.NormalBias;
        }
        if (view.GetComponent<Volume>().profile.TryGet(out ColorAdjustments values)) {
            // Override also sets each parameter's override state, so the saved values take effect
            // even where the volume had them switched off.
            values.postExposure.Override(Exposure); values.contrast.Override(Contrast); values.saturation.Override(Saturation);
        }
    }
}
}
