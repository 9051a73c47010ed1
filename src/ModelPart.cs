using UnityEngine;

namespace MyMod;

internal sealed class ModelPart              // one mesh of a model, with its color and texture
{
    public Texture2D Texture;                // null if none
    public Color Color = Color.white;        // the part's color
    public bool DoubleSided;
}
