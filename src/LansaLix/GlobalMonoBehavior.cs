/*
 * Creates, on first access to Inst, one GameObject carrying an empty MonoBehaviour, so static code
 * has a component it can run coroutines or other component-only calls on. Unity's overloaded null
 * check also reports a destroyed instance as null, so a new host is built after a destroy.
 */
using UnityEngine;

namespace LansaLix
{
    // Sometimes you just need a MonoBehavior Monobehavy you can hang something off of....
    public static class GlobalMonoBehavior
    {
        public class GlobalMonoBehaviorInst : MonoBehaviour
        {
        }

        private static GameObject _gameObject;
        private static GlobalMonoBehaviorInst _monoBehavior;        
        public static MonoBehaviour Inst
        {
            get
            {
                if ( _monoBehavior == null )
                {
                    _gameObject = new GameObject( "GlobalMonoBehaviorInst" );
                    _monoBehavior = _gameObject.AddComponent<GlobalMonoBehaviorInst>();

                    // Keeps the host across scene loads, so coroutines started on it are not
                    // stopped when scenes unload.
                    Object.DontDestroyOnLoad( _gameObject );
                }
                return _monoBehavior;
            }
        }
    }
}
