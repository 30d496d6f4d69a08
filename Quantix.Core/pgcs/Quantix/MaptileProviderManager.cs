/*
 * Chooses the base-map tile layers. It asks the base manager for three named Esri providers in a
 * fixed order: imagery, then boundaries and places, then streets. Any name that yields null is
 * skipped, so the returned list keeps that order and holds zero to three entries.
 */
using System.Collections.Generic;
using com.ixberel.portable.mef;

namespace com.ixberel.pgcs.Quantix
{
    public class MaptileProviderManager : MaptileProviderManagerBase
    {
        public MaptileProviderManager(IEnumerable<IMaptileProvider> providers) : base(providers) { }

        public override IEnumerable<IMaptileProvider> GetMaptileProvidersForBaseMapLayers()
        {
            List<IMaptileProvider> ret = new List<IMaptileProvider>();
            IMaptileProvider tileProvider = null;

            // Add the Esri providers
            tileProvider = base.GetMaptileProvider("esri world imagery");
            if (null != tileProvider)
            {
                ret.Add(tileProvider);
            }

            tileProvider = base.GetMaptileProvider("esri world boundaries and places");
            if (null != tileProvider)
            {
                ret.Add(tileProvider);
            }

            tileProvider = base.GetMaptileProvider("esri world streets");
            if (null != tileProvider)
            {
                ret.Add(tileProvider);
            }

            return ret;
        }
    }
}
