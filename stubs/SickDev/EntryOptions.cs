// Stand-in for the SickDev DevConsole's EntryOptions: how a console log entry is shown.
using UnityEngine;

namespace SickDev.DevConsole
{
    public class EntryOptions
    {
        public Color color = Color.white;
    }
}
