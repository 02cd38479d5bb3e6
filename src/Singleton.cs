/*
 * Holds one lazily built T per closed type, shared across threads; Lazy caches a constructor
 * exception and rethrows it on every later access.
 */
using System;

namespace PeldaLin.IEDP.BaseClasses
{
    /// <summary>
    /// 单例：T 的唯一共享实例，首次使用时创建
    /// </summary>
    public static class Singleton<T> where T : new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return instance.Value; }
        }
    }
}
