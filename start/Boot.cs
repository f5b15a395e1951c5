using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// Does what the engine does when it loads the first scene: a fresh world, then the scene's
    /// objects made from the game's own classes, with what the scene would have set on them.
    /// Shared by the start and the tests.
    /// </summary>
    public static class Boot
    {
        public static void Start(string dataPath, int seed = 0)
        {
            EngineHost.Reset(dataPath, seed);
        }
    }
}
