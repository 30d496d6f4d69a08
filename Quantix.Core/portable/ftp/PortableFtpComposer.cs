using System.Collections.Generic;
using System.Composition.Convention;
using System.Reflection;
using com.ixberel.portable.mef;

namespace com.ixberel.portable.ftp
{
    /// <summary>
    /// Exports the platform's FTP manager; its clients keep no state, so one shared manager serves
    /// every importer.
    /// </summary>
    public class PortableFtpComposer : IComposer
    {
        public IEnumerable<Assembly> AssembliesToRegister
        {
            get { return new List<Assembly>(); }
        }

        public void OnContainerHostCreated(IIocContainer container, IEnumerable<Assembly> assembliesInContainer)
        {
        }

        public void RegisterExports(ConventionBuilder conventionBuilder)
        {
            conventionBuilder.ForTypesDerivedFrom<IFtpManager>()
                .Export<IFtpManager>().Shared();
        }
    }
}
