/*
 * Renders Markdown with one Markdig pipeline, built once with the advanced extensions and shared
 * by every call. The HTML is then wrapped in a standalone page whose inline stylesheet takes the
 * font size in pixels and a light or dark palette.
 */
using Markdig;

namespace MelraLio
{
    // Markdown → 完整的 HTML 页面（实时预览和“导出为网页”共用）
    public static class Markdown
    {
        private static readonly MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

        public static string ToHtml(string md, string title, int fontSize, bool dark)
        {
            string body = Markdig.Markdown.ToHtml(md ?? "", pipeline);
            string fg = dark ? "#e3e3e3" : "#202020", bg = dark ? "#1e1f22" : "#ffffff";
            string code = dark ? "#2b2d31" : "#f4f4f5", link = dark ? "#8ab4ff" : "#2563eb", line = dark ? "#3a3c42" : "#e8e8ea";
            // Only the title is escaped, ampersand first so the entities added after it are not
            // escaped twice. The rendered body is inserted as is, and the X-UA-Compatible meta
            // asks IE-based renderers for their newest document mode.
            return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\n"
                + "<title>" + (title ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</title>\n<style>\n"
                + "body{font-family:\"Microsoft YaHei UI\",\"Microsoft YaHei\",sans-serif;font-size:" + fontSize + "px;line-height:1.7;color:" + fg + ";background:" + bg + ";margin:18px 24px;}\n"
                + "a{color:" + link + ";}\n"
                + "code,pre{font-family:Consolas,monospace;background:" + code + ";border-radius:4px;}\n"
                + "code{padding:1px 4px;}\npre{padding:10px 12px;overflow:auto;}\npre code{padding:0;}\n"
                + "blockquote{margin:0;padding-left:12px;border-left:4px solid " + line + ";opacity:.85;}\n"
                + "table{border-collapse:collapse;}\nth,td{border:1px solid " + line + ";padding:4px 10px;}\n"
                + "img{max-width:100%;}\n</style>\n</head>\n<body>\n" + body + "</body>\n</html>\n";
        }
    }
}
