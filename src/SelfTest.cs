/*
 * Runs the crawler's self-test in two stages and reports each check as OK or NG. CheckRules feeds
 * fixed inputs to Logic and Robots (URL handling, robots.txt, HTML reading, issue finding, CSV,
 * sitemap and diff) and passes each result to the caller's ok callback. Run uses that callback to
 * count checks and failures, then starts a loopback HTTP server from Serve and crawls it three
 * times: a full crawl, one with a page cap, and one stopped early. It also probes a closed port
 * and writes one CSV. The exit code is 0 only if no check failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LormeRa {
    // 決まりの点検と疑似サーバの巡回
    internal static class SelfTest {
        /// <summary>
        /// Always returns 0; pass or fail goes only through ok, which takes the result and a label.
        /// </summary>
        public static int CheckRules(Action<bool, string> ok) {
            // The relative ../ is resolved against the page URL, and the #top fragment is dropped
            // from the result.
            ok(Logic.Abs("https://a.jp/x/y.html", "../z.html#top") == "https://a.jp/z.html", "相対 ../ と # を外す");
            ok(Logic.Abs("https://a.jp/x/", "mailto:a@b") == null && Logic.Abs("https://a.jp/", "javascript:void(0)") == null && Logic.Abs("https://a.jp/", "#top") == null, "mailto・js・# は外す");
            ok(Logic.Abs("https://a.jp/", "//cdn.b.jp/i.png") == "https://cdn.b.jp/i.png", "// で始まる");
            ok(Logic.Abs("https://a.jp/", "a&amp;b.html?q=1&amp;r=2") == "https://a.jp/a&b.html?q=1&r=2", "&amp; を戻す");
            ok(Logic.Norm("HTTPS://A.JP:443") == "https://a.jp/", "Norm 大文字・既定のポート・最後の /");
            // Expects www and the bare host to count as one site, but any other subdomain as a
            // different one.
            ok(Logic.SameSite("https://www.a.jp/", "http://a.jp/x") && !Logic.SameSite("https://a.jp/", "https://b.a.jp/"), "同じサイト（www は同じ、サブドメインは別）");
            ok(Logic.StartUrl("a.jp") == "https://a.jp/" && Logic.StartUrl("http://A.jp/top") == "http://a.jp/top" && Logic.StartUrl("abc") == null && Logic.StartUrl("") == null, "始めの URL");

            // robots.txt
            var r = Robots.Parse("User-agent: Googlebot\nDisallow: /\n\nUser-agent: *\nDisallow: /admin/\nAllow: /admin/open\nDisallow: /*.pdf$\nCrawl-delay: 2\nSitemap: https://a.jp/sitemap.xml\n", Logic.AGENT);
            ok(r.Allowed("/") && !r.Allowed("/admin/x") && r.Allowed("/admin/open/1") && !r.Allowed("/f/a.pdf") && r.Allowed("/f/a.pdf?x"), "robots * の決まり");
            ok(r.Delay == 2 && r.Sitemaps.Count == 1, "robots 間隔・sitemap");
            // The group named for the agent must win over *, even though * comes first and
            // disallows everything.
            var r2 = Robots.Parse("User-agent: *\nDisallow: /\nUser-agent: LormeRa\nAllow: /\n", Logic.AGENT);
            ok(r2.Allowed("/x"), "robots 名前つきが優先");
            // Two User-agent lines in a row share one group, and Disallow /p matches /p1 as a
            // prefix.
            var r3 = Robots.Parse("User-agent: a\nUser-agent: *\nDisallow: /p\n", Logic.AGENT);
            ok(!r3.Allowed("/p1"), "robots 2行の UA");
            ok(Robots.Parse("", Logic.AGENT).Allowed("/any"), "robots なし");

            // 読むページの部品
            var p = new Page { Url = "https://a.jp/dir/", Type = "text/html", Status = 200 };
            // The markup hides links inside a comment and a script, repeats p1.html, and gives one
            // image an alt, one no alt and one an empty alt.
            Logic.Read(p, "<html lang=ja><head><title> ねこ &amp; いぬ </title><meta name=\"description\" content=\"説明\n です\"><meta name=robots content=\"NOINDEX, follow\"><link rel=\"canonical\" href=\"/dir/\"></head><body><!-- <a href=\"/hidden\">x</a> --><h1>大<b>見出し</b></h1><a href=\"p1.html\">一</a><a href='/p2' rel='nofollow'>二</a><a href=\"p1.html\">重複</a><a href=\"https://b.jp/\"><img src=\"/l.png\" alt=\"ロゴ\"></a><img src=\"x.jpg\"><img src=\"http://c.jp/y.png\" alt=\"\"><script>var a='<a href=\"/js\">';</script></body></html>");
            ok(p.Title == "ねこ & いぬ" && p.Desc == "説明 です" && p.NoIndex && !p.NoFollow && p.Lang == "ja", "title・説明・noindex・lang");
            ok(p.H1.Count == 1 && p.H1[0] == "大 見出し", "h1 " + string.Join("|", p.H1));
            ok(p.Canonical == "https://a.jp/dir/", "canonical");
            var ls = p.Links.Where(l => !l.IsImage).ToList();
            // Three plain links are expected, so the repeated p1.html must be merged. The
            // image-only link takes its text from the img alt.
            ok(ls.Count == 3 && ls[0].Url == "https://a.jp/dir/p1.html" && ls[1].NoFollow && ls[2].Text == "（画像）ロゴ",
                "リンク " + string.Join(" ", ls.Select(l => l.Url)));
            var imgs = p.Links.Where(l => l.IsImage).ToList();
            // A missing alt must read as null and an empty alt as "", so the two cases stay
            // distinct.
            ok(imgs.Count == 3 && imgs[1].Alt == null && imgs[2].Alt == "", "画像と alt");
            ok(p.MixedCount == 1, "http の部品");
            ok(!p.Links.Any(l => l.Url.EndsWith("/hidden") || l.Url.EndsWith("/js")), "コメントとスクリプトの中は見ない");

            // base タグ
            var b = new Page { Url = "https://a.jp/x/y", Type = "text/html" };
            // The base href, not the page URL, must be used to resolve the relative z.
            Logic.Read(b, "<base href=\"https://a.jp/b/\"><a href=\"z\">z</a>");
            ok(b.Links[0].Url == "https://a.jp/b/z", "base タグ");

            // 問題探し
            Func<string, string, string, Page> P = (u, t, d) => new Page { Url = u, Status = 200, Type = "text/html; charset=utf-8", Title = t, Desc = d, H1 = { "h" }, Lang = "ja" };
            var pages = new List<Page> {
                P("https://a.jp/", "トップ", "説明"), P("https://a.jp/a", "同じ", "x"), P("https://a.jp/b", "同じ", "y"),
                P("https://a.jp/c", "", ""), new Page { Url = "https://a.jp/gone", Status = 404, Type = "text/html", From = { "https://a.jp/" } },
                new Page { Url = "https://b.jp/", Status = 0, Error = "名前が引けません", Internal = false },
                new Page { Url = "https://a.jp/old", Status = 301, Location = "https://a.jp/new" },
                new Page { Url = "https://a.jp/big.jpg", Status = 200, Type = "image/jpeg", Bytes = 900 * 1024 },
            };
            // /c loses its h1, /a takes 3500 ms against the 2000 ms limit passed to Check, and /b
            // sits at depth 6.
            pages[3].H1.Clear(); pages[1].Ms = 3500; pages[2].Depth = 6;
            var iss = Logic.Check(pages, 2000);
            Func<string, int> C = k => iss.Count(i => i.Kind.StartsWith(k));
            ok(C("リンク切れ 404") == 1 && C("つながらない") == 1 && C("転送") == 1 && C("重い画像") == 1 && C("遅いページ") == 1, "リンク切れ・転送・重い・遅い");
            // /a and /b share one title, and each is expected to be reported, giving 2.
            ok(C("タイトルがない") == 1 && C("説明文がない") == 1 && C("見出し(h1)がない") == 1 && C("タイトルが同じ") == 2 && C("トップから遠い") == 1, "タイトル・説明・h1・重複・深さ");
            // Issues are expected sorted most urgent first, level 3 down to level 1.
            ok(iss[0].Level == 3 && iss.Last().Level == 1, "急ぎの順");
            ok(iss.First(i => i.Kind.StartsWith("リンク切れ")).Detail.Contains("1か所から"), "リンク元を書く");
            // A 40-character title and a 140-character description are both expected to exceed the
            // length limits.
            var longPage = P("https://a.jp/l", new string('あ', 40), new string('い', 140));
            var il = Logic.Check(new List<Page> { longPage }, 2000);
            ok(il.Any(i => i.Kind == "タイトルが長い") && il.Any(i => i.Kind == "説明文が長い"), "長い");

            // CSV
            ok(Logic.Csv("a,b") == "\"a,b\"" && Logic.Csv("x\"y") == "\"x\"\"y\"" && Logic.Csv("ok") == "ok", "CSV");
            var csv = Logic.IssuesCsv(iss);
            // Expects count + 2 pieces after splitting on '\n': the header, one row per issue, and
            // one more after the last newline.
            ok(csv.StartsWith("\uFEFF急ぎ,") && csv.Split('\n').Length == iss.Count + 2, "問題の CSV");
            ok(Logic.PagesCsv(pages).Split('\n').Length == pages.Count + 2, "ページの CSV");
            // sitemap.xml
            pages.Add(new Page { Url = "https://a.jp/ni", Status = 200, Type = "text/html", NoIndex = true });
            // The date is fixed so that lastmod can be matched exactly. Noindex pages, the 404
            // page and the image must all stay out.
            var sm = Logic.Sitemap(pages, new DateTime(2026, 10, 27));
            ok(sm.Contains("<loc>https://a.jp/</loc><lastmod>2026-10-27</lastmod>") && !sm.Contains("/ni") && !sm.Contains("/gone") && !sm.Contains("big.jpg"), "sitemap.xml");
            // 前回との違い
            var after = iss.Take(3).ToList(); var before = iss.Skip(1).Take(3).ToList();
            // The two windows overlap on iss[1] and iss[2]. That leaves iss[0] only in after and
            // iss[3] only in before, so both counts are expected to be 1.
            var d = Logic.Diff(after, before);
            ok(d[0] == 1 && d[1] == 1, "前回との違い");
            // Scheme, www and path are dropped from the stem.
            ok(Logic.FileStem("https://www.a.jp/x") == "a.jp", "ファイル名");
            return 0;
        }

        public static int Run(string dir) {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // n counts every check and ng the failures; both feed the summary line and the exit
            // code.
            int ng = 0, n = 0; Action<bool, string> ok = (pass, w) => { n++; Console.WriteLine((pass ? "OK " : "NG ") + w); if (!pass) ng++; };
            CheckRules(ok);

            // 疑似サーバ1つ。robots.txt・リンク切れ・転送・文字コード・画像
            var hits = new List<string>();
            // Serve records each request as "method path" in hits, so the checks below can prove
            // what was or wasn't fetched.
            TcpListener srv; string root = Serve(hits, out srv);
            var c = new Crawler();
            var done = new ManualResetEvent(false); c.Finished += () => done.Set();
            var st = System.Diagnostics.Stopwatch.StartNew();
            c.Run(root + "/", new CrawlOptions { Delay = 0.02, External = false });
            // WaitOne is evaluated before the label is built, so the time shown includes the wait.
            ok(done.WaitOne(20000), "巡回が終わる（" + st.ElapsedMilliseconds + "ms）");
            var pages = c.Snapshot();
            Func<string, Page> Get = p => pages.FirstOrDefault(x => x.Url == root + p);
            ok(pages.All(p => p.Ready), "全部見終わっている");
            ok(Get("/") != null && Get("/").Status == 200 && Get("/").Title == "トップ", "トップ");
            // /gone is linked from both / and /a, so it is expected to have two referrers.
            ok(Get("/gone") != null && Get("/gone").Status == 404 && Get("/gone").From.Count == 2, "リンク切れ 404・リンク元2つ " + (Get("/gone")?.From.Count));
            ok(Get("/old") != null && Get("/old").Status == 301 && Get("/new") != null && Get("/new").Status == 200, "転送を追う");
            // Status -1 marks a page blocked by robots.txt. hits must hold no GET for it, so the
            // server never saw the request.
            ok(Get("/secret/x") != null && Get("/secret/x").Status == -1 && !hits.Contains("GET /secret/x"), "robots.txt を守る");
            ok(Get("/sj") != null && Get("/sj").Title == "シフトJISのページ", "Shift_JIS を読む: " + (Get("/sj") == null ? "" : Get("/sj").Title));
            ok(Get("/i.png") != null && Get("/i.png").Status == 200, "画像も確かめる");
            // /a links back to /, yet / must be fetched by GET only once.
            ok(hits.Count(h => h == "GET /") == 1, "同じページは1回だけ");
            var iss = Logic.Check(pages, 2000);
            ok(iss.Any(i => i.Kind == "リンク切れ 404") && iss.Count(i => i.Kind == "タイトルが同じ") == 2 && iss.Any(i => i.Kind.StartsWith("転送")) && iss.Any(i => i.Kind.StartsWith("画像の説明")), "問題が出る " + iss.Count);
            // 上限
            var c2 = new Crawler();
            var d2 = new ManualResetEvent(false); c2.Finished += () => d2.Set();
            c2.Run(root + "/", new CrawlOptions { Delay = 0.02, MaxPages = 3, External = false });
            d2.WaitOne(20000);
            // With MaxPages 3, exactly three pages are kept and the pages left over are counted in
            // Skipped.
            ok(c2.Snapshot().Count == 3 && c2.Skipped > 0, "上限で止まる");
            // 止める（間隔を長くしてから止め、手応えを待つ）
            var c3 = new Crawler();
            var d3 = new ManualResetEvent(false); c3.Finished += () => d3.Set();
            c3.Run(root + "/", new CrawlOptions { Delay = 2, External = false });
            // A 2 s delay keeps this crawl running long enough that setting Stopping catches it
            // partway through.
            Thread.Sleep(300); c3.Stopping = true;
            ok(d3.WaitOne(8000), "止めるとすぐ終わる");
            // つながらない
            var bad = new Page { Url = "http://127.0.0.1:1/" };
            // Port 1 on loopback is expected to refuse the connection. Fetch then reports status 0
            // with error text.
            new Crawler().Fetch(bad.Url, false, out bad.Status, out _, bad);
            ok(bad.Status == 0 && bad.Error.Length > 0, "つながらない: " + bad.Error);
            srv.Stop();
            // 書くのは一つだけ
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "site-crawl-test.csv");
            File.WriteAllText(path, Logic.IssuesCsv(iss), new UTF8Encoding(false));
            ok(File.ReadAllText(path).Contains("リンク切れ 404"), "CSV を書く");
            Console.WriteLine((ng == 0 ? "OK " : "NG ") + n + " 件中 失敗 " + ng + "（" + sw.ElapsedMilliseconds + "ms）");
            return ng == 0 ? 0 : 1;
        }

        // 疑似サーバ
        public static string Serve(List<string> hits, out TcpListener srv) {
            // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
            srv = new TcpListener(IPAddress.Loopback, 0); srv.Start();
            int port = ((IPEndPoint)srv.LocalEndpoint).Port;
            var sv = srv;
            var enc = Encoding.GetEncoding("shift_jis");
            // Each entry holds a status, a second field and a UTF-8 body. The second field is the
            // Location for a 301 and the Content-Type otherwise.
            var site = new Dictionary<string, Tuple<int, string, byte[]>> {
                ["/robots.txt"] = R(200, "text/plain", "User-agent: *\nDisallow: /secret/\n"),
                ["/"] = R(200, "text/html; charset=utf-8", "<html lang=ja><head><title>トップ</title><meta name=description content=説明></head><body><h1>ネコ</h1><a href=/a>A</a><a href=/b>B</a><a href=/old>旧</a><a href=/gone>消えた</a><a href=/secret/x>秘密</a><a href=/sj>SJIS</a><img src=/i.png alt=i></body></html>"),
                ["/a"] = R(200, "text/html", "<title>同じ</title><h1>a</h1><a href=/>top</a><a href=/gone>x</a>"),
                ["/b"] = R(200, "text/html", "<title>同じ</title><h1>b</h1><img src=/i.png>"),
                ["/new"] = R(200, "text/html", "<html lang=ja><title>新しい</title><meta name=description content=新><h1>n</h1>"),
                ["/old"] = R(301, "/new", ""),
                ["/i.png"] = R(200, "image/png", "PNG"),
                ["/secret/x"] = R(200, "text/html", "<title>見られたら NG</title>"),
            };
            // The /sj body is encoded as Shift_JIS, not UTF-8, so the crawler has to honour the
            // meta charset to read the title.
            site["/sj"] = Tuple.Create(200, "text/html", enc.GetBytes("<html><head><meta charset=\"Shift_JIS\"><title>シフトJISのページ</title></head><h1>あ</h1></html>"));
            var th = new Thread(() => {
                try {
                    while (true) {
                        // Handles one request per connection and closes it, as the Connection:
                        // close header says.
                        using (var cl = sv.AcceptTcpClient()) using (var ns = cl.GetStream()) {
                            // leaveOpen true keeps the network stream open for writing the
                            // response after the reader is done.
                            var r = new StreamReader(ns, Encoding.ASCII, false, 1024, true);
                            string line = r.ReadLine() ?? "";
                            // Reads and discards header lines up to the blank line that ends the
                            // request head.
                            while (!string.IsNullOrEmpty(r.ReadLine())) { }
                            var parts = line.Split(' '); string m = parts[0], u = parts.Length > 1 ? parts[1] : "/";
                            // Locked on the list because this thread writes to it while other
                            // threads use the same list.
                            lock (hits) hits.Add(m + " " + u);
                            Tuple<int, string, byte[]> b;
                            // Any path not in the table gets a 404 page.
                            if (!site.TryGetValue(u, out b)) b = R(404, "text/html", "<title>404</title>");
                            var head = "HTTP/1.1 " + b.Item1 + " X\r\n" + (b.Item1 == 301 ? "Location: " + b.Item2 : "Content-Type: " + b.Item2) + "\r\nContent-Length: " + b.Item3.Length + "\r\nConnection: close\r\n\r\n";
                            var hb = Encoding.ASCII.GetBytes(head); ns.Write(hb, 0, hb.Length);
                            // A HEAD response still carries the body's Content-Length but sends no
                            // body.
                            if (m != "HEAD") ns.Write(b.Item3, 0, b.Item3.Length);
                        }
                    }
                } catch (Exception) { }
            }) { IsBackground = true };
            th.Start();
            return "http://127.0.0.1:" + port;
        }
        private static Tuple<int, string, byte[]> R(int st, string type, string body) { return Tuple.Create(st, type, Encoding.UTF8.GetBytes(body)); }
    }
}
