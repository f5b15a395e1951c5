using LansaLix;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rotating spinner that fades in each time it is shown, using unscaled time so it keeps moving
/// while the game is paused.
/// </summary>
public class Spinner : MonoBehaviour {

    [SerializeField] private float spinSpeed = 300f;
    [SerializeField] private float fadeInSpeed = 1f;
    [SerializeField] private Image image;

    public bool IsActive => gameObject.activeSelf && image.color.a > 0;

    /// <summary>
    /// NaN marks that the authored alpha has not been captured yet; while it is NaN, Update's
    /// comparison is false and no fade runs.
    /// </summary>
    private float targetAlpha = float.NaN;

    public void Toggle(bool show) {
        // Only a hidden-to-shown switch restarts the fade, so calling Toggle(true) again while
        // visible causes no flicker.
        if (show && !gameObject.activeSelf && image != null) {
            // when enabling grab target alpha the first time
            if (float.IsNaN(targetAlpha)) {
                targetAlpha = image.color.a;
            }

            // set alpha to 0 to prepare fade in
            image.color = image.color.SetAlpha(0f);
        }

        gameObject.SetActive(show);
    }

    private void Update() {
        // perform fade in till target alpha is reached
        if (image.color.a < targetAlpha) {
            // With fadeInSpeed 1 a target alpha of 0.8 takes about 0.8 seconds; the last step can
            // overshoot the target slightly.
            image.color = image.color.SetAlpha(image.color.a + fadeInSpeed * Time.unscaledDeltaTime);
        }

        transform.Rotate(new Vector3(0, 0, -spinSpeed * Time.unscaledDeltaTime));
    }
}
