/*
 * Frees space on a drive by deleting the oldest files directly inside one directory until the
 * drive's free space reaches a requested size. Main reads optional -t flags, then a size and a
 * directory. decodeWM turns the size text into bytes, FileLastWriteTimeComparer sorts the
 * directory's files oldest first, and the loop deletes from the front of that order while a
 * running free-space estimate is below the target. With -t the same plan is printed and counted,
 * but nothing is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LowWatermark
{
    class Program
    {




        static void log(String s)
        {
            Console.WriteLine(s);
        }

        static void print(String s)
        {
            Console.WriteLine(s);
        }

        static void error(String s)
        {
            Console.Error.WriteLine(s);
        }

        static void usage()
        {
            print("usage: LowWatermark [-t] 残す容量 削除対象ディレクトリ");
            print("    -t テストモード。実際の削除は行いません。");
            print("    残す容量は100Mとかの単位(K,M,G,T)で指定できます(整数のみ)。");
            print("    サブディレクトリのファイルは削除しません。");
        }

        /// <summary>
        /// Binary unit shared by decodeWM and sizeFold, so "1K" means 1024 bytes on both input and
        /// output.
        /// </summary>
        static long kilo = 1024;

        // 100M 200m 300k -> long
        static long decodeWM(String s)
        {
            long val = 0;
            // Digits accumulate left to right, and the first non-digit ends parsing; only k, m, g
            // or t in either case scale the value before it stops. For example, "100M" gives 100 ×
            // 1024 × 1024 = 104857600, "1.5G" stops at the dot and gives 1, and an empty string
            // gives 0.
            foreach(char t in s)
            {
                if (t >= '0' && t <= '9'){
                    val = val*10 + t - '0';
                } else{
                    switch (Char.ToLower(t))
                    {
                        case 'k':
                            val *= kilo;
                            break;
                        case 'm':
                            val *= (kilo * kilo);
                            break;
                        case 'g':
                            val *= (kilo * kilo * kilo);
                            break;
                        case 't':
                            val *= (kilo * kilo * kilo * kilo);
                            break;
                        case 'l':
                            // 読み飛ばし
                            break;
                    }
                    break;
                }
            }
            return val;
        }

        // 表示用。
        static String sizeFold(long size)
        {
            String[] unit = {"Bytes", "KB", "MB", "GB", "TB"};
            int i = 0;
            double s = size;

            // Divides by 1024 while the value is at least 1024, stopping at TB, so 1536 becomes
            // 1.50KB.
            for (i=0; i<unit.Length - 1; i++)
            {
                if (s < kilo) break;
                s /= kilo;
            }

            // Plain bytes show no decimals and larger units show two, in the current culture's
            // number format.
            return String.Format((i == 0) ? "{0:N0}" : "{0:N2}", s) + unit[i];
        }


        static void Main(string[] args)
        {
            bool test = false;
            int cur = 0;

            // Any number of leading -t arguments (either case) are accepted; the first other
            // argument ends option parsing, and arguments after the directory are ignored.
            for (cur = 0; cur < args.Length; cur++)
            {
                if (args[cur].Equals("-t", StringComparison.CurrentCultureIgnoreCase))
                {
                    test = true;
                }
                else
                {
                    break;
                }
            }

            if (args.Length - cur < 2)
            {
                usage();
                return;
            }

            long wm = decodeWM(args[cur]);
            String dname = Path.GetFullPath(args[cur+1]);
            if (!Directory.Exists(dname))
            {
                error(dname + "はディレクトリではありません。");
                return;
            }

            // The drive letter is taken from the full path, so a path that does not start with
            // "X:", such as a network share, is refused.
            if (dname[1] != ':')
            {
                error("ドライブ名が求められません。");
                return;
            }

            String dri = Char.ToUpper(dname[0]).ToString();

            DriveInfo di = new DriveInfo(dri);
            DirectoryInfo d = new DirectoryInfo(dname);

            // ディレクトリ内ファイル読み込み
            FileInfo[] files = d.GetFiles();


            // 変更日時順でソートしてファイルを走査
            Array.Sort(files, new FileLastWriteTimeComparer());

            // free is an estimate raised by each deleted file's length rather than reread from the
            // drive, which also lets test mode report its plan.
            long free = di.AvailableFreeSpace;
            long sum = 0;
            int  num = 0;
            print("削除対象パス<" + dname + "> : 確保目標 <" + sizeFold(wm) + ">");


            foreach (FileInfo f in files)
            {
                // The check comes before each deletion, so the last file may overshoot the target.
                // With a 100M target, 60M free and files of 30M then 20M, the first deletion
                // leaves 90M, so the second still runs and the estimate reaches 110M. Newer files
                // after that are kept.
                if (wm > free)
                {
                    // 現在の空きがWM[byte]未達であれば削除する
                    print("" + f.Name + "(" + sizeFold(f.Length) + ")を削除します。");
                    // The length is taken before Delete(), after which FileInfo can no longer read it.
                    free += f.Length;
                    sum  += f.Length;
                    if (!test)
                    {
                        f.Delete();
                    }
                    num ++;
                }
            }

            if (num > 0)
            {
                // Free space is read from the drive again here, so in test mode it does not
                // reflect the planned deletions.
                print("" + num + "個のファイル(" + sizeFold(sum) + ")を削除し、" + sizeFold(di.TotalSize) + "中" + sizeFold(di.AvailableFreeSpace) + "空きました。");
            }
            else
            {
                print("" + sizeFold(di.TotalSize) + "中" + sizeFold(di.AvailableFreeSpace) + "空いています。");
            }
        }
    }

    public class FileLastWriteTimeComparer : IComparer<FileInfo>
    {

        // 比較用関数
        public int Compare(FileInfo x, FileInfo y)
        {
            // The tick difference is reduced to its sign instead of being cast to int, which could
            // overflow; equal times compare as 0, so their sorted order is not fixed.
            long c = x.LastWriteTime.Ticks - y.LastWriteTime.Ticks;
            if (c == 0) return 0;
            else if (c > 0) return 1;
            else return -1;
        }
    }
}
