using com.ixberel.portable.mef;
using System.Reflection;

namespace Quantix.Tests
{
    /// <summary>
    /// Composes Quantix.Core once for the tests, as the program does at start.
    /// </summary>
    public static class Composition
    {
        private static readonly object sync = new object();
        private static bool composed;

        public static void EnsureComposed()
        {
            lock (sync)
            {
                if (composed) return;
                composed = new Mef2Builder(new[] { typeof(Mef2Builder).GetTypeInfo().Assembly }).ComposeAllParts();
            }
        }
    }
}
