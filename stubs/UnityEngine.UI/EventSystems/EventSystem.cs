// Stand-in for the Unity UI's EventSystem: the current selection, the input module it runs each frame, and raycasts through the registered raycasters.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        /// <summary>
        /// Unity's EventSystem.current is the first entry of this list, the earliest system that is
        /// still enabled; this stub's current takes the last one added.
        /// </summary>
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        [SerializeField] GameObject m_FirstSelected;
        [SerializeField] bool m_sendNavigationEvents = true;

        GameObject m_CurrentSelected;
        bool m_SelectionGuard;
        BaseInputModule m_CurrentInputModule;

        /// <summary>The most recently enabled event system.</summary>
        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[s_Systems.Count - 1] : null;

        public GameObject firstSelectedGameObject
        {
            get => m_FirstSelected;
            set => m_FirstSelected = value;
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public bool alreadySelecting => m_SelectionGuard;

        internal bool sendNavigationEvents => m_sendNavigationEvents;

        public BaseInputModule currentInputModule => m_CurrentInputModule;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>Deselects the old object and selects the new one, calling their IDeselectHandler and ISelectHandler.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                    return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        /// <summary>Asks every active raycaster for hits at the event's position, front-most first.</summary>
        public void RaycastAll(PointerEventData eventDataCurrent, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in BaseRaycaster.All)
            {
                if (raycaster != null && raycaster.IsActive())
                    raycaster.Raycast(eventDataCurrent, raycastResults);
            }
            raycastResults.Sort(CompareHits);
        }

        /// <summary>
        /// Unity's comparer also orders hits by the raycasters' camera depth, render order priority
        /// and sorting layer, but this stub skips those.
        /// </summary>
        static int CompareHits(RaycastResult a, RaycastResult b)
        {
            if (a.module != b.module)
            {
                int byPriority = b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                if (byPriority != 0)
                    return byPriority;
            }
            if (a.sortingOrder != b.sortingOrder)
                return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.depth != b.depth)
                return b.depth.CompareTo(a.depth);
            if (a.distance != b.distance)
                return a.distance.CompareTo(b.distance);
            return a.index.CompareTo(b.index);
        }

        internal void UpdateModules()
        {
            m_CurrentInputModule = null;
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
            {
                if (module.IsActive())
                {
                    m_CurrentInputModule = module;
                    break;
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        protected override void Start()
        {
            base.Start();
            if (m_FirstSelected != null && m_CurrentSelected == null)
                SetSelectedGameObject(m_FirstSelected);
        }

        protected virtual void Update()
        {
            if (current != this)
                return;
            UpdateModules();
            if (m_CurrentInputModule != null)
                m_CurrentInputModule.Process();
        }
    }
}
