/*
 * Creates at most one archive per calendar day: the archive name carries today's date, so an
 * existing file for today ends the call early. Notes and images are zipped under a temporary name
 * and then renamed. Archives beyond the newest Keep are then deleted, and every exception is
 * swallowed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MelraLio
{
    // 每天第一次打开时把笔记目录打一个 zip 到 DataDir\backups，只留最近 7 份
    public static class Backup
    {
        private const int Keep = 7;

        public static void RunDaily(string notesDir)
        {
            try
            {
                string dir = Path.Combine(Config.DataDir, "backups");
                Directory.CreateDirectory(dir);
                string zipPath = Path.Combine(dir, "notes-" + DateTime.Now.ToString("yyyyMMdd") + ".zip");
                if (File.Exists(zipPath)) return;   // 今天已经备份过

                // The final name only appears once the archive is complete, so an interrupted run
                // is not mistaken for today's backup.
                string tmp = zipPath + ".tmp";
                using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                {
                    // Only top-level .md files and files directly inside images/ are stored;
                    // images keep an images/ prefix inside the zip.
                    foreach (string f in Directory.GetFiles(notesDir, "*.md"))
                        zip.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
                    string imgDir = Path.Combine(notesDir, "images");
                    if (Directory.Exists(imgDir))
                        foreach (string f in Directory.GetFiles(imgDir))
                            zip.CreateEntryFromFile(f, "images/" + Path.GetFileName(f), CompressionLevel.Optimal);
                }
                File.Move(tmp, zipPath);

                // 文件名里带日期，按名字倒序就是从新到旧
                foreach (string old in Directory.GetFiles(dir, "notes-*.zip").OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).Skip(Keep))
                    File.Delete(old);
            }
            catch { }
        }
    }
}
