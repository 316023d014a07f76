/*
 * Turns the HTML of crawled pages into a list of site problems and export files. Read parses one
 * page with regular expressions into a Page: title, description, robots flags, h1s, canonical,
 * language, links and images. It passes every URL through Abs and Norm so each one is absolute and
 * written one way. SameSite and StartUrl decide where a crawl starts and which hosts count as the
 * same site. Check walks all gathered pages and collects Issues through one shared local delegate,
 * which Dup also uses for repeated titles and descriptions. The CSV, sitemap, Diff and FileStem
 * helpers only format or compare results already made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LormeRa {

    public static class Logic {
        public const string AGENT = "LormeRa/1.0 (+https://crawler-tool.example/tools/site-crawl/)";
        /// <summary>
        /// Singleline lets "." cross newlines, so tags and element bodies split over several lines
        /// still match; IgnoreCase covers forms like &lt;TITLE&gt;.
        /// </summary>
        static readonly RegexOptions RO = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // 相手ページの <a href> などを、基準の URL から使える形に（#だけのもの・mailto など http 以外はここで落とす）
        public static string Abs(string baseUrl, string href) {
            if (href == null) return null;
            // Decoding first turns &amp; in query strings into &; trimming drops the spaces that
            // often surround attribute values.
            href = WebUtility.HtmlDecode(href).Trim();
            if (href.Length == 0 || href.StartsWith("#")) return null;
            var l = href.ToLowerInvariant();
            if (l.StartsWith("mailto:") || l.StartsWith("tel:") || l.StartsWith("javascript:") ||
                l.StartsWith("data:") || l.StartsWith("sms:") || l.StartsWith("ftp:")) return null;
            Uri b, u;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out b) || !Uri.TryCreate(b, href, out u)) return null;
            // Catches any other non-web scheme the prefix list above does not name.
            if (u.Scheme != "http" && u.Scheme != "https") return null;
            // Normalised so the same page reached by different spellings gives one string, which
            // the seen set in Read and the caller can compare.
            return Norm(u.AbsoluteUri);
        }

        // 同じページを別の形で書いたものを、ひとつにそろえる（#は落とす・ホストは小文字）
        public static string Norm(string url) {
            Uri u;
            // Text that does not parse as an absolute URL comes back unchanged rather than null.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return url;
            var b = new UriBuilder(u);
            b.Fragment = "";
            b.Host = u.Host.ToLowerInvariant();
            if (u.IsDefaultPort) b.Port = -1;
            var s = b.Uri.AbsoluteUri;
            // 「...com」と「...com/」だけを同じあつかいに（/a と /a/ は別のページ）
            if (b.Path == "/" && string.IsNullOrEmpty(u.Query) && !s.EndsWith("/")) s += "/";
            return s;
        }

        static string Bare(string host) {
            host = host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        // start と同じサイトか（www あり・なし、http・https は同じに）
        public static bool SameSite(string start, string url) {
            // Only hosts are compared, so scheme and port never matter; if either string fails to
            // parse the answer is false.
            Uri a, b;
            return Uri.TryCreate(start, UriKind.Absolute, out a) && Uri.TryCreate(url, UriKind.Absolute, out b)
                && Bare(a.Host) == Bare(b.Host);
        }

        // 入力欄の文字から始める URL を作る。だめなら null
        public static string StartUrl(string s) {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            if (!Regex.IsMatch(s, "^https?://", RegexOptions.IgnoreCase)) s = "https://" + s;
            Uri u;
            // Requiring a dot in the host rejects single-word hosts such as "localhost".
            if (!Uri.TryCreate(s, UriKind.Absolute, out u) || !u.Host.Contains(".")) return null;
            return Norm(u.AbsoluteUri);
        }

        // 属性の値（シングルクォート・つけ忘れもいれる。見つからなければ null）
        static string Attr(string tag, string name) {
            // The \s before the name keeps "src" from matching inside "data-src". The three
            // alternatives take a double-quoted, single-quoted or bare value; a bare value ends at
            // whitespace or ">". Only the first occurrence is used.
            var m = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RO);
            // A present but empty value gives "" while an absent attribute gives null; Check
            // relies on this to flag only images with no alt at all.
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value
                : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
        }

        // 画面のために文字だけ残す（タグ・空白を畳む）
        public static string Text(string html) {
            // Tags become a space rather than nothing, so words in adjacent elements do not fuse.
            // Decoding runs after stripping, so an escaped &lt; in text is never taken for a tag.
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html ?? "", @"<[^>]+>", " ")), @"\s+", " ").Trim();
        }

        // HTML からとれるものをとって p に入れる（リンク先の URL はできるだけ絶対の形に）
        public static void Read(Page p, string html) {
            // コメント・script・style の中のリンクや文字はのぞく
            html = Regex.Replace(html ?? "", @"<!--.*?-->|<script\b.*?</script>|<style\b.*?</style>|<noscript\b.*?</noscript>", " ", RO);
            // Links resolve against the page URL unless a <base href> is present; that href is
            // itself resolved against the page URL.
            var baseUrl = p.Url;
            var bm = Regex.Match(html, @"<base\b[^>]*>", RO);
            if (bm.Success) { var bh = Abs(p.Url, Attr(bm.Value, "href")); if (bh != null) baseUrl = bh; }

            var tm = Regex.Match(html, @"<title\b[^>]*>(.*?)</title>", RO);
            // Only the first <title> is read.
            p.Title = tm.Success ? Text(tm.Groups[1].Value) : "";

            foreach (Match m in Regex.Matches(html, @"<meta\b[^>]*>", RO)) {
                var nm = (Attr(m.Value, "name") ?? Attr(m.Value, "property") ?? "").ToLowerInvariant();
                var con = Attr(m.Value, "content") ?? "";
                // With several description metas, the last one wins.
                if (nm == "description") p.Desc = Regex.Replace(con, @"\s+", " ").Trim();
                if (nm == "robots" || nm == "googlebot") {
                    var c = con.ToLowerInvariant();
                    // "none" means both noindex and nofollow, so it sets both flags.
                    if (c.Contains("noindex") || c.Contains("none")) p.NoIndex = true;
                    if (c.Contains("nofollow") || c.Contains("none")) p.NoFollow = true;
                }
            }
            foreach (Match m in Regex.Matches(html, @"<h1\b[^>]*>(.*?)</h1>", RO)) p.H1.Add(Text(m.Groups[1].Value));
            foreach (Match m in Regex.Matches(html, @"<link\b[^>]*>", RO)) {
                // Splitting on spaces matches "canonical" as one token of a multi-value rel; the
                // last canonical link wins, and an unusable href stores "".
                var rel = (Attr(m.Value, "rel") ?? "").ToLowerInvariant().Split(' ');
                if (rel.Contains("canonical")) p.Canonical = Abs(baseUrl, Attr(m.Value, "href")) ?? "";
            }
            var hm = Regex.Match(html, @"<html\b[^>]*>", RO);
            if (hm.Success) p.Lang = Attr(hm.Value, "lang") ?? "";

            // Keys are prefixed "a" or "i", so one URL can be recorded once as a link and once as
            // an image.
            var seen = new HashSet<string>();
            // リンク。p.Url と直接比べず必ず Norm する（part / part/ など）
            foreach (Match m in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>", RO)) {
                // href is read only from the opening tag, not from markup nested inside the
                // anchor.
                var u = Abs(baseUrl, Attr(m.Value.Substring(0, m.Value.IndexOf('>') + 1), "href"));
                if (u == null || !seen.Add("a" + u)) continue;
                var rel = (Attr(m.Groups[1].Value + " ", "rel") ?? "").ToLowerInvariant();
                var t = Text(m.Groups[2].Value);
                // An anchor with no text but an image is labelled with a marker plus the image's
                // alt.
                if (t.Length == 0) { var im = Regex.Match(m.Groups[2].Value, @"<img\b[^>]*>", RO);
                    if (im.Success) t = "（画像）" + (Attr(im.Value, "alt") ?? ""); }
                // Link text over 60 characters is cut to 60 plus an ellipsis.
                p.Links.Add(new Link { Url = u, Text = t.Length > 60 ? t.Substring(0, 60) + "…" : t,
                    NoFollow = rel.Contains("nofollow") });
            }
            foreach (Match m in Regex.Matches(html, @"<img\b[^>]*>", RO)) {
                // data-src is the fallback for lazily loaded images that carry no src.
                var s = Attr(m.Value, "src") ?? Attr(m.Value, "data-src");
                var u = Abs(baseUrl, s);
                if (u == null || !seen.Add("i" + u)) continue;
                p.Links.Add(new Link { Url = u, IsImage = true, Alt = Attr(m.Value, "alt") });
            }
            // https のなかの http（混在）
            if (p.Url.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                p.MixedCount = Regex.Matches(html, @"<(?:img|script|link|iframe|source|video|audio)\b[^>]*\s(?:src|href)\s*=\s*[""']?http://", RO).Count;
        }

        // 文字数（全角＝2 として数える）
        public static int Width(string s) {
            var n = 0;
            var str = s ?? "";
            // Every char above 255 counts as 2, e.g. "abcあ" gives 5; a surrogate pair counts 4.
            for (var i = 0; i < str.Length; i++) { var c = str[i]; n += c > 255 ? 2 : 1; }
            return n;
        }

        // 合わせて調べて、気になるものを並べる
        public static List<Issue> Check(IList<Page> pages, int slowMs = 2000) {
            var list = new List<Issue>();
            // One delegate appends to list; Dup gets the same one, so its issues land in the same
            // result.
            Action<int, string, string, string, string> add = (lv, k, u, d, f) =>
                list.Add(new Issue { Level = lv, Kind = k, Url = u, Detail = d, Fix = f });
            // Only internal pages that returned 200 as HTML get the per-page and duplicate checks.
            var html = pages.Where(p => p.Internal && p.Status == 200 && p.IsHtml).ToList();

            // 取りに行けなかったページと重い部品
            foreach (var p in pages) {
                // Shows how many pages link here and names the first, plus a "more" marker when
                // there are several.
                var from = p.From.Count > 0 ? "（" + p.From.Count + "か所から：" + p.From[0] + (p.From.Count > 1 ? " ほか" : "") + "）" : "";
                // Status 0 means no response at all; the three branches exclude each other, and
                // redirects are reported only for internal pages.
                if (p.Status == 0)
                    add(3, "つながらない", p.Url, p.Error + from, "URL の打ち間違いか、相手のサーバーが止まっています。リンクを直すか外してください");
                else if (p.Status >= 400)
                    add(3, "リンク切れ " + p.Status, p.Url, (p.Status == 404 ? "ページがありません" : p.Status >= 500 ? "サーバーのエラー" : "開けません") + from,
                        p.Internal ? "リンク元のリンクを正しい URL に直すか、消したページなら転送（301）を設定してください" : "よそのページが消えています。リンクを直すか外してください");
                else if (p.Status >= 300 && p.Status < 400 && p.Internal)
                    add(1, "転送 " + p.Status, p.Url, "→ " + p.Location + from, "リンクを転送先の URL に直接書きかえると、表示が少し速くなります");
                // Default threshold is 2000 ms; 2500 ms shows as "2.5".
                if (p.Internal && p.Status == 200 && p.Ms >= slowMs)
                    add(2, "遅いページ", p.Url, (p.Ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "秒", "画像を小さくする・プラグインを減らす・サーバーを見直すなどで速くなります");
                // Images over 500 KB, e.g. 600000 bytes, shows as 585KB because integer division
                // truncates.
                if (p.Internal && p.Status == 200 && !p.IsHtml && p.Type.StartsWith("image", StringComparison.OrdinalIgnoreCase) && p.Bytes > 500 * 1024)
                    add(2, "重い画像", p.Url, (p.Bytes / 1024) + "KB" + from, "表示する大きさに縮めて WebP などにすると、読み込みが速くなります");
            }
            // ページごと
            foreach (var p in html) {
                if (p.Title.Length == 0) add(3, "タイトルがない", p.Url, "", "<title> にページの内容が分かる名前を入れてください（検索結果の見出しになります）");
                else if (Width(p.Title) > 70) add(1, "タイトルが長い", p.Url, p.Title.Length + "文字：" + p.Title, "検索結果で途中から切れます。大事な言葉を前に、全角30文字くらいに");
                if (p.Desc.Length == 0) add(2, "説明文がない", p.Url, p.Title, "<meta name=\"description\"> に、ページの中身を全角80〜120文字くらいで書くと、検索結果に出やすくなります");
                else if (Width(p.Desc) > 260) add(1, "説明文が長い", p.Url, p.Desc.Length + "文字", "全角120文字くらいまでに。後ろは検索結果で切れます");
                if (p.H1.Count == 0) add(2, "見出し(h1)がない", p.Url, p.Title, "ページのいちばん大きな見出しを <h1> にしてください");
                else if (p.H1.Count > 1) add(1, "見出し(h1)が" + p.H1.Count + "つ", p.Url, string.Join(" ／ ", p.H1.Take(3)), "h1 は1ページに1つが分かりやすいです。2つ目からは h2 に");
                if (p.NoIndex) add(2, "検索に出さない設定", p.Url, "noindex", "わざとでなければ <meta name=\"robots\" content=\"noindex\"> を外してください");
                // A plain string comparison, so any difference in form from p.Url counts as a
                // different canonical.
                if (p.Canonical.Length > 0 && p.Canonical != p.Url) add(1, "正規URLが別", p.Url, "→ " + p.Canonical, "このページを検索に出したいなら、canonical を自分の URL にしてください");
                var noAlt = p.Links.Where(l => l.IsImage && l.Alt == null).ToList();
                // alt="" counts as described; only images without the attribute are listed.
                if (noAlt.Count > 0) add(1, "画像の説明(alt)がない", p.Url, noAlt.Count + "枚：" + noAlt[0].Url, "<img> に alt=\"何の画像か\" を付けると、読み上げや画像検索で役に立ちます");
                if (p.MixedCount > 0) add(2, "http の部品が混ざっている", p.Url, p.MixedCount + "か所", "https のページから http の画像やスクリプトを読むと、ブラウザが止めたり警告を出したりします。https に直してください");
                if (p.Depth > 4) add(1, "トップから遠い", p.Url, "クリック " + p.Depth + " 回", "大事なページなら、トップや一覧からのリンクを足すと見つけてもらいやすくなります");
                if (p.Lang.Length == 0) add(1, "言語の指定がない", p.Url, "", "<html lang=\"ja\"> と書くと、読み上げや翻訳が正しく動きます");
            }
            // 同じタイトル・説明文
            Dup(html, p => p.Title, "タイトルが同じ", "ページごとに違うタイトルにすると、検索でどれを出すか迷われません", add, 2);
            Dup(html, p => p.Desc, "説明文が同じ", "ページごとに違う説明文にしてください", add, 1);

            // Level 3 sorts first; ordinal ties on Kind and Url keep the order the same from run
            // to run.
            return list.OrderByDescending(i => i.Level).ThenBy(i => i.Kind, StringComparer.Ordinal).ThenBy(i => i.Url, StringComparer.Ordinal).ToList();
        }

        // 同じ値のページがふたつ以上あるもの（空・noindex・外れた canonical はのぞく）
        static void Dup(List<Page> html, Func<Page, string> key, string kind, string fix, Action<int, string, string, string, string> add, int lv) {
            // Excludes empty values, noindex pages and pages whose canonical points elsewhere.
            // Each page in a group gets its own issue; three pages sharing a title give three
            // issues, each saying 3.
            var groups = html.Where(p => key(p).Length > 0 && !p.NoIndex && (p.Canonical.Length == 0 || p.Canonical == p.Url)).GroupBy(key).Where(g => g.Count() > 1);
            foreach (var g in groups) foreach (var p in g)
                add(lv, kind, p.Url, g.Count() + "ページ：" + g.Key, fix);
        }

        // ---------- 書き出し ----------

        public static string Csv(string s) {
            s = s ?? "";
            // A field is quoted only if it holds a comma, quote, CR or LF, with inner quotes
            // doubled.
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        public static string IssuesCsv(IEnumerable<Issue> list) {
            // The leading BOM marks the text as UTF-8; rows end in CRLF.
            var sb = new StringBuilder("\uFEFF急ぎ,問題,URL,くわしく,直し方\r\n");
            foreach (var i in list) sb.Append(string.Join(",", new[] { i.LevelText, i.Kind, i.Url, i.Detail, i.Fix }.Select(Csv))).Append("\r\n");
            return sb.ToString();
        }
        public static string PagesCsv(IEnumerable<Page> pages) {
            var sb = new StringBuilder("\uFEFFURL,状態,種類,内部,深さ,秒,KB,タイトル,説明文,h1,canonical,noindex,リンク元の数\r\n");
            // Status 0 is shown as a mark instead of a number.
            foreach (var p in pages) sb.Append(string.Join(",", new[] { p.Url, p.Status == 0 ? "×" : p.Status.ToString(), p.Type,
                p.Internal ? "○" : "", p.Depth.ToString(), (p.Ms / 1000.0).ToString("0.00", CultureInfo.InvariantCulture), (p.Bytes / 1024).ToString(),
                p.Title, p.Desc, string.Join(" / ", p.H1), p.Canonical, p.NoIndex ? "○" : "", p.From.Count.ToString() }.Select(Csv))).Append("\r\n");
            return sb.ToString();
        }
        public static string Sitemap(IEnumerable<Page> pages, DateTime now) {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
            // Same filter as Dup, ordered by depth then URL.
            foreach (var p in pages.Where(p => p.Internal && p.Status == 200 && p.IsHtml && !p.NoIndex && (p.Canonical.Length == 0 || p.Canonical == p.Url)).OrderBy(p => p.Depth).ThenBy(p => p.Url, StringComparer.Ordinal))
                sb.Append("  <url><loc>").Append(WebUtility.HtmlEncode(p.Url)).Append("</loc><lastmod>").Append(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("</lastmod></url>\n");
            return sb.Append("</urlset>\n").ToString();
        }

        // 前回より増えた／減った（キー = 問題の名前 + URL）
        public static int[] Diff(IEnumerable<Issue> before, IEnumerable<Issue> now) {
            // The key ignores Level and Detail, so a changed count on the same problem is not a
            // change. A status change, e.g. 404 to 500, alters Kind and counts as one added and
            // one removed.
            var a = new HashSet<string>(before.Select(i => i.Kind + "\t" + i.Url));
            var b = new HashSet<string>(now.Select(i => i.Kind + "\t" + i.Url));
            // Index 0 is issues new in now; index 1 is issues gone since before.
            return new[] { b.Count(x => !a.Contains(x)), a.Count(x => !b.Contains(x)) };
        }

        // 保存先のフォルダに出す名前（サイトのホスト）
        public static string FileStem(string start) {
            Uri u;
            // Colons are replaced so the result can be used as a file or folder name; an
            // unparsable start gives "site".
            return (Uri.TryCreate(start, UriKind.Absolute, out u) ? Bare(u.Host) : "site").Replace(':', '_');
        }
    }
}
