/*
 * Deletes files in a single directory whose last write time is at least a given number of whole
 * days old. Files in subdirectories are not touched. Main reads the arguments left to right: `-d`
 * sets the day threshold that each following `-f` wildcard pattern takes, `-t` turns off the
 * actual deletion, and the first other argument is the directory. It then checks every file each
 * pattern matches against one fixed timestamp, prints each hit with its age, and reports the
 * deleted count and size through sizeFold, plus drive space when the path has a drive letter.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OldDel {
    class Program {

        /// <summary>
        /// ログを出力するメソッド。
        /// </summary>
        private static void log(string s) {
            Console.WriteLine(s);
        }
        /// <summary>
        /// ユーザにメッセージを表示するメソッド。
        /// </summary>
        private static void print(string s) {
            Console.WriteLine(s);
        }
        /// <summary>
        /// エラーを通知するメソッド。
        /// </summary>
        private static void error(string s) {
            Console.Error.WriteLine(s);
        }



        /// <summary>
        /// Step between units in sizeFold and the divisor used at each step.
        /// </summary>
        private static long kilo = 1024;
        private static long secOfTicks = TimeSpan.TicksPerSecond;
        private static long minOfTicks = secOfTicks * 60;
        private static long hourOfTicks = minOfTicks * 60;
        /// <summary>
        /// One day equals 864,000,000,000 ticks, because there are 10,000,000 ticks per second.
        /// </summary>
        private static long dayOfTicks = hourOfTicks * 24;

        /// <summary>
        /// サイズを表す数値を渡すと簡易的に単位付きの文字列に整形して返します。
        /// </summary>
        /// <param name="size">サイズ（数値）</param>
        /// <returns>簡易化されたサイズの文字列</returns>
        private static string sizeFold(long size) {
            string[] units = { "Bytes", "KB", "MB", "GB", "TB" };
            int base_unit = 0;
            double ds = size;
            // The loop stops at TB however large the size is. For example, 1,572,864 becomes 1536
            // and then 1.5, which prints as "1.50MB", while 500 prints with no decimals as
            // "500Bytes".
            for (base_unit = 0; base_unit < units.Length - 1; base_unit++) {
                if (ds < kilo) break;
                ds /= kilo;
            }
            return string.Format(base_unit == 0 ? "{0:N0}" : "{0:N2}", ds) + units[base_unit];
        }

        
        /// <summary>
        /// ヘルプメッセージを表示するメソッド。
        /// </summary>
        static void usage() {
            print("usage: OldDel [-t] [-d 経過日数] [-f 削除ファイルパターン] 削除対象ディレクトリ");
            print("  -t テストモード。実際の削除は行いません。");
            print("  -d 後続のファイルパターンにマッチしたファイルのうち、指定された日数が経ったものを削除します。");
            print("     パターンごとに異なる経過日数を指定したい場合はそれぞれのパターンの前に指定してください。");
            print("     省略すると0を指定したとみなされます。また、日数の算定は日付ではなく、現在時刻とファイルの");
            print("     最終修正時刻の差分を秒単位で比較します。");
            print("  -f 削除したいファイルにマッチするワイルドカードパターンです。複数指定するときはそれぞれに-fを");
            print("     つけてください。省略するとすべて(*.*)を指定したとみなされます。");
            print("  このコマンドはサブディレクトリのファイルは削除しません。");
        }


        static void Main(string[] args) {

            // フラグで指定される引数
            bool testmode = false;

            // コマンドラインで指定されるパラメータ
            List<DeletePattern> patterns = new List<DeletePattern>();


            int i = 0;
            string path;
            // The time is read once, so every file is aged against the same instant.
            long now = DateTime.Now.Ticks;
            try {

                // デフォルトの削除日数
                long deldays = 0;
                // 削除パターンを取得する
                for (i = 0; i < args.Length; i++) {
                    if (args[i].Equals("-d", StringComparison.CurrentCultureIgnoreCase)) {
                        // 削除判定日数を取得する
                        deldays = long.Parse(args[++i]);
                    } else if (args[i].Equals("-t", StringComparison.CurrentCultureIgnoreCase)) {
                        // テストモード(実際の削除を行わない)
                        testmode = true;
                    } else if (args[i].Equals("-f", StringComparison.CurrentCultureIgnoreCase)) {
                        // 削除対象パターンを取得する
                        patterns.Add(new DeletePattern(args[++i], deldays));

                    } else {
                        // The first argument that is not an option ends parsing, and i then points
                        // at the directory. Any later arguments are ignored.
                        break;
                    }
                }

                // 対象パス（ディレクトリ）を取得する
                if (args.Length - i < 1) {
                    usage();
                    return;
                }
                // Making the path absolute gives it a drive letter or a UNC form, which the
                // `path[1]` check below relies on. An invalid path throws here and also ends in
                // usage.
                path = Path.GetFullPath(args[i]);


                // 削除パターンが指定されていなかった場合
                // すべてのファイルを指定
                if (patterns.Count == 0) {
                    patterns.Add(new DeletePattern("*.*", deldays));
                }
            } catch (Exception) {
                usage();
                return;
            }

            // パス（ディレクトリ）が存在しているかを確認する
            if (!Directory.Exists(path)) {
                error(args[i] + "はディレクトリではありません。");
                return;
            }

            // 削除対象ディレクトリ(素のファイル名として保有する）
            DirectoryInfo di = new DirectoryInfo(path);

            // 削除対象パターンにマッチするファイル
            // （マッチしなかったらなにもしない）
            int delcount = 0;
            long delsize = 0;
            foreach (DeletePattern d in patterns) {
                // GetFiles with a pattern searches only the top directory. In test mode, a file
                // matched by several patterns is listed and counted once per pattern. When
                // deleting, later patterns no longer find it.
                foreach (FileInfo fi in di.GetFiles(d.pattern)) {
                    long spans = now - fi.LastWriteTime.Ticks;
                    // Integer division truncates, so a file written 36 hours ago counts as 1 day
                    // and survives `-d 2`.
                    long days = spans / dayOfTicks;
                    if (days >= d.days) {
                        string age = "";
                        // The age is shown in the largest unit it reaches. For example, 90 minutes
                        // prints as "1時間前".
                        if (spans >= dayOfTicks)    age += "" + days + "日前";
                        else if (spans >= hourOfTicks) age += "" + (spans / hourOfTicks) + "時間前";
                        else if (spans >= minOfTicks)  age += "" + (spans / minOfTicks) + "分前";
                        else                           age += "" + (spans / secOfTicks) + "秒前";
                        print("" + fi.Name + " (" + age + ") を削除します。");
                        // The length is taken before Delete(), after which FileInfo can no longer read it.
                        delsize += fi.Length;
                        if (!testmode) {
                            fi.Delete();
                        }
                        delcount++;
                    }
                }
            }

            // ドライブ文字が含まれていない（ネットワークドライブの可能性を含む）場合は
            // 不明なドライブとみなして削除件数の表示だけを行う
            if (path[1] != ':') {
                if (delcount > 0) {
                    print("" + delcount + "個のファイル(" + sizeFold(delsize) + ")を削除しました。");
                }
                return;
            }

            // 削除対象がある場合/ない場合で表示を切り替える
            DriveInfo drive = new DriveInfo(path[0].ToString());
            if (delcount > 0) {
                print("" + delcount + "個のファイル(" + sizeFold(delsize) + ")を削除し、"
                    + sizeFold(drive.TotalSize) + "中" + sizeFold(drive.AvailableFreeSpace) + "空きました。");
            } else {
                print("" + sizeFold(drive.TotalSize) + "中" + sizeFold(drive.AvailableFreeSpace) + "空いています。");
            }
        }
    }


    //////////////////////////////////////////////////////////
    // 構造体類
    //////////////////////////////////////////////////////////

    /// <summary>
    /// 削除ファイルパターンと経過日数を保持するクラス
    /// </summary>
    /// <param name="pattern">削除ファイルパターン</param>
    /// <param name="days">経過日数</param>
    public class DeletePattern {
        public DeletePattern(string pattern, long days) {
            this.pattern = pattern;
            this.days = days;
        }
        public string pattern;
        public long days;
    }
}
