/*
 * Shows an unlock's picture, title and description from a Data object, using either the plain
 * image or the cropped image. Set fills the view or hides it for null data, JoinTweenInToSequence
 * pops the image in and fades the text, and ResetImageRootPosition returns the image root to where
 * it sat at Awake.
 */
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

	/// <summary>
	/// Captured in Awake so ResetImageRootPosition can undo later moves of imageRoot.
	/// </summary>
	private Vector3 imageRootLocalPos;

	public Transform ImageRoot => imageRoot;

	private void Awake()
	{
		if (imageRoot)
		{
			imageRootLocalPos = imageRoot.localPosition;
		}
	}

	public void Set(Data data)
	{
		if (data == null)
		{
			Clear();
			return;
		}
		this.gameObject.SetActive(true);
		((Component)GameObjectUtil.OrNull(image))?.gameObject.SetActive(!data.useCroppedImage);
		if (image && !data.useCroppedImage)
		{
			image.sprite = data.sprite;
			// Only the plain image takes its sprite's native size; the cropped image keeps its
			// layout size.
			image.SetNativeSize();
		}
		((Component)GameObjectUtil.OrNull(croppedImageRoot))?.gameObject.SetActive(data.useCroppedImage);
		if (croppedImage && data.useCroppedImage)
		{
			croppedImage.sprite = data.sprite;
		}
		GameObjectUtil.OrNull(titleLabel)?.SetTextSafe(data.title, true);
		GameObjectUtil.OrNull(descriptionLabel)?.SetTextSafe(data.description, true);
	}

	public void Clear()
	{
		this.gameObject.SetActive(false);
	}

	public void JoinTweenInToSequence(Sequence sequence, float duration)
	{
		// Unlike Set, this uses imageRoot and both labels directly, and all three tweens run
		// together from the current sequence position.
		imageRoot.SetScale(0f, 0f);
		sequence.Join((Tween)(object)imageRoot.DOScale(1f, duration).SetEase(Ease.OutBack));
		titleLabel.color = titleLabel.color.SetAlpha(0f);
		descriptionLabel.color = descriptionLabel.color.SetAlpha(0f);
		sequence.Join((Tween)(object)titleLabel.DOFade(1f, duration).SetEase(Ease.InCubic));
		sequence.Join((Tween)(object)descriptionLabel.DOFade(1f, duration).SetEase(Ease.InCubic));
	}

	public void ResetImageRootPosition()
	{
		if (imageRoot)
		{
			imageRoot.localPosition = imageRootLocalPos;
		}
	}
}
