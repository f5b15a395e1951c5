// Stand-in for the SickDev DevConsole: the in-game developer console (no window is drawn); it keeps the line history.
// The game reaches it through "using SickDev.CommandSystem" and as SickDev.CommandSystem.DevConsole, so it lives in that namespace.
using UnityEngine;

namespace SickDev.CommandSystem
{
    public class DevConsole : MonoBehaviour
    {
        private static DevConsole instance;

        public static DevConsole singleton
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject(nameof(DevConsole)).AddComponent<DevConsole>();
                }
                return instance;
            }
        }

        public CommandHistory history { get; } = new CommandHistory();

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        /// <summary>Hides the console window; the stand-in draws none.</summary>
        public void Close()
        {
        }
    }
}
