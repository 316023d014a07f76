/*
 * Holds crawl results and crawl rules: Page keeps one URL's fetch result, head data, links and
 * referring pages, Issue is a graded finding, Robots turns robots.txt text into path rules and a
 * delay, CrawlOptions sets limits, and Conf reads and writes key=value settings text. Robots.Parse
 * builds a Robots once, and Allowed is then asked for each path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LormeRa
{
    /// <summary>
    /// 読んだ 結果。
    /// </summary>
    public class Page
    {
        public string Url, Type = "", Title = "", Desc = "", Canonical = "", Lang = "";
        public int Status, Depth;
        public long Bytes;
        public int Ms;
        public string Error = "", Location = "";
        public bool NoIndex, NoFollow, Internal = true;
        public List<string> H1 = new List<string>();
        public List<Link> Links = new List<Link>();
        public List<string> From = new List<string>();
        public int MixedCount;
        public volatile bool Ready;            // 読み終わって 数えて いい か（worker が 立てる）
        /// <summary>
        /// Substring test on Content-Type, so text/html; charset=utf-8 and application/xhtml+xml
        /// both count, and an empty Type never does.
        /// </summary>
        public bool IsHtml { get { return Type.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0; } }
        readonly object fromGate = new object();
        public void LateFrom(string f)
        {
            // Adds a referrer only once and keeps at most 50; the list is replaced by a grown
            // copy, so code already holding the old list never sees it change.
            lock (fromGate) { if (!From.Contains(f) && From.Count < 50) From = new List<string>(From) { f }; }
        }
    }

    public class Link
    {
        public string Url, Text;
        public bool NoFollow, IsImage;
        public string Alt;
    }

    public class Issue
    {
        public int Level;                      // 3 / 2 / 1
        public string Kind, Url, Detail, Fix;
        public string LevelText
        {
            get
            {
                if (Level >= 3) return "急いで";
                if (Level == 2) return "直したい";
                // Everything below 2, including 0 and negatives, gets this lowest label.
                return "気になれば";
            }
        }
    }

    /// <summary>robots.txt を 読む。名指し が なければ * を 使う。</summary>
    public class Robots
    {
        public readonly List<KeyValuePair<bool, string>> Rules = new List<KeyValuePair<bool, string>>(); // true=許可
        public readonly List<string> Sitemaps = new List<string>();
        public double Delay;

        public static Robots Parse(string text, string agent)
        {
            var mine = new Robots();   // 名指し
            var all = new Robots();    // *
            // True while consecutive User-agent lines are read, so those lines share one group;
            // the next User-agent line after a rule line starts a new group list.
            bool inAgentLines = false;
            var groups = new List<Robots>();
            bool foundMine = false;
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw;
                int c = line.IndexOf('#');
                if (c >= 0) line = line.Substring(0, c);
                line = line.Trim();
                int i = line.IndexOf(':');
                if (i <= 0) continue;
                var k = line.Substring(0, i).Trim().ToLowerInvariant();
                var v = line.Substring(i + 1).Trim();
                if (k == "sitemap") { mine.Sitemaps.Add(v); all.Sitemaps.Add(v); continue; }
                if (k == "user-agent")
                {
                    if (!inAgentLines) groups.Clear();
                    var ua = v.ToLowerInvariant();
                    // An agent line names this crawler when the crawler's lowercase agent string
                    // contains it.
                    if (ua == "*") groups.Add(all);
                    else if (agent.ToLowerInvariant().Contains(ua) && ua.Length > 0) { groups.Add(mine); foundMine = true; }
                    inAgentLines = true;
                    continue;
                }
                inAgentLines = false;
                foreach (var g in groups)
                {
                    // Empty Disallow or Allow values add no rule, so a bare Disallow: allows
                    // everything.
                    if (k == "disallow" && v.Length > 0) g.Rules.Add(new KeyValuePair<bool, string>(false, v));
                    else if (k == "allow" && v.Length > 0) g.Rules.Add(new KeyValuePair<bool, string>(true, v));
                    else if (k == "crawl-delay" && double.TryParse(v, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var dd)) g.Delay = dd;
                }
            }
            var use = foundMine ? mine : all;
            // A named group without its own Crawl-delay takes the * delay, but none of the *
            // rules.
            if (foundMine && use.Delay == 0) use.Delay = all.Delay;
            return use;
        }

        /// <summary>* か 名指し の だめ と、許可 の のぞき を あわせて よむ。長い よせ が かち。</summary>
        public bool Allowed(string pathAndQuery)
        {
            // With no match ok stays true; the longest match wins, and at equal length allow wins.
            // Example: Disallow /a and Allow /a/b on /a/b/c match with lengths 2 and 4, so the
            // path is allowed.
            int best = -1; bool ok = true;
            foreach (var r in Rules)
            {
                if (!Match(r.Value, pathAndQuery)) continue;
                int len = r.Value.Length;
                if (len > best || (len == best && r.Key)) { best = len; ok = r.Key; }
            }
            return ok;
        }

        /// <summary>* と $ だけ を よむ。</summary>
        static bool Match(string pat, string path)
        {
            bool anchor = pat.EndsWith("$");
            if (anchor) pat = pat.Substring(0, pat.Length - 1);
            var re = "^" + string.Join(".*", pat.Split('*')
                .Select(s => Regex.Escape(s))) + (anchor ? "$" : "");
            return Regex.IsMatch(path, re);
        }
    }

    public class CrawlOptions
    {
        public int MaxPages = 5000;
        public int Workers = 2;
        /// <summary>
        /// Seconds; Crawler raises it to the robots.txt Crawl-delay, capped at 10.
        /// </summary>
        public double Delay = 0.5;      // うち だけ
        public bool External = true;
        public bool Images = true;
        public int Timeout = 15000;

    }

    /// <summary>
    /// 設定 の 読み書き。
    /// </summary>
    internal static class Conf
    {
        public static Dictionary<string, string> Parse(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (var line in (text ?? "").Split('\n'))
            {
                var t = line.Trim();
                int i = t.IndexOf('=');
                // Only the text before the first = is the key, so values may contain =; lines
                // without = or starting with it are dropped, later duplicates overwrite earlier
                // ones, and Trim removes the \r of CRLF text.
                if (i > 0) d[t.Substring(0, i)] = t.Substring(i + 1);
            }
            return d;
        }
        public static string Format(Dictionary<string, string> d)
        {
            return string.Join("\r\n", d.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value)) + "\r\n";
        }
    }
}
