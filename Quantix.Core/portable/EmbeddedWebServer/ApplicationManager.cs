/*
 * Holds the given applications and indexes them by MenuName in a read-only dictionary built once
 * at construction, so ApplicationsLookup and ApplicationLookup expose the same dictionary
 * instance.
 */
using System.Collections.Generic;
using System.Linq;

using com.ixberel.portable.application.framework;
using com.ixberel.portable.EmbeddedWebServer;

namespace com.ixberel.portable.EmbeddedWebServer
{
    public class ApplicationManager : IApplicationManager
    {
        protected IReadOnlyDictionary<string, IApplication> applicationLookup;

        #region Constructors
        /// <param name="applications"></param>
        public ApplicationManager(IEnumerable<IApplication> applications)
        {
            Applications = applications;
            // ToDictionary throws on a duplicate or null MenuName, so every application needs a
            // distinct non-null menu name.
            applicationLookup = ApplicationLookup = Applications.ToDictionary(application => application.MenuName);
        }
        #endregion Constructors

        #region IApplicationManager
        public IEnumerable<IApplication> Applications { get; }

        public IReadOnlyDictionary<string, IApplication> ApplicationsLookup => applicationLookup;

        public IReadOnlyDictionary<string, IApplication> ApplicationLookup { get; }
        #endregion IApplicationManager
    }
}
