/*
 * Walks a directory tree, groups every readable file by the calendar date of its last write time,
 * and reports total size and file count per day. Main reads leading flags that set the shared
 * rounding unit, then calls countFiles, which fills the shared date-sorted dictionary. Main then
 * prints one line per day in date order, followed by the total, the number of days, and the
 * average, smallest and largest day. sizeFold formats each byte count for display.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FilesOfDay
{
    class Program
    {
        static long kilo = 1024;
        /// <summary>
        /// Zero means sizes are used as is; otherwise Main sets it before counting, and each file
        /// size is rounded up to a multiple of it.
        /// </summary>
        static long kiriage = 0;

        private static void log(string s)
        {
            Console.WriteLine(s);
        }
        private static void print(string s)
        {
            Console.WriteLine(s);
        }
        private static void error(string s)
        {
            Console.Error.WriteLine(s);
        }
        private static void usage()
        {
            print("usage: FilesOfDay [-k] [-m] ディレクトリ");
            print("    -k ファイル毎にキロバイト未満切り上げ");
            print("    -m ファイル毎にメガバイト未満切り上げ");
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB; for example 1536
        /// becomes 1.5 with i=1 and prints as "1.50KB", while plain bytes get no decimals.
        /// </summary>
        public static string sizeFold(long size)
        {
            string[] fold =
                { "Bytes", "KB", "MB", "GB", "TB" };

            int i = 0;
            double s = size;
            for (i = 0; i < fold.Length - 1 && s >= kilo; i++)
                s /= kilo;
            return String.Format((i == 0) ? "{0:N0}" : "{0:N2}", s)
                    + fold[i];
        }

        static SortedDictionary<DateTime, SizeAndCount> sizes
            = new SortedDictionary<DateTime, SizeAndCount>();

        private static void countFiles(DirectoryInfo dir)
        {
            try
            {
                foreach (FileInfo x in dir.GetFiles())
                {
                    DateTime d0 = x.LastWriteTime;
                    // Drops the time of day so all files written on the same date share one key.
                    DateTime d = new DateTime(d0.Year, d0.Month, d0.Day);
                    long sz = x.Length;
                    // For example, with a length of 1500 and a unit of 1024: 1500/1024 is 1, the
                    // remainder 476 makes it 2, and 2*1024 gives 2048; an empty file stays 0.
                    if (kiriage > 0)
                    {
                        sz /= kiriage;
                        if ((x.Length % kiriage) > 0)
                            sz += 1;
                        sz *= kiriage;
                    }
                    // The first file for a date makes the indexer throw KeyNotFoundException, and
                    // the catch then adds that date with a count of 1.
                    try
                    {
                        sizes[d].size += sz;
                        sizes[d].count += 1;
                    }
                    catch (KeyNotFoundException)
                    {
                        sizes.Add(d, new SizeAndCount(sz, 1));
                    }
                }
                // An access failure in a subdirectory is caught inside its own call, so sibling
                // folders are still counted.
                foreach (DirectoryInfo x in dir.GetDirectories())
                    countFiles(x);
            }
            // C:\Windows\System32\Configおよび、
            // LocalService, NetworkServiceフォルダにアクセスすると例外発生
            catch (UnauthorizedAccessException e)
            {
                error("アクセス不能：" + e.Message);
            }
        }

        static void Main(string[] args)
        {
            int i = 0;
            // Flags are read only until the first argument that is not a flag, which is taken as
            // the directory; with both -k and -m, the later one wins.
            for (i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-k", StringComparison.CurrentCultureIgnoreCase))
                {
                    kiriage = kilo;
                } else
                if (args[i].Equals("-m", StringComparison.CurrentCultureIgnoreCase))
                {
                    kiriage = kilo * kilo;
                } else
                if (args[i].Equals("-?", StringComparison.CurrentCultureIgnoreCase))
                {
                    usage();
                    return;
                } else
                if (args[i].Equals("/?", StringComparison.CurrentCultureIgnoreCase))
                {
                    usage();
                    return;
                } else
                {
                    break;
                }
            }
            string dirname = (args.Length - i < 1)
                ? "." : args[i];
            countFiles(new DirectoryInfo(dirname));

            long total = 0;
            long days = 0;
            // -1 marks "not set yet", since summed sizes are never negative.
            long dayMin = -1;
            DateTime dayMinDate = new DateTime();
            long dayMax = 0;
            DateTime dayMaxDate = new DateTime();

            foreach (KeyValuePair<DateTime, SizeAndCount> x in sizes)
            {
                total += x.Value.size;
                days++;
                // The strict comparisons keep the earliest date on ties, because entries come in
                // date order.
                if ((dayMin < 0) || (dayMin > x.Value.size))
                {
                    dayMin = x.Value.size;
                    dayMinDate = x.Key;
                }
                if (dayMax < x.Value.size)
                {
                    dayMax = x.Value.size;
                    dayMaxDate = x.Key;
                }
                print("" + x.Key.ToShortDateString()
                    + ": " + sizeFold(x.Value.size)
                    + " (" + String.Format("{0:N0}", x.Value.count)
                    + " files)");
            }
            print("総ファイルサイズ：" + sizeFold(total));
            // Skips the averages when no files were found, which avoids dividing by zero.
            if (days > 0)
            {
                print("集計日数：" + String.Format("{0:N0}", days));
                print("一日平均：" + sizeFold(total / days));
                print("一日最小：" + sizeFold(dayMin)
                    + "(" + dayMinDate.ToShortDateString() + ")");
                print("一日最大：" + sizeFold(dayMax)
                    + "(" + dayMaxDate.ToShortDateString() + ")");
            }
        }
    }

    /// <summary>
    /// A mutable class, so sizes[d].size can be updated in place in the dictionary.
    /// </summary>
    public class SizeAndCount
    {
        public long size;
        public long count;
        public SizeAndCount(long s, long c)
        {
            size = s;
            count = c;
        }
    }
}
