using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UnlockDetailsUI : MonoBehaviour
{
	public class Data
	{
		public Sprite sprite;

		public string title;

		public string description;

		public bool useCroppedImage;
	}

	[SerializeField]
	private Transform imageRoot;

	[SerializeField]
	private Image image;

	[SerializeField]
	private Transform croppedImageRoot;

	[SerializeField]
	private Image croppedImage;

	[SerializeField]
	private TMP_Text titleLabel;

	[SerializeField]
	private TMP_Text descriptionLabel;

	private Vector3 imageRootLocalPos;

	public Transform ImageRoot => imageRoot;

	private void Awake()
	{
		if ((bool)imageRoot)
		{
			// Stores the layout position so ResetImageRootPosition can undo any moves made by
			// outside animations.
			imageRootLocalPos = ((Transform)imageRoot).localPosition;
		}
	}

	public void Set(Data data)
	{
		// A null value hides the panel.
		if (data == null)
		{
			Clear();
			return;
		}
		((Component)this).gameObject.SetActive(true);
		((Component)GameObjectUtil.OrNull(image))?.gameObject.SetActive(!data.useCroppedImage);
		// Only the plain image is sized to its sprite. The cropped image keeps its layout size.
		if ((bool)image && !data.useCroppedImage)
		{
			image.sprite = data.sprite;
			((Graphic)image).SetNativeSize();
		}
		((Component)GameObjectUtil.OrNull(croppedImageRoot))?.gameObject.SetActive(data.useCroppedImage);
		if ((bool)croppedImage && data.useCroppedImage)
		{
			croppedImage.sprite = data.sprite;
		}
		GameObjectUtil.OrNull(titleLabel)?.SetTextSafe(data.title, true);
		GameObjectUtil.OrNull(descriptionLabel)?.SetTextSafe(data.description, true);
	}

	public void Clear()
	{
		((Component)this).gameObject.SetActive(false);
	}

	/// <summary>
	/// Unlike Set, this method does not check its references for null.
	/// </summary>
	public void JoinTweenInToSequence(Sequence sequence, float duration)
	{
		((Transform)imageRoot).SetScale(0f, 0f);
		sequence.Join((Tween)(object)((Transform)imageRoot).DOScale(1f, duration).SetEase(Ease.OutBack));
		((Graphic)titleLabel).color = ((Graphic)titleLabel).color.SetAlpha(0f);
		((Graphic)descriptionLabel).color = ((Graphic)descriptionLabel).color.SetAlpha(0f);
		sequence.Join((Tween)(object)((Graphic)titleLabel).DOFade(1f, duration).SetEase(Ease.InCubic));
		sequence.Join((Tween)(object)((Graphic)descriptionLabel).DOFade(1f, duration).SetEase(Ease.InCubic));
	}

	public void ResetImageRootPosition()
	{
		if ((bool)imageRoot)
		{
			((Transform)imageRoot).localPosition = imageRootLocalPos;
		}
	}
}
