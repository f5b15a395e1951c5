/*
 * Creates objects of a general type from a key by mapping each key to a delegate that calls new on
 * a registered concrete type. Register must run for a key before Create can build anything for it,
 * and each Create call returns a fresh instance.
 */
using System.Collections.Generic;


namespace LansaLix
{
    public class ObjectFactory<TKey, TGeneralProduct>
    {

        protected delegate TGeneralProduct CreateDelegate();
        protected Dictionary<TKey, CreateDelegate> _mapProducts = new Dictionary<TKey, CreateDelegate>();

        public int count
        {
            get
            {
                return _mapProducts != null ? _mapProducts.Count : 0;
            }
        }

        /// <summary>
        /// Concrete Products: [TSpecificProduct] that share the same interface, [TGeneralProduct]
        /// </summary>
        /// <typeparam name="TSpecificProduct"></typeparam>
        /// <param name="key">a key to associate with a method call, intended to look up a specific product. [Zombie: 0,Human: 1] </param>
        public void Register<TSpecificProduct>(TKey key) where TSpecificProduct : TGeneralProduct, new()
        {
            if (_mapProducts != null)
            {
                CreateDelegate specificProductCtorDelegate = new CreateDelegate(this.Creator<TSpecificProduct>);
                // The indexer replaces an earlier registration for the same key instead of
                // throwing.
                _mapProducts[key] = specificProductCtorDelegate;
            }
        }
        public TGeneralProduct Create(TKey key)
        {

            if (_mapProducts != null)
            {
                CreateDelegate specificProductCtorDelegate;
                if (_mapProducts.TryGetValue(key, out specificProductCtorDelegate) == true)
                {
                    return specificProductCtorDelegate.Invoke();
                }

            }

            // An unregistered key yields default, which is null for reference types.
            return default(TGeneralProduct);
        }
        public void Clear()
        {
            if (_mapProducts != null)
            {
                _mapProducts.Clear();
            }
        }
        public TKey FindKeyByHashCode(int hashCode)
        {
            if (_mapProducts != null)
            {
                foreach (KeyValuePair<TKey, CreateDelegate> kvPair in _mapProducts)
                {
                    TKey key = kvPair.Key;

                    // Compares GetHashCode, so with CoreSymbol keys an int taken from a symbol
                    // finds its key; the first match in dictionary order wins, and default(TKey)
                    // comes back when none matches.
                    if (key.GetHashCode() == hashCode)
                    {
                        key = kvPair.Key;
                        return key;
                    }

                }
            }

            return default(TKey);
        }
        public bool ContainsKey(TKey key)
        {
            // Dictionary.ContainsKey throws ArgumentNullException on a null key.
            return _mapProducts.ContainsKey(key);
        }
        private TGeneralProduct Creator<TSpecificProduct>() where TSpecificProduct : TGeneralProduct, new()
        {
            // Each delegate is bound to one concrete type in Register, so it always builds that
            // type.
            TGeneralProduct specificProductCtor = new TSpecificProduct();
            return specificProductCtor;
        }
    }
}
