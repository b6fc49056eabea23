// 替身：代替 Mono 缺少的 Microsoft.VisualBasic 程序集，只有 DeleteNote 用到的部分。
// SendToRecycleBin 按 freedesktop 回收站规范把文件移进桌面回收站（$XDG_DATA_HOME 或 ~/.local/share 下的 Trash）。
using System;
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
    public enum UIOption { OnlyErrorDialogs = 2 }

    public enum RecycleOption { SendToRecycleBin = 3 }

    public static class FileSystem
    {
        /// <summary>
        /// showUI and recycle are ignored here: the file always goes to the trash and no dialog
        /// appears, whereas the library honors both and can delete permanently.
        /// </summary>
        public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
        {
            string full = Path.GetFullPath(file);
            if (!File.Exists(full)) throw new FileNotFoundException("找不到文件", full);
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local", "share");
            string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);

            // 同名已在回收站里就加序号
            string name = Path.GetFileName(full);
            for (int i = 2; File.Exists(Path.Combine(files, name)) || File.Exists(Path.Combine(info, name + ".trashinfo")); i++)
                name = Path.GetFileNameWithoutExtension(full) + "." + i + Path.GetExtension(full);

            File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
                "[Trash Info]\nPath=" + new Uri(full).AbsolutePath + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
            File.Move(full, Path.Combine(files, name));
        }
    }
}
