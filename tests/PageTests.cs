/*
 * Drives the DiscussionRoll web part end to end over HTTP. The constructor launches stubs/run-site
 * as a child process and waits until default.aspx answers. Each test then fetches the page and
 * posts back its hidden fields together with its own form fields, and Dispose stops the process.
 * Posts scrapes the rendered roll into title, board, modified time and body, so the assertions
 * compare what a browser would display. Changes live in the child's memory, so a later Get in the
 * same test sees them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DiscussionRoll.Tests
{
    // Each test gets the stand-in site anew from the start command, on a free port, and posts forms as a browser does.
    public class PageTests : IDisposable
    {
        /// <summary>
        /// Name prefix of a repeater row's controls. Appending one digit gives the row: Row + "3"
        /// is ...$ctl03, the fourth row, so only rows 0 to 9 can be addressed this way.
        /// </summary>
        const string Row = "DiscussionRollWP1$ctl00$repeater$ctl0";
        readonly Process site;
        readonly string address;
        /// <summary>
        /// Redirects are not followed, so the tests can assert the tool pane's redirect status and
        /// the Location header of the replies link.
        /// </summary>
        readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public PageTests()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped right away
            // so that the site can bind to the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            address = "http://127.0.0.1:" + port + "/default.aspx";
            // Runs in the folder four levels above the test binaries, where the relative path
            // stubs/run-site is found.
            site = Process.Start(new ProcessStartInfo("bash", "stubs/run-site " + port)
            {
                WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected and read asynchronously, which keeps the child from
            // blocking once the pipe's buffer fills.
            site.BeginOutputReadLine();
            // Polls every 200 ms until the page answers with success. The filter lets 600 failures
            // be retried, about two minutes, and the next failure propagates. If the process exits
            // first, the loop ends and the throw below reports it.
            for (int i = 0; !site.HasExited; i++)
            {
                try
                {
                    Get("");
                    return;
                }
                catch (AggregateException) when (i < 600)
                {
                    Thread.Sleep(200);
                }
            }
            throw new InvalidOperationException("stubs/run-site ended");
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill, then gives the site up to ten seconds to exit.
            Process.Start("kill", "-TERM " + site.Id).WaitForExit();
            site.WaitForExit(10000);
        }

        string Get(string query)
        {
            // .Result blocks and wraps any failure, including a non-success status, in an
            // AggregateException; the constructor's retry loop catches exactly that.
            return client.GetStringAsync(address + query).Result;
        }

        HttpResponseMessage Post(string page, string query, Dictionary<string, string> fields, bool partial = false)
        {
            // Copies every hidden input, such as view state and event validation, so ASP.NET
            // accepts the postback. The pattern needs the attributes in the order type, name, id,
            // value. Values are HTML-decoded because they are URL-encoded again below.
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // A given field overwrites a scraped field of the same name.
            foreach (KeyValuePair<string, string> field in fields)
                form[field.Key] = field.Value;
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, address + query);
            request.Content = new StringContent(string.Join("&", form.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value))),
                Encoding.UTF8, "application/x-www-form-urlencoded");
            // This header makes ASP.NET AJAX answer with a partial-rendering delta instead of a
            // full page.
            if (partial)
                request.Headers.Add("X-MicrosoftAjax", "Delta=true");
            return client.SendAsync(request).Result;
        }

        static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        // title, board, modified and body of each post shown
        static List<string[]> Posts(string page)
        {
            // The modified text runs to the end of the line; the body is the content of the span
            // inside the div that follows.
            return Regex.Matches(page, "<b>(.*?)</b> in (.*?), ([^\r\n]*)\\s*<div><span id=\"[^\"]*\">(.*?)</span>").Cast<Match>()
                .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value }).ToList();
        }

        static List<string> Bodies(string page)
        {
            return Posts(page).Select(p => p[3]).ToList();
        }

        // what the tool pane posts with OK: its text fields, checked boxes and the board check boxes checked
        static Dictionary<string, string> ToolPane(string pane, string postNum, string wordNum, bool showPicture, params string[] boards)
        {
            // Unchecked boxes are left out, as a browser leaves them out, so any board not named
            // is dropped from the selection.
            Dictionary<string, string> fields = new Dictionary<string, string> { { "PostNum", postNum }, { "WordNum", wordNum }, { "ok", "OK" } };
            if (showPicture)
                fields["ShowPicture"] = "on";
            // A box counts as a board when its name ends in $ and a number. It is posted with its
            // value only when that value is one of the named boards.
            foreach (Match box in Regex.Matches(pane, "type=\"checkbox\" name=\"([^\"]*\\$\\d+)\"[^>]* value=\"([^\"]*)\""))
                if (boards.Contains(box.Groups[2].Value))
                    fields[box.Groups[1].Value] = box.Groups[2].Value;
            return fields;
        }

        [Fact]
        public void RollShowsTheNewestPostsWithTheirSettings()
        {
            // With the default settings, five posts show newest first, with the author's picture
            // and a profile link.
            string page = Get("");
            Assert.Equal(new[] { "Thanks, the plan is final.", "Risks are in the shared folder.", "Fixed, it was the tray.", "The printer on floor 2 jams on every job.", "I will be there." }, Bodies(page));
            Assert.Contains("<img src=\"/_layouts/images/alice.png\"", page);
            Assert.Contains("<a href='http://my/personal/alice/'><span id=\"DiscussionRollWP1_ctl00_repeater_ctl00_lblPostedBy_0\">Alice Martin</span>", page);

            string pane = Get("?ToolPaneView=2");
            // Asks for 10 posts of 8 words with pictures off from both boards; saving answers with
            // a redirect.
            Assert.Equal(HttpStatusCode.Redirect, Post(pane, "?ToolPaneView=2", ToolPane(pane, "10", "8", false, "Team Discussion", "Help Desk")).StatusCode);
            page = Get("");
            List<DateTime> modified = Posts(page).Select(p => DateTime.ParseExact(p[2], "MM/dd/yyyy HH:mm:ss", null)).ToList();
            // Nine posts are shown although ten are allowed, and they are ordered newest first.
            Assert.Equal(9, modified.Count);
            Assert.Equal(modified.OrderByDescending(d => d), modified);
            // With the limit at 8 words, a longer body is cut to its first eight words followed by
            // " ...".
            Assert.Contains("Planning for the next quarter starts this month ...", Bodies(page));
            Assert.DoesNotContain("<img", page);
        }

        [Fact]
        public void EditPaneChoosesTheBoardsOfTheRoll()
        {
            string pane = Get("?ToolPaneView=2");
            // The pane offers one box per board title, in this order.
            Assert.Equal(new[] { "Team Discussion", "Help Desk" }, Regex.Matches(pane, "type=\"checkbox\" name=\"[^\"]*\\$\\d+\" value=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value));

            Assert.Equal(HttpStatusCode.Redirect, Post(pane, "?ToolPaneView=2", ToolPane(pane, "5", "50", true, "Help Desk")).StatusCode);
            // Only two Help Desk posts appear although five are allowed.
            Assert.Equal(new[] { "Help Desk", "Help Desk" }, Posts(Get("")).Select(p => p[1]));
            pane = Get("?ToolPaneView=2");
            // The saved choice is rendered back as checked.
            Assert.Contains("checked=\"checked\" value=\"Help Desk\"", pane);
            Assert.DoesNotContain("checked=\"checked\" value=\"Team Discussion\"", pane);
        }

        [Fact]
        public void ReplyShowsAtTheTopOfTheRoll()
        {
            string page = Get("");
            // The first row's reply box starts hidden.
            Assert.Contains("<div id=\"DiscussionRollWP1_ctl00_repeater_ctl00_divPostReply_0\" style=\"display:none\">", page);

            // An async postback as an UpdatePanel sends it: scriptManager names the panel, then
            // the button after "|", and __ASYNCPOST marks the request as asynchronous.
            string delta = Text(Post(page, "", new Dictionary<string, string>
            {
                { "scriptManager", "DiscussionRollWP1$ctl00$insertReply|" + Row + "0$btnSubmitReply" }, { "__ASYNCPOST", "true" },
                { Row + "0$txtReply", "Agreed.\r\nSee you there." }, { Row + "0$btnSubmitReply", "Reply" }
            }, true));
            // The new reply leads the delta, under the first row's topic and board, and its CRLF
            // is rendered as <br />.
            Assert.Equal(new[] { "Quarterly planning", "Team Discussion" }, Posts(delta)[0].Take(2));
            Assert.Equal("Agreed.<br />See you there.", Bodies(delta)[0]);
            // A fresh GET shows that the reply was kept in the site process.
            Assert.Equal("Agreed.<br />See you there.", Bodies(Get(""))[0]);
        }

        [Fact]
        public void EditReplyChangesItsBody()
        {
            // Posts row 1's edit box and Save button as an ordinary postback.
            string page = Text(Post(Get(""), "", new Dictionary<string, string> { { Row + "1$txbUpdateReply", "Risks are on the wiki." }, { Row + "1$btnUpdateReplySubmit", "Save" } }));

            Assert.Contains("Risks are on the wiki.", Bodies(page));
            Assert.DoesNotContain("Risks are in the shared folder.", Bodies(page));
        }

        [Fact]
        public void DeleteRemovesASubjectWithItsThreadOrAReplyAlone()
        {
            // Row 3 is a topic, so deleting it also removes its reply.
            string page = Text(Post(Get(""), "", new Dictionary<string, string> { { "__EVENTTARGET", Row + "3$lnkDelete" } }));
            Assert.DoesNotContain("Printer on floor 2", page);
            Assert.DoesNotContain("Fixed, it was the tray.", page);

            // Row 0 is a reply, so only that row goes and the rows below move up.
            page = Text(Post(page, "", new Dictionary<string, string> { { "__EVENTTARGET", Row + "0$lnkDelete" } }));
            Assert.Equal(new[] { "Risks are in the shared folder.", "I will be there." }, Bodies(page).Take(2));

            // The current user may not delete what is now row 1. The server answers 500 with the
            // message, its apostrophe HTML-encoded, and the post stays.
            HttpResponseMessage refused = Post(page, "", new Dictionary<string, string> { { "__EVENTTARGET", Row + "1$lnkDelete" } });
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("You don&#39;t have permission!", Text(refused));
            Assert.Contains("I will be there.", Bodies(Get("")));
        }

        [Fact]
        public void RepliesLinkOpensTheThread()
        {
            // Posting the link's event target makes the web part redirect to the thread's flat
            // view.
            HttpResponseMessage response = Post(Get(""), "", new Dictionary<string, string> { { "__EVENTTARGET", Row + "0$lnkReplies" } });

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // The expected URL uses the test's own host and port. The Location is unescaped
            // because the space in the folder name arrives encoded.
            Assert.Equal(address.Replace("default.aspx", "Lists/TeamDiscussion/Flat.aspx?RootFolder=Lists/TeamDiscussion/Quarterly planning&FolderCTID=0x012002"),
                Uri.UnescapeDataString(response.Headers.Location.OriginalString));
        }
    }
}
