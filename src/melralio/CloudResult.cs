using System.Collections.Generic;

namespace MelraLio
{
    // 一次推送 / 拉取的结果
    public sealed class CloudResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public List<IDictionary<string, object>> Notes { get; set; }   // 拉取到的笔记：key / title / tags / body / updated(ms) / deleted
    }
}
