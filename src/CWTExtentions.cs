/*
 * Attaches lazily created data of any class type to any object, using one weak table per data type
 * so the data lives only as long as its key object.
 */
using MonoMod.RuntimeDetour;
using System.Runtime.CompilerServices;

namespace Modpacks
{
    static class CWTExtentions
    {
        public static TData GetCWTData<TData>(this object self) where TData : class, new() => CWT<TData>.GetData(self);

        private static class CWT<TData> where TData : class, new()
        {
            private static readonly ConditionalWeakTable<object, TData> cwt = new();

            public static TData GetData(object self)
            {
                // The first lookup for an object creates and stores a fresh instance, and later
                // lookups return that same instance.
                if (!cwt.TryGetValue(self, out TData r))
                {
                    r = new TData();
                    cwt.Add(self, r);
                }
                return r;
            }
        }
    }
}
