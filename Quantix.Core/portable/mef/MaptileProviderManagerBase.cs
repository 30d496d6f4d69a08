/*
 * Keeps tile providers in a dictionary keyed by ProviderName and routes work to them. Tile
 * requests go to the provider whose LocalhostUrl prefixes the request URL. Coverage requests go to
 * one named provider or to every base-map provider the subclass lists, and status reports return
 * through the ensureCoverageUpdate event. Setting Run true first announces each provider through
 * newMaptileProviderAdded and then starts them; setting it false stops them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using com.ixberel.portable.services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.ixberel.portable.mef
{
    public abstract class MaptileProviderManagerBase : MaptileProviderKeys, IMaptileProviderManager
    {
        protected readonly IEnumerable<IMaptileProvider> initialSetOfProviders;
        protected ConcurrentDictionary<string, IMaptileProvider> maptileProviders;
        protected bool run;

        /// <summary>
        /// Providers that share a name keep only the first one. No event is raised here; setting
        /// Run true later announces each stored provider.
        /// </summary>
        protected MaptileProviderManagerBase(IEnumerable<IMaptileProvider> providers)
        {
            maptileProviders = new ConcurrentDictionary<string, IMaptileProvider>();
            initialSetOfProviders = providers;
            foreach (IMaptileProvider provider in initialSetOfProviders)
            {
                maptileProviders.TryAdd(provider.ProviderName, provider);
            }
        }

        public abstract IEnumerable<IMaptileProvider> GetMaptileProvidersForBaseMapLayers();

        public void InvokeEnsureCoverageUpdate(IMaptileProvider provider, Tuple<double, double, double, double> northSouthEastWest, EnsureCoverageStatus status, IDownloadTilesEstimate downloadTilesEstimate = null )
        {
            // With no subscribers the update is dropped.
            if(null != ensureCoverageUpdate)
            {
                ensureCoverageUpdate(provider, northSouthEastWest, status, downloadTilesEstimate);
            }
        }

        public virtual bool Run
        {
            get
            {
                return run;
            }
            set
            {
                if(run != value)
                {
                    // Announcing comes before starting, so listeners learn of each provider before
                    // its Run changes.
                    if(value)
                    {
                        foreach(KeyValuePair<string, IMaptileProvider> pair in maptileProviders)
                        {
                            if(null != newMaptileProviderAdded)
                            {
                                newMaptileProviderAdded(pair.Value);
                            }
                        }
                    }

                    // Run is pushed to every provider only when the manager's own state changes.
                    foreach(IMaptileProvider provider in maptileProviders.Values)
                    {
                        provider.Run = value;
                    }

                    run = value;
                }
            }
        }

        //will only actually add if doesn't already exist
        public void ConditionallyAddNewProvider(IMaptileProvider provider)
        {
            // A provider whose name is already present is ignored and raises no event.
            if(!maptileProviders.ContainsKey(provider.ProviderName))
            {
                maptileProviders.TryAdd(provider.ProviderName, provider);

                if(null != newMaptileProviderAdded)
                {
                    newMaptileProviderAdded(provider);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name.
        /// </summary>
        public IMaptileProvider GetMaptileProvider(string providerName)
        {
            IMaptileProvider providerToReturn = null;
            maptileProviders.TryGetValue(providerName, out providerToReturn);
            return providerToReturn;
        }

        /// <summary>
        /// Output looks like {"tile_providers": [p1,p2]}, each entry from GetJsonString, or
        /// {"tile_providers": []} when there are no providers.
        /// </summary>
        public virtual string GetMaptileProvidersForBaseMapLayersJson()
        {
            //this returns a list of providers that are enabled to download base map layer tiles, and includes
            //only stuff that js requires to do so...
            StringBuilder json = new StringBuilder("{\"" + TILE_PROVIDERS_KEY + "\": [");

            IEnumerable<IMaptileProvider> providers = GetMaptileProvidersForBaseMapLayers();
            bool firstTime = true;
            foreach (IMaptileProvider provider in providers)
            {
                if(!firstTime)
                {
                    json.Append(",");
                }
                firstTime = false;
                json.Append(provider.GetJsonString());
            }

            json.Append("]}");
            return json.ToString();
        }

        /// <summary>
        /// Adds the box under "corner_box" and one boolean per base-map provider under its name
        /// with spaces turned to underscores, e.g. "Open_Street_Maps". The result must not already
        /// hold these names, since JObject.Add throws on a duplicate, and the array has room for
        /// three providers.
        /// </summary>
        public bool[] CheckCachedCoverageOnly(JObject result, Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padding)
        {
            bool[] providersWithCoverage = new bool[3];

            int i = 0;

            JArray boundingBox = new JArray();
            boundingBox.Add(northSouthEastWest.Item1);
            boundingBox.Add(northSouthEastWest.Item2);
            boundingBox.Add(northSouthEastWest.Item3);
            boundingBox.Add(northSouthEastWest.Item4);
            result.Add("corner_box", boundingBox);

            //run through each base map layer tile provider, and see which exist
            foreach(IMaptileProvider provider in GetMaptileProvidersForBaseMapLayers())
            {
                providersWithCoverage[i] = provider.CheckExistingCoverage(northSouthEastWest, padding);
                result.Add(provider.ProviderName.Replace(" ", "_"), providersWithCoverage[i]);
                i++;
            }

            return providersWithCoverage;
        }

        /// <summary>
        /// A null or empty provider name runs coverage on every base-map provider in turn, and an
        /// unknown name does nothing. Each provider reports progress through this manager.
        /// </summary>
        public void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, bool isInternetConnectionAvailable, bool estimateOnly = false, string maptileProvider = null, int padMeters = 0)
        {
            if(string.IsNullOrEmpty(maptileProvider))
            {
                foreach(IMaptileProvider provider in GetMaptileProvidersForBaseMapLayers())
                {
                    provider.EnsureCoverage(this, northSouthEastWest, isInternetConnectionAvailable, estimateOnly, padMeters);
                }
            }
            else
            {
                IMaptileProvider provider = GetMaptileProvider(maptileProvider);
                if(null != provider)
                {
                    provider.EnsureCoverage(this, northSouthEastWest, isInternetConnectionAvailable, estimateOnly, padMeters);
                }
            }
        }

        /// <summary>
        /// Uses the same routing as the overload above, with the padding given as a tuple.
        /// </summary>
        public void EnsureCoverage(Tuple<double, double, double, double> northSouthEastWest, Tuple<double, double, double, double> padMeters, bool isInternetConnectionAvailable, bool estimateOnly = false, string maptileProvider = null)
        {
            if(string.IsNullOrEmpty(maptileProvider))
            {
                foreach(IMaptileProvider provider in GetMaptileProvidersForBaseMapLayers())
                {
                    provider.EnsureCoverage(this, northSouthEastWest, padMeters, isInternetConnectionAvailable, estimateOnly);
                }
            }
            else
            {
                IMaptileProvider provider = GetMaptileProvider(maptileProvider);
                if(null != provider)
                {
                    provider.EnsureCoverage(this, northSouthEastWest, padMeters, isInternetConnectionAvailable, estimateOnly);
                }
            }
        }

        /// <summary>
        /// Returns null when no provider's LocalhostUrl prefixes the URL.
        /// </summary>
        public Stream RetrieveMaptile(string webUrlStrippedOfGetParams, bool isInternetConnectionAvailable)
        {
            IMaptileProvider provider = GetProviderFromLocalhostUrl(webUrlStrippedOfGetParams);
            if (null != provider)
            {
                return provider.RetrieveMaptile(webUrlStrippedOfGetParams, isInternetConnectionAvailable);
            }

            return null;
        }

        protected IMaptileProvider GetProviderFromLocalhostUrl(string localhostUrl)
        {
            // The first prefix match in dictionary order wins. A provider with an empty
            // LocalhostUrl matches every URL, and one whose prefix starts another's can receive
            // that provider's requests.
            foreach (IMaptileProvider provider in maptileProviders.Values)
            {
                if (localhostUrl.StartsWith(provider.LocalhostUrl))
                {
                    return provider;
                }
            }

            return maptileProviders.Values.FirstOrDefault(provider => localhostUrl.StartsWith(provider.LocalhostUrl));
        }

        public event OnNewMaptileProviderAdded newMaptileProviderAdded;
        public event OnEnsureCoverageUpdate ensureCoverageUpdate;
    }
}
