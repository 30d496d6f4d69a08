/*
 * Wraps a CompositionHost so callers resolve exports through IIocContainer. Disposing the wrapper
 * disposes the host and clears it, so any later lookup throws NullReferenceException.
 */
using System;
using System.Composition;
using System.Composition.Convention;
using System.Composition.Hosting;

namespace com.ixberel.portable.mef
{
    public class IocContainer : IIocContainer
    {
        #region Fields

        private CompositionHost host;

        #endregion

        #region Constructors

        public IocContainer(CompositionHost host)
        {
            this.host = host;
        }

        #endregion

        #region Methods

        public T GetInstance<T>()
        {
            return host.GetExport<T>();
        }

        public Lazy<T> GetLazyInstance<T>()
        {
            // Asks the host for Lazy<T>, which System.Composition supplies for an exported T,
            // deferring creation until Value is read.
            return host.GetExport<Lazy<T>>();
        }

        public void Dispose()
        {
            host.Dispose();
            host = null;
        }

        #endregion
    }
}
