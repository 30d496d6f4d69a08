/*
 * Contract for blocking FTP operations, each taking the target URI, credentials and an optional
 * SSL flag; uploads, downloads and commands report a Status, while directory enumeration returns
 * parsed entries for the chosen SearchType.
 */
using System;
using System.Collections.Generic;

namespace com.ixberel.portable.ftp
{
    // Everything has been made synchronous for simplicity.
    public interface IFtpClient
    {
        Status UploadFile(System.IO.Stream stream, String uri, String userName, String password, Boolean enableSsl = false);
        Status DownloadFile(String uri, System.IO.Stream writeStream, String userName, String password, Boolean enableSsl = false);
        IReadOnlyList<DirectoryItem> EnumerateDirectories(String uri, String userName, String password, SearchType searchType, Boolean enableSsl = false);
        Status CreateDirectory(String uri, String userName, String password, Boolean enableSsl = false);
        Status DeleteFile(String uri, String userName, String password, Boolean enableSsl = false);
    }
}
