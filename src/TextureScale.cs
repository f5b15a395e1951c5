using UnityEngine;

/// <summary>
/// Resizes textures in place.
/// </summary>
public static class TextureScale
{
    /// <summary>
    /// Resizes the texture to newWidth x newHeight, each new pixel blended from the four source
    /// pixels nearest to it, and applies the result.
    /// </summary>
    public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
    {
        int oldWidth = tex.width;
        int oldHeight = tex.height;
        if (oldWidth <= 0 || oldHeight <= 0 || newWidth <= 0 || newHeight <= 0)
        {
            return;
        }

        var source = new Color[oldWidth * oldHeight];
        for (int y = 0; y < oldHeight; y++)
        {
            for (int x = 0; x < oldWidth; x++)
            {
                source[y * oldWidth + x] = tex.GetPixel(x, y);
            }
        }

        // Pixel centres of the new texture mapped onto the old one.
        float ratioX = (float)oldWidth / newWidth;
        float ratioY = (float)oldHeight / newHeight;

        tex.Reinitialize(newWidth, newHeight);
        for (int y = 0; y < newHeight; y++)
        {
            float sourceY = Mathf.Clamp((y + 0.5f) * ratioY - 0.5f, 0, oldHeight - 1);
            int y0 = (int)sourceY;
            int y1 = Mathf.Min(y0 + 1, oldHeight - 1);
            float fy = sourceY - y0;
            for (int x = 0; x < newWidth; x++)
            {
                float sourceX = Mathf.Clamp((x + 0.5f) * ratioX - 0.5f, 0, oldWidth - 1);
                int x0 = (int)sourceX;
                int x1 = Mathf.Min(x0 + 1, oldWidth - 1);
                float fx = sourceX - x0;

                Color bottom = Color.Lerp(source[y0 * oldWidth + x0], source[y0 * oldWidth + x1], fx);
                Color top = Color.Lerp(source[y1 * oldWidth + x0], source[y1 * oldWidth + x1], fx);
                tex.SetPixel(x, y, Color.Lerp(bottom, top, fy));
            }
        }
        tex.Apply();
    }
}
