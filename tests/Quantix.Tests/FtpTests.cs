/*
 * Checks the FTP layer in two ways: LinuxParser turns fixed-column `ls -l` lines into items, and
 * the composed client runs a create, list, upload, download and delete round trip against a live
 * server. The parser tests need no network, while the round trip reads its server, user and
 * password from the QUANTIX_TEST_FTP URI and fails at once when that variable is unset.
 */
using com.ixberel.portable.ftp;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Quantix.Tests
{
    public class FtpTests
    {
        // `ls -l` lines in the columns the parser reads: size up to 43, date 43-55, name from 56.
        private static readonly string[] Listing =
        {
            "-rw-r--r--  1 root root               1234 Jan 12 12:30 flight_001.csv",
            "drwxr-xr-x  2 root root               4096 Mar 05 08:15 images",
            "lrwxrwxrwx  1 root root                 14 Jan 01  1970 latest -> flight_001.csv",
        };

        [Fact]
        public void ParsesListLinesIntoItems()
        {
            Assert.True(LinuxParser.IsLinuxServerDirectoryDetail(Listing));
            var items = LinuxParser.ParseDirectoryDetail(Listing, "/data");

            Assert.Equal("flight_001.csv", items[0].Name);
            Assert.Equal(1234, items[0].Size);
            Assert.False(items[0].IsDirectory);
            // The line shows a time but no year, so the expected date takes the current year.
            Assert.Equal(new DateTime(DateTime.Now.Year, 1, 12, 12, 30, 0), items[0].Date);
            Assert.Equal("/data/flight_001.csv", items[0].AbsolutePath);

            Assert.True(items[1].IsDirectory);
            Assert.Equal("images", items[1].Name);
            Assert.Equal(new DateTime(DateTime.Now.Year, 3, 5, 8, 15, 0), items[1].Date);

            // A link keeps its own name, and the epoch date means "no date".
            Assert.True(items[2].IsSymLink);
            // The name stops before " -> flight_001.csv", so the link target is not part of it.
            Assert.Equal("latest", items[2].Name);
            Assert.Equal(DateTime.MinValue, items[2].Date);
        }

        [Fact]
        public void RejectsListingsWithOtherLines()
        {
            // One line outside the column layout, here the "total" header, is enough for the whole
            // listing to be rejected.
            Assert.False(LinuxParser.IsLinuxServerDirectoryDetail(new[] { "total 8", Listing[0] }));
        }

        [Fact]
        public void TheClientListsCreatesUploadsDownloadsAndDeletesOnAServer()
        {
            var server = Environment.GetEnvironmentVariable("QUANTIX_TEST_FTP");
            Assert.False(string.IsNullOrEmpty(server), "QUANTIX_TEST_FTP is not set: .ci/run starts an FTP server on 127.0.0.1 and sets it.");
            var serverUri = new Uri(server);
            // The URI's user info must hold "user:password": the first part of the split is the
            // user and the second is the password.
            var user = serverUri.UserInfo.Split(':')[0];
            var password = serverUri.UserInfo.Split(':')[1];
            // The folder URL drops the credentials, which go separately with each call, and gets a
            // new GUID name ending in '/', so each run has its own folder and file paths are built
            // by appending.
            var folder = new UriBuilder(serverUri) { UserName = "", Password = "" }.Uri.AbsoluteUri + "flights-" + Guid.NewGuid().ToString("N") + "/";
            var client = Composition.Container.GetInstance<IFtpManager>().GetClient();
            const string csv = "lat,lon\n34.2,-118.8\n";

            Assert.Equal(Status.Ok, client.CreateDirectory(folder, user, password));
            Assert.Empty(client.EnumerateDirectories(folder, user, password, SearchType.Directories));
            Assert.Equal(Status.Ok, client.UploadFile(new MemoryStream(Encoding.UTF8.GetBytes(csv)), folder + "flight.csv", user, password));
            var item = Assert.Single(client.EnumerateDirectories(folder, user, password, SearchType.AllDirectoriesAndFiles));
            Assert.Equal("flight.csv", item.Name);
            // The text is ASCII, so its 20 characters are also its 20 bytes on the server.
            Assert.Equal(csv.Length, item.Size);
            Assert.False(item.IsDirectory);
            var download = new MemoryStream();
            Assert.Equal(Status.Ok, client.DownloadFile(folder + "flight.csv", download, user, password));
            // StreamReader starts at the stream's current position, so this holds only when
            // DownloadFile leaves the stream rewound to its start.
            Assert.Equal(csv, new StreamReader(download).ReadToEnd());
            Assert.Equal(Status.Ok, client.DeleteFile(folder + "flight.csv", user, password));
            Assert.Empty(client.EnumerateDirectories(folder, user, password, SearchType.Directories));

            // The server takes no login but the anonymous one.
            Assert.Equal(Status.Error, client.UploadFile(new MemoryStream(Encoding.UTF8.GetBytes(csv)), folder + "flight.csv", "root", ""));
            // With a refused login the listing is null rather than empty, which tells a failure
            // apart from the empty folder checked above.
            Assert.Null(client.EnumerateDirectories(folder, "root", "", SearchType.Directories));
        }
    }
}
