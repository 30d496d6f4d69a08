using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using com.ixberel.portable;
using com.ixberel.portable.EmbeddedWebServer;
using com.ixberel.portable.mef;

namespace Mef2Builder
{
    /// <summary>
    /// Composes the program once per process: the composers of the calling program's assembly and
    /// of this one feed a single container, which every later call gets back.
    /// </summary>
    public static class DistributedComposition
    {
        private static readonly object syncLock = new object();
        private static com.ixberel.portable.mef.Mef2Builder builder;

        /// <summary>
        /// Returns the shared container, or null when composition failed (the failure is logged).
        /// The builder is kept, because disposing it disposes the container.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IIocContainer ConditionallyComposeParts()
        {
            var callingAssembly = Assembly.GetCallingAssembly();
            lock (syncLock)
            {
                if (builder == null)
                {
                    var assemblies = new List<Assembly> { typeof(DistributedComposition).GetTypeInfo().Assembly };
                    if (!assemblies.Contains(callingAssembly)) assemblies.Add(callingAssembly);

                    builder = new com.ixberel.portable.mef.Mef2Builder(assemblies);
                    try
                    {
                        builder.ComposeAllParts();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.LogException(e);
                    }
                }

                return EwsComposer.Container;
            }
        }
    }
}
