using com.ixberel.portable.application.framework;
using com.ixberel.portable.http;
using com.ixberel.portable.IsolatedStorage;
using System;
using System.Collections.Generic;
using System.Threading;

namespace com.ixberel.portable.EmbeddedWebServer
{

	/// <summary>
	/// Handles local file transfer.
	/// </summary>
	public class PluginHttpLocalFileGetOrHead : PluginBase
	{
		#region Fields
		/// <summary>
		/// The base path is never read in this class; lookups use the request path as given.
		/// </summary>
		private const String LOCAL_STORAGE_BASE_PATH = "/";
		private readonly IIsolatedAppStorage isolatedAppStorage;
		private readonly ILocale locale;
		/// <summary>
		/// Captured once in the constructor, so applications added to the manager afterwards are
		/// not seen by the locale fixup.
		/// </summary>
		private readonly IEnumerable<IApplication> applications;
	    private readonly IApplicationManager applicationManager;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="isolatedAppStorage">The isolated storage holding the served files.</param>
        /// <param name="applicationManager">The application manager.</param>
        /// <param name="locale">The locale used for the URL path fixup.</param>
        public PluginHttpLocalFileGetOrHead(IIsolatedAppStorage isolatedAppStorage, IApplicationManager applicationManager, ILocale locale)
		{
            Attributes = new PluginAttributes("av", "pgcs", "httpfilegetorhead", 1
                , "Handles HTTP GET file requests.", null, null, "", false);
            this.isolatedAppStorage = isolatedAppStorage;
		    this.applicationManager = applicationManager;
			this.applications = applicationManager.Applications;
			this.locale = locale;
		}
		#endregion

		#region WebPluginBase Members
		/// <summary>
		/// Set once in the constructor; every instance reports the same attributes.
		/// </summary>
		public override IPluginAttributes Attributes { get; }

		/// <summary>
		/// Can process the web request.
		/// </summary>
		/// <param name="simpleWebRequest">The web request.</param>
		/// <returns>Returns true if the request can be processed by this plugin.</returns>
		public override bool RequestCanBeProcessedByThisPlugin(ISimpleWebRequest simpleWebRequest)
		{
			Boolean returnVal = IsSimpleGetFileRequest(simpleWebRequest);
			return returnVal;
		}

		/// <summary>
		/// Process the web request.
		/// </summary>
		/// <param name="webRequest">The web request.</param>
        public override EnumHttpStatusCode ProcessRequest(ISimpleWebRequest webRequest, CancellationToken cancellationToken)
		{
			Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: SimpleWebRequest.UrlStrippedOfGetParams = " + webRequest.UrlStrippedOfGetParams);
			EnumHttpStatusCode returnVal = EnumHttpStatusCode.OK;
			// The locale fixup runs before the existence check, so a localized path that is
			// missing is reported as not found and there is no fallback to the unlocalized path.
			string tempPath = PerformUrlLocalePathFixup(webRequest.UrlStrippedOfGetParams);
			Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: SimpleWebRequest.UrlStrippedOfGetParams = " + tempPath);

			// A path with a ".." segment gets NotFound before storage is touched, so requests
			// cannot climb above the storage root.
			if (!HasParentSegment(tempPath) && isolatedAppStorage.FileExists(tempPath))
			{
                Logger.Instance.LogMessage($"PluginHttpLocalFileGetOrHead: url '{tempPath}' exists.");
				var fileStream = isolatedAppStorage.OpenFile(tempPath, EnumFileMode.OpenExisting);
			    // ReSharper disable once UseNullPropagation
				if (fileStream != null)
				{
					var outputWriter = webRequest.OutputStreamWriter;
                    // The cast assumes the file is shorter than int.MaxValue bytes; longer files
                    // are only handled correctly through a range request.
                    var contentLength = (int)fileStream.Length;


                    // In the case that this can use a range.  This is typically used for output streams that could be very long.
                    long rangeEnd = -1;
                    if (webRequest.IsRange)
                    {
                        // The requested last byte of the range.
                        rangeEnd = webRequest.RangeEnd;

                        // If no range end was given, serve at most the next 2MB of data.
                        if (webRequest.RangeEnd== -1)
                        {
                            // An open-ended range like "bytes=1000-" becomes 1000 through 2098151,
                            // which is 2097152 bytes.
                            rangeEnd = webRequest.RangeStart + 2097152 - 1;
                        }

                        // If the range end is past the end of the file, set the end to the end of the file.
                        if (rangeEnd >= fileStream.Length)
                        {
                            Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: rangeEnd > fileStream.Length.");
                            // With a 5000 byte file and a requested end of 9999, the end becomes
                            // 4999.
                            rangeEnd = fileStream.Length - 1;
                        }

                        // Serve not more than 2MB in response.
                        contentLength = (int)(rangeEnd - webRequest.RangeStart + 1);
                        Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: Bytes left to read = " + contentLength);
                    }

                    // Should return the file bytes fine because checked for length to be < 2MB.  
                    if (contentLength <= 2097152)
					{
                        byte[] data = new byte[contentLength];

                        try
                        {
                            // HEAD requests also read the bytes, so the length in the header is
                            // the number of bytes actually read.
                            fileStream.Seek(webRequest.IsRange == true ? webRequest.RangeStart : 0, System.IO.SeekOrigin.Begin);
                            int bytesRead = fileStream.Read(data, 0, contentLength);

                            // A short read writes nothing and still returns OK, so the client gets
                            // no response for this request.
                            if (bytesRead >= contentLength)
                            {
                                // Write the header.
                                if (webRequest.IsRange)
                                {
                                    string range = webRequest.RangeStart + "-" + rangeEnd;
                                    Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: Response: Range is " + range + " and bytesRead is " + bytesRead + " and content length is " + fileStream.Length);


                                    WriteRangeResponseHeader(webRequest.OutputStreamWriter, range,
                                        bytesRead.ToString(), fileStream.Length.ToString(),
                                        GetContentTypeFromUrlExtension(webRequest));
                                }
                                else
                                {
                                    WriteSuccessHeader(webRequest.OutputStreamWriter, bytesRead.ToString(), GetContentTypeFromUrlExtension(webRequest));
                                }
                                // Disposed here and again after the branch, so the stream is
                                // disposed twice on success.
                                fileStream.Dispose();

                                // Only GET requests get the body; HEAD requests get the header only.
                                if (webRequest.RequestType == EnumRequestType.GET)
                                {
                                    // Binary write directly to the output stream.
                                    outputWriter.BaseStream.Write(data, 0, bytesRead);
                                }
                                // Flushing sends the header even for HEAD, where no body is
                                // written.
                                outputWriter.Flush();
                            }
                        }
                        catch (System.Exception e)
						{
							Logger.Instance.LogException(e);
							returnVal = EnumHttpStatusCode.InternalError;
						}
					}
					else
					{
                        Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: File > 2MB.");
                        returnVal = EnumHttpStatusCode.InternalError;
					}
					fileStream.Dispose();
				}
				else
				{
                    Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: File stream null.");
                    returnVal = EnumHttpStatusCode.NotFound;
				}
			}
			else
			{
                Logger.Instance.LogMessage("PluginHttpLocalFileGetOrHead: File not found for url '" + tempPath +"'.");
                returnVal = EnumHttpStatusCode.NotFound;
				Logger.Instance.LogMessage("URL File GET Request: File '" + tempPath + "' not found.");
			}

            // This just sends a default error response.
            
			if (returnVal != EnumHttpStatusCode.OK)
			{
                Logger.Instance.LogMessage("Web Request Failed: " + returnVal.ToString());
                // Every non-OK result gets its default error response here, after the file stream
                // has been closed.
                WriteFailureHeaderAndBody(returnVal, webRequest.OutputStreamWriter);
			}
			return returnVal;
		}

