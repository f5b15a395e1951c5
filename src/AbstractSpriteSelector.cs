/*
 * Base for components that show a sprite on a sibling Image, hiding the whole GameObject when
 * given no sprite.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public abstract class AbstractSpriteSelector : MonoBehaviour
{
    private Image _image;
    private Image image => _image ??= GetComponent<Image>();

    protected void SetSprite(Sprite sprite)
    {
        gameObject.SetActive(sprite != null);
        if (image)
        {
            image.sprite = sprite;
        }
    }
}
