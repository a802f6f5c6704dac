/*
 * Defines the licence editions (Free, Basic, Pro) and the modes for clicking in the 3D viewport,
 * each with a fixed integer value.
 */
using SubwooferPhysics.Contracts;
using UnityEditor;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    public enum ZennoRoEdition
    {
        Free = 0,
        Basic = 1,
        Pro = 2,
    }

    public enum ViewportInteractionMode
    {
        Orbit = 0,
        PlaceDriver = 1,
        PlaceSecondary = 2,
        SelectAndTransform = 3,
    }
}
