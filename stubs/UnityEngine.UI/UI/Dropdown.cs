// Stand-in for the Unity UI's Dropdown: a list of options and the index of the chosen one.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;

            public OptionData() { }
            public OptionData(string text) => m_Text = text;

            public string text { get => m_Text; set => m_Text = value; }
        }

        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();

        public List<OptionData> options => m_Options;

        /// <summary>The chosen index, kept inside the option list.</summary>
        public int value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, 0, Mathf.Max(0, m_Options.Count - 1));
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
                m_Options.Add(new OptionData(option));
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
        }
    }
}
