// Stand-in for the Coffee UIParticle plug-in's UIParticle: the component that draws particle systems inside a UI canvas (here it draws nothing).
using UnityEngine;

namespace Coffee.UIExtensions
{
    public class UIParticle : MonoBehaviour
    {
    }
}
