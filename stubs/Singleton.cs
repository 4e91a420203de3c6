// Stand-in for Aitex.Core.Util.Singleton<T> of the equipment control framework: one lazily created instance
// per type.
using System;

namespace Aitex.Core.Util
{
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance => _instance.Value;
    }
}
