using System;
using System.IO;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class NoteStoreTests
    {
        private static NoteStore Store() { return new NoteStore(Path.Combine(NewHome(), "notes")); }

        [Fact]
        public void NoteFileRoundTripKeepsBodyAsTyped()
        {
            var store = Store();
            // The body looks like front matter and mixes CRLF and LF, yet it must come back
            // exactly as typed.
            string body = "---\n\n# 标题: 带冒号\r\n\n---\n正文\n";
            var n = new Note { Title = "a: b", Tags = "x，y", Body = body, Pinned = 1, IsNew = true };
            store.Save(n);
            string key = Path.GetFileName(n.FilePath);
            // Saving again must keep the same file name.
            store.Save(n);
            Assert.Equal(key, Path.GetFileName(n.FilePath));   // 文件名不再变
            var back = NoteStore.Load(n.FilePath);
            Assert.Equal("a: b", back.Title);
            Assert.Equal("x，y", back.Tags);
            Assert.Equal(body, back.Body);
            Assert.Equal(1, back.Pinned);

            var pulled = new Note { Title = "云端", Body = "b", Updated = new DateTime(2025, 5, 6, 7, 8, 9) };
            store.SaveAs(pulled, "remote.md");
            // SaveAs keeps the note's own Updated time instead of stamping the current time.
            Assert.Equal(pulled.Updated, NoteStore.Load(Path.Combine(store.Dir, "remote.md")).Updated);
        }

        [Fact]
        public void PlainFileLoadsAsBody()
        {
            string p = Path.Combine(NewHome(), "plain.txt");
            // An opening "---" without a closing line is not front matter. The whole text is the
            // body, and Updated comes from the file's write time.
            File.WriteAllText(p, "---\n不是 front matter，没有结束行\n");
            var n = NoteStore.Load(p);
            Assert.Equal("---\n不是 front matter，没有结束行\n", n.Body);
            Assert.Equal(File.GetLastWriteTime(p), n.Updated);
        }
    }
}
