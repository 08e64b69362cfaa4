/*
 * Runs the OldDel, FilesOfDay and LowWatermark programs as child processes on throwaway folders,
 * then checks their printed output, their error stream and which files remain. NewDir creates each
 * folder and records it so that Dispose can remove it, and Put fills it with sized and dated
 * files. Run returns stdout and stderr with line endings normalized, so the expected text can use
 * "\n" on any platform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built programs as a user does and reads what they print and leave on disk.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// One terabyte. Put creates sparse files of this length, so free disk space can be exceeded on
    /// paper.
    /// </summary>
    const long TB = 1L << 40;
    static readonly DateTime Now = DateTime.Now;
    readonly List<string> dirs = new List<string>();

    /// <summary>
    /// Reads stderr asynchronously while stdout is read to the end. Draining both pipes at once
    /// keeps the child from blocking on a full buffer.
    /// </summary>
    static (string Out, string Err) Run(string program, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using Process p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (output.Replace("\r\n", "\n"), err.Result.Replace("\r\n", "\n"));
    }

    // A new folder; under "/:" the programs take "/" for a drive letter and read its space.
    string NewDir(bool drive)
    {
        // The link is created once and then reused by later calls.
        if (drive && !Path.Exists("/:")) Directory.CreateSymbolicLink("/:", "/");
        // With drive set, a temp path such as /tmp/xyz becomes "/:/tmp/xyz".
        string dir = (drive ? "/:" : "") + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        dirs.Add(dir);
        return dir;
    }

    // A file of the given length (sparse, so no disk is used) and last-write time.
    static void Put(string dir, string name, long length, DateTime written)
    {
        string f = Path.Combine(dir, name);
        // Creates the parent folder, so names such as "sub/b.txt" work.
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        using (FileStream s = File.Create(f)) s.SetLength(length);
        File.SetLastWriteTime(f, written);
    }

    static string Names(string dir)
    {
        // Lists only top-level files, sorted ordinally so the joined string is stable.
        string[] names = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
        Array.Sort(names, StringComparer.Ordinal);
        return string.Join(",", names);
    }

    public void Dispose()
    {
        foreach (string d in dirs) Directory.Delete(d, true);
    }

    string OldDelFolder(bool drive)
    {
        string dir = NewDir(drive);
        Put(dir, "a.log", 10, Now.AddDays(-3));
        // At 47 hours this file is just under the 2-day limit, so it is kept. a.log (3 days past
        // 2) and c.txt (6 days past 5) go, while d.txt (3 days under 5) stays, for 10+30=40 bytes.
        Put(dir, "b.log", 20, Now.AddHours(-47));
        Put(dir, "c.txt", 30, Now.AddDays(-6));
        Put(dir, "d.txt", 40, Now.AddDays(-3));
        return dir;
    }

    [Fact]
    public void OldDelDeletesFilesOldEnoughForTheirOwnPattern()
    {
        string dir = OldDelFolder(true);
        var (output, err) = Run("OldDel", "-d", "2", "-f", "*.log", "-d", "5", "-f", "*.txt", dir);
        Assert.Equal("", err);
        Assert.Matches("^a.log \\(3日前\\) を削除します。\nc.txt \\(6日前\\) を削除します。\n"
            + "2個のファイル\\(40Bytes\\)を削除し、[0-9.,]+[KMGT]B中[0-9.,]+[KMGT]B空きました。\n$", output);
        Assert.Equal("b.log,d.txt", Names(dir));
    }

    [Fact]
    public void OldDelTestModeReportsAndKeepsFiles()
    {
        // Without the drive prefix, the summary has no free-space figure.
        string dir = OldDelFolder(false);
        var (output, _) = Run("OldDel", "-t", "-d", "2", "-f", "*.log", "-d", "5", "-f", "*.txt", dir);
        Assert.Equal("a.log (3日前) を削除します。\nc.txt (6日前) を削除します。\n2個のファイル(40Bytes)を削除しました。\n", output);
        Assert.Equal("a.log,b.log,c.txt,d.txt", Names(dir));
    }

    [Fact]
    public void OldDelMistakes()
    {
        string dir = OldDelFolder(false);
        Assert.StartsWith("usage: OldDel", Run("OldDel").Out);
        // A non-numeric day count prints usage rather than an error.
        Assert.StartsWith("usage: OldDel", Run("OldDel", "-d", "x", dir).Out);
        string file = Path.Combine(dir, "a.log");
        Assert.Equal(file + "はディレクトリではありません。\n", Run("OldDel", file).Err);
        Assert.Equal("a.log,b.log,c.txt,d.txt", Names(dir));
    }

    [Fact]
    public void FilesOfDayTotalsEachDayOfTheTree()
    {
        string dir = NewDir(false);
        DateTime d1 = new DateTime(2026, 1, 1), d2 = d1.AddDays(1), d3 = d1.AddDays(2);
        // Day one totals 1500+3000=4500 bytes, or 4.39KB at 1024 per KB. The whole tree is 6648
        // bytes (6.49KB), and 6648/3 gives 2.16KB per day.
        Put(dir, "a.txt", 1500, d1.AddHours(9));
        Put(dir, "sub/b.txt", 3000, d1.AddHours(15));
        Put(dir, "sub/c.txt", 100, d2.AddHours(12));
        Put(dir, "d.txt", 2048, d3.AddHours(12));
        // Uses the current culture's short date, matching what the program prints.
        Func<DateTime, string> day = d => d.ToShortDateString();
        Assert.Equal(day(d1) + ": 4.39KB (2 files)\n" + day(d2) + ": 100Bytes (1 files)\n" + day(d3) + ": 2.00KB (1 files)\n"
            + "総ファイルサイズ：6.49KB\n集計日数：3\n一日平均：2.16KB\n"
            + "一日最小：100Bytes(" + day(d2) + ")\n一日最大：4.39KB(" + day(d1) + ")\n", Run("FilesOfDay", dir).Out);

        string rounded = Run("FilesOfDay", "-k", dir).Out;
        // With -k each file rounds up to whole KB: 1500→2 and 3000→3 give 5KB. Adding 1 and 2 from
        // the other days gives 8KB.
        Assert.Contains(day(d1) + ": 5.00KB (2 files)\n", rounded);
        Assert.Contains("総ファイルサイズ：8.00KB\n", rounded);
        Assert.StartsWith("usage: FilesOfDay", Run("FilesOfDay", "-?").Out);
    }

    [Fact]
    public void LowWatermarkDeletesOldestFirstUntilTheWatermark()
    {
        string dir = NewDir(true);
        // Names sort differently from ages, so the expected order shows sorting by write time.
        Put(dir, "c_oldest", TB, Now.AddDays(-3));
        Put(dir, "a_middle", TB, Now.AddDays(-2));
        Put(dir, "b_newest", TB, Now.AddDays(-1));
        // The target is 1.5TB above current free space. Deleting the first 1TB file is not enough,
        // but the second reaches 2TB, so the newest file survives.
        long wm = new DriveInfo("/").AvailableFreeSpace + TB + TB / 2;
        var (output, err) = Run("LowWatermark", wm.ToString(), dir);
        Assert.Equal("", err);
        Assert.Matches("^削除対象パス<" + dir + "> : 確保目標 <.+>\nc_oldest\\(1.00TB\\)を削除します。\na_middle\\(1.00TB\\)を削除します。\n"
            + "2個のファイル\\(2.00TB\\)を削除し、.+中.+空きました。\n$", output);
        Assert.Equal("b_newest", Names(dir));
    }

    [Fact]
    public void LowWatermarkTestModeAndMistakes()
    {
        string dir = NewDir(true);
        Put(dir, "b", 1, Now.AddDays(-3));
        Put(dir, "a", 2, Now.AddDays(-1));
        Put(dir, "c", 3, Now.AddDays(-2));
        // A 2000T target cannot be met, so every file is listed oldest first: b, c, a.
        Assert.Matches("^削除対象パス<" + dir + "> : 確保目標 <2,000.00TB>\n"
            + "b\\(1Bytes\\)を削除します。\nc\\(3Bytes\\)を削除します。\na\\(2Bytes\\)を削除します。\n3個のファイル\\(6Bytes\\)を削除し、",
            Run("LowWatermark", "-t", "2000T", dir).Out);
        // A zero target is already met, so nothing is listed.
        Assert.Matches("^削除対象パス<.+> : 確保目標 <0Bytes>\n[^\n]+中[^\n]+空いています。\n$", Run("LowWatermark", "0", dir).Out);
        Assert.Equal("a,b,c", Names(dir));

        Assert.StartsWith("usage: LowWatermark", Run("LowWatermark", "-t", "100M").Out);
        Assert.Equal(dir + "x" + "はディレクトリではありません。\n", Run("LowWatermark", "1", dir + "x").Err);
        // A folder without the "/:" prefix gives no drive letter.
        Assert.Equal("ドライブ名が求められません。\n", Run("LowWatermark", "1", NewDir(false)).Err);
    }
}
