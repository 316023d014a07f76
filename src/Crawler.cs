/*
 * Crawls a site on background threads: Run reads robots.txt, seeds the queue and starts workers;
 * each worker dequeues a Page, fetches it through One and Fetch, and enqueues any redirect target
 * or links found. Pages, the queue, busy and nextAt are shared under gate. A worker stops only
 * when the queue is empty and no page is in progress, since a page in progress may still add
 * links. PageDone fires on worker threads, and Finished fires on the run thread once all workers
 * end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LormeRa
{
    /// <summary>
    /// サイト を 順に 読む 子。
    /// </summary>
    public class Crawler
    {
        /// <summary>
        /// Keyed by the exact URL string; it also holds queued and in-progress pages, so each URL
        /// is queued only once.
        /// </summary>
        public readonly Dictionary<string, Page> Pages = new Dictionary<string, Page>();
        public Robots Robots = new Robots();
        readonly Queue<Page> queue = new Queue<Page>();
        readonly object gate = new object();
        DateTime nextAt = DateTime.MinValue;
        public string Start;
        public volatile bool Stopping;
        public int Done, Skipped;
        int busy;
        CrawlOptions o;
        public event Action<Page> PageDone;   // 1 ページ 終わる たび
        public event Action Finished;

        static Crawler()
        {
            // TLS 1.2 と 1.3 を 使う。
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // Per-host limit, so several workers can reach one host at once.
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        public void Run(string start, CrawlOptions opt)
        {
            // o must be set before the thread starts, since Fetch reads its Timeout; the caller's
            // options object is changed below.
            Start = start; o = opt;
            var th = new Thread(() =>
            {
                // 先に robots.txt
                try
                {
                    var u = new Uri(start);
                    int rc; string rb;
                    // With no Page, Fetch still reads the body because the URL ends in robots.txt;
                    // any failure or non-200 status keeps the empty Robots, which allows every
                    // path.
                    Fetch(u.GetLeftPart(UriPartial.Authority) + "/robots.txt", true, out rc, out rb, null);
                    if (rc == 200) Robots = LormeRa.Robots.Parse(rb, Logic.AGENT);
                }
                catch { }
                // The delay only grows: a Crawl-delay of 30 gives 10, while 0.2 leaves a 0.5
                // setting as it is.
                if (Robots.Delay > o.Delay) o.Delay = Math.Min(Robots.Delay, 10);
                Enqueue(start, 0, null);

                var workers = new List<Thread>();
                for (int i = 0; i < Math.Max(1, o.Workers); i++)
                {
                    var w = new Thread(Work);
                    w.IsBackground = true; w.Start();
                    workers.Add(w);
                }
                workers.ForEach(w => w.Join());
                if (Finished != null) Finished();
            });
            th.IsBackground = true;
            th.Start();
        }

        void Enqueue(string url, int depth, string from)
        {
            lock (gate)
            {
                Page p;
                if (Pages.TryGetValue(url, out p))
                {
                    // 待ち行列に いる あいだ なら 親 を 足す
                    if (from != null && !p.Ready && !p.From.Contains(from) && p.From.Count < 50) p.From.Add(from);
                    else if (from != null && p.Ready) p.LateFrom(from);
                    return;
                }
                var inside = Logic.SameSite(Start, url);
                // Outside URLs are dropped without counting as Skipped when External is off;
                // MaxPages counts every kept page, outside ones included, and each refused attempt
                // adds to Skipped, even for a repeated URL.
                if (!inside && !o.External) return;
                if (Pages.Count >= o.MaxPages) { Skipped++; return; }
                p = new Page { Url = url, Depth = depth, Internal = inside };
                if (from != null) p.From.Add(from);
                Pages[url] = p;
                queue.Enqueue(p);
            }
        }

        public List<Page> Snapshot() { lock (gate) return Pages.Values.ToList(); }
        public int Queued { get { lock (gate) return queue.Count; } }

        void Work()
        {
            while (!Stopping)
            {
                Page p = null;
                lock (gate)
                {
                    // busy rises in the same lock as the dequeue, so no worker sees an empty queue
                    // and zero busy while this page may still add links.
                    if (queue.Count > 0) { p = queue.Dequeue(); busy++; }
                    else if (busy == 0) break;          // もう 仕事 が ない
                }
                if (p == null) { Thread.Sleep(50); continue; }
                // An exception from One becomes the page's Error; Ready is set only after One
                // returns.
                try { One(p); } catch (Exception e) { p.Error = e.Message; }
                p.Ready = true;
                lock (gate) { busy--; Done++; }
                if (PageDone != null) PageDone(p);
            }
        }

        // 礼儀 の 間隔。内 だけ 待つ。
        void Wait(bool inside)
        {
            if (!inside) return;
            // One worker claims each slot: whoever finds now past nextAt moves it on by Delay and
            // goes, and the others sleep until nextAt and retry. With Delay 0.5 and two workers
            // arriving together, one fetches at once and the other about 500 ms later.
            while (!Stopping)
            {
                DateTime target;
                lock (gate)
                {
                    var now = DateTime.Now;
                    if (now >= nextAt) { nextAt = now.AddSeconds(o.Delay); return; }
                    target = nextAt;
                }
                int ms = (int)(target - DateTime.Now).TotalMilliseconds;
                Thread.Sleep(Math.Max(10, ms));
            }
        }

        void One(Page p)
        {
            var u = new Uri(p.Url);
            // ★ robots.txt が だめと 書いて いる ところ は 見ない
            if (p.Internal && !Robots.Allowed(u.PathAndQuery))
            {
                // Status -1 marks a robots refusal, distinct from 0, which Fetch leaves when no
                // response came.
                p.Status = -1; p.Error = "robots.txt で止められているので見ません";
                return;
            }
            // うち は GET、そと は HEAD で まず 取る
            bool inside = p.Internal;
            Wait(inside);
            var sw = Stopwatch.StartNew();
            int sc; string body;
            // Internal pages are fetched with GET and outside ones with HEAD, because only
            // internal HTML bodies are parsed.
            Fetch(p.Url, inside, out sc, out body, p);
            p.Ms = (int)sw.ElapsedMilliseconds;
            p.Status = sc;
            // HEAD を 受け付けない の は GET も 見る
            if (sc == 405 || sc == 501 || (sc == 403 && !inside))
            {
                // Retried as GET after 405 or 501, or after a 403 from an outside host; the retry
                // overwrites Ms and Status.
                Wait(inside);
                sw.Restart();
                Fetch(p.Url, true, out sc, out body, p);
                p.Ms = (int)sw.ElapsedMilliseconds;
                p.Status = sc;
            }
            // A redirect enqueues its target at the same depth with this page as parent; this page
            // keeps its 3xx status and is not parsed.
            if (sc >= 300 && sc < 400 && p.Location.Length > 0) { Enqueue(p.Location, p.Depth, p.Url); return; }
            if (sc == 200 && p.Internal && p.IsHtml && body != null)
            {
                Logic.Read(p, body);
                // Links are followed only when the page is not NoFollow, image links only when
                // Images is on, and each one level deeper.
                if (!p.NoFollow)
                    foreach (var l in p.Links)
                        if (!l.IsImage || o.Images)
                            Enqueue(l.Url, p.Depth + 1, p.Url);
            }
        }

        /// <summary>1 回 取る。</summary>
        public string Fetch(string url, bool get, out int status, out string body, Page p = null)
        {
            body = null; status = 0;
            HttpWebResponse res = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = get ? "GET" : "HEAD";
                // No auto-redirect, so One sees the 3xx status and Location.
                req.AllowAutoRedirect = false;
                req.UserAgent = Logic.AGENT;
                req.Timeout = req.ReadWriteTimeout = o != null ? o.Timeout : 15000;
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                req.Accept = "text/html,application/xhtml+xml,*/*;q=0.8";
                req.Headers["Accept-Language"] = "ja,en;q=0.8";
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex)
                {
                    // An HTTP error response such as 404 arrives as a WebException; it is used
                    // like any other response so its status is kept.
                    res = ex.Response as HttpWebResponse;
                    if (res == null) { if (p != null) p.Error = Why(ex); return null; }  // ドメイン ない・時間切れ などは 落第
                }
                status = (int)res.StatusCode;
                if (p != null)
                {
                    p.Type = res.ContentType ?? "";
                    var loc = res.Headers["Location"];
                    if (!string.IsNullOrEmpty(loc)) p.Location = Logic.Abs(url, loc) ?? loc;
                    p.Bytes = res.ContentLength > 0 ? res.ContentLength : 0;     // Content-Length が なければ あとで 足す
                }
                // The body is read only for GET, and then only for HTML pages, page-less calls or
                // robots.txt.
                if (get && (p == null || p.IsHtml || url.EndsWith("robots.txt")))
                {
                    using (var st = res.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        var buf = new byte[16384];
                        int n;
                        // Reading stops once 5 MiB is collected; the check comes before each
                        // write, so the body can pass that by less than one 16 KiB chunk.
                        while ((n = st.Read(buf, 0, buf.Length)) > 0 && ms.Length < 5 * 1024 * 1024)
                            ms.Write(buf, 0, n);
                        var b = ms.ToArray();
                        if (p != null && p.Bytes == 0) p.Bytes = b.Length;
                        body = Decode(b, res.ContentType);
                    }
                }
                return body;
            }
            catch (Exception e) { if (p != null) p.Error = e.Message; return null; }
            finally { if (res != null) res.Close(); }
        }

        static string Why(WebException ex)
        {
            // Trust and secure-channel failures share one certificate message; other cases use the
            // exception text.
            switch (ex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "名前が引けません（ドメインがない・打ち間違い）";
                case WebExceptionStatus.Timeout: return "時間切れ（相手が返事をしません）";
                case WebExceptionStatus.ConnectFailure: return "つながりません";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "https の証明書に問題があります";
                default: return ex.Message;
            }
        }

        /// <summary>文字コード。まず ヘッダ、ない なら HTML の charset を 当たる。</summary>
        public static string Decode(byte[] b, string contentType)
        {
            string cs = null;
            // A header charset wins, and the first 2048 bytes are searched only when the header
            // names none. Example: charset=Shift-JIS is lowercased to shift-jis and mapped to
            // shift_jis below.
            var m = Regex.Match(contentType ?? "", @"charset=([\w-]+)", RegexOptions.IgnoreCase);
            if (m.Success) cs = m.Groups[1].Value;
            if (cs == null)
            {
                // HTML の 頭 に ある charset を 見る。
                var head = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 2048));
                // The optional quote covers meta forms like charset="utf-8".
                var m2 = Regex.Match(head, @"charset=[""']?([\w-]+)", RegexOptions.IgnoreCase);
                if (m2.Success) cs = m2.Groups[1].Value;
            }
            try
            {
                if (cs != null)
                {
                    // x-sjis は .NET では 通じない。shift_jis に 直す。
                    var ll = cs.ToLowerInvariant();
                    if (ll == "x-sjis" || ll == "sjis" || ll == "shift-jis") cs = "shift_jis";
                    return Encoding.GetEncoding(cs).GetString(b);
                }
            }
            catch { }
            // An unknown name throws in GetEncoding and ends here too, so any text without a
            // usable charset decodes as UTF-8.
            return Encoding.UTF8.GetString(b);
        }
    }
}
