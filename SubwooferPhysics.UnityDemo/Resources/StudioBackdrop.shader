// Placeholder: the studio backdrop shader is art that is not shipped.
Shader "ZennoRo/StudioBackdrop"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _CabinetFootprint ("Cabinet footprint", Vector) = (0,0,0,0)
    }
    SubShader { Pass { } }
}
