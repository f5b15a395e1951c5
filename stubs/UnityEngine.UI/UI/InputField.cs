// Stand-in for the Unity UI's InputField: the text that the field holds.
namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [SerializeField] string m_Text = string.Empty;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }
    }
}
