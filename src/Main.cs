/*
 * Runs the site check window: it loads saved settings into the controls and starts a Crawler with
 * options built from them. Page rows arrive from worker threads and are moved onto the window
 * thread as they come. When the crawl ends, it checks only the finished pages, compares the issues
 * with the previous crawl of the same site in this window, and saves CSV and sitemap files.
 * Settings are written before every crawl, so a new window starts with the values used last. The
 * fields conf, last and c are shared between the constructor, Go and Finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LormeRa
{
    /// <summary>
    /// 画面。アドレス と 設定 を 受けて 巡回 し、ページ と 問題 を 並べる。
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// Tests set and read these controls directly.
        /// </summary>
        internal readonly TextBox address = new TextBox { Width = 360 };
        internal readonly Button start = new Button { Text = "巡回する", AutoSize = true };
        internal readonly Button stop = new Button { Text = "止める", AutoSize = true, Enabled = false };
        /// <summary>
        /// Ranges and steps for these are set in the constructor through Num.
        /// </summary>
        internal readonly NumericUpDown maxPages, workers, delay, timeout;
        internal readonly CheckBox external = new CheckBox { Text = "よそのリンクも確かめる", AutoSize = true };
        internal readonly CheckBox images = new CheckBox { Text = "画像も確かめる", AutoSize = true };
        internal readonly ListView pages = List("URL", "状態", "種類", "深さ", "秒", "タイトル");
        internal readonly ListView issues = List("急ぎ", "問題", "URL", "くわしく", "直し方");
        internal readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
        /// <summary>
        /// When not null, results are saved under this folder instead of the folder setting.
        /// </summary>
        readonly string demo;
        readonly string confPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LormeRa", "settings.txt");
        /// <summary>
        /// Read once in the constructor and rewritten by Go before each crawl.
        /// </summary>
        readonly Dictionary<string, string> conf;
        // 前回 の 問題（FileStem ごと、窓 を 開いて いる あいだ だけ）
        readonly Dictionary<string, List<Issue>> last = new Dictionary<string, List<Issue>>();
        /// <summary>
        /// Null until the first Go, and replaced on every Go; stop stays disabled until it is set.
        /// </summary>
        Crawler c;

        public Main(string demo, string preset)
        {
            this.demo = demo;
            Text = "LormeRa サイトの点検";
            ClientSize = new Size(1000, 640);
            // 設定。ファイル や キー が なければ CrawlOptions の 既定
            conf = Conf.Parse(File.Exists(confPath) ? File.ReadAllText(confPath) : null);
            // Default save folder, used only when the settings have no folder key.
            if (!conf.ContainsKey("folder")) conf["folder"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LormeRa");
            var d = new CrawlOptions();
            // A saved value out of range is clamped by Num; for example, a saved workers value of
            // 20 shows as 8.
            maxPages = Num(1, 100000, Get("maxpages", d.MaxPages), 1);
            workers = Num(1, 8, Get("workers", d.Workers), 1);
            // Step 0.1 makes Num show two decimal places.
            delay = Num(0, 10, Get("delay", (decimal)d.Delay), 0.1m);
            timeout = Num(1000, 120000, Get("timeout", d.Timeout), 1000);
            external.Checked = Get("external", d.External ? 1 : 0) != 0;
            images.Checked = Get("images", d.Images ? 1 : 0) != 0;
            // A preset address takes precedence over the saved url.
            address.Text = preset ?? (conf.TryGetValue("url", out var u) ? u : "");

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[] { Caption("アドレス"), address, start, stop,
                Caption("上限ページ数"), maxPages, Caption("同時に読む数"), workers, Caption("間隔(秒)"), delay,
                Caption("時間切れ(ミリ秒)"), timeout, external, images });
            // The flow break after stop puts the option controls on a second row.
            top.SetFlowBreak(stop, true);
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(pages);
            split.Panel2.Controls.Add(issues);
            var bar = new StatusStrip();
            bar.Items.Add(status);
            // The Fill split is added first, so the top panel and status strip take their edges
            // before it fills the rest.
            Controls.Add(split); Controls.Add(top); Controls.Add(bar);
            split.SplitterDistance = 260;
            AcceptButton = start;

            start.Click += (s, e) => Go();
            // This only sets a flag; the crawl ends when the crawler reports Finished.
            stop.Click += (s, e) => c.Stopping = true;
            // 巡回中 に 閉じる と 止める
            FormClosing += (s, e) => { if (c != null) c.Stopping = true; };
        }

        void Go()
        {
            // Null means the text could not be made into a start address; nothing is saved or
            // started.
            var url = Logic.StartUrl(address.Text);
            if (url == null) { status.Text = "このアドレスは使えません（例：example.jp）"; return; }
            var o = new CrawlOptions { MaxPages = (int)maxPages.Value, Workers = (int)workers.Value, Delay = (double)delay.Value,
                External = external.Checked, Images = images.Checked, Timeout = (int)timeout.Value };
            // 設定 を 書く。数 は invariant
            conf["url"] = url;
            // Invariant culture matches Get's parsing, so a delay of 0.5 is saved as "0.5" and not
            // "0,5".
            conf["maxpages"] = o.MaxPages.ToString(CultureInfo.InvariantCulture);
            conf["workers"] = o.Workers.ToString(CultureInfo.InvariantCulture);
            conf["delay"] = o.Delay.ToString(CultureInfo.InvariantCulture);
            conf["timeout"] = o.Timeout.ToString(CultureInfo.InvariantCulture);
            conf["external"] = o.External ? "1" : "0";
            conf["images"] = o.Images ? "1" : "0";
            Directory.CreateDirectory(Path.GetDirectoryName(confPath));
            File.WriteAllText(confPath, Conf.Format(conf));

            pages.Items.Clear(); issues.Items.Clear();
            // Start stays disabled until Finish runs.
            start.Enabled = false; stop.Enabled = true;
            status.Text = "巡回を始めます：" + url;
            // Each run gets a fresh crawler, so handlers from an earlier run never fire into this
            // one.
            c = new Crawler();
            c.PageDone += p => Ui(() => Row(p));
            c.Finished += () => Ui(Finish);
            c.Run(url, o);
        }

        // 知らせ は worker の スレッド から 来る。窓 の スレッド に 渡す（閉じた あと は 捨てる）
        void Ui(Action a)
        {
            // BeginInvoke queues the action without waiting, so the worker thread is not held up
            // by the window.
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        void Row(Page p)
        {
            // A status of 0 is shown as ×; a time of 1234 ms shows as "1.23".
            pages.Items.Add(new ListViewItem(new[] { p.Url, p.Status == 0 ? "×" : p.Status.ToString(), p.Type, p.Depth.ToString(),
                (p.Ms / 1000.0).ToString("0.00", CultureInfo.InvariantCulture), p.Title }));
            // Counts are read from the crawler as each row arrives.
            status.Text = "巡回中：済み " + c.Done + "・待ち " + c.Queued + "・上限で見送り " + c.Skipped;
        }

        void Finish()
        {
            // 止めた とき は 読み終わった ページ だけ
            var all = c.Snapshot().FindAll(p => p.Ready);
            // Check sees only Ready pages, so a stopped crawl does not report pages it never read.
            var found = Logic.Check(all);
            foreach (var i in found) issues.Items.Add(new ListViewItem(new[] { i.LevelText, i.Kind, i.Url, i.Detail, i.Fix }));
            start.Enabled = true; stop.Enabled = false;
            var msg = (c.Stopping ? "止めました：" : "終わりました：") + all.Count + " ページ・問題 " + found.Count + " 件";
            // The stem keys both the previous-issue table and the save folder; a local server
            // gives 127.0.0.1.
            var stem = Logic.FileStem(c.Start);
            // The first crawl of a site in this window has nothing to compare with.
            if (last.TryGetValue(stem, out var before))
            {
                // d[0] is the count of new issues and d[1] the count of fixed ones.
                var d = Logic.Diff(before, found);
                msg += "・前回より 新しい問題 " + d[0] + " 件・直った問題 " + d[1] + " 件";
            }
            // Stored after the comparison, so the next crawl compares against this one.
            last[stem] = found;
            // 保存。CSV は BOM つき の 文字 なので、もう ひとつ 付けない
            var dir = Path.Combine(demo ?? conf["folder"], stem);
            Directory.CreateDirectory(dir);
            // No BOM is added; the sitemap is also written without one.
            var enc = new UTF8Encoding(false);
            File.WriteAllText(Path.Combine(dir, "issues.csv"), Logic.IssuesCsv(found), enc);
            File.WriteAllText(Path.Combine(dir, "pages.csv"), Logic.PagesCsv(all), enc);
            File.WriteAllText(Path.Combine(dir, "sitemap.xml"), Logic.Sitemap(all, DateTime.Now), enc);
            status.Text = msg + "・保存先 " + dir;
        }

        decimal Get(string key, decimal v)
        {
            // A missing key or unparsable text falls back to v; "0.5" parses with Float style.
            return conf.TryGetValue(key, out var s) && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : v;
        }

        static NumericUpDown Num(decimal min, decimal max, decimal v, decimal step)
        {
            // Initializer order sets Minimum and Maximum before Value, and Value is clamped first
            // because NumericUpDown rejects values out of range.
            return new NumericUpDown { Minimum = min, Maximum = max, Increment = step, DecimalPlaces = step < 1 ? 2 : 0,
                Value = Math.Max(min, Math.Min(max, v)), Width = 80 };
        }

        static Label Caption(string t)
        {
            return new Label { Text = t, AutoSize = true, Margin = new Padding(6, 7, 0, 0) };
        }

        static ListView List(params string[] cols)
        {
            var v = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
            // "URL" gets 320; other headers longer than two characters get 240 (for example タイトル);
            // 問題 gets 150; the rest, such as 状態, get 70.
            foreach (var h in cols) v.Columns.Add(h, h == "URL" ? 320 : h.Length > 2 ? 240 : h == "問題" ? 150 : 70);
            return v;
        }
    }
}
