using DG.Tweening;
using TMPro;
using UnityEngine;

[RequireComponent ( typeof ( TMP_Text ) )]
public sealed class MultilineTextFitter: MonoBehaviour
{
	const float LINE_LENGTH_BUFFER_FACTOR = 1.25f;

    [SerializeField][Tooltip("If true, then we wait a moment after setting text to adjust the label width, so that the layout can be applied.")]
    private bool controlledByLayoutGroup;

    private TMP_Text                    label;
    private RectTransform               rectTransform;
    
    Tween virtualTween;

	void Awake()
	{
		label           = GetComponent<TMP_Text> ();
		rectTransform   = GetComponent<RectTransform> ();
	}

    void OnDestroy()
    {
        virtualTween?.Kill();
    }

    /// <summary>
    /// Text and Adjust performed together.
    /// </summary>
	public void SetText ( string text )
	{
        // Wrapping must be measured at full width; leftover margins would shrink the lines before
        // they are measured.
        label.margin = Vector4.zero; // IMPORTANT: in case this is re-used.

		label.SetTextSafe ( text );

        if (controlledByLayoutGroup)
        {
            virtualTween?.Kill();
            // Waits 0.02s, ignoring time scale, so the layout group sizes the label first; killing
            // the previous call means only the latest text adjusts.
            virtualTween = DOVirtual.DelayedCall ( 0.02f, AdjustText, true );
        }
        else
        {
            // Forces layout and mesh so textInfo holds the new lines before measuring.
            Canvas.ForceUpdateCanvases();
            label.ForceMeshUpdate();

            AdjustText();
        }
	}

    /// <summary>
    /// Use after you explicitly set new text (the text is still negatively affecting the layout). Also
	/// make sure the label's text wrapping is enabled.
    /// </summary>
    public void AdjustText ()
    {
        TMP_TextInfo textInfo      = label.textInfo;
        float totalLinesLength     = 0.0f;
        float linesLength          = 0.0f;
        float halfFreeWidth        = 0.0f;
        Vector4 margin             = label.margin;

        // Get the length of all lines
        foreach ( var lineInfo in textInfo.lineInfo )
        {
            totalLinesLength += lineInfo.length;
        }

        // Adjust the text width
		linesLength         = totalLinesLength / textInfo.lineCount * LINE_LENGTH_BUFFER_FACTOR;
        halfFreeWidth       = Mathf.Max ( rectTransform.rect.width - linesLength, 0.0f );
        margin.x            = halfFreeWidth / 2f;
        margin.z            = halfFreeWidth / 2f;
        label.margin        = margin;
    }
}
