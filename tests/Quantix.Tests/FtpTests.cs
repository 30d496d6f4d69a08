using com.ixberel.portable.ftp;
using System;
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
            Assert.Equal(new DateTime(DateTime.Now.Year, 1, 12, 12, 30, 0), items[0].Date);
            Assert.Equal("/data/flight_001.csv", items[0].AbsolutePath);

            Assert.True(items[1].IsDirectory);
            Assert.Equal("images", items[1].Name);
            Assert.Equal(new DateTime(DateTime.Now.Year, 3, 5, 8, 15, 0), items[1].Date);

            // A link keeps its own name, and the epoch date means "no date".
            Assert.True(items[2].IsSymLink);
            Assert.Equal("latest", items[2].Name);
            Assert.Equal(DateTime.MinValue, items[2].Date);
        }

        [Fact]
        public void RejectsListingsWithOtherLines()
        {
            Assert.False(LinuxParser.IsLinuxServerDirectoryDetail(new[] { "total 8", Listing[0] }));
        }
    }
}