		/// <summary>
		/// Get a new instance of this plugin.
		/// </summary>
		/// <returns>A new instance of this plugin.</returns>
		public override IPlugin GetNewInstance()
		{
			// The new instance shares the storage, manager and locale, so the application list is
			// fetched again from the manager.
			return new PluginHttpLocalFileGetOrHead(this.isolatedAppStorage, this.applicationManager, this.locale);
		}

		#endregion

		#region Protected Members
		/// <summary>
		/// Determines whether the path contains a parent directory segment.
		/// </summary>
		private static bool HasParentSegment(string path)
		{
			// A null path counts as having no parent segment; the storage lookup then decides.
			if (path == null)
			{
				return false;
			}
			foreach (string segment in path.Split('/', '\\'))
			{
				// Trim makes " .. " count as a parent segment too. Both '/' and '\' separate
				// segments.
				if (segment.Trim() == "..")
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Performs the URL locale path fixup.  If this request supports a desired locale, return the desired Url locale path fixed for desired locale.
		/// </summary>
		/// <param name="baseUrlStrippedofParams">The base URL (full path) stripped of parameters.</param>
		/// <returns>The path to look up in local storage.</returns>
		protected string PerformUrlLocalePathFixup(string baseUrlStrippedofParams)
		{
			if (locale != null)
		    {
		        foreach (IApplication application in applications)
		        {
		            // StartsWith is a plain prefix test, so a base URL "/app" also matches
		            // "/application/...". The first matching application with static content wins.
		            if (application.HasStaticContent && baseUrlStrippedofParams.StartsWith(application.UrlAttributes.BaseUrl))
		            {
		                string suffix = locale.DesiredLocalePathSuffix;
		                if (application.SupportsDesiredLocalePathSuffix(suffix))
		                {
		                    // Replace changes every occurrence of the base URL, not only the
		                    // leading one. With base "/app/" and suffix "fr", "/app/x.js" becomes
		                    // "/app/fr/x.js".
		                    return baseUrlStrippedofParams.Replace(application.UrlAttributes.BaseUrl,
		                        application.UrlAttributes.BaseUrl + suffix + @"/");
		                }
		            }
		        }
		    }

		    return baseUrlStrippedofParams;
		}

		/// <summary>
		/// Determines if this is a targeted request by this plugin.
		/// </summary>
		protected Boolean IsSimpleGetFileRequest(ISimpleWebRequest simpleWebRequest)
		{
			if (!simpleWebRequest.IsParameterlessGet)
			{
				return false;
			}
			if (simpleWebRequest.RequestType != EnumRequestType.GET && simpleWebRequest.RequestType != EnumRequestType.HEAD)
			{
				return false;
			}
			bool isIp = simpleWebRequest.Host.ToLower().Contains("Localhost".ToLower());
			bool isLocalHostip = simpleWebRequest.Host.Contains("127.0.0.1");
			if (!isIp && !isLocalHostip)
			{
				return false;
			}
			switch (simpleWebRequest.GetParams.Count)
			{
				case 0:
					return true;
				case 1:
					string dummyUrlAction;
					// The only parameter allowed is "ETag", matched case-sensitively; its value is
					// ignored.
					if (simpleWebRequest.GetParams.TryGetValue("ETag", out dummyUrlAction))
					{
						return true;
					}
					return false;
			}
			return false;
		}
        #endregion

        public override int Priority { get; set; } = 1;
    }
}
