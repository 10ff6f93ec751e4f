/*
 * Keeps an in-memory, per-account copy of the signed-in user's support tickets and keeps it in
 * step with a remote support service. Every public read, and most writes, first calls CheckOwner,
 * which wipes the tickets, cache and token whenever the signed-in user changes. Writes go through
 * Call: the request runs on a worker thread, then Fetch re-downloads the ticket list, reusing
 * cached message bodies whose stamp is unchanged. Apply swaps the result in only if the same user
 * is still signed in, and then Changed is raised. Token gets and renews a session token under a
 * lock, and also sets the rating rules the service returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Win32;

namespace RallaVan {
    // The built-in help center. Tickets, replies, statuses and the agent's "typing" signal
    // all live in the support service.
    //
    //  * Useless while signed out: nothing logged in means no calls.
    //  * Tickets are scoped to the account: one user's tickets never show to another's.
    //  * Network work never runs on the UI thread, except LoadNow, for the screenshot mode.
    internal static class SupportDesk {
        const string TeamName = "RallaVan";
        public const string Phone = "+34900000000";

        /// <summary>
        /// Preview is read by CheckOwner only when the owner changes, so sample data appears after
        /// the next user switch or the first call. While it is set, Refresh, LoadNow and Typing
        /// make no calls.
        /// </summary>
        public static bool Preview;
        /// <summary>
        /// Raised with a null sender after local edits, and after each reload for the current
        /// owner, whether it succeeded or failed.
        /// </summary>
        public static event EventHandler Changed;
        public static bool Loaded { get; private set; }
        public static string Error { get; private set; }

        /// <summary>
        /// Apply replaces this list as a whole rather than editing it in place. All and Tickets
        /// hand out copies of it.
        /// </summary>
        static List<Ticket> tickets = new List<Ticket>();
        /// <summary>
        /// Maps each ticket id to its last downloaded detail. Fetch reuses an entry while its stamp
        /// matches.
        /// </summary>
        static Dictionary<int, Cached> cache = new Dictionary<int, Cached>();
        static readonly Dictionary<string, string> specialties = new Dictionary<string, string>();
        static readonly Dictionary<string, string> photoUrls = new Dictionary<string, string>();
        /// <summary>
        /// Starts as null, so the first CheckOwner always resets, even when signed out, because the
        /// signed-out user is compared as "".
        /// </summary>
        static string owner;
        /// <summary>
        /// Stops Refresh from overlapping itself. Writes that go through Call do not check it.
        /// </summary>
        static bool busy;
        static string token;
        /// <summary>
        /// UTC time after which Token asks for a new session even without a 401.
        /// </summary>
        static DateTime tokenUntil;
        static readonly object tokenLock = new object();
        /// <summary>
        /// Together with lastTypingTicket, this throttles the typing signal in Typing.
        /// </summary>
        static DateTime lastTyping = DateTime.MinValue;
        static int lastTypingTicket;

        /// <summary>
        /// Sorted by Updated, newest activity first. Apply only keeps tickets that have at least
        /// one message, which Updated needs.
        /// </summary>
        public static List<Ticket> All() { CheckOwner(); var l = new List<Ticket>(tickets); l.Sort((a, b) => b.Updated.CompareTo(a.Updated)); return l; }
        public static Ticket Get(int id) { CheckOwner(); return tickets.FirstOrDefault(t => t.Id == id); }

        // Everything here belongs to one account. Signing out - or another user signing
        // in afterwards - must not show the previous user's tickets.
        static void CheckOwner() {
            // A missing user maps to "", so every signed-out state counts as the same owner.
            var user = Session.User ?? "";
            if (owner == user) return;
            owner = user;
            tickets = Preview ? Samples() : new List<Ticket>();
            cache = new Dictionary<int, Cached>();
            // Preview data counts as loaded at once, because it needs no fetch.
            token = null; Loaded = Preview; Error = null;
        }

        // Reloads the ticket list. It bails out whenever nothing is logged in, so the loop
        // keeps running across sessions without hitting the service signed out.
        public static async void Refresh() {
            CheckOwner();
            // A reload is skipped while one is already running.
            if (busy || Preview || !Session.IsLoggedIn) return;
            busy = true;
            try {
                // An empty action makes Call do only the reload. The exception is dropped here
                // because Call has already stored the message in Error and raised Changed, and an
                // async void method must not throw.
                try { await Call(() => { }); } catch (Exception) {}
            } finally { busy = false; }
        }

        static void RememberPhoto(string name, string url) {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url)) return;
            // A relative path gets the service base: "/img/a.png" becomes SupportApi.Base +
            // "img/a.png".
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = SupportApi.Base + url.TrimStart('/');
            // The map is locked because PhotoUrl reads it.
            lock (photoUrls) photoUrls[name] = url;
        }

        public static string PhotoUrl(string name) { string u; lock (photoUrls) return name != null && photoUrls.TryGetValue(name, out u) ? u : null; }

        // The visiting card behind the agent's name: who they are, what they handle and -
        // for the bot - where a request goes when it genuinely needs a person.
        public static AgentInfo Agent(string name) {
            // The lowercased name builds localisation keys: for "Pau", a specialty not sent by the
            // service comes from "agent.spec.pau".
            var lower = (name ?? "").ToLowerInvariant();
            string spec;
            specialties.TryGetValue(name ?? "", out spec);
            return new AgentInfo {
                Name = name,
                Role = L10n.T("support"),
                Specialty = spec ?? L10n.T("agent.spec." + lower),
                Languages = L10n.T("agent.langs." + lower),
                Hours = L10n.T("agent.hours"),
                Phone = Phone
            };
        }

        // How many of the account's tickets this person attended.
        public static int TicketsWith(string name) { return tickets.Count(t => t.Agent == name); }

        /// <summary>
        /// Always throws.
        /// </summary>
        public static Task<string> DownloadAsync(Ticket t, Message m) {
            throw new ApiException(404, L10n.T("support.unavailable"));
        }

        // ---------------------------------------------------------------------
        // Service calls
        // ---------------------------------------------------------------------

        // Synchronous twin of Refresh: loads the account's tickets into memory.
        public static void LoadNow() {
            CheckOwner();
            if (Preview || !Session.IsLoggedIn) return;
            // Fetch runs on the calling thread. A failure is stored in Error rather than thrown,
            // and Changed is not raised here.
            try { Apply(Fetch(owner, cache)); Loaded = true; } catch (Exception ex) { Error = Api.Message(ex); }
        }

        static object Send(string method, string path, object body) {
            // A 401 fetches a fresh session token and retries once. A second failure, or any other
            // status, propagates.
            try { return SupportApi.Send(method, path, Token(false), body); }
            catch (ApiException ex) { if (ex.Status != 401) throw; return SupportApi.Send(method, path, Token(true), body); }
        }

        public async static Task<int> CreateAsync(string subject, int category, string text, Attachment attachment) {
            CheckOwner();
            // Stripping four characters removes the "cat." prefix, so "cat.account" is sent as
            // "account". An index out of range throws before any request.
            int id = 0; var cat = Categories[category].Substring(4);
            await Call(() => {
                var r = Send("POST", "v1/client/tickets", new Dictionary<string, object> {
                    { "subject", subject }, { "body", text }, { "lang", L10n.Code }, { "category", cat },
                    { "device", attachment != null ? attachment.Device : null }
                }) as Dictionary<string, object>;
                // The id is read from the top level, then from a nested "ticket" object. It stays
                // 0 if neither has one.
                id = Api.Int(r, "id"); if (id == 0) id = Api.Int(SupportApi.Obj(r, "ticket"), "id");
            });
            // Reached only when Call succeeded, because the await rethrows on failure.
            Telemetry.Track("support_ticket", "action", "create", "category", Categories[category]);
            return id;
        }

        // The customer's typed words are appended here at once and synced quietly, so
        // that opening the ticket never waits on the service to find out what you wrote.
        public async static Task ReplyAsync(Ticket t, string text) {
            int id = t.Id;
            // Index is the message's position in the ticket's list.
            var m = new Message { Agent = false, Text = text, At = DateTime.Now, Index = t.Messages.Count };
            t.Messages.Add(m);
            // The local status and message show at once, before the network call. If the send
            // fails, the local message stays until a later successful reload replaces the list.
            t.Status = Status.Waiting;
            Raise();
            Telemetry.Track("support_ticket", "action", "reply");
            await Call(() => Send("POST", "v1/client/tickets/" + id + "/messages", new Dictionary<string, object> { { "body", text } }));
        }

        public static void Typing(int ticketId) {
            if (Preview || ticketId <= 0 || token == null) return;
            // The same ticket is signalled at most once every three seconds. Switching to another
            // ticket signals at once.
            if (ticketId == lastTypingTicket && (DateTime.UtcNow - lastTyping).TotalSeconds < 3) return;
            lastTyping = DateTime.UtcNow; lastTypingTicket = ticketId;
            // Fire and forget on a worker thread, with errors ignored. Because token must already
            // exist, typing alone never opens a session.
            Task.Run(() => { try { Send("POST", "v1/client/tickets/" + ticketId + "/typing", null); } catch (Exception) {} });
        }

        public async static Task CloseAsync(Ticket t) {
            // The ticket closes locally and its typing indicator clears before the request is
            // sent.
            int id = t.Id; t.Status = Status.Closed; t.Typing = false; Raise();
            Telemetry.Track("support_ticket", "action", "close");
            await Call(() => Send("POST", "v1/client/tickets/" + id + "/close", null));
        }

        // The stars a closed case wants back.
        public async static Task RateAsync(Ticket t, int score, string comment) {
            int id = t.Id;
            var body = new Dictionary<string, object> { { "score", score } };
            if (!string.IsNullOrWhiteSpace(comment)) body["comment"] = comment.Trim();
            // The entry is removed from the same dictionary that Call captured as its snapshot. A
            // rating may not change the stamp, so this forces the Fetch that follows to download
            // the ticket's details again and pick up the score.
            await Call(() => { Send("POST", "v1/client/tickets/" + id + "/rating", body); cache.Remove(id); });
            Telemetry.Track("support_ticket", "action", "rate", "score", score.ToString(CultureInfo.InvariantCulture));
        }

        // The views' forms: each awaits null, or the error to show.
        public static Task<string> Create(int category, string subject, string message, Attachment attachment) {
            return Try(() => CreateAsync(subject, category, message, attachment));
        }
        /// <summary>
        /// Get returns null for an unknown id. The resulting exception is caught by Try and
        /// returned as the message.
        /// </summary>
        public static Task<string> Reply(int ticketId, string text) { return Try(() => ReplyAsync(Get(ticketId), text)); }
        public static Task<string> Resolve(int ticketId) { return Try(() => CloseAsync(Get(ticketId))); }
        public static Task<string> Rate(int ticketId, int score, string comment) { return Try(() => RateAsync(Get(ticketId), score, comment)); }

        static async Task<string> Try(Func<Task> call) {
            // Any exception becomes the text from Api.Message, and success yields null.
            try { await call(); return null; } catch (Exception ex) { return Api.Message(ex); }
        }

        // The account's tickets in the order they were opened: the newest is the last.
        public static List<Ticket> Tickets { get { CheckOwner(); return tickets.OrderBy(t => t.Id).ToList(); } }

        // What goes with a new ticket besides its text: the device data, when the user lets it.
        public sealed class Attachment { public string Device; }

        // Runs the action off the UI thread, then reloads the account's tickets.
        static async Task Call(System.Action action) {
            // Owner and cache are captured before the worker starts. If another user signs in
            // meanwhile, the result and any error are dropped instead of being applied to the new
            // account.
            var user = owner; var snapshot = cache;
            try {
                var r = await Task.Run(() => { action(); return Fetch(user, snapshot); });
                if (user == owner) { Apply(r); Loaded = true; Error = null; Raise(); }
            } catch (Exception ex) {
                if (user == owner) { Error = Api.Message(ex); Raise(); }
                // The exception is rethrown even after Error is set, so callers such as Try see
                // the failure.
                throw;
            }
        }

        // Rating rules sent by the service: opt-in flags and free-text comment policy.
        public sealed class RatingRules {
            /// <summary>
            /// These defaults stay in force when the service sends no rating section, and
            /// PreviewRating uses them.
            /// </summary>
            public bool Enabled = true;
            public int ScaleMax = 5;
            public string CommentMode = "opcional";
            public int CommentBelow;
            public string Target = "ambos";
            public bool AllowsComment { get { return CommentMode != "no"; } }
            /// <summary>
            /// A comment is required only in "obligatorio_bajo" mode with a positive threshold.
            /// With CommentBelow 3, a score of 2 requires one and a score of 3 does not.
            /// </summary>
            public bool CommentRequired(int score) { return CommentMode == "obligatorio_bajo" && CommentBelow > 0 && score < CommentBelow; }
            public bool SubmitInvalid(int score, string comment) { return CommentRequired(score) && string.IsNullOrWhiteSpace(comment); }
            /// <summary>
            /// "ambos" covers every ticket, "bot" covers only bot tickets, and any other target
            /// covers only tickets that were not handled by the bot.
            /// </summary>
            public bool Wanted(bool byBot) { return Enabled && (Target == "ambos" || (Target == "bot") == byBot); }
        }
        public static RatingRules Rules { get; private set; }

        static string Token(bool renew) {
            // The lock makes concurrent callers share one session request instead of opening
            // several.
            lock (tokenLock) {
                // The cached token is reused unless renewal is forced, it is missing, or it has
                // expired.
                if (!renew && token != null && DateTime.UtcNow < tokenUntil) return token;
                var r = SupportApi.Send("POST", "v1/client/session", null, new Dictionary<string, object> {
                    { "externalId", Session.User }, { "name", Session.DisplayName }, { "lang", L10n.Code }
                }, new[] { "x-api-key", "YOUR_API_KEY" }) as Dictionary<string, object>;
                token = Api.Str(r, "token");
                var rating = SupportApi.Obj(r, "rating");
                // Rules are replaced only when the response carries a rating section.
                if (rating != null) Rules = new RatingRules {
                    Enabled = Api.Str(rating, "enabled") != "False",
                    ScaleMax = Math.Max(2, Math.Min(10, Api.Int(rating, "scaleMax") > 0 ? Api.Int(rating, "scaleMax") : 5)),
                    CommentMode = Api.Str(rating, "commentMode") ?? "opcional",
                    CommentBelow = Api.Int(rating, "commentBelow"),
                    Target = Api.Str(rating, "target") ?? "ambos" };
                int hours = Api.Int(r, "expiresInHours");
                // The token is treated as valid for 90% of the reported lifetime, with at least
                // one hour assumed: 24 hours gives 21.6, while missing or 0 gives 0.9 hours.
                tokenUntil = DateTime.UtcNow.AddHours(Math.Max(1, hours) * 0.9);
                // A null token is stored before this throw, so the next call asks for a session
                // again.
                if (token == null) throw new ApiException(0, L10n.T("net.error"));
                return token;
            }
        }

        /// <summary>
        /// The outcome of one Fetch, tagged with the user it was fetched for so that Apply can
        /// reject it.
        /// </summary>
        class Result { public string Owner; public Dictionary<int, Cached> Cache; public List<int> Order; }

        static Result Fetch(string user, Dictionary<int, Cached> previous) {
            var result = new Result { Owner = user, Cache = new Dictionary<int, Cached>(), Order = new List<int>() };
            // One list request, then one detail request for each ticket whose stamp changed.
            foreach (var t in SupportApi.Objects(Send("GET", "v1/client/tickets", null))) {
                int id = Api.Int(t, "id");
                // The stamp joins status, last message time and agent id. A change in any of them
                // triggers a fresh detail download.
                var stamp = Api.Str(t, "status") + "|" + Api.Str(t, "lastMessageAt") + "|" + Api.Str(SupportApi.Obj(t, "agent"), "id");
                Cached c;
                // An unchanged stamp reuses the cached messages and rating.
                if (!previous.TryGetValue(id, out c) || c.Stamp != stamp) {
                    var full = Send("GET", "v1/client/tickets/" + id, null) as Dictionary<string, object>;
                    object msgs;
                    c = new Cached { Stamp = stamp, Messages = SupportApi.Objects(full != null && full.TryGetValue("messages", out msgs) ? msgs : null), Rating = Api.Int(SupportApi.Obj(full, "rating"), "score") };
                }
                // The list entry is always stored, so list-only fields such as typing stay current
                // even when the details are reused.
                c.Ticket = t; result.Cache[id] = c; result.Order.Add(id);
            }
            return result;
        }

        static void Apply(Result r) {
            // The result is dropped if it was fetched for someone other than the current owner.
            if (r.Owner != owner) return;
            cache = r.Cache;
            var list = new List<Ticket>();
            // Tickets with no messages are left out of the visible list.
            foreach (var id in r.Order) { var t = ToTicket(r.Cache[id]); if (t.Messages.Count > 0) list.Add(t); }
            tickets = list;
        }

        static Ticket ToTicket(Cached c) {
            var t = c.Ticket;
            var agent = SupportApi.Obj(t, "agent");
            var status = Api.Str(t, "status");
            var agentName = Api.Str(agent, "name");
            bool isBot = Api.Str(agent, "isBot") == "True";
            // "account" looks up "cat.account", which is index 1. An unknown or missing category
            // gives -1, which falls back to the last entry.
            int cat = Array.IndexOf(Categories, "cat." + (Api.Str(t, "category") ?? ""));

            var ticket = new Ticket { Id = Api.Int(t, "id"), Subject = Api.Str(t, "subject") ?? "", Category = cat < 0 ? Categories.Length - 1 : cat };
            // A ticket without an agent name is shown under the team name.
            ticket.Agent = string.IsNullOrEmpty(agentName) ? TeamName : agentName;
            var spec = SpecialtyText(agent);
            // The specialty is stored by agent name for Agent to read later.
            if (agentName != null && spec != null) specialties[agentName] = spec;
            // Bot photos are never remembered.
            if (agentName != null && !isBot) RememberPhoto(agentName, Api.Str(agent, "photoUrl"));

            foreach (var item in c.Messages) {
                var authorType = Api.Str(item, "authorType");
                var name = authorType == "agent" ? Api.Str(item, "agentName") : null;
                // A message-level photo is remembered only when the message carries its own agent
                // name.
                if (string.IsNullOrEmpty(name)) name = ticket.Agent; else RememberPhoto(name, Api.Str(item, "agentPhotoUrl"));
                // Every author other than "customer" counts as the agent's side, including
                // "system" and unknown types. System messages carry the team name, and unknown
                // types carry no name.
                var m = new Message {
                    Agent = authorType != "customer",
                    Bot = authorType == "bot",
                    Name = authorType == "system" ? TeamName : ((authorType == "agent" || authorType == "bot") ? name : null),
                    Text = Api.Str(item, "body") ?? "",
                    At = SupportApi.Date(item, "createdAt"),
                    Index = ticket.Messages.Count
                };
                object acts;
                if (item.TryGetValue("actions", out acts)) foreach (var a in SupportApi.Objects(acts)) {
                    var type = Api.Str(a, "type");
                    // "cerrar" maps to Close and "llamar" to Call. Any other type, including a
                    // missing one, maps to Reply. Value holds the "phone" field.
                    m.Actions.Add(new Action { Type = type == "cerrar" ? ActionType.Close : type == "llamar" ? ActionType.Call : ActionType.Reply,
                                               Text = Api.Str(a, "text") ?? "", Value = Api.Str(a, "phone") });
                }

                // A structured result: columns plus rows, which the bubble draws as a table.
                var tb = SupportApi.Obj(item, "table");
                object cols;
                // A table is built only when "cols" is a sequence. Missing "rows" leave an empty
                // row list.
                if (tb != null && tb.TryGetValue("cols", out cols) && cols is System.Collections.IEnumerable) {
                    m.TableCols = new List<string>();
                    foreach (var cell in (System.Collections.IEnumerable)cols) m.TableCols.Add(Convert.ToString(cell, CultureInfo.InvariantCulture));
                    m.TableRows = new List<string[]>();
                    object rows;
                    if (tb.TryGetValue("rows", out rows) && rows is System.Collections.IEnumerable)
                        foreach (var row in (System.Collections.IEnumerable)rows) {
                            var cells = new List<string>();
                            // A string is a sequence of characters, so it is excluded here. A row
                            // that is not a list becomes an empty array.
                            if (row is System.Collections.IEnumerable && !(row is string)) foreach (var cell in (System.Collections.IEnumerable)row) cells.Add(Convert.ToString(cell, CultureInfo.InvariantCulture));
                            m.TableRows.Add(cells.ToArray());
                        }
                }

                ticket.Messages.Add(m);
            }

            var lastMsg = ticket.Messages.LastOrDefault();
            // "cerrado" and "resuelto" both close the ticket. Otherwise it is Answered when the
            // last message is not the customer's, and Waiting when it is, or when there are no
            // messages.
            ticket.Status = status == "cerrado" || status == "resuelto" ? Status.Closed : (lastMsg != null && lastMsg.Agent ? Status.Answered : Status.Waiting);
            var typing = Api.Str(t, "typing");
            // Only "cerrado" suppresses the typing flag.
            ticket.Typing = status != "cerrado" && (typing == "agent" || typing == "bot");
            ticket.ByBot = isBot;
            ticket.Rating = c.Rating;
            // Only "cerrado" tickets with no score can be rated, and only after a session has
            // supplied Rules that want this kind of ticket.
            ticket.CanRate = status == "cerrado" && c.Rating == 0 && Rules != null && Rules.Wanted(isBot);
            return ticket;
        }

        static string SpecialtyText(Dictionary<string, object> agent) {
            object raw;
            // A missing or null specialty yields null, so Agent falls back to localisation.
            if (agent == null || !agent.TryGetValue("specialty", out raw) || raw == null) return null;
            var map = raw as Dictionary<string, object>;
            if (map == null) return Convert.ToString(raw, CultureInfo.InvariantCulture);
            // A plain value is used as it is. A per-language map tries the current language, then
            // "es", then its first value.
            return Api.Str(map, L10n.Code) ?? Api.Str(map, "es") ?? map.Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).FirstOrDefault();
        }

        public static string BotLabel {
            get {
                // "ca" and "eu" get their own label. Every other language code gets the Spanish
                // one.
                if (L10n.Code == "ca") return "Assistent automàtic";
                if (L10n.Code == "eu") return "Laguntzaile automatikoa";
                return "Asistente automático";
            }
        }

        static void Raise() { if (Changed != null) Changed(null, EventArgs.Empty); }

        /// <summary>
        /// Reads the current list without calling CheckOwner.
        /// </summary>
        public static bool AnyTyping { get { return tickets.Any(t => t.Typing); } }

        // ---------------------------------------------------------------------
        // Environment
        // ---------------------------------------------------------------------

        public static readonly string[] Categories = { "cat.punches", "cat.account", "cat.app", "cat.other" };

        // What the device identifies as.
        public static string DeviceInfo(string appVersion) {
            // "Windows" remains if the registry cannot be read.
            var os = "Windows";
            try {
                using (var k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")) {
                    if (k != null) {
                        int build; int.TryParse(k.GetValue("CurrentBuild") as string, out build);
                        // When the key opens, build 22000 or higher is reported as Windows 11.
                        // Anything lower, including a build that fails to parse as 0, is reported
                        // as Windows 10.
                        os = build >= 22000 ? "Windows 11" : "Windows 10";
                        // DisplayVersion is preferred, with ReleaseId as the fallback.
                        var rel = k.GetValue("DisplayVersion") as string ?? k.GetValue("ReleaseId") as string;
                        if (!string.IsNullOrEmpty(rel)) os += " " + rel;
                    }
                }
            } catch (Exception) {}
            return L10n.F("device.info", os, appVersion);
        }

        // ---------------------------------------------------------------------
        // Demo conversations: a believable history for the studio and promotion videos,
        // shown only in preview mode.
        // ---------------------------------------------------------------------
        static List<Ticket> Samples() {
            var now = DateTime.Now;
            // Dates are relative to today, so the demo history always looks recent: twelve, three
            // and two days back.
            DateTime d1 = now.Date.AddDays(-12), d2 = now.Date.AddDays(-3), d3 = now.Date.AddDays(-2);
            var d4 = now.AddHours(-2);
            d4 = d4.AddSeconds(-d4.Second).AddMilliseconds(-d4.Millisecond); // a live conversation is read in whole minutes
            var list = new List<Ticket> {
                Sample(1038, "Pau", "sample1.subject", 0, Status.Closed,
                    UserMessage("sample1.q", d1.AddHours(9).AddMinutes(14)),
                    AgentMessage("Pau", "sample1.a", d1.AddHours(10).AddMinutes(2)),
                    UserMessage("sample1.q2", d1.AddHours(10).AddMinutes(20))),
                Sample(1041, "Oriol", "sample2.subject", 2, Status.Answered,
                    UserMessage("sample2.q", d2.AddHours(18).AddMinutes(41)),
                    AgentMessage("Oriol", "sample2.a", d3.AddHours(9).AddMinutes(5))),
                Sample(1044, "Iker", "sample3.subject", 1, Status.Waiting,
                    UserMessage("sample3.q", d4))
            };
            // Index 2 is ticket 1044, so the newest sample shows the agent typing.
            list[2].Typing = true;
            // The agent reply on ticket 1041 gets quick actions, including a call to Phone.
            list[1].Messages[1].Actions.AddRange(new[] {
                new Action { Type = ActionType.Reply, Text = L10n.T("a.works") },
                new Action { Type = ActionType.Reply, Text = L10n.T("a.still") },
                new Action { Type = ActionType.Call, Text = L10n.T("a.call"), Value = Phone }
            });
            return list;
        }

        // Mock seam for the studio capture: puts the closed demo case back into
        // the pending state or presents it as already rated.
        public static void PreviewRating(bool rated) {
            CheckOwner();
            // Default rules are installed so the demo rating prompt has rules to read.
            Rules = new RatingRules();
            var t = tickets.FirstOrDefault(x => x.Id == 1038);
            if (t == null) return;
            // The rated view shows four stars. The pending view clears the score so rating is
            // offered again.
            t.CanRate = !rated; t.Rating = rated ? 4 : 0;
        }

        static Ticket Sample(int id, string agent, string subject, int category, Status status, params Message[] messages) {
            // The subject is a localisation key, resolved here.
            var t = new Ticket { Id = id, Agent = agent, Subject = L10n.T(subject), Category = category, Status = status };
            t.Messages.AddRange(messages);
            return t;
        }

        static Message UserMessage(string key, DateTime at) { return new Message { Agent = false, Text = L10n.T(key), At = at }; }
        /// <summary>
        /// The agent's name is formatted into the localised text.
        /// </summary>
        static Message AgentMessage(string name, string key, DateTime at) { return new Message { Agent = true, Name = name, Text = L10n.F(key, name), At = at }; }

        public sealed class Message {
            public bool Agent;
            public bool Bot;
            public string Name;
            public string Text;
            public DateTime At;
            /// <summary>
            /// Position within the ticket's message list.
            /// </summary>
            public int Index;
            public List<string> TableCols;
            public List<string[]> TableRows;
            public string AttachmentName;
            public int AttachmentSize;
            public List<Action> Actions = new List<Action>();
        }

        public sealed class Action {
            public ActionType Type;
            public string Text;
            public string Value;
        }

        public sealed class Ticket {
            public int Id;
            public string Subject;
            public int Category;
            public Status Status;
            public bool Typing;
            public bool CanRate;
            public int Rating;
            public bool ByBot;
            /// <summary>
            /// Takes the time of the last message, so it needs at least one message.
            /// </summary>
            public DateTime Updated { get { return Messages[Messages.Count - 1].At; } }
            /// <summary>
            /// Tickets start attributed to the team until an agent is known.
            /// </summary>
            public string Agent = TeamName;
            public List<Message> Messages = new List<Message>();
        }

        sealed class Cached {
            /// <summary>
            /// Status, last message time and agent id, joined by Fetch to detect changes.
            /// </summary>
            public string Stamp;
            public Dictionary<string, object> Ticket;
            public List<Dictionary<string, object>> Messages;
            /// <summary>
            /// Score from the ticket's details. 0 means not rated.
            /// </summary>
            public int Rating;
        }

        public sealed class AgentInfo {
            public string Name;
            public string Role;
            public string Specialty;
            public string Languages;
            public string Hours;
            public string Phone;
        }

        public enum ActionType { Reply = 0, Close = 1, Call = 2 }

        public enum Status { Waiting = 0, Answered = 1, Closed = 2 }
    }
}
