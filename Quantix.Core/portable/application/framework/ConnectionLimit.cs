/*
 * Sets the per-host connection cap on the ServicePointManager service point for a URI.
 */
using System;

namespace com.ixberel.portable.application.framework
{
    public class ConnectionLimit : com.ixberel.portable.EmbeddedWebServer.IConnectionLimit
    {
        public void SetConnectionLimit(string uri, int connectionLimit)
        {
            // new Uri throws on a relative or malformed string.
            System.Net.ServicePointManager.FindServicePoint(new Uri(uri)).ConnectionLimit = connectionLimit;
        }
    }
}
