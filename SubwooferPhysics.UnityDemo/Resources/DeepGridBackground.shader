// Placeholder: the decorative deep-grid shader is art that is not shipped.
Shader "ZennoRo/DeepGridBackground"
{
    Properties
    {
        _Phase ("Phase", Float) = 0
        _Resolution ("Resolution", Vector) = (1,1,0,0)
    }
    SubShader { Pass { } }
}
