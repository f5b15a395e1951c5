// Stand-in for the Unity UI's BaseRaycaster: the raycasters that EventSystem.RaycastAll asks in turn.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        internal static BaseRaycaster[] All => s_Raycasters.ToArray();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        public abstract Camera eventCamera { get; }

        public virtual int sortOrderPriority => int.MinValue;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Each enable adds the raycaster with no duplicate check, unlike Unity's raycaster
            // manager, which skips one already listed.
            s_Raycasters.Add(this);
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }
    }
}
