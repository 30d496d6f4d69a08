/*
 * Wraps FtpWebRequest to upload, download, list, create and delete remote items over FTP,
 * reporting the outcome as a Status value. Every public method builds its request through
 * CreateRequest (passive, binary, no keep-alive, optional SSL) and makes one round trip. Any
 * exception becomes a log entry plus Status.Error, or null for listings. CreateDirectory first
 * calls EnumerateDirectories and takes a readable listing as proof that the directory already
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using com.ixberel.portable;
using com.ixberel.portable.ftp;

namespace com.ixberel.ftp
{
	public class TordeLiaClient : IFtpClient
	{
		public Status UploadFile(Stream stream, string uri, string userName, string password, bool enableSsl = false)
		{
			try
			{
				FtpWebRequest request = CreateRequest(WebRequestMethods.Ftp.UploadFile, uri, userName, password, enableSsl);

				using (Stream fileStream = request.GetRequestStream())
				{
					if (fileStream != null)
					{
						// Copies from the source stream's current position, not from its start, so
						// a source already read to its end uploads nothing.
						stream.CopyTo(fileStream);
					}
				}

				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						// The response body is drained before success is reported; reaching this
						// line means GetResponse returned without throwing for a server error.
						reader.ReadToEnd();
						return Status.Ok;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("TordeLiaClient.UploadFile: " + e.Message);
				Logger.Instance.LogException(e);
			}

			return Status.Error;
		}

		public Status DownloadFile(string uri, Stream writeStream, string userName, string password, bool enableSsl = false)
		{
			try
			{
				FtpWebRequest request = CreateRequest(WebRequestMethods.Ftp.DownloadFile, uri, userName, password, enableSsl);

				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
					using (Stream stream = response.GetResponseStream())
					{
						if (stream != null)
						{
							stream.CopyTo(writeStream);
							// Rewinds the destination so the caller can read the downloaded bytes
							// at once; a non-seekable writeStream throws here, and the catch turns
							// that into Status.Error even though the copy finished.
							writeStream.Position = 0;
							return Status.Ok;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("TordeLiaClient.DownloadFile: " + e.Message);
				Logger.Instance.LogException(e);
			}

			return Status.Error;
		}

		public IReadOnlyList<DirectoryItem> EnumerateDirectories(string uri, string userName, string password, SearchType searchType = SearchType.AllDirectoriesAndFiles, bool enableSsl = false)
		{
			try
			{
				FtpWebRequest request = CreateRequest(WebRequestMethods.Ftp.ListDirectoryDetails, uri, userName, password, enableSsl);

				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
					string[] directories = null;
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						// Splits the LIST output into lines on CRLF and drops blank lines; a
						// listing that uses bare LF stays a single entry.
						directories = reader.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
					}

					// Only listings that LinuxParser recognizes are parsed; any other format falls
					// through to the null return, the same result as a failure.
					if (LinuxParser.IsLinuxServerDirectoryDetail(directories))
					{
						return LinuxParser.ParseDirectoryDetail(directories, uri);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("TordeLiaClient.EnumerateDirectories: " + e.Message);
				Logger.Instance.LogException(e);
			}

			return null;
		}

		public Status CreateDirectory(string uri, string userName, string password, bool enableSsl = false)
		{
			try
			{
				// A non-null listing is taken to mean the directory exists, so no make-directory
				// request is sent; a listing in an unrecognized format leads to a make-directory
				// attempt instead.
				IReadOnlyList<DirectoryItem> directories = EnumerateDirectories(uri, userName, password, SearchType.Directories, enableSsl);
				if (directories != null)
				{
					return Status.Ok;
				}

				FtpWebRequest request = CreateRequest(WebRequestMethods.Ftp.MakeDirectory, uri, userName, password, enableSsl);

				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						reader.ReadToEnd();
						return Status.Ok;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("TordeLiaClient.CreateDirectory: " + e.Message);
				Logger.Instance.LogException(e);
			}

			return Status.Error;
		}

		public Status DeleteFile(string uri, string userName, string password, bool enableSsl = false)
		{
			try
			{
				FtpWebRequest request = CreateRequest(WebRequestMethods.Ftp.DeleteFile, uri, userName, password, enableSsl);

				using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
				{
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						reader.ReadToEnd();
						return Status.Ok;
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.LogMessage("TordeLiaClient.DeleteFile: " + e.Message);
				Logger.Instance.LogException(e);
			}

			return Status.Error;
		}

		private FtpWebRequest CreateRequest(string method, string uri, string userName, string password, bool enableSsl = false)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
			request.Method = method;
			request.Credentials = new NetworkCredential(userName, password);
			// Passive mode has the client open the data connection, and KeepAlive false closes the
			// control connection after each request, so every call logs in again.
			request.UsePassive = true;
			request.UseBinary = true;
			request.KeepAlive = false;
			request.EnableSsl = enableSsl;
			request.Credentials = new NetworkCredential(userName, password);
			return request;
		}

	}
}
