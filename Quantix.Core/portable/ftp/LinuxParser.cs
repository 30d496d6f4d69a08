/*
 * Turns a Unix-style long directory listing into DirectoryItem values by reading fixed character
 * columns from each line. IsLinuxServerDirectoryDetail checks each line's first character.
 * ParseDirectoryDetail then slices the name, size and date from set offsets, using 0 or
 * DateTime.MinValue when a column fails to parse. DateText normalises the date column before it is
 * matched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace com.ixberel.portable.ftp
{
    public class LinuxParser
    {
        private const String TAG = "LinuxParser";

        /// <summary>
        /// The columns assume fixed-width output: the name starts at index 56, the size spans
        /// indexes 26 to 42, and the date spans indexes 43 to 54, twelve characters.
        /// </summary>
        private const int NAME_OFFSET = 56;
        private const int SIZE_OFFSET_START = 26;
        private const int SIZE_OFFSET_END = 43;
        private const int DATE_OFFSET_START = 43;
        private const int DATE_OFFSET_END = 55;

        private const String LINUX_DATE_EPOCH = "Jan011970";

        /// <summary>
        /// Only lines starting with '-', 'd' or 'l' pass, so a "total" header line makes this
        /// false, while an empty array gives true.
        /// </summary>
        public static bool IsLinuxServerDirectoryDetail(String[] lines)
        {
            return lines.All(line => line.StartsWith("-") || line.StartsWith("d") || line.StartsWith("l"));
        }

        /// <summary>
        /// Parse Linux directory detail lines into DirectoryItem objects.
        /// </summary>
        /// <param name="lines">Directory detail lines.</param>
        /// <param name="baseUri">Absolute path to directory detail base.</param>
        /// <returns>List of DirectoryItems.</returns>
        public static IReadOnlyList<DirectoryItem> ParseDirectoryDetail(String[] lines, String baseUri)
        {
            // Check if line starts with "d" then it's a directory.

            var items = new List<DirectoryItem>();
            foreach (var line in lines)
            {
                // A line shorter than NAME_OFFSET makes the Name Substring throw, which is not
                // caught here; a line of exactly 56 characters gives an empty name.
                var item = new DirectoryItem
                {
                    IsDirectory = line.StartsWith("d"),
                    IsSymLink = line.StartsWith("l"),
                    Items = null,
                    Name = line.Substring(NAME_OFFSET, line.Length - NAME_OFFSET),
                    BaseUri = baseUri
                };

                if (item.IsSymLink)
                {
                    // For a link line such as "cfg -> /etc/cfg", splitting on "->" and trimming
                    // keeps "cfg" as the name.
                    var pieces = item.Name.Split(new [] { "->" }, StringSplitOptions.RemoveEmptyEntries);
                    item.Name = pieces[0].TrimStart().TrimEnd();
                }

                var sizeStr = line.Substring(SIZE_OFFSET_START, SIZE_OFFSET_END - SIZE_OFFSET_START).Trim();
                // A size column that is not numeric is stored as 0 rather than stopping the parse.
                try
                {
                    item.Size = long.Parse(sizeStr);
                }
                catch (Exception)
                {
                    item.Size = 0;
                }

                var dateStr = DateText(line, DATE_OFFSET_START);
                try
                {
                    // The epoch text maps to MinValue; any other text must be a month, a two-digit
                    // day and a time, so a year form like "Mar152019" fails here.
                    item.Date = dateStr.Equals(LINUX_DATE_EPOCH)
                        ? DateTime.MinValue
                        : DateTime.ParseExact(dateStr, "MMMddHH:mm", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // Retries with the twelve-character window moved one column to the right; if
                    // that also fails, the date becomes MinValue.
                    var dateStr2 = DateText(line, DATE_OFFSET_START + 1);
                    try
                    {
                        item.Date = dateStr2.Equals(LINUX_DATE_EPOCH)
                            ? DateTime.MinValue
                            : DateTime.ParseExact(dateStr2, "MMMddHH:mm", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        item.Date = DateTime.MinValue;
                    }
                }

                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// The date column from the given start, with its spaces removed and a one-digit day
        /// zero-padded, so "Jan  1  1970" becomes "Jan011970" and "Jan 1 12:30" becomes "Jan0112:30".
        /// </summary>
        private static String DateText(String line, int start)
        {
            return String.Join("", line.Substring(start, DATE_OFFSET_END - DATE_OFFSET_START).Trim()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((part, index) => index == 1 ? part.PadLeft(2, '0') : part));
        }
    }
}
