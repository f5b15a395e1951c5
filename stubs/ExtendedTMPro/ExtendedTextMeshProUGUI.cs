// Stand-in for the ExtendedTMPro plug-in's ExtendedTextMeshProUGUI: a TextMeshPro UI label laid out along a curve (here drawn straight, as its base).
using TMPro;

namespace ExtendedTMPro
{
    public class ExtendedTextMeshProUGUI : TextMeshProUGUI
    {
    }
}
