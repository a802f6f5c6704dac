// Placeholder: the studio surface shader is art that is not shipped; it declares the properties the app sets.
Shader "ZennoRo/URPStudio"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _Finish ("Finish", Float) = 0
        _Metallic ("Metallic", Float) = 0
        _Smoothness ("Smoothness", Float) = 0.5
        _UseWoodMaps ("Use wood maps", Float) = 0
        _LocalMaps ("Local maps", Float) = 0
        _TextureMeters ("Texture metres", Float) = 1
        _NormalStrength ("Normal strength", Float) = 1
        _WoodColor ("Wood colour", 2D) = "white" {}
        _WoodARM ("Wood ARM", 2D) = "white" {}
        _WoodNormal ("Wood normal", 2D) = "bump" {}
    }
    SubShader { Pass { } }
}
