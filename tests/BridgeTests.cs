/*
 * Tests the print bridge end to end: settings storage and address checks, the authenticated POST
 * client, the print-once job order, printer reporting, paper choice and label drawing, and a full
 * poll against a local service. xUnit builds a new BridgeTests for every test, so the constructor
 * gives each test its own empty Storage.Folder. Private BridgeForm members are reached by
 * reflection through Call and Field. Site stands in for the website's HTTP handler. The poll test
 * needs the STUB_QUEUE, STUB_URL and STUB_TOKEN environment variables to point at a running
 * service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Storage.Folder is shared by every test, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualaVo.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// A well-formed token of 45 characters; the save test cuts it to 44 to get a malformed
        /// one.
        /// </summary>
        const string Token = "tbmp_0123456789abcdefghijklmnopqrstuvwxyzABCD";

        public BridgeTests()
        {
            // A new GUID per test keeps files written by one test out of every other.
            Storage.Folder = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid());
        }

        // The website as the test sets it: one status and answer, and the last request kept.
        class Site : HttpMessageHandler
        {
            /// <summary>
            /// Defaults to 200; the refusal test sets 302 and 401 instead.
            /// </summary>
            public HttpStatusCode Status = HttpStatusCode.OK;
            public HttpRequestMessage Request;
            public Dictionary<string, object> Body;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                Request = request;
                // Arrays in the body come back as ArrayList, which the report test casts to.
                Body = Storage.Json.Deserialize<Dictionary<string, object>>(await request.Content.ReadAsStringAsync());
                // Every status gets the same body, so the Post test reads ok as true and the
                // refusal tests show Api rejects by status alone.
                return new HttpResponseMessage(Status) { Content = new StringContent("{\"ok\":true}") };
            }
        }

        /// <summary>
        /// Invokes a private parameterless instance method; anything it throws arrives wrapped in
        /// TargetInvocationException, which the save test unwraps.
        /// </summary>
        static object Call(object target, string name) =>
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, null);

        /// <summary>
        /// Reads a private instance field and casts it; a misspelled name makes GetField return
        /// null and this throws.
        /// </summary>
        static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        // Polls as a tick does. Mono posts every window's continuations to the thread that made
        // the first window, so here they run on the thread pool instead.
        static void Poll(BridgeForm form)
        {
            // Forces the private running field to true before the call.
            form.GetType().GetField("running", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            // With no context, awaits inside Poll resume on the pool, so Wait cannot block the
            // thread their continuations would need; finally restores the caller's context.
            try { ((Task)Call(form, "Poll")).Wait(); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        /// <summary>
        /// Builds a string dictionary from alternating keys and values; with no arguments it is
        /// empty, and an odd count throws on the last key.
        /// </summary>
        static Dictionary<string, object> Label(params string[] pairs)
        {
            var label = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) label[pairs[i]] = pairs[i + 1];
            return label;
        }

        [Fact]
        public void StorageReadsBackWhatItWroteAndMissingFileAsNew()
        {
            Storage.Write("settings.dat", new Config { Url = "https://a.example", Token = Token, Printer = "Labels" });
            // The second write replaces the whole object, so Printer reads back as "" rather than
            // "Labels".
            Storage.Write("settings.dat", new Config { Url = "https://b.example", Token = Token, ReceiptPrinter = "Receipts", Startup = true });
            var read = Storage.Read<Config>("settings.dat");
            Assert.Equal(new object[] { "https://b.example", Token, "", "Receipts", true },
                         new object[] { read.Url, read.Token, read.Printer, read.ReceiptPrinter, read.Startup });
            // The token never appears as plain text in the saved file.
            Assert.DoesNotContain(Token, File.ReadAllText(Path.Combine(Storage.Folder, "settings.dat")));
            // A file that was never written reads as a new object whose Id is "".
            Assert.Equal("", Storage.Read<Pending>("pending.dat").Id);
        }

        [Fact]
        public void OriginKeepsHttpsHostAndRefusesTheRest()
        {
            // Surrounding spaces and the trailing slash go; scheme, host and port stay.
            Assert.Equal("https://host.example:8443", Storage.Origin(" https://host.example:8443/ "));
            // In turn: plain HTTP, a page path, a query and user info, all refused with the same
            // message.
            foreach (var bad in new[] { "http://host.example", "https://host.example/app", "https://host.example/?a=1", "https://user:pw@host.example" })
                Assert.Equal("Enter the HTTPS website address without a page path.",
                             Assert.Throws<InvalidOperationException>(() => Storage.Origin(bad)).Message);
        }

        [Fact]
        public void SaveRefusesMalformedTokenAndWritesNothing()
        {
            using (var form = new BridgeForm(false))
            {
                Field<TextBox>(form, "url").Text = "https://host.example";
                // One character short of the valid token.
                Field<TextBox>(form, "token").Text = Token.Substring(0, 44);
                var refused = Assert.Throws<TargetInvocationException>(() => Call(form, "Save")).InnerException;
                Assert.Equal("Paste the print-agent token created in DravoRia settings.", refused.Message);
                // A refused save leaves no settings file behind.
                Assert.False(File.Exists(Path.Combine(Storage.Folder, "settings.dat")));
                Field<TextBox>(form, "token").Text = Token;
                Call(form, "Save");
            }
            // Read after the form is disposed, so the value comes from disk.
            Assert.Equal(Token, Storage.Read<Config>("settings.dat").Token);
        }

        [Fact]
        public async Task PostSendsBodyWithTokenAndParsesAnswer()
        {
            var site = new Site();
            using (var api = new Api(new Config { Url = "https://host.example", Token = Token }, site))
                Assert.Equal(true, (await api.Post("/api/v1/print/agent/v2/claim", new { a = 1 }))["ok"]);
            // The path is appended to the configured origin.
            Assert.Equal("https://host.example/api/v1/print/agent/v2/claim", site.Request.RequestUri.ToString());
            // The scheme is Print followed by the raw token.
            Assert.Equal("Print " + Token, site.Request.Headers.Authorization.ToString());
            // The anonymous object's integer round-trips as the int 1.
            Assert.Equal(1, site.Body["a"]);
        }

        [Fact]
        public async Task PostRefusesRedirectAndErrorStatus()
        {
            // A 302 is refused like a 401, and the message carries the number, e.g. "Server
            // returned HTTP 302. ..."
            foreach (var status in new[] { HttpStatusCode.Found, HttpStatusCode.Unauthorized })
                using (var api = new Api(new Config { Url = "https://host.example", Token = Token }, new Site { Status = status }))
                    Assert.Equal("Server returned HTTP " + (int)status + ". Check enrollment and connection.",
                                 (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Post("/x", new { }))).Message);
        }

        [Fact]
        public async Task PrintOnceSavesPrintingBeforePrintAndAcceptedBeforeAcknowledging()
        {
            var steps = new List<string>();
            await JobRunner.PrintOnce(new Pending { Id = "1", State = "new" }, p => steps.Add("save " + p.State),
                () => steps.Add("print"), () => { steps.Add("acknowledge"); return Task.CompletedTask; });
            // The printing state is saved before the print runs and accepted before the
            // acknowledgement is sent.
            Assert.Equal(new[] { "save printing", "print", "save accepted", "acknowledge" }, steps);
        }

        [Fact]
        public async Task PrintOnceRefusesAttemptedJobAndFailedPrintStaysPrinting()
        {
            var pending = new Pending { Id = "1", State = "printing" };
            bool acknowledged = false;
            // A job already saved as printing is refused before the print delegate runs, since its
            // "printed" exception never reaches the test.
            await Assert.ThrowsAsync<InvalidOperationException>(() => JobRunner.PrintOnce(pending, p => { },
                () => throw new Exception("printed"), () => Task.CompletedTask));
            pending.State = "new";
            // The print's own exception comes through unchanged.
            await Assert.ThrowsAsync<IOException>(() => JobRunner.PrintOnce(pending, p => { },
                () => throw new IOException(), () => { acknowledged = true; return Task.CompletedTask; }));
            // A failed print leaves the job in printing and never acknowledges it.
            Assert.Equal("printing", pending.State);
            Assert.False(acknowledged);
        }

        [Fact]
        public async Task ReportPostsEachInstalledPrinterWithPaperAndSavedRoles()
        {
            var site = new Site();
            using (var api = new Api(new Config { Url = "https://host.example", Token = Token }, site))
                await CentralBridge.Report(api, new Config { Printer = "Labels", ReceiptPrinter = "Receipts" });
            Assert.Equal("/api/v1/print/agent/v2/printers", site.Request.RequestUri.AbsolutePath);
            // Each printer entry carries name, paper, width and height, joined here as "paper
            // WxH".
            var printers = ((System.Collections.ArrayList)site.Body["printers"]).Cast<Dictionary<string, object>>()
                .ToDictionary(p => (string)p["name"], p => p["paper"] + " " + p["width"] + "x" + p["height"]);
            // The cups-pdf queues from stubs/printers.sh default to A4 (8.27 × 11.69 in).
            Assert.Equal("A4 827x1169", printers["Labels"]);
            // Both queues report the same A4 size, 827 by 1169 hundredths of an inch.
            Assert.Equal("A4 827x1169", printers["Receipts"]);
            // The saved roles are sent alongside as label_printer and receipt_printer.
            Assert.Equal(new object[] { "Labels", "Receipts" }, new[] { site.Body["label_printer"], site.Body["receipt_printer"] });
        }

        [Fact]
        public void PrintRefusesBlankOrUnknownPrinter()
        {
            // A blank name is refused before any printer lookup.
            Assert.Equal("Choose an installed Windows printer.", Assert.Throws<InvalidOperationException>(() =>
                CentralBridge.Print(Label("printer", ""), Labels.Sample())).Message);
            // Mono's PrinterSettings throws NullReferenceException for a name it does not know,
            // where Windows leaves IsValid false and Labels.Settings gives the message above.
            Assert.ThrowsAny<Exception>(() => CentralBridge.Print(Label("printer", "No such printer"), Labels.Sample()));
        }

        [Fact]
        public void DocumentSetsReceiptPaperAndKeepsDriverPaperForLabel()
        {
            // Sizes come from PaperSize in hundredths of an inch, always read through the Receipts
            // queue.
            string Paper(Dictionary<string, object> label)
            {
                using (var doc = Labels.Document("Receipts", label))
                    return doc.DefaultPageSettings.PaperSize.Width + "x" + doc.DefaultPageSettings.PaperSize.Height;
            }
            // 58 mm is 2.28 in, so 228 wide; every receipt size is 800, or 8 in, tall.
            Assert.Equal("228x800", Paper(Label("document_type", "receipt", "paper", "58mm")));
            // 80 mm is 3.15 in, so 315.
            Assert.Equal("315x800", Paper(Label("document_type", "receipt", "paper", "80mm")));
            Assert.Equal("850x1100", Paper(Label("document_type", "receipt", "paper", "letter")));
            // Without document_type receipt the paper key is ignored and the driver's A4 stays.
            Assert.Equal("827x1169", Paper(Label("paper", "58mm")));
        }

        [Fact]
        public void DrawPutsLogoAndTextOnPage()
        {
            string logo;
            using (var red = new Bitmap(20, 10))
            using (var png = new MemoryStream())
            {
                using (var g = Graphics.FromImage(red)) g.Clear(Color.Red);
                red.Save(png, ImageFormat.Png);
                // The logo is a 20 by 10 red PNG passed as base64.
                logo = Convert.ToBase64String(png.ToArray());
            }
            using (var page = new Bitmap(300, 200))
            {
                using (var g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    // The area starts 4 pixels in, so the logo drawn at 64 by 32 covers x 4 to 67
                    // and y 4 to 35.
                    Labels.Draw(g, new RectangleF(4, 4, 292, 192), Label("logo_b64", logo, "ticket_id", "TBM-1", "device", "Laptop"));
                }
                // The 20×10 logo is drawn 64×32 at the top left; the text goes below it.
                Assert.Equal(Color.Red.ToArgb(), page.GetPixel(60, 30).ToArgb());
                // (70, 30) lies just right of it.
                Assert.Equal(Color.White.ToArgb(), page.GetPixel(70, 30).ToArgb());
                // Indexes 0 to 29999 cover every column of rows 40 to 139; any pixel darker than
                // half brightness shows text was drawn below the logo.
                Assert.Contains(Enumerable.Range(0, 300 * 100), i => page.GetPixel(i % 300, 40 + i / 300).GetBrightness() < 0.5);
            }
        }

        [Fact]
        public void DrawRefusesSmallAreaAndLabelThatDoesNotFit()
        {
            using (var page = new Bitmap(100, 100))
            using (var g = Graphics.FromImage(page))
            {
                // A width of 29 is refused before anything is drawn.
                Assert.StartsWith("The printable area is too small.", Assert.Throws<InvalidOperationException>(() =>
                    Labels.Draw(g, new RectangleF(0, 0, 29, 100), Labels.Sample())).Message);
                // Twenty lines of body cannot fit 60 by 40.
                Assert.StartsWith("This label does not fit the selected paper.", Assert.Throws<InvalidOperationException>(() =>
                    Labels.Draw(g, new RectangleF(0, 0, 60, 40), Label("body", string.Join("\n", Enumerable.Repeat("line", 20))))).Message);
            }
        }

        [Fact]
        public void TextStripsControlCharactersBeforeCutting()
        {
            // "a\r\nbc" becomes "abc" and is then cut to "ab"; cutting first would have left only
            // "a".
            Assert.Equal("ab", Labels.Text(Label("k", "a\r\nbc"), "k", 2));
            // A missing key gives "".
            Assert.Equal("", Labels.Text(Label(), "k", 2));
        }

        [Fact]
        public void PollSavesClaimBeforePrintingAndReportsAcceptedHold()
        {
            // The job is dropped into the queue folder the local service serves from.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("STUB_QUEUE"), "poll-test.json"),
                "{\"printer\": \"Labels\", \"document\": {\"ticket_id\": \"TBM-7\", \"device\": \"Laptop\"}}");
            Storage.Write("settings.dat", new Config { Url = Environment.GetEnvironmentVariable("STUB_URL"), Token = Environment.GetEnvironmentVariable("STUB_TOKEN") });
            // Under Mono the printable area is 0 × 0, so the print fails and the claim stays held.
            using (var form = new BridgeForm(false)) Poll(form);
            var held = Storage.Read<Pending>("pending.dat");
            // The claim is saved before printing, under protocol 2 in the printing state.
            Assert.Equal(new object[] { 2, "printing" }, new object[] { held.Protocol, held.State });
            // The hold has a GUID id and a dispatch token to report with.
            Assert.True(Guid.TryParse(held.Id, out _) && held.DispatchToken != "");
            // A hold saved as "accepted" is reported with its dispatch token (the stand-in answers
            // 409 to any other) and cleared.
            held.State = "accepted";
            // Saved back so the next poll finds an accepted hold.
            Storage.Write("pending.dat", held);
            using (var form = new BridgeForm(false)) Poll(form);
            // Once reported, the hold is cleared, so pending.dat reads back as a new object.
            Assert.Equal("", Storage.Read<Pending>("pending.dat").Id);
        }
    }
}
