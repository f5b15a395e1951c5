/*
 * Declares a source that hands back a Texture2D rather than a Sprite, despite its method name.
 */
using UnityEngine;

public interface ISpriteQueryable
{
    Texture2D GetQueryableSprite();
}
