/*
 * Holds one note in memory: its front matter values, the Markdown body and the path it was read
 * from or written to. Display substitutes a placeholder when Title is blank or whitespace.
 */
using System;

namespace MelraLio
{
    // 一篇笔记 = 笔记目录里的一个 .md 文件
    public sealed class Note
    {
        public string Title { get; set; }
        public string Tags { get; set; }        // 逗号分隔（, 或 ，）
        public string Body { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public int Pinned { get; set; }         // 1 = 置顶
        public bool IsNew { get; set; }
        public string FilePath { get; set; }

        public string Display { get { return string.IsNullOrWhiteSpace(Title) ? "未命名笔记" : Title; } }
    }
}
