/*
 * Downloads an HTML status page and turns it into a map from a short server key to an online
 * player count. FetchAsync runs the blocking Fetch on the thread pool and races it against a
 * timeout. Fetch follows a few redirects, each checked by SameSource, reads at most MaxBytes and
 * passes the strictly decoded UTF-8 text to Parse. Parse builds a tree with the nested HtmlNode
 * reader, finds status cards by CSS class and keeps a count only when the card's name, rate badge
 * and number are each unique and well formed. A server whose cards conflict or are malformed is
 * dropped from the result.
 */
namespace UpdaterCore
{
    public sealed class OnlineStatusService
    {
        /// <summary>
        /// Caps both the downloaded byte count and the length of the string Parse accepts: 2 * 1024
        /// * 1024 = 2,097,152.
        /// </summary>
        private const int MaxBytes = 2 * 1024 * 1024;
        private readonly System.Uri source;
        private readonly int timeoutMs;
        /// <summary>
        /// When true, the source must be a plain-http loopback address instead of the fixed https
        /// host, and SameSource then also accepts loopback redirect targets.
        /// </summary>
        private readonly bool testLoopback;
        public OnlineStatusService() : this(new System.Uri("https://panel.status-portal.example/en/login"), 12000, false) { }
        internal OnlineStatusService(System.Uri source, int timeoutMs, bool testLoopback)
        {
            // The source must be absolute with no user info. In normal mode it must be https on
            // the fixed host and default port. In loopback mode it must be http on a loopback
            // address.
            if (source == null || !source.IsAbsoluteUri || source.UserInfo.Length != 0
                || (!testLoopback && (source.Scheme != "https" || source.Host != "panel.status-portal.example" || !source.IsDefaultPort))
                || (testLoopback && (!source.IsLoopback || source.Scheme != "http")))
                throw new System.ArgumentException("Invalid online source.");
            // The inclusive range 50 to 15000 ms bounds both the overall race in FetchAsync and
            // the per-request Timeout and ReadWriteTimeout.
            if (timeoutMs < 50 || timeoutMs > 15000) throw new System.ArgumentOutOfRangeException("timeoutMs");
            this.source = source; this.timeoutMs = timeoutMs; this.testLoopback = testLoopback;
        }

