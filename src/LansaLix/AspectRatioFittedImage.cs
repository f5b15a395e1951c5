/*
 * Shows a sprite through the Image on the same GameObject and keeps the AspectRatioFitter there
 * matched to the sprite's proportions. Assigning through the sprite property refreshes the ratio
 * first and then, if the serialized flag is set, the GameObject's active state. Start applies the
 * same visibility rule to whatever sprite the Image already has.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    [RequireComponent(typeof(Image), typeof(AspectRatioFitter))]
    public class AspectRatioFittedImage : MonoBehaviour
    {
        public Sprite sprite
        {
            get
            {
                return image.sprite;
            }
            set
            {
                image.sprite = value;
                RefreshAspectRatio();
                RefreshVisibility();
            }
        }

        public Image         image         => _image         ?? (_image         = GetComponent<Image>());
        public AspectRatioFitter aspectRatioFitter => _aspectRatioFitter ?? (_aspectRatioFitter = GetComponent<AspectRatioFitter>());

        public void RefreshAspectRatio()
        {
            if (sprite == null) return;
            // Uses the sprite's pixel rect, so a 200 by 100 sprite gives a ratio of 2; a null
            // sprite leaves the previous ratio in place.
            aspectRatioFitter.aspectRatio = sprite.rect.width / sprite.rect.height;
        }

        public void RefreshVisibility()
        {
            if (disableGameObjectWhenNoSprite)
            {
                gameObject.SetActive(image.sprite != null);
            }
        }

        protected void Start()
        {
            RefreshVisibility();
        }
        
        private Image               _image;
        private AspectRatioFitter   _aspectRatioFitter;

        [SerializeField] private bool disableGameObjectWhenNoSprite;
    }
}
