namespace com.ixberel.portable.EmbeddedWebServer
{
    using com.ixberel.portable.http;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    
#if __ANDROID__
#endif
#if __IOS__
#endif
    
    public abstract class PluginManagerBase : IPluginManagerBase
    {
        protected const string TAG = "PluginManagerBase";
        protected const string ZIPFILE_DATE_FILENAME = "ZipDate.txt";

        #region Fields
        protected bool pluginsInited;
        protected ConcurrentQueue<IList<IPlugin>> recycledPluginSets;
        protected bool run;

        protected IZipFileToLocalStorage zipFileToLocalStorage;
        #endregion Fields

        #region Constructors
        /// <param name="builtInPlugins"></param>
        protected PluginManagerBase(IEnumerable<IPlugin> builtInPlugins, IZipFileToLocalStorage zipFileToLocalStorage)
        {
            SortedPlugins = builtInPlugins.OrderByDescending(plugin => plugin.Priority).ToList();

            recycledPluginSets = new ConcurrentQueue<IList<IPlugin>>();
            this.zipFileToLocalStorage = zipFileToLocalStorage;

            pluginsInited = false;
            run = false;
        }
        #endregion Constructors
        #region IWebPlugin
        /// <summary>
        /// All the plugins in the order in which they are first checked against a url request.
        /// </summary>
        public IList<IPlugin> SortedPlugins { get; }

        public int WebServerPort { get; set; }

        public bool Run
        {
            get { return run; }
            set
            {
                if (value)
                {
                    if (!pluginsInited)
                    {
                        InitializePlugins();
                        pluginsInited = true;
                    }
                    StartEnabledPlugins();
                }
                else
                {
                    StopAllPlugins();
                }

                run = value;
            }
        }

        /// <summary>Most plugins are not thread safe, so we need to create multiple copies of
        /// them that can be accessed concurrently.  Even though running instances of plugins
        /// are not thread safe, the plugins themselves are immutable.  So we create them once
        /// and then create lists of new running instances of them as needed, remembering that
        /// the running instance lists are needed only while a web request is being serviced.
        /// So we just recycle them.  So we ask for a list of running instances, but what we
        /// most often get is just a list that was previously used.  The concurrentQueue needs
        /// to use linked nodes, also called breaded lists in order to make it thread safe.</summary>
        public IList<IPlugin> RunningPluginsRecycler
        {
            get
            {
                return GetRunningSetOfProcessorPlugins();
            }
            set
            {
                recycledPluginSets.Enqueue(value);
            }
        }

        /// <summary>
        /// For convenience.
        /// </summary>
        public IPluginManagerBase PluginManager => this;
        #endregion IWebPlugin

        protected void StopAvailableProcessorPlugins()
        {
            while (recycledPluginSets.Count > 0)
            {
                IList<IPlugin> processorPlugins = null;
                if (recycledPluginSets.TryDequeue(out processorPlugins))
                {
                    foreach (IPlugin plugin in processorPlugins)
                    {
                        plugin.Run = false;
                    }
                }
            }
        }

        /// <returns></returns>
        protected IList<IPlugin> GetRunningSetOfProcessorPlugins()
        {
            IList<IPlugin> processorPlugins;
            if (recycledPluginSets.Count <= 0 || !recycledPluginSets.TryDequeue(out processorPlugins))
                processorPlugins = GetNewListOfAllRunningPluginInstances();
            return processorPlugins;
        }

        protected virtual void InitializePlugins()
        {
            zipFileToLocalStorage.EnsurePluginZipFileResourcesAreLocallyAvailable(SortedPlugins);
        }

        /// <summary>Get a list of running instances of plugins.  Some are single instance of just one
        /// instance, per list.</summary>
        public virtual IList<IPlugin> GetNewListOfAllRunningPluginInstances()
        {
            List<IPlugin> processorPlugins = (from plugin in SortedPlugins where plugin.Run select plugin.GetNewInstance()).ToList();

            foreach (IPlugin plugin in processorPlugins)
            {
                plugin.PluginManagerBase = this;

                if (!plugin.Attributes.SingletonInstanceOnly)
                    plugin.Run = true;
            }

            return processorPlugins;
        }

        protected virtual void StartEnabledPlugins()
        {
            foreach (IPlugin plugin in SortedPlugins)
            {
                plugin.Run = true;
            }
        }

        protected virtual void StopAllPlugins()
        {
            StopAvailableProcessorPlugins();
            foreach (IPlugin plugin in SortedPlugins)
            {
                plugin.Run = false;
            }
        }
    }
}
