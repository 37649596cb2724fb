/*
 * Tests that OnlineStatusService reads server counts from two kinds of page markup, both parsed
 * directly and fetched from a loopback server. It also tests that a redirect to another host and
 * an answer slower than the deadline both fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdaterCore.Tests
{
    public class OnlineStatusServiceTests
    {
        /// <summary>
        /// Builds the larger server block: name and badge in the title, and the count after an
        /// "Онлайн:" label.
        /// </summary>
        private static string Major(string name, string badge, string online)
        {
            return "<div class=\"rp-selected-server\"><div class=\"rp-selected-server__title\"><strong>" + name + "</strong>" + badge
                + "</div><div class=\"rp-selected-server__online\">Онлайн: <strong>" + online + "</strong></div></div>";
        }

        /// <summary>
        /// Builds the smaller status card, whose name line holds the name and the badge separated
        /// by a space.
        /// </summary>
        private static string Card(string name, string badge, string online)
        {
            return "<div class=\"server-status-card\"><div class=\"server-status-name\">" + name + " " + badge
                + "</div><div class=\"server-status-meta\"><strong>" + online + "</strong></div></div>";
        }

        private const string Pill = "<span class=\"server-rate-pill\">x100 000</span>";

        /// <summary>
        /// Expected from this page: fires at 1234, with the non-breaking space removed; frozen at
        /// 56; marvel at 7 from "L2 Marvel", while "Marvel" with its x1200 badge is skipped; and no
        /// deathgame entry, because the second Death card has no badge.
        /// </summary>
        private static readonly string Page = "<html><body>" + Major("Fires World", "<span>x100000</span>", "1&nbsp;234")
            + Card("Frozen", Pill, "56") + Card("L2 Marvel", Pill, "7") + Card("Marvel", "<span class=\"server-rate-pill\">x1200</span>", "999")
            + Card("Death Game", Pill, "10") + Card("Death", "", "10") + "</body></html>";

        [Fact]
        public async Task FetchAsyncReadsTheServedPage()
        {
            using (var server = new LoopbackServer())
            {
                server.Serve("/en/login", Page);
                var counts = await new OnlineStatusService(new Uri(server.Address, "en/login"), 5000, true).FetchAsync(CancellationToken.None);
                // The fetched counts must equal a direct Parse of the same body, so the fetch
                // neither adds nor drops entries.
                Assert.Equal(OnlineStatusService.Parse(Page), counts);
                Assert.Equal(3, counts.Count);
            }
        }

        [Fact]
        public void ParseKeepsOnlyClearCardsOfTheRate()
        {
            // Both card kinds count; another rate is skipped; a card without a badge makes its name unclear.
            Assert.Equal(new Dictionary<string, int> { { "fires", 1234 }, { "frozen", 56 }, { "marvel", 7 } }, OnlineStatusService.Parse(Page));
            // Agreeing repeats stay, conflicting ones drop the name.
            Assert.Equal(new Dictionary<string, int> { { "frozen", 56 } }, OnlineStatusService.Parse(Card("Frozen", Pill, "56") + Card("FROZEN", Pill, "56") + Card("Fires", Pill, "1") + Card("Fires", Pill, "2")));
            // A card whose end tag never comes is not trusted.
            Assert.Empty(OnlineStatusService.Parse(Card("Frozen", Pill, "56").Replace("</div></div>", "</div>")));
        }

        [Fact]
        public async Task RedirectElsewhereAndSlowServerFail()
        {
            using (var server = new LoopbackServer())
            {
                server.Routes["/moved"] = response => { response.StatusCode = 302; response.RedirectLocation = "http://localhost:" + server.Address.Port + "/en/login"; };
                // The answer starts at once and each byte comes well within the request's own
                // timeouts, so only the whole deadline ends it.
                server.Routes["/slow"] = response =>
                {
                    response.ContentLength64 = 150;
                    // 150 bytes at 20 ms each take about 3 seconds, well over the 1000 given to
                    // the slow service below.
                    for (int i = 0; i < 150; i++) { response.OutputStream.Write(new byte[] { 32 }, 0, 1); Thread.Sleep(20); }
                };
                await Assert.ThrowsAsync<InvalidDataException>(() => new OnlineStatusService(new Uri(server.Address, "moved"), 5000, true).FetchAsync(CancellationToken.None));
                await Assert.ThrowsAsync<TimeoutException>(() => new OnlineStatusService(new Uri(server.Address, "slow"), 1000, true).FetchAsync(CancellationToken.None));
            }
        }
    }
}
