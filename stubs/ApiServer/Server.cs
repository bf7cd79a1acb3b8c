// Stand-in for the service's API server (not the real server): serves http://127.0.0.1:N/API/
// and the advert pages, keeps its state in memory and logs each request and each mail it would send.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ApiServer
{
    public class Server : IDisposable
    {
        // The app's ApiHelper signs with this salt and sends this app id.
        private const string Salt = "YOUR_SIGNATURE_SALT";
        private const string AppID = "YOUR_APP_ID";
        private const string UnknownUser = "ERR103 The member could not be found.";
        private const string NoSuchEmail = "ERR214 There is no account with this email address.";
        private static readonly string[] FreephonePrefixes = { "0800", "0808", "0500" };

        private readonly object sync = new object();
        private readonly TextWriter log;
        private readonly ApiData data;
        // Freephone number -> the overlay number handed out for it.
        private readonly Dictionary<string, string> overlays = new Dictionary<string, string>();
        private readonly List<string> notes = new List<string>();
        private HttpListener listener;
        private Thread thread;

        public Server(string dataFile, TextWriter log)
        {
            this.log = log ?? TextWriter.Null;
            this.data = ApiData.Load(dataFile);
        }

        // The port it listens on, once started.
        public int Port { get; private set; }

        // The address for the app's WIZARD_API_URL.
        public string ApiUrl => "http://127.0.0.1:" + this.Port + "/API/";

        // Starts listening on 127.0.0.1:port; port 0 picks a free port (see Port).
        public void Start(int port)
        {
            if (0 == port)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            this.listener = new HttpListener();
            this.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.listener.Start();
            this.Port = port;
            this.thread = new Thread(this.Listen) { IsBackground = true, Name = "ApiServer" };
            this.thread.Start(this.listener);
        }

        public void Stop()
        {
            HttpListener running = this.listener;
            this.listener = null;
            if (running != null)
            {
                running.Close();
                this.thread.Join(2000);
            }
        }

        public void Dispose() => this.Stop();

        private void Listen(object state)
        {
            HttpListener running = (HttpListener)state;
            try
            {
                while (running.IsListening)
                {
                    HttpListenerContext context = running.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => this.Handle(context));
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string raw = context.Request.RawUrl ?? "/";
                int mark = raw.IndexOf('?');
                string path = mark < 0 ? raw : raw.Substring(0, mark);
                string query = mark < 0 ? String.Empty : raw.Substring(mark + 1);
                string host = context.Request.UserHostName ?? ("127.0.0.1:" + this.Port);

                if (path.Equals("/API/", StringComparison.OrdinalIgnoreCase) || path.Equals("/API", StringComparison.OrdinalIgnoreCase))
                {
                    Send(context, 200, "text/xml; charset=utf-8", this.Api(query, host));
                    return;
                }

                string page = path.StartsWith("/ads/", StringComparison.OrdinalIgnoreCase) ? this.AdvertPage(path.Substring(5)) : null;
                this.Log("GET " + path + (page == null ? " -> 404" : " -> advert"));
                Send(context, page == null ? 404 : 200, page == null ? "text/plain; charset=utf-8" : "text/html; charset=utf-8", page ?? "Not found\n");
            }
            catch (Exception ex)
            {
                this.Log("FAILED " + ex.GetType().Name + ": " + ex.Message);
                context.Response.Abort();
            }
        }

        private static void Send(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private void Log(string line)
        {
            lock (this.log)
            {
                this.log.WriteLine(line);
                this.log.Flush();
            }
        }

        // A mail it would send, logged after its request's line.
        private void Mail(string to, string subject, string body) => this.notes.Add("MAIL to=" + to + " subject=\"" + subject + "\" body=\"" + body + "\"");

        // Checks the signature (MD5 of the values in the order received, joined by the salt) and
        // the app id, then runs the method.
        private string Api(string query, string host)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            List<string> values = new List<string>();
            string signature = null;
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? String.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
                if ("signature" == key)
                {
                    signature = value;
                    continue;
                }
                values.Add(value);
                p[key] = value;
            }

            string method = Get(p, "method");
            string described = String.Join(" ", p.Where(x => "method" != x.Key)
                .Select(x => x.Key + "=" + (x.Key.Equals("password", StringComparison.OrdinalIgnoreCase) ? "***" : x.Value)));
            lock (this.sync)
            {
                Reply reply = signature != MD5Hex(String.Join(Salt, values)) ? Reply.Error("ERR001 The request signature is not valid.")
                    : AppID != Get(p, "appID") ? Reply.Error("ERR002 The application is not known.")
                    : this.Dispatch(method, p, host);
                this.Log("API " + (method.Length > 0 ? method : "(no method)") + " " + described + " -> " + reply.Status);
                this.notes.ForEach(this.Log);
                this.notes.Clear();
                return reply.ToXml();
            }
        }

        private Reply Dispatch(string method, Dictionary<string, string> p, string host)
        {
            switch (method)
            {
                case "adnos": return this.Adnos(p, host, false);
                case "adnosPrepay": return this.Adnos(p, host, true);
                case "prefixAndCallStatsGet": return this.PrefixAndCallStatsGet(p);
                case "wizardAppsGet": return this.WizardAppsGet();
                case "prepayUserLogin": return this.PrepayUserLogin(p);
                case "userActivationSend": return this.MailMember(p, false);
                case "createPrepayUser": return this.CreatePrepayUser(p);
                case "prepayHistoryGet": return this.PrepayHistoryGet(p);
                case "prepayUserWithdrawAccrued": return this.PrepayUserWithdrawAccrued(p);
                case "prepayUserPasswordResetRequest": return this.MailMember(p, true);
                case "prepayPhoneUserList": return this.PrepayPhoneUserList(p);
                default: return Reply.Error("ERR003 The method is not known.");
            }
        }

        // An overlay number for a freephone number; with an advert, adURL too, and with
        // doNotOverlayIfAdvert=1 the number itself as dni instead of an overlay number.
        // adnosPrepay counts each overlaid call for the member.
        private Reply Adnos(Dictionary<string, string> p, string host, bool prepay)
        {
            string number = Get(p, "number").Trim();
            if (number.Length < 8 || number.Length > 11 || !number.All(Char.IsAsciiDigit) || !FreephonePrefixes.Any(number.StartsWith))
            {
                return Reply.Error("ERR101 The number is not a freephone number.");
            }
            Member member = null;
            if (prepay && null == (member = this.FindMember(p)))
            {
                return Reply.Error(UnknownUser);
            }

            Reply reply = Reply.Ok();
            bool hasAdvert = this.data.Adverts.ContainsKey(number);
            if (hasAdvert && "1" == Get(p, "doNotOverlayIfAdvert"))
            {
                reply.Add("dni", number);
            }
            else
            {
                string overlay = this.Overlay(number);
                if (overlay == null)
                {
                    return Reply.Error("ERR102 There are no overlay numbers free.  Please try again later.");
                }
                reply.Add("overlayNumber", overlay);
                if (member != null)
                {
                    // Counted as a one-minute call earning the prefix's rate.
                    string rate = this.data.PrefixRates.GetValueOrDefault(number.Substring(0, 4), "0");
                    int pence = (int)Math.Round(Decimal.Parse(rate, CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero);
                    member.Calls++;
                    member.Duration += 60;
                    member.AccrueTotal += pence;
                    member.AccrueCurrent += pence;
                }
            }
            if (hasAdvert)
            {
                reply.Add("adURL", "http://" + host + "/ads/" + number);
            }
            return reply;
        }

        private Reply PrefixAndCallStatsGet(Dictionary<string, string> p)
        {
            Reply prefixes = new Reply();
            foreach (KeyValuePair<string, string> rate in this.data.PrefixRates)
            {
                prefixes.Add(rate.Key, rate.Value);
            }
            Reply reply = Reply.Ok().Add("prefixes", prefixes);

            string userID = Get(p, "userID");
            if (userID.Length > 0 && "0" != userID)
            {
                Member member = this.FindMember(p);
                if (member == null)
                {
                    return Reply.Error(UnknownUser);
                }
                bool pounds = "1" == Get(p, "returnTotalsInPounds");
                reply.Add("userValidation", new Reply()
                    .Add("validated", member.Validated ? "1" : "0")
                    .Add("callToValidate", member.CallToValidate));
                reply.Add("userStats", new Reply()
                    .Add("calls", Text(member.Calls))
                    .Add("accrueTotal", Money(member.AccrueTotal, pounds))
                    .Add("duration", Text(member.Duration)));
            }
            return reply;
        }

        private Reply WizardAppsGet()
        {
            Reply add = new Reply();
            foreach (OtherApp app in this.data.Apps)
            {
                add.Add("app", new Reply().Add("name", app.Name).Add("iconPath", app.IconPath).Add("appStoreURL", app.AppStoreURL));
            }
            return Reply.Ok().Add("add", add);
        }

        private Reply PrepayUserLogin(Dictionary<string, string> p)
        {
            Member member = this.FindByEmail(Get(p, "username"));
            if (member == null || member.Password != Get(p, "password"))
            {
                return Reply.WithStatus("LOGINFAILED").Add("userID", "0").Add("error", "ERR201 The email address or password is not correct.");
            }
            if (!member.Active)
            {
                return Reply.WithStatus("LOGINFAILED").Add("userID", Text(member.UserID)).Add("active", "0")
                    .Add("error", "ERR202 This account has not been activated yet.");
            }

            string identifier = Get(p, "identifier");
            if (identifier.Length > 0 && !member.Identifiers.Contains(identifier))
            {
                member.Identifiers.Add(identifier);
            }
            if (Get(p, "cli").Length > 0)
            {
                member.Cli = Get(p, "cli");
            }
            return Reply.Ok().Add("userID", Text(member.UserID)).Add("balance", Text(member.CurrentBalance)).Add("active", "1");
        }

        private Reply CreatePrepayUser(Dictionary<string, string> p)
        {
            string[] required = { "firstName", "lastName", "email", "password", "phone", "addressLine1", "town", "postcode", "countryCode" };
            string missing = required.FirstOrDefault(name => Get(p, name).Trim().Length == 0);
            if (missing != null)
            {
                return Reply.Error("ERR211 Please fill in the field " + missing + ".");
            }
            string email = Get(p, "email").Trim();
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                return Reply.Error("ERR212 The email address is not valid.");
            }
            if (this.FindByEmail(email) != null)
            {
                return Reply.Error("ERR213 An account with this email address already exists.");
            }

            Member member = new Member
            {
                UserID = this.data.Members.Select(m => m.UserID).DefaultIfEmpty(1000).Max() + 1,
                Email = email,
                Password = Get(p, "password"),
                FirstName = Get(p, "firstName").Trim(),
                LastName = Get(p, "lastName").Trim(),
                Cli = Get(p, "phone").Trim(),
                CallToValidate = this.data.CallToValidate,
                Identifiers = new List<string>()
            };
            this.data.Members.Add(member);
            this.SendActivationMail(member);
            return Reply.Ok().Add("userID", Text(member.UserID));
        }

        private Reply PrepayHistoryGet(Dictionary<string, string> p)
        {
            Member member = this.FindMember(p);
            if (member == null)
            {
                return Reply.Error(UnknownUser);
            }
            bool pounds = "1" == Get(p, "returnTotalsInPounds");
            Reply reply = Reply.Ok()
                .Add("accrueTotal", Money(member.AccrueTotal, pounds))
                .Add("accrueCurrent", Money(member.AccrueCurrent, pounds))
                .Add("currentBalance", Money(member.CurrentBalance, pounds))
                .Add("userCanWithdraw", member.UserCanWithdraw ? "1" : "0");
            if (member.PendingWithdrawal > 0)
            {
                reply.Add("pendingWithdrawal", Money(member.PendingWithdrawal, pounds));
            }
            return reply;
        }

        private Reply PrepayUserWithdrawAccrued(Dictionary<string, string> p)
        {
            Member member = this.FindMember(p);
            if (member == null)
            {
                return Reply.Error(UnknownUser);
            }
            string payment = Get(p, "paypalEmailAddress").Trim();
            string phone = Get(p, "contactPhoneNumber").Trim();
            if (payment.Length == 0 && phone.Length == 0)
            {
                return Reply.Error("ERR301 Please give a payment e-mail address or a contact phone number.");
            }
            if (!member.UserCanWithdraw || member.AccrueCurrent <= 0)
            {
                return Reply.Error("ERR302 There is nothing to withdraw at the moment.");
            }

            member.PendingWithdrawal += member.AccrueCurrent;
            member.AccrueCurrent = 0;
            member.UserCanWithdraw = false;
            this.notes.Add("WITHDRAWAL userID=" + member.UserID + " amount=" + Money(member.PendingWithdrawal, true)
                + (payment.Length > 0 ? " paypalEmailAddress=" + payment : " contactPhoneNumber=" + phone));
            return Reply.Ok();
        }

        // userActivationSend and prepayUserPasswordResetRequest: the mail to a known e-mail address.
        private Reply MailMember(Dictionary<string, string> p, bool reset)
        {
            Member member = this.FindByEmail(Get(p, "email"));
            if (member == null)
            {
                return Reply.Error(NoSuchEmail);
            }
            if (reset)
            {
                this.Mail(member.Email, "Reset your password", "Follow http://accounts.example/reset?user=" + member.UserID + " to choose a new password.");
            }
            else
            {
                this.SendActivationMail(member);
            }
            return Reply.Ok();
        }

        // The e-mails that logged in from this phone, one "username" member each.
        private Reply PrepayPhoneUserList(Dictionary<string, string> p)
        {
            string identifier = Get(p, "identifier");
            List<Member> members = this.data.Members.Where(m => identifier.Length > 0 && m.Identifiers.Contains(identifier)).ToList();
            if (members.Count == 0)
            {
                return Reply.WithStatus("WARNING").Add("error", "ERR401 No members have logged in on this phone.");
            }
            Reply reply = Reply.Ok();
            foreach (Member member in members)
            {
                reply.Add("username", member.Email);
            }
            return reply;
        }

        // The advert page for a number: its text, a link per other number and the continue link.
        private string AdvertPage(string number)
        {
            Advert advert;
            lock (this.sync)
            {
                if (!this.data.Adverts.TryGetValue(number, out advert))
                {
                    return null;
                }
            }
            StringBuilder sb = new StringBuilder();
            string title = WebUtility.HtmlEncode(advert.Title ?? "Advert");
            sb.Append("<html><head><title>").Append(title).Append("</title></head><body>\n");
            sb.Append("<h2>").Append(title).Append("</h2>\n<p>").Append(WebUtility.HtmlEncode(advert.Text ?? String.Empty)).Append("</p>\n");
            foreach (AdvertLink link in advert.Links ?? new List<AdvertLink>())
            {
                sb.Append("<p><a href=\"http://adurl/").Append(WebUtility.HtmlEncode(link.Number)).Append("\">")
                  .Append(WebUtility.HtmlEncode(link.Text ?? link.Number)).Append("</a></p>\n");
            }
            sb.Append("<p><a href=\"http://adurl/continue\">Continue with call</a></p>\n</body></html>\n");
            return sb.ToString();
        }

        private string Overlay(string number)
        {
            OverlayRange range = this.data.OverlayRange;
            if (!this.overlays.ContainsKey(number) && this.overlays.Count < range.Count)
            {
                long next = Int64.Parse(range.Start, CultureInfo.InvariantCulture) + this.overlays.Count;
                this.overlays[number] = next.ToString(CultureInfo.InvariantCulture).PadLeft(range.Start.Length, '0');
            }
            return this.overlays.GetValueOrDefault(number);
        }

        private Member FindMember(Dictionary<string, string> p) => this.data.Members.FirstOrDefault(m => Text(m.UserID) == Get(p, "userID").Trim());

        private Member FindByEmail(string email) => this.data.Members.FirstOrDefault(m => String.Equals(m.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

        private void SendActivationMail(Member member) =>
            this.Mail(member.Email, "Activate your account", "Follow http://accounts.example/activate?user=" + member.UserID + " to activate your account.");

        private static string Get(Dictionary<string, string> p, string key) => p.TryGetValue(key, out string value) ? value : String.Empty;

        private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);

        // Pence as "1250", or as pounds "12.50" when asked for.
        private static string Money(int pence, bool pounds) => pounds ? (pence / 100m).ToString("0.00", CultureInfo.InvariantCulture) : Text(pence);

        private static string MD5Hex(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
