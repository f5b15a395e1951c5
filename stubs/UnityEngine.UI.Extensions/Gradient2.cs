// Stand-in for the Unity UI Extensions library's Gradient2: a mesh effect that tints a UI graphic with a gradient (here the gradient is kept, not drawn).
namespace UnityEngine.UI.Extensions
{
    public class Gradient2 : MonoBehaviour
    {
        [SerializeField]
        private Gradient effectGradient = new Gradient();

        public Gradient EffectGradient
        {
            get => effectGradient;
            set => effectGradient = value;
        }
    }
}
