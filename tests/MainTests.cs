/*
 * Opens real Main windows, points them at a local server from SelfTest.Serve, presses buttons with
 * PerformClick, and pumps messages until the crawl ends. Each test gets its own temp folder, and
 * XDG_CONFIG_HOME is pointed into it so settings land there too. Dispose stops the server and
 * deletes the folder. Tests run one at a time because the environment variable is shared across
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeRa.Tests
{
    // 窓 を 開いて ボタン で 使う。相手 は SelfTest の 疑似サーバ、設定 と 保存先 は 一時 フォルダ
    public class MainTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "lormera-" + Guid.NewGuid().ToString("N"));
        readonly string root;
        readonly TcpListener srv;

        public MainTests()
        {
            // Mono は ApplicationData に XDG_CONFIG_HOME を 使う
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(tmp, "config"));
            Directory.CreateDirectory(tmp);
            // The trailing slash makes root match the saved start address, as
            // SettingsComeBackInNewWindow checks.
            root = SelfTest.Serve(new List<string>(), out srv) + "/";
        }

        public void Dispose()
        {
            srv.Stop();
            // Recursive, so saved results and settings go too.
            Directory.Delete(tmp, true);
        }

        Main Open()
        {
            // Results go under tmp/demo; Show creates the handle that BeginInvoke needs.
            var f = new Main(Path.Combine(tmp, "demo"), null);
            f.Show();
            return f;
        }

        /// <summary>
        /// Crawler callbacks are posted with BeginInvoke, so they run only while DoEvents pumps
        /// messages; the result is the last check.
        /// </summary>
        static bool Until(Func<bool> done, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        void Crawl(Main f)
        {
            f.address.Text = root;
            // No delay keeps the crawl quick.
            f.delay.Value = 0;
            f.start.PerformClick();
            // Disabled start right after the click shows the crawl began; the wait then lasts
            // until Finish.
            Assert.False(f.start.Enabled);
            Assert.True(Until(() => f.start.Enabled));
        }

        static List<string> Kinds(Main f)
        {
            // Column 1 holds the issue kind.
            return f.issues.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList();
        }

        [Fact]
        public void SelfTestPasses()
        {
            // SelfTest.Run is expected to return 0.
            Assert.Equal(0, SelfTest.Run(tmp));
        }

        [Fact]
        public void CrawlListsPagesThenIssues()
        {
            using (var f = Open())
            {
                Crawl(f);
                // The local server's gone page is expected to be listed with status 404.
                Assert.Contains(f.pages.Items.Cast<ListViewItem>(), i => i.Text == root + "gone" && i.SubItems[1].Text == "404");
                Assert.Contains("リンク切れ 404", Kinds(f));
                // The local server is expected to give 9 pages.
                Assert.StartsWith("終わりました：9 ページ・問題 " + f.issues.Items.Count + " 件", f.status.Text);
            }
        }

        [Fact]
        public void EmptyAddressStartsNothing()
        {
            using (var f = Open())
            {
                // Blank text is expected to be rejected as an address.
                f.address.Text = " ";
                f.start.PerformClick();
                Assert.True(f.start.Enabled);
                Assert.Contains("使えません", f.status.Text);
                // A rejected address must not write settings.
                Assert.False(File.Exists(Path.Combine(tmp, "config", "LormeRa", "settings.txt")));
            }
        }

        [Fact]
        public void StopEndsCrawlWithWhatItHas()
        {
            using (var f = Open())
            {
                f.address.Text = root;
                // A two-second delay keeps the crawl going long enough for stop to land mid-crawl.
                f.delay.Value = 2;
                f.start.PerformClick();
                Assert.True(Until(() => f.pages.Items.Count > 0));
                f.stop.PerformClick();
                Assert.True(Until(() => f.start.Enabled, 8000));
                // The page count in the message matches the rows already shown.
                Assert.StartsWith("止めました：" + f.pages.Items.Count + " ページ", f.status.Text);
                // 読んで いない ページ を つながらない と 言わない
                Assert.DoesNotContain("つながらない", Kinds(f));
            }
        }

        [Fact]
        public void SavesResultsAndComparesWithPreviousCrawl()
        {
            using (var f = Open())
            {
                Crawl(f);
                // The save folder is named by the stem of the local address.
                var dir = Path.Combine(tmp, "demo", "127.0.0.1");
                Assert.Contains("リンク切れ 404", File.ReadAllText(Path.Combine(dir, "issues.csv")));
                // The file begins with exactly one BOM.
                Assert.StartsWith("\uFEFFURL,", File.ReadAllText(Path.Combine(dir, "pages.csv")));
                Assert.Contains("<loc>" + root + "</loc>", File.ReadAllText(Path.Combine(dir, "sitemap.xml")));
                Assert.EndsWith("保存先 " + dir, f.status.Text);
                // A second crawl in the same window triggers the comparison.
                Crawl(f);
                Assert.Contains("前回より 新しい問題 0 件・直った問題 0 件", f.status.Text);
            }
        }

        [Fact]
        public void SettingsComeBackInNewWindow()
        {
            using (var f = Open())
            {
                f.maxPages.Value = 7; f.workers.Value = 3; f.timeout.Value = 5000; f.external.Checked = false;
                Crawl(f);
            }
            // A new window reads the settings file written by the first window's crawl.
            using (var g = new Main(null, null))
            {
                Assert.Equal(root, g.address.Text);
                // Delay is 0 because Crawl set it.
                Assert.Equal(new decimal[] { 7, 3, 0, 5000 }, new[] { g.maxPages.Value, g.workers.Value, g.delay.Value, g.timeout.Value });
                Assert.False(g.external.Checked);
                // Images was left untouched and is expected to come back checked.
                Assert.True(g.images.Checked);
            }
        }
    }
}
