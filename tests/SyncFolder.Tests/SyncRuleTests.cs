/*
 * Tests the sync decisions in Win32FilesAndFoldersCollector and CacheFileHelper. File tables are
 * built from a fixed UTC time plus an offset in seconds and a length. The tests then check which
 * keys the collector picks to copy or rename, and which flags it writes back into the source
 * entries. The scan tests run CollectFilesAndFoldersFromFolder on a real temporary tree with
 * extension, pattern and folder filters. The cache tests write cache files and load them back,
 * showing what a later run will trust.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SyncFolder.Win32Task.Helpers;
using SyncFolder.Win32Task.Services;
using Xunit;
using FileProps = SyncFolder.Win32Task.Services.Win32FilesAndFoldersCollector.FileBackupProperties;
using FolderProps = SyncFolder.Win32Task.Services.Win32FilesAndFoldersCollector.FolderBackupProperties;

namespace SyncFolder.Tests
{
    /// <summary>
    /// The rules the sync decisions rest on: what counts as changed, what a scan picks up, and the
    /// state a run leaves for the next one.
    /// </summary>
    public class SyncRuleTests
    {
        /// <summary>
        /// Fixed base time, so every file's modified time is T0 plus a known offset and the gaps
        /// between them are exact.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        private static Dictionary<string, FileProps> Files(params (string key, int seconds, long length)[] files)
        {
            // Every entry is marked IsLocA. Only the time offset and the length vary from file to
            // file.
            return files.ToDictionary(f => f.key, f => new FileProps { ModifiedDateTimeUtc = T0.AddSeconds(f.seconds), Length = f.length, IsLocA = true });
        }

        /// <summary>
        /// Runs only the file side of the collector, with empty folder tables, and returns the
        /// chosen keys sorted so they can be compared as a list.
        /// </summary>
        private static List<string> NewAndModified(Dictionary<string, FileProps> source, Dictionary<string, FileProps> match, bool ignoreTime = false, bool blindCopy = false)
        {
            var files = new Dictionary<string, FileProps>();
            Win32FilesAndFoldersCollector.CollectNewAndModifiedFilesAndFolders(source, match, new Dictionary<string, FolderProps>(), new Dictionary<string, FolderProps>(),
                files, new Dictionary<string, FolderProps>(), ignoreTime, false, blindCopy);
            return files.Keys.OrderBy(k => k).ToList();
        }

        [Fact]
        public void AFileIsCopiedWhenNewLongerOrMoreThanTwoSecondsApart()
        {
            // Traced against destination: same.txt has no difference; jitter.txt is 2 s newer and
            // is not copied; newer.txt is 3 s newer and is copied; older.txt is 60 s older and is
            // copied as well; longer.txt has 6 bytes against 5; new.txt has no counterpart.
            var source = Files(("same.txt", 0, 5), ("jitter.txt", 2, 5), ("newer.txt", 3, 5), ("older.txt", -60, 5), ("longer.txt", 0, 6), ("new.txt", 0, 1));
            var destination = Files(("same.txt", 0, 5), ("jitter.txt", 0, 5), ("newer.txt", 0, 5), ("older.txt", 0, 5), ("longer.txt", 0, 5));

            Assert.Equal(new[] { "longer.txt", "new.txt", "newer.txt", "older.txt" }, NewAndModified(source, destination));
            // The collector writes flags into the source entries: ModifiedIsDifferent is set for a
            // time change and not for a change of length alone.
            Assert.True(source["newer.txt"].ModifiedIsDifferent);
            Assert.False(source["longer.txt"].ModifiedIsDifferent);
        }

        [Fact]
        public void ACopyTaskLeavesOlderFilesAndTheTimeOnlyChangeCanBeIgnored()
        {
            var source = Files(("older.txt", -60, 5), ("newer.txt", 60, 5), ("longer.txt", 60, 9));
            var destination = Files(("older.txt", 0, 5), ("newer.txt", 0, 5), ("longer.txt", 0, 5));

            // With blindCopy the older source file is left alone, while newer and longer files are
            // still copied.
            Assert.Equal(new[] { "longer.txt", "newer.txt" }, NewAndModified(source, destination, blindCopy: true));
            // A fresh source table, so flags the first call wrote into the entries cannot carry
            // into this one. With ignoreTime only the length change still counts.
            Assert.Equal(new[] { "longer.txt" }, NewAndModified(Files(("older.txt", -60, 5), ("newer.txt", 60, 5), ("longer.txt", 60, 9)), destination, ignoreTime: true));
        }

        [Fact]
        public void AFileThatOnlyChangedCaseIsRenamedNotCopied()
        {
            var source = Files(("Report.TXT", 0, 5));
            var destination = Files(("report.txt", 0, 5));
            // The names differ only in case and the times and lengths match, so the file is
            // chosen, but as a rename whose OldName is the destination's spelling.
            Assert.Equal(new[] { "Report.TXT" }, NewAndModified(source, destination));
            Assert.True(source["Report.TXT"].MustBeRenamed);
            Assert.False(source["Report.TXT"].MustBeCopied);
            Assert.Equal("report.txt", source["Report.TXT"].OldName);
        }

        [Fact]
        public void FilesChangedAtBothLocationsArePairedWhateverTheirCase()
        {
            var a = Files(("Doc.txt", 10, 5), ("onlyA.txt", 0, 1), ("same.txt", 0, 3));
            var b = Files(("doc.txt", 20, 7), ("onlyB.txt", 0, 1), ("same.txt", 0, 3));
            var pairs = new List<KeyValuePair<string, FileProps>[]>();
            // Doc.txt has changed on both sides (10 s with 5 bytes against 20 s with 7 bytes) and
            // pairs with doc.txt despite the case. onlyA.txt and onlyB.txt exist on one side only,
            // and same.txt is unchanged, so none of them is paired.
            Win32FilesAndFoldersCollector.CollectModifiedAndExistInLeftAndRightFilesAndFolders(a, b, new Dictionary<string, FolderProps>(), new Dictionary<string, FolderProps>(),
                pairs, new List<KeyValuePair<string, FolderProps>[]>(), false, false);

            var pair = Assert.Single(pairs);
            // The first slot holds A's entry and the second B's entry. A's entry is marked to be
            // renamed to B's spelling.
            Assert.Equal(("Doc.txt", "doc.txt"), (pair[0].Key, pair[1].Key));
            Assert.True(pair[0].Value.MustBeRenamed);
            Assert.Equal("doc.txt", pair[0].Value.OldName);
        }

        [Fact]
        public void AScanKeepsWhatTheFiltersLetThroughAndNamesWhatTheyKeptOut()
        {
            using (var tree = new TestFolder())
            {
                TestFolder.Write(tree.Path, 10, "keep.txt=1", "skip.tmp=2", "bin/tool.exe=3", "sub/bin/lib.dll=4", "sub/keep.doc=5", "cache/x.txt=6", "top.txt=7");
                var files = new Dictionary<string, FileProps>();
                var folders = new Dictionary<string, FolderProps>();
                var excludedFolders = new List<string>();
                var foldersWithExcludedFiles = new List<string>();
                // Passing the root's length plus one makes the keys relative, with no leading
                // separator. The filters drop the .tmp extension and anything matching tool.*, and
                // skip any folder named cache.
                var ok = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromFolder(new MassStorageDeviceFolderInfo(tree.Path), tree.Path.Length + 1,
                    true, null, false, false, false, false, null, new List<string> { ".tmp", "tool.*" }, new List<string> { "cache" },
                    files, folders, new List<string>(), excludedFolders, foldersWithExcludedFiles, new List<InvalidFileProperties>(), new List<string>(),
                    CancellationToken.None, out var error, true);

                Assert.True(ok);
                Assert.Equal(StorageDeviceErrorCode.None, error);
                // skip.tmp and bin/tool.exe are filtered out. cache/x.txt disappears with its
                // folder. lib.dll deeper under sub/bin is kept. Keys use '/' whatever the
                // platform.
                Assert.Equal(new[] { "keep.txt", "sub/bin/lib.dll", "sub/keep.doc", "top.txt" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // bin stays a known folder even though its only file was excluded. cache is not
                // listed, because excluded folders are not entered.
                Assert.Equal(new[] { "bin", "sub", "sub/bin" }, folders.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(new[] { "cache" }, excludedFolders);
                // The root appears as "" and bin as "bin", the two folders that lost a file to a
                // filter.
                Assert.Equal(new[] { "", "bin" }, foldersWithExcludedFiles.OrderBy(f => f));
                Assert.True(folders["sub"].HasFiles);
            }
        }

        [Fact]
        public void AScanOfAMissingFolderFails()
        {
            // A path that does not exist makes the scan return false with ItemNotFound.
            var ok = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromFolder(new MassStorageDeviceFolderInfo("/nonexistent/syncfolder"), 1,
                true, null, false, false, false, false, null, null, null, new Dictionary<string, FileProps>(), new Dictionary<string, FolderProps>(),
                new List<string>(), new List<string>(), new List<string>(), new List<InvalidFileProperties>(), new List<string>(), CancellationToken.None, out var error, true);
            Assert.False(ok);
            Assert.Equal(StorageDeviceErrorCode.ItemNotFound, error);
        }

        [Fact]
        public void TheCacheKeepsCopiedAndUnchangedFilesButNotFailedOnes()
        {
            using (var tree = new TestFolder())
            {
                // The task's cache files are this prefix plus -files.cache and -dirs.cache.
                var prefix = tree["task"];
                var files = Files(("copied.txt", 0, 1), ("unchanged.txt", 5, 2), ("failed.txt", 0, 3));
                files["copied.txt"].Status = FileProps.CopyStatus.Success;
                files["failed.txt"].Status = FileProps.CopyStatus.CopyRenameFailed;
                CacheFileHelper.CreateFilesCacheFile(files, prefix + "-files.cache");
                CacheFileHelper.CreateFoldersCacheFile(new Dictionary<string, FolderProps>
                {
                    ["dir"] = new FolderProps { ModifiedDateTimeUtc = T0, IsSingle = true },
                    ["failed"] = new FolderProps { SyncFailed = true }
                }, prefix + "-dirs.cache");

                var loadedFiles = new Dictionary<string, FileProps>();
                var loadedFolders = new Dictionary<string, FolderProps>();
                // Only entries a run can rely on come back: copied.txt with Success status and
                // unchanged.txt with the default status. The CopyRenameFailed file and the
                // SyncFailed folder are dropped.
                Assert.True(CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(prefix, loadedFiles, loadedFolders, true, out var cacheError));
                Assert.False(cacheError);
                Assert.Equal(new[] { "copied.txt", "unchanged.txt" }, loadedFiles.Keys.OrderBy(k => k));
                // An unchanged entry keeps its modified time and length across the save and load.
                Assert.Equal(T0.AddSeconds(5), loadedFiles["unchanged.txt"].ModifiedDateTimeUtc);
                Assert.Equal(2, loadedFiles["unchanged.txt"].Length);
                var folder = Assert.Single(loadedFolders);
                Assert.Equal("dir", folder.Key);
                Assert.True(folder.Value.IsSingle);
            }
        }

        [Fact]
        public void ABrokenCacheLoadsNothing()
        {
            using (var tree = new TestFolder())
            {
                var prefix = tree["task"];
                // An empty folders cache, and a files cache whose fields are split by '?' and
                // whose line is written twice.
                File.WriteAllText(prefix + "-dirs.cache", "");
                File.WriteAllText(prefix + "-files.cache", "good.txt?x?1?0\ngood.txt?x?1?0\n");
                var files = new Dictionary<string, FileProps>();
                var folders = new Dictionary<string, FolderProps>();

                // The load fails, flags the cache as broken, and leaves the files table empty
                // rather than partly filled.
                Assert.False(CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(prefix, files, folders, false, out var cacheError));
                Assert.True(cacheError);
                Assert.Empty(files);

                // With the folders cache gone, the load still fails but is not reported as a
                // broken cache.
                File.Delete(prefix + "-dirs.cache");
                Assert.False(CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(prefix, files, folders, false, out cacheError));
                Assert.False(cacheError);
            }
        }
    }
}
