/*
 * A Windows Forms window stores a server origin and a print-agent token, lets the operator pick a
 * label printer and a receipt printer, and runs a polling loop that claims print jobs from the
 * server and prints them. A timer calls Poll, which does nothing unless the bridge is running,
 * idle and free of storage faults; otherwise it reports printers, claims a job, records it on disk
 * as pending before fetching and printing it, and then reports the result. The pending record
 * survives restarts. While it exists, Start and Save refuse to run until the operator confirms the
 * job, allows a retry, or clears the hold. The running, busy and storageFault flags are shared by
 * every handler, and UpdateStatus recomputes from them which controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QualaVo
{
    public sealed class BridgeForm : Form
    {
        private readonly TextBox url = new TextBox();
        private readonly TextBox token = new TextBox();
        private readonly ComboBox printers = new ComboBox();
        private readonly ComboBox receiptPrinters = new ComboBox();
        private readonly Label defaults = new Label();
        private readonly Label status = new Label();
        private readonly CheckBox startup = new CheckBox();
        private readonly Button start = new Button();
        private readonly Button stop = new Button();
        private readonly Button printed = new Button();
        private readonly Button retry = new Button();
        private readonly Timer timer = new Timer();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ListBox log = new ListBox();
        private readonly FlowLayoutPanel review = new FlowLayoutPanel { AutoSize = true };
        private Config config = new Config();
        /// <summary>
        /// The job that was claimed but not yet acknowledged to the server; an empty Id means there
        /// is none.
        /// </summary>
        private Pending pending = new Pending();
        private bool running;
        /// <summary>
        /// Set while Poll or Resolve is awaiting the server; it stops a timer tick from starting an
        /// overlapping poll, blocks closing the window, and locks the settings fields.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only when the saved files cannot be read in the constructor and never cleared
        /// afterwards, so Save, Start, Poll and job review stay disabled for the life of the
        /// window.
        /// </summary>
        private bool storageFault;

        public BridgeForm(bool background)
        {
            Text = "DravoRia Print Bridge";
            ClientSize = new Size(740, 780);
            MinimumSize = new Size(650, 600);
            Font = new Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            var p = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 0, AutoScroll = true };
            Controls.Add(p);
            Add(p, new Label { Text = "Connect a Windows printer", Font = new Font(Font.FontFamily, 17, FontStyle.Bold), AutoSize = true });
            Add(p, new Label { Text = "Printers, roles and preferences are managed in DravoRia Settings → Printing.", AutoSize = true });
            Add(p, new Label { Text = "DravoRia website", AutoSize = true });
            url.Text = config.Url;
            Add(p, url);
            Add(p, new Label { Text = "Print-agent token (Settings → Windows print bridge enrollment)", AutoSize = true });
            token.UseSystemPasswordChar = true;
            Add(p, token);
            var link = new LinkLabel { Text = "Open DravoRia to create an agent token", AutoSize = true };
            // Runs through Safe, so a bad origin or a failed browser launch shows up as a status
            // message instead of an unhandled exception.
            link.LinkClicked += (s, e) => Safe(() => Process.Start(Storage.Origin(url.Text) + "/#settings"));
            Add(p, link);
            printers.DropDownStyle = ComboBoxStyle.DropDownList;
            printers.Visible = false;
            receiptPrinters.DropDownStyle = ComboBoxStyle.DropDownList;
            receiptPrinters.Visible = false;
            var printerButtons = new FlowLayoutPanel { AutoSize = true };
            Add(p, printerButtons);
            printerButtons.Controls.Add(Button("Refresh printers", () => RefreshPrinters()));
            printerButtons.Controls.Add(Button("Windows printer settings", () => Process.Start("ms-settings:printers")));
            defaults.AutoSize = true;
            defaults.MaximumSize = new Size(640, 0);
            Add(p, defaults);
            Add(p, new Label { Text = "Use Settings → Printing on the website for test prints, printer roles and job review.", AutoSize = true });
            startup.Text = "Start the saved bridge when I sign in to Windows";
            startup.AutoSize = true;
            Add(p, startup);
            var actions = new FlowLayoutPanel { AutoSize = true };
            Add(p, actions);
            actions.Controls.Add(Button("Save settings", Save));
            start.Text = "Start bridge";
            start.AutoSize = true;
            start.Click += (s, e) => Safe(Start);
            actions.Controls.Add(start);
            stop.Text = "Pause";
            stop.AutoSize = true;
            // Pause only clears running; a poll that is already awaiting the server carries on
            // until it finishes, because busy is tracked separately.
            stop.Click += (s, e) => { running = false; UpdateStatus("Paused. No new jobs will be claimed."); };
            actions.Controls.Add(stop);
            actions.Controls.Add(Button("Hide to tray", () => Hide()));
            status.AutoSize = true;
            status.MaximumSize = new Size(640, 0);
            Add(p, status);
            Add(p, review);
            printed.Text = "Confirm pending job printed";
            printed.AutoSize = true;
            // These handlers are async void, so Resolve catches its own failures rather than
            // letting them escape to the event loop.
            printed.Click += async (s, e) => await Resolve(true);
            review.Controls.Add(printed);
            retry.Text = "Allow retry after checking printer";
            retry.AutoSize = true;
            retry.Click += async (s, e) => await Resolve(false);
            review.Controls.Add(retry);
            review.Controls.Add(Button("Clear hold after server review", ClearHold));
            log.Height = 120;
            Add(p, log);
            Add(p, new Label
            {
                Text = "Labels and confirmed-payment receipts use separate printers. Invoices and check-in slips also support browser printing.\n" +
                       "Pause the bridge before changing printer settings. No inbound ports are needed.",
                AutoSize = true
            });
            printers.SelectedIndexChanged += (s, e) => Safe(ShowDefaults);
            timer.Interval = 10000;
            // Start sets the interval to 1 so the first poll fires almost at once; each tick
            // restores the 10-second interval before polling, and a tick that arrives while a poll
            // is awaiting returns at once because busy is set.
            timer.Tick += async (s, e) => { timer.Interval = 10000; await Poll(); };
            timer.Start();
            tray.Icon = SystemIcons.Application;
            tray.Text = "DravoRia Print Bridge";
            tray.Visible = true;
            tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menu.Items.Add("Exit", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            FormClosing += (s, e) =>
            {
                // Closing is refused mid-job so that a claimed job is not abandoned between
                // printing and acknowledging it.
                if (busy) { e.Cancel = true; MessageBox.Show(this, "A job is still in progress. Pause and wait for it to finish."); return; }
                running = false; tray.Visible = false;
            };
            try
            {
                // If either read throws, config and pending keep their default-constructed values,
                // and the fault flag disables printing instead of starting with a possibly lost
                // pending record.
                config = Storage.Read<Config>("settings.dat");
                pending = Storage.Read<Pending>("pending.dat");
            }
            catch
            {
                storageFault = true;
                UpdateStatus("Saved settings could not be read. Printing is disabled to protect any pending job. Restore the Windows account's saved configuration.");
            }
            // Runs even after a read failure, in which case the fields show the default Config
            // values.
            url.Text = config.Url; token.Text = config.Token; startup.Checked = config.Startup;
            // Called outside Safe; running and busy are still false here, so its guard cannot
            // throw.
            RefreshPrinters();
            if (pending.Id != "") UpdateStatus("A previous job needs review. Check the printer before confirming or retrying it.");
            else if (!storageFault) UpdateStatus("Save the server and token, then start to report this computer’s printers.");
            // The automatic start runs only for a background launch with startup saved, no storage
            // fault and no pending job. Safe swallows a failed Start, leaving running false, so
            // the window stays visible to show why.
            Shown += (s, e) => { if (background && config.Startup && !storageFault && pending.Id == "") { Safe(Start); if (running) Hide(); } };
        }

        /// <summary>
        /// RowCount++ hands each control the next free row index while growing the table, and every
        /// row is auto-sized.
        /// </summary>
        private static void Add(TableLayoutPanel panel, Control control)
        {
            control.Margin = new Padding(0, 5, 0, 5);
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(control, 0, panel.RowCount++);
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        /// <summary>
        /// Wraps the action in Safe so any exception from a button becomes a status message.
        /// </summary>
        private Button Button(string text, Action action)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => Safe(action);
            return b;
        }

        /// <summary>
        /// InvalidOperationException messages are written for the operator and shown verbatim; any
        /// other exception shows only its type name.
        /// </summary>
        private void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex) { UpdateStatus(ex is InvalidOperationException ? ex.Message : "Windows could not complete that action (" + ex.GetType().Name + ")."); }
        }

        private void UpdateStatus(string message, bool record = true)
        {
            status.Text = message;
            // A refresh that keeps the current status (after a poll or review) adds no log entry.
            if (record) log.Items.Insert(0, DateTime.Now.ToShortTimeString() + "  " + message);
            while (log.Items.Count > 30) log.Items.RemoveAt(log.Items.Count - 1);
            // The review buttons are shown whenever a job is pending but can only be used when
            // idle and free of storage faults. For example, while running, Start is disabled,
            // Pause is enabled and every settings field is locked.
            review.Visible = pending.Id != "";
            printed.Enabled = retry.Enabled = pending.Id != "" && !busy && !storageFault;
            start.Enabled = !running && !busy && !storageFault;
            stop.Enabled = running;
            url.Enabled = token.Enabled = printers.Enabled = receiptPrinters.Enabled = startup.Enabled = !running && !busy;
        }

        /// <summary>
        /// Convert.ToString turns a null selection into "", so no selection and the blank first
        /// entry both read as no printer.
        /// </summary>
        private string Selected() => Convert.ToString(printers.SelectedItem);

        /// <summary>
        /// Both lists are rebuilt from the installed printers with a leading blank entry. The
        /// operator's current choice is kept where possible, otherwise the saved printer is used.
        /// </summary>
        private void RefreshPrinters()
        {
            if (running || busy) throw new InvalidOperationException("Pause before changing printers.");
            string selected = Selected();
            printers.Items.Clear(); printers.Items.Add("");
            foreach (string name in PrinterSettings.InstalledPrinters) printers.Items.Add(name);
            printers.SelectedItem = selected != "" ? selected : config.Printer;
            string selectedReceipt = Convert.ToString(receiptPrinters.SelectedItem);
            receiptPrinters.Items.Clear(); receiptPrinters.Items.Add("");
            foreach (string name in PrinterSettings.InstalledPrinters) receiptPrinters.Items.Add(name);
            receiptPrinters.SelectedItem = selectedReceipt != "" ? selectedReceipt : config.ReceiptPrinter;
            ShowDefaults();
        }

        private void ShowDefaults()
        {
            // No printer is chosen automatically; the blank entry leaves the bridge without a
            // label printer until one is picked.
            if (Selected() == "") { defaults.Text = "Select a printer. No printer is selected automatically."; return; }
            var settings = Labels.Settings(Selected());
            PageSettings page = settings.DefaultPageSettings;
            // PaperSize dimensions are in hundredths of an inch, so a width of 400 shows as "4"
            // and 637 shows as "6.37".
            defaults.Text = page.PaperSize.PaperName + " · " + (page.PaperSize.Width / 100.0).ToString("0.##") +
                            " × " + (page.PaperSize.Height / 100.0).ToString("0.##") + " inches · " +
                            (page.Landscape ? "Landscape" : "Portrait") + " · " + (page.Color ? "Color" : "Monochrome") +
                            " · Copies: " + settings.Copies;
        }

        private void Save()
        {
            // Saving is blocked while a job is pending so the enrollment recorded with that job
            // cannot change under it.
            if (running || busy || pending.Id != "" || storageFault) throw new InvalidOperationException("Pause and resolve pending jobs before changing saved settings.");
            string origin = Storage.Origin(url.Text);
            string agentToken = token.Text.Trim();
            // The token must be "tbmp_" followed by 40 to 100 letters, digits, underscores or
            // hyphens, after trimming whitespace.
            if (!Regex.IsMatch(agentToken, "^tbmp_[A-Za-z0-9_-]{40,100}$"))
                throw new InvalidOperationException("Paste the print-agent token created in DravoRia settings.");
            config = new Config { Url = origin, Token = agentToken, Printer = Selected(),
                                  ReceiptPrinter = Convert.ToString(receiptPrinters.SelectedItem),
                                  Startup = startup.Checked };
            // Settings are written before the Run key is updated, so a registry failure still
            // leaves the new settings saved.
            Storage.Write("settings.dat", config);
            using (var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                if (config.Startup) key.SetValue("QualaVo", "\"" + Application.ExecutablePath + "\" --background");
                else key.DeleteValue("QualaVo", false);
            UpdateStatus("Settings saved for this Windows account. Token is encrypted locally.");
        }

        private void Start()
        {
            if (pending.Id != "") throw new InvalidOperationException("Resolve the previous job before starting.");
            // Save runs first, so an invalid token, a pending job or a storage fault throws before
            // running is set.
            Save(); running = true; UpdateStatus("Running. Waiting for labels and receipts from DravoRia."); timer.Interval = 1;
        }

        private void Preview()
        {
            if (running || busy) throw new InvalidOperationException("Pause before opening the preview.");
            // The using blocks dispose of the document and the dialog once the modal preview
            // closes.
            using (var document = Labels.Document(Selected(), Labels.Sample()))
            using (var dialog = new PrintPreviewDialog { Document = document, Width = 900, Height = 650 })
                dialog.ShowDialog(this);
        }

        private void PreviewReceipt()
        {
            if (running || busy) throw new InvalidOperationException("Pause before opening the preview.");
            // A fixed sample receipt built the same way as a job dictionary, so it can be rendered
            // without contacting the server.
            var sample = new Dictionary<string, object> {
                { "document_type", "receipt" }, { "paper", "driver" }, { "heading", "Payment receipt" },
                { "body", "Invoice: TEST-1\nPayment received: $25.00\nNo payment was processed." } };
            using (var document = Labels.Document(Convert.ToString(receiptPrinters.SelectedItem), sample))
            using (var dialog = new PrintPreviewDialog { Document = document, Width = 900, Height = 650 })
                dialog.ShowDialog(this);
        }

        private void TestPrint()
        {
            if (running || busy) throw new InvalidOperationException("Pause before printing a test label.");
            Labels.Settings(Selected());
            // The operator must confirm before anything reaches the printer; answering No returns
            // without printing or changing the status.
            if (MessageBox.Show(this, "Send a test label to " + Selected() + " using its saved driver settings?",
                "Test print", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            using (var document = Labels.Document(Selected(), Labels.Sample())) document.Print();
            UpdateStatus("Windows accepted the test label. Check the physical output.");
        }

        /// <summary>
        /// A pending job records the origin and a hash of the token that claimed it; it is only
        /// resumed or resolved under that same enrollment.
        /// </summary>
        private bool SameAgent() => pending.Url == config.Url &&
            pending.AgentHash == Storage.TokenHash(config.Token);

        private async Task Poll()
        {
            if (!running || busy || storageFault) return;
            busy = true;
            try
            {
                using (var api = new Api(config))
                {
                    Dictionary<string, object> job = null;
                    if (pending.Id != "")
                    {
                        // A leftover record is only resubmitted as a success when its state is
                        // "accepted" and it belongs to this agent; anything else pauses the bridge
                        // for manual review.
                        if (pending.State != "accepted" || !SameAgent()) throw new InvalidOperationException("A previous print attempt needs review.");
                        await Complete(api, true);
                        return;
                    }
                    // Printers are reported on every poll before a claim, so the server sees this
                    // computer's printers even when no job is waiting.
                    await CentralBridge.Report(api, config);
                    var claim = await api.Post("/api/v1/print/agent/v2/claim", new { });
                    Dictionary<string, object> document = null;
                    if (claim.TryGetValue("job", out object value) && value != null)
                    {
                        job = (Dictionary<string, object>)value;
                        string jobId = Convert.ToString(job["id"]);
                        // The id is checked as a GUID before it is inserted into request paths and
                        // saved.
                        if (!Guid.TryParse(jobId, out _)) throw new InvalidOperationException("Invalid job identifier from server.");
                        pending = new Pending { Id = jobId, State = "new", Url = config.Url,
                            AgentHash = Storage.TokenHash(config.Token), Protocol = 2,
                            DispatchToken = Convert.ToString(job["dispatch_token"]) };
                        // The pending record reaches disk before the document is fetched or
                        // printed, so a crash after the claim leaves a hold that blocks restarting
                        // until someone reviews it.
                        Storage.Write("pending.dat", pending);
                        document = await api.Post("/api/v1/print/agent/v2/jobs/" + jobId + "/document", new { });
                    }
                    // Printing and updates to the pending record are delegated to
                    // JobRunner.PrintOnce. It receives a callback that persists each update to
                    // pending.dat, the print action, and Complete as the acknowledgement.
                    if (job != null) await JobRunner.PrintOnce(pending, p => Storage.Write("pending.dat", p), () => CentralBridge.Print(job, document), () => Complete(api, true));
                }
            }
            catch (Exception ex)
            {
                // Any failure pauses the bridge. If a job is pending, the message warns against
                // reprinting, because it cannot tell whether the printer produced output.
                running = false;
                UpdateStatus(pending.Id != "" ? "Paused: a job needs review. Do not reprint until you check the printer." :
                    (ex is InvalidOperationException ? ex.Message : "Connection failed. Check the website and start again."));
            }
            finally { busy = false; UpdateStatus(status.Text, false); }
        }

        private async Task Complete(Api api, bool ok)
        {
            // Protocol 2 jobs report to the v2 result endpoint with their dispatch token; any
            // other protocol uses the older complete endpoint with an ok flag.
            if (pending.Protocol == 2)
            {
                await api.Post("/api/v1/print/agent/v2/jobs/" + pending.Id + "/result", new {
                    dispatch_token = pending.DispatchToken, outcome = ok ? "submitted" : "failed", spooler_id = "",
                    error = ok ? "" : "Operator checked printer; retry requires server review" });
            }
            else
                await api.Post("/api/v1/print/jobs/" + pending.Id + "/complete", new { ok = ok,
                    error = ok ? "" : "Operator checked printer and explicitly allowed retry" });
            // The local record is cleared only after the server call returns; if the post throws,
            // the hold stays on disk and in memory.
            Storage.Write("pending.dat", new Pending());
            pending = new Pending();
            UpdateStatus(ok ? "Windows accepted the document; server acknowledged the result." : "Retry requested. Start the bridge when ready.");
        }

        /// <summary>
        /// Operator review: true reports the job as printed, false reports it as failed so the
        /// server can allow a retry.
        /// </summary>
        private async Task Resolve(bool ok)
        {
            if (busy || pending.Id == "" || storageFault) return;
            if (!SameAgent()) { UpdateStatus("Pending job belongs to a different enrollment. Restore its saved configuration."); return; }
            if (MessageBox.Show(this, ok ? "Have you checked that this job printed?" :
                "Confirm you checked the printer. Retrying may produce a duplicate if the previous job printed.",
                "Review print job", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Running is cleared so no poll starts after the review, and busy blocks a second
            // review or a close while the request is in flight.
            running = false;
            busy = true;
            try
            {
                using (var api = new Api(config)) await Complete(api, ok);
            }
            catch
            {
                UpdateStatus("Could not update the pending job. Review its status in DravoRia Settings before retrying.");
            }
            finally { busy = false; UpdateStatus(status.Text, false); }
        }
        /// <summary>
        /// Removes only the local hold and never contacts the server; the confirmation text warns
        /// that a queued server job is not cancelled.
        /// </summary>
        private void ClearHold()
        {
            if (running || busy || pending.Id == "" || storageFault) throw new InvalidOperationException("Pause before reviewing a pending job.");
            if (MessageBox.Show(this, "Job: " + pending.Id + "\n\nCheck this job in DravoRia Settings and check the physical printer first. Clear this local hold only after the server job is completed, or after you deliberately arrange a retry. Clearing it does not cancel a queued server job.\n\nHave you reviewed and resolved it?",
                "Clear reviewed hold", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Storage.Write("pending.dat", new Pending()); pending = new Pending(); UpdateStatus("Local hold cleared. Bridge remains paused.");
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and tray icon are not children of the form, so they are disposed of here
            // explicitly.
            if (disposing) { timer.Dispose(); tray.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
