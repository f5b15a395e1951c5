// Stand-in for the IEVO uGUI Directed Navigation plug-in: per-direction navigation settings of a selectable (kept, not acted on).
using System;
using UnityEngine;

namespace IEVO.UI.uGUIDirectedNavigation
{
    public static class DirectedNavigationType
    {
        public enum Value
        {
            None,
            Custom
        }
    }

    [Serializable]
    public class DirectedNavigationConfig
    {
        public DirectedNavigationType.Value Type;
    }

    public class DirectedNavigation : MonoBehaviour
    {
        [SerializeField]
        private DirectedNavigationConfig configDown = new DirectedNavigationConfig();

        public DirectedNavigationConfig ConfigDown => configDown;
    }
}
