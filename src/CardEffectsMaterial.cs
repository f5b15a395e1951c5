/// <summary>
/// Builds shader property names for a layered card-effect material. Each name is the "_Layer"
/// prefix, then a layer number, then a suffix given either as a string or as a ShaderPropSuffix
/// value. Layer-count and layer-id constants sit alongside the name builders.
/// </summary>
public static class CardEffectsMaterial
{
    public enum EffectType
    {
        None,
        Texture,
        Distortion,
        FlowingTexture,
        MovingTexture,
        Dissolve,
        Glow
    }

    public enum ShaderPropSuffix
    {
        Type,
        Tex,
        Motion,
        Mask,
        ColorTint,
        LinearOffset,
        LinearSpeed,
        Tilt,
        RotationSpeed,
        Scale,
        PosOffset,
        Stretch,
        Additive,
        Enabled,
        TransUVOrigins,
        TransUVAxesLayer,
        TransUVAxesMoving
    }

    public static readonly string SHADER_PROP_PREFIX = "_Layer";
    public static readonly int BASE_LAYER_ID = 1;
    public static readonly int FIRST_LAYER_ID = 2;
    public static readonly int NUM_LAYERS = 8;
    public static readonly int NUM_LAYERS_PASS_1 = 4;

    /// <summary>
    /// Plain concatenation, so layer 2 with "Tex" gives "_Layer2Tex". The enum overload uses the
    /// member name as the suffix text.
    /// </summary>
    public static string ShaderPropName(int layer, string suffix)
    {
        return SHADER_PROP_PREFIX + layer + suffix;
    }

    public static string ShaderPropName(int layer, ShaderPropSuffix suffix)
    {
        return ShaderPropName(layer, suffix.ToString());
    }
}
