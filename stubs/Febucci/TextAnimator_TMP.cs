// Stand-in for the Text Animator plug-in (namespace Febucci.UI): the component that shows a text on its TextMeshPro label, with the animator's own effect tags taken out; nothing is animated.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace Febucci.UI
{
    public class TextAnimator_TMP : MonoBehaviour
    {
        // The rich-text tags that TextMeshPro itself draws; any other tag is one of the animator's effects.
        static readonly HashSet<string> TmpTags = new HashSet<string>
        {
            "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i", "indent",
            "line-height", "line-indent", "link", "lowercase", "margin", "mark", "mspace", "nobr", "noparse", "page",
            "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "strikethrough", "style", "sub", "sup", "u",
            "uppercase", "voffset", "width", "material",
        };

        static readonly Regex Tag = new Regex(@"<(?<event>\?)?/?(?<name>[A-Za-z][A-Za-z0-9\-]*)?[^<>]*>", RegexOptions.CultureInvariant);

        TMP_Text tmpText;

        /// <summary>Shows the text on the label of this object, without the animator's own tags.</summary>
        public void SetText(string text)
        {
            if (tmpText == null)
                tmpText = GetComponent<TMP_Text>();
            if (tmpText != null)
                tmpText.text = StripEffectTags(text ?? string.Empty);
        }

        static string StripEffectTags(string text)
        {
            return Tag.Replace(text, m =>
            {
                if (m.Groups["event"].Success)
                    return string.Empty;
                string name = m.Groups["name"].Value.ToLowerInvariant();
                return TmpTags.Contains(name) ? m.Value : string.Empty;
            });
        }
    }
}
