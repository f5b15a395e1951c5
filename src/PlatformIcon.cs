/*
 * Sets a platform sprite on the image at Awake when one is found, and hides the object if the
 * image ends up with no sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlatformIcon
	: MonoBehaviour
{
	[SerializeField]
	private Image image;
	[SerializeField]
	private Sprite[] sprites;

	private void Awake()
	{
		var icon = GetIcon();
		if (icon)
		{
			image.sprite = icon;
		}
		gameObject.SetActive(image.sprite != null);
	}

	private Sprite GetIcon()
	{
		return null;
	}
}
