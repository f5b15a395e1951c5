/*
 * Places a dialogue character's art and speaker label under fixed roots. The art is made to fill
 * its root and is mirrored horizontally for right-side placements.
 */
using UnityEngine;

namespace LansaLix
{
    public sealed class CharacterDialogueCharacter : MonoBehaviour
    {
        [SerializeField]
        private DialogueSide dialogueSide;

        [SerializeField]
        private RectTransform rt;

        [SerializeField]
        [AssertNotNull]
        private Transform artRoot;

        [SerializeField]
        [AssertNotNull]
        private Transform speakerLabelRoot;

        public DialogueSide GetDialogueSide()
        {
            return dialogueSide;
        }

        public RectTransform GetRectTransform()
        {
            return rt;
        }

        public void SetCharacterRectTransform ( RectTransform rt )
        {
            // The parameter hides the rt field, so only the passed transform changes. SetParent
            // keeps world position by default, which is why local position and both offsets are
            // zeroed next, stretching the rect to fill artRoot.
            rt.SetParent ( artRoot );
            rt.localPosition = Vector3.zero;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // Only these six sides count as right. For example, MidRight gives an X scale of -1,
            // while any other side keeps scale 1.
            var isRightSide
                = dialogueSide == DialogueSide.Right
                || dialogueSide == DialogueSide.MidRight
                || dialogueSide == DialogueSide.OffRight
                || dialogueSide == DialogueSide.MidRightFront
				|| dialogueSide == DialogueSide.MidRightUp
				|| dialogueSide == DialogueSide.RightMost;

            rt.localScale = new Vector3 ( isRightSide ? - 1.0f : 1.0f, 1.0f, 1.0f );
        }

        public void SetSpeakerLabelPosition ( RectTransform rt )
        {
            // Passing false keeps the label's local values instead of its world position. Zeroing
            // anchoredPosition then puts it exactly on the root's anchor.
            rt.SetParent ( speakerLabelRoot, false );
            rt.anchoredPosition = Vector3.zero;
        }
    }
}
