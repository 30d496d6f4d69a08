/*
 * Disposable service lookup that returns an export immediately or deferred through Lazy.
 */
using System;

namespace com.ixberel.portable.mef
{
    public interface IIocContainer : IDisposable
    {
        T GetInstance<T>();

        Lazy<T> GetLazyInstance<T>();
    }
}