        public async System.Threading.Tasks.Task<System.Collections.Generic.IDictionary<string, int>> FetchAsync(System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The linked source is cancelled either by the caller's token or by the timeout branch
            // below, and Fetch sees both through deadlineToken.
            using (var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var deadlineToken = deadline.Token;
                var work = System.Threading.Tasks.Task.Run(() => Fetch(deadlineToken), deadlineToken);
                // The delay is tied to the caller's token, so caller cancellation also ends the
                // wait; the check before the timeout throw then reports cancellation rather than a
                // timeout.
                var delay = System.Threading.Tasks.Task.Delay(timeoutMs, token);
                var first = await System.Threading.Tasks.Task.WhenAny(work, delay).ConfigureAwait(false);
                if (first != work)
                {
                    // Cancelling deadline fires the Register callback in Fetch, which aborts the
                    // in-flight request so the worker thread can finish.
                    deadline.Cancel();
                    // The abandoned worker usually faults after the abort, and that exception must
                    // still be observed.
                    ObserveLateFailure(work);
                    token.ThrowIfCancellationRequested();
                    throw new System.TimeoutException("Не удалось получить онлайн за отведённое время.");
                }
                token.ThrowIfCancellationRequested();
                // Awaiting work rethrows whatever Fetch threw, for example InvalidDataException
                // for a bad status or redirect.
                return await work.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The continuation runs only when the task faulted and reads its Exception, so the failure
        /// counts as observed.
        /// </summary>
        private static void ObserveLateFailure(System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t => { var unused = t.Exception; },
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskContinuationOptions.NotOnRanToCompletion | System.Threading.Tasks.TaskContinuationOptions.NotOnCanceled | System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                System.Threading.Tasks.TaskScheduler.Default);
        }

        private System.Collections.Generic.IDictionary<string, int> Fetch(System.Threading.CancellationToken token)
        {
            if (System.Net.ServicePointManager.SecurityProtocol != 0) System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var address = source;
            // Passes 0 to 3 allow the first request plus up to three redirects. A redirect
            // received on pass 3 throws inside the loop.
            for (int redirect = 0; redirect <= 3; redirect++)
            {
                token.ThrowIfCancellationRequested();
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(address);
                // Automatic redirects are off so that every hop's Location is checked by
                // SameSource before it is followed.
                request.Method = "GET"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false;
                request.Credentials = null; request.PreAuthenticate = false; request.CookieContainer = null;
                request.UserAgent = "CalsaRixUpdater/1.3 OnlineStatus"; request.Accept = "text/html";
                request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs;
                request.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Headers[System.Net.HttpRequestHeader.CacheControl] = "no-cache, no-store";
                request.Headers[System.Net.HttpRequestHeader.Pragma] = "no-cache";
                // The registration aborts the request on cancellation so that a blocked
                // GetResponse or Read returns. Disposing it after the response is done stops a
                // later cancel from aborting anything.
                using (token.Register(() => request.Abort()))
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308)
                    {
                        System.Uri next;
                        // Location is resolved against the current address, so a relative value
                        // such as "/next" becomes an absolute URI on the same host before it is
                        // checked.
                        if (redirect == 3 || !System.Uri.TryCreate(address, response.Headers[System.Net.HttpResponseHeader.Location], out next) || !SameSource(next))
                            throw new System.IO.InvalidDataException("Недопустимое перенаправление источника онлайна.");
                        address = next; continue;
                    }
                    if (status != 200) throw new System.IO.InvalidDataException("Источник онлайна недоступен.");
                    // ContentLength is -1 when the server sends none, which passes here; the
                    // running total in the read loop enforces the cap either way.
                    if (response.ContentLength > MaxBytes) throw new System.IO.InvalidDataException("Ответ источника онлайна слишком большой.");
                    using (var stream = response.GetResponseStream())
                    using (var memory = new System.IO.MemoryStream())
                    {
                        var buffer = new byte[16384]; int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            token.ThrowIfCancellationRequested();
                            // With a 16,384-byte buffer the download stops on the first chunk that
                            // would push the total past 2,097,152 bytes.
                            if (memory.Length + count > MaxBytes) throw new System.IO.InvalidDataException("Ответ источника онлайна слишком большой.");
                            memory.Write(buffer, 0, count);
                        }
                        token.ThrowIfCancellationRequested();
                        // The decoder is built to throw on invalid UTF-8 rather than silently
                        // substitute characters.
                        return Parse(new System.Text.UTF8Encoding(false, true).GetString(memory.ToArray()));
                    }
                }
            }
            throw new System.IO.InvalidDataException("Слишком много перенаправлений.");
        }

        /// <summary>
        /// A redirect target must keep the scheme, the host (compared case-insensitively) and the
        /// port of the source. It must also be https, unless loopback mode is on and the target is
        /// a loopback address.
        /// </summary>
        private bool SameSource(System.Uri uri)
        {
            return uri.IsAbsoluteUri && uri.UserInfo.Length == 0 && uri.Scheme == source.Scheme
                && uri.Host.Equals(source.Host, System.StringComparison.OrdinalIgnoreCase) && uri.Port == source.Port
                && (uri.Scheme == "https" || (testLoopback && uri.IsLoopback));
        }
        /// <summary>
        /// Returns an empty map for null or empty input. Each key comes from ServerKey and each
        /// value from TryCount.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, int> Parse(string html)
        {
            var result = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
            if (string.IsNullOrEmpty(html)) return result;
            if (html.Length > MaxBytes) throw new System.IO.InvalidDataException("HTML too large.");
            var root = HtmlNode.Read(html);
            // Names collected here are removed at the end even if some other card for them
            // produced a valid count.
            var ambiguous = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var card in root.All())
            {
                // Two card layouts are recognised: a selected-server card and an ordinary status
                // card. Each uses its own class names for the title, badge and online number.
                bool major = card.Class("rp-selected-server");
                if (!major && !card.Class("server-status-card")) continue;
                // Cards nested inside another card or inside a "status-mini" container are skipped
                // so the same server is not counted from a summary copy.
                if (card.HasAncestor("status-mini") || card.HasAncestor("server-status-card") || card.HasAncestor("rp-selected-server")) continue;
                // OneClass and OneTag search descendants and return null when zero or more than
                // one node matches, so duplicate markup counts as missing.
                var title = card.OneClass(major ? "rp-selected-server__title" : "server-status-name");
                if (title == null) continue;
                var badge = major ? title.OneTag("span") : title.OneClass("server-rate-pill");
                // In the selected layout the name is the single strong inside the title. In the
                // ordinary layout it is the title text with the badge subtree left out.
                var nameNode = major ? title.OneTag("strong") : title;
                if (nameNode == null) continue;
                // For example, a title "Fires World" followed by a pill "x100 000" gives "Fires
                // World", which ServerKey maps to "fires".
                var name = ServerKey(Clean(nameNode.Text(badge)));
                if (name == null) continue;
                string badgeValue = badge == null ? "" : Clean(badge.Text(null));
                // The badge must be x, Cyrillic х or × followed by 100000, which may be written as
                // 100.000, 100,000, 100 000 or 100000.
                if (!System.Text.RegularExpressions.Regex.IsMatch(badgeValue, @"^[xх×]\s*(?:100[., ]000|100000)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                {
                    // A non-empty badge with some other rate skips the card and leaves the name
                    // unaffected. A missing or empty badge marks the name ambiguous instead.
                    if (badge != null && badgeValue.Length != 0) continue;
                    ambiguous.Add(name); continue;
                }
                var onlineNode = card.OneClass(major ? "rp-selected-server__online" : "server-status-meta");
                var value = onlineNode == null ? null : onlineNode.OneTag("strong");
                // Closed flags reject elements whose end tag never appeared, as in truncated
                // markup. Badge is never null here, because a null badge yields an empty value
                // that fails the pattern above.
                if (!card.Closed || !title.Closed || !badge.Closed || onlineNode == null || !onlineNode.Closed
                    || value == null || !value.Closed || !TryCount(value.Text(null), out var count))
                {
                    ambiguous.Add(name); continue;
                }
                int existing;
                // Repeated cards with the same count are accepted; differing counts make the
                // server ambiguous.
                if (result.TryGetValue(name, out existing) && existing != count) ambiguous.Add(name);
                else result[name] = count;
            }
            foreach (var name in ambiguous) result.Remove(name);
            return result;
        }
        private static bool TryCount(string value, out int count)
        {
            count = 0;
            string visible = Clean(value);
            // Accepts plain digits or groups of three separated by single spaces. For example,
            // "12&nbsp;345" cleans to "12 345" and gives 12345. "9 999 999" matches but exceeds
            // the 1,000,000 cap.
            if (!System.Text.RegularExpressions.Regex.IsMatch(visible, @"^(?:[0-9]{1,7}|[0-9]{1,3}(?: [0-9]{3}){1,2})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return false;
            // NumberStyles.None accepts only digits. At most seven digits can reach this call, so
            // int.TryParse cannot overflow and only the 1,000,000 cap can reject.
            return int.TryParse(visible.Replace(" ", ""), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out count) && count <= 1000000;
        }
        /// <summary>
        /// Decodes HTML entities, collapses every whitespace run (no-break spaces included) into
        /// one space and trims; null becomes an empty string.
        /// </summary>
        private static string Clean(string text) { return System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(text ?? ""), @"\s+", " ").Trim(); }
        private static string ServerKey(string name)
        {
            // Matching ignores spaces and case, so "Frozen World" and "FROZENWORLD" give the same
            // key; unknown names return null and the card is skipped.
            switch (name.Replace(" ", "").ToUpperInvariant())
            {
                case "CALSARIX": return "real";
                case "FIRES": case "FIRESWORLD": return "fires";
                case "FROZEN": case "FROZENWORLD": return "frozen";
                case "MARVEL": case "L2MARVEL": return "marvel";
                case "DEATH": case "DEATHGAME": case "L2DEATHGAME": return "deathgame";
                default: return null;
            }
        }
        /// <summary>
        /// Text nodes carry only Content with an empty Tag. Element nodes carry Tag and the
        /// normalised class string. The root is a tagless container.
        /// </summary>
        private sealed class HtmlNode
        {
            internal string Tag = "", Classes = "", Content = "";
            /// <summary>
            /// True for the root, text nodes, void or self-closing elements, and elements whose
            /// matching end tag was seen.
            /// </summary>
            internal bool Closed;
            internal readonly System.Collections.Generic.List<HtmlNode> Children = new System.Collections.Generic.List<HtmlNode>();
            internal HtmlNode Parent;
            /// <summary>
            /// Yields all descendants depth-first in document order, excluding the node itself.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<HtmlNode> All()
            {
                foreach (var child in Children) { yield return child; foreach (var nested in child.All()) yield return nested; }
            }
            /// <summary>
            /// Matches whole space-separated tokens; Classes has already been whitespace-normalised
            /// by Clean, so padding with spaces is enough.
            /// </summary>
            internal bool Class(string token) { return (" " + Classes + " ").IndexOf(" " + token + " ", System.StringComparison.Ordinal) >= 0; }
            internal bool HasAncestor(string token)
            {
                for (var parent = Parent; parent != null; parent = parent.Parent) if (parent.Class(token)) return true;
                return false;
            }
            internal HtmlNode OneClass(string token)
            {
                HtmlNode result = null;
                foreach (var node in All()) if (node.Class(token)) { if (result != null) return null; result = node; }
                return result;
            }
            internal HtmlNode OneTag(string tag)
            {
                HtmlNode result = null;
                foreach (var node in All()) if (node.Tag == tag) { if (result != null) return null; result = node; }
                return result;
            }
            /// <summary>
            /// Concatenates this node's Content and its descendants' text in document order,
            /// leaving out the whole subtree of exclude.
            /// </summary>
            internal string Text(HtmlNode exclude)
            {
                if (ReferenceEquals(this, exclude)) return "";
                var result = new System.Text.StringBuilder(Content);
                foreach (var child in Children) result.Append(child.Text(exclude));
                return result.ToString();
            }
            /// <summary>
            /// Single forward scan that tolerates malformed markup: unmatched end tags are ignored,
            /// and an unterminated comment, tag or raw-text block ends the scan, leaving open
            /// elements with Closed false.
            /// </summary>
            internal static HtmlNode Read(string html)
            {
                var root = new HtmlNode { Closed = true };
                var current = root;
                int offset = 0, nodes = 0, depth = 0;
                while (offset < html.Length)
                {
                    // Text up to the next '<', or to the end of input, becomes a text child of the
                    // current element.
                    int next = html.IndexOf('<', offset); if (next < 0) next = html.Length;
                    if (next > offset) current.Children.Add(new HtmlNode { Content = html.Substring(offset, next - offset), Parent = current, Closed = true });
                    if (next == html.Length) break;
                    if (html.IndexOf("<!--", next, System.StringComparison.Ordinal) == next)
                    {
                        int close = html.IndexOf("-->", next + 4, System.StringComparison.Ordinal);
                        if (close < 0) break; offset = close + 3; continue;
                    }
                    int end = next + 1; char quote = '\0';
                    // Quote-aware scan, so a '>' inside a quoted attribute value does not end the
                    // tag.
                    while (end < html.Length)
                    {
                        char c = html[end];
                        if (quote != 0) { if (c == quote) quote = '\0'; }
                        else if (c == '\'' || c == '"') quote = c;
                        else if (c == '>') break;
                        end++;
                    }
                    if (end == html.Length) break; offset = end + 1;
                    string token = html.Substring(next + 1, end - next - 1).Trim();
                    // Doctype and other '!' declarations, processing instructions and empty tags
                    // such as "<>" are skipped.
                    if (token.Length == 0 || token[0] == '!' || token[0] == '?') continue;
                    bool closing = token[0] == '/'; int p = closing ? 1 : 0;
                    while (p < token.Length && char.IsWhiteSpace(token[p])) p++;
                    int n = p;
                    while (p < token.Length && (char.IsLetterOrDigit(token[p]) || token[p] == '-' || token[p] == ':')) p++;
                    if (p == n) continue;
                    string tag = token.Substring(n, p - n).ToLowerInvariant();
                    if (closing)
                    {
                        var match = current;
                        while (match != root && match.Tag != tag) match = match.Parent;
                        // An end tag closes the nearest open element with the same name. Open
                        // elements between it and the current node are popped without being marked
                        // Closed.
                        if (match != root) { while (current != match) { current = current.Parent; depth--; } match.Closed = true; current = match.Parent; depth--; }
                        continue;
                    }
                    // The contents of script, style and textarea are skipped up to their end tag
                    // and never enter the tree.
                    if (tag == "script" || tag == "style" || tag == "textarea")
                    {
                        int raw = html.IndexOf("</" + tag, offset, System.StringComparison.OrdinalIgnoreCase);
                        if (raw < 0) break; offset = html.IndexOf('>', raw); if (offset < 0) break; offset++; continue;
                    }
                    // The 60,000-node and 128-depth limits bound memory use and the recursion
                    // depth of All and Text.
                    if (++nodes > 60000) throw new System.IO.InvalidDataException("Too many HTML nodes.");
                    var node = new HtmlNode { Tag = tag, Parent = current, Classes = AttributesClass(token, p) };
                    current.Children.Add(node);
                    // A trailing '/' or a name in the void-element list makes the element
                    // self-contained, so it never becomes the current parent.
                    bool voidElement = token.EndsWith("/", System.StringComparison.Ordinal) || "|area|base|br|col|embed|hr|img|input|link|meta|param|source|track|wbr|".Contains("|" + tag + "|");
                    node.Closed = voidElement;
                    if (!voidElement) { if (++depth > 128) throw new System.IO.InvalidDataException("HTML nesting too deep."); current = node; }
                }
                return root;
            }
            /// <summary>
            /// Scans the attributes after the tag name and returns the cleaned value of the last
            /// class attribute, or "" if none is present. Attributes without '=' are skipped.
            /// </summary>
            private static string AttributesClass(string token, int at)
            {
                string result = "";
                while (at < token.Length)
                {
                    while (at < token.Length && (char.IsWhiteSpace(token[at]) || token[at] == '/')) at++;
                    int s = at; while (at < token.Length && !char.IsWhiteSpace(token[at]) && token[at] != '=' && token[at] != '/') at++;
                    string name = token.Substring(s, at - s);
                    while (at < token.Length && char.IsWhiteSpace(token[at])) at++;
                    if (at >= token.Length || token[at] != '=') continue;
                    at++; while (at < token.Length && char.IsWhiteSpace(token[at])) at++;
                    if (at == token.Length) break;
                    // Quoted values run to the matching quote; unquoted values end at the next
                    // whitespace.
                    char quote = token[at] == '\'' || token[at] == '"' ? token[at++] : '\0';
                    s = at;
                    if (quote != 0) { while (at < token.Length && token[at] != quote) at++; }
                    else while (at < token.Length && !char.IsWhiteSpace(token[at])) at++;
                    if (name.Equals("class", System.StringComparison.OrdinalIgnoreCase)) result = OnlineStatusService.Clean(token.Substring(s, at - s));
                    if (quote != 0 && at < token.Length) at++;
                }
                return result;
            }
        }
    }
}
