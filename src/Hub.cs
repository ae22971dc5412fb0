/*
 * Builds the hub window as a top-down column of rows, each section pairing its buttons with two
 * labels: one shows the JSON the last call returned, the other the status read back after it.
 * Every click runs through Button, which keeps that button disabled while its async job runs, and
 * calls into NetTool, TtsTool or Updater. The update check task is started before the window and
 * handed in; Load first shows the current region, optimisation and TTS status, then awaits that
 * check. The install button appears only when Updater reports a ready version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorviRio
{
    // The hub's window: the region lock, the optimisations, the TTS tool and the staged update,
    // each call's JSON answer shown as it comes back beside the state it leaves.
    internal sealed class Hub : Form
    {
        /// <summary>
        /// Outer column: every Row call appends one horizontal panel here, so the order of Row
        /// calls in the constructor is the order on screen, and AutoScroll lets the form scroll
        /// once the rows outgrow its height.
        /// </summary>
        readonly FlowLayoutPanel rows = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
        };
        readonly TextBox game = new TextBox { Width = 160 }, exes = new TextBox { Width = 220 };
        /// <summary>
        /// One checkbox per NetTool.OptKeys entry, labelled with the key itself, so the Apply
        /// handler can send the checked boxes' Text values back as item keys.
        /// </summary>
        readonly CheckBox[] items = NetTool.OptKeys.Select(k => new CheckBox { Text = k, AutoSize = true }).ToArray();
        readonly ComboBox dns = new ComboBox { Width = 140 };
        readonly Label regionAnswer = Answer(), regionState = Answer(), optAnswer = Answer(), optState = Answer(),
            ttsAnswer = Answer(), ttsState = Answer(), update = Answer();
        readonly Button apply = new Button { Text = "Install update", AutoSize = true, Visible = false };
        readonly Timer ttsPoll = new Timer { Interval = 500 };

        public Hub(Task check)
        {
            Text = "LorviRio"; Width = 760; Height = 620;
            // Setting SelectedIndex to 0 needs DnsPair to hold at least one key; with none, the
            // assignment throws.
            dns.Items.AddRange(NetTool.DnsPair.Keys.ToArray());
            dns.SelectedIndex = 0;
            Controls.Add(rows);

            Row(new Label { Text = "Region lock - game", AutoSize = true }, game,
                new Label { Text = "executables (comma-separated, no .exe)", AutoSize = true }, exes);
            // Lock sends {"game": ..., "exes": [...]} as JSON; both handlers refresh the lock
            // status line after the call, whatever the answer.
            Row(Button("Lock", async () => ShowRegion(await NetTool.Lock(Program.Http,
                    NetTool.Ser(new Dictionary<string, object> { { "game", game.Text }, { "exes", Exes() } })))),
                Button("Unlock", async () => ShowRegion(await NetTool.Unlock())));
            Row(regionAnswer); Row(regionState);

            Row(new Label { Text = "Optimisation", AutoSize = true });
            Row(items.Concat(new Control[] { new Label { Text = "DNS", AutoSize = true }, dns }).ToArray());
            Row(Button("Apply", async () => ShowOpt(await NetTool.OptApply(NetTool.Ser(new Dictionary<string, object>
                {
                    { "items", items.Where(c => c.Checked).Select(c => c.Text).ToArray() },
                    { "exes", Exes() }, { "dns", dns.Text },
                })))),
                Button("Revert", async () => ShowOpt(await NetTool.OptRevert())));
            Row(optAnswer); Row(optState);

            Row(new Label { Text = "TTS tool", AutoSize = true },
                Button("Install/update", () => { ttsAnswer.Text = TtsTool.Install(Program.Http); ttsPoll.Start(); return Task.CompletedTask; }),
                // The hub's sign-in is not part of this window: it holds no key and no tier.
                Button("Open", () => { ttsAnswer.Text = TtsTool.Open(null, null); return Task.CompletedTask; }));
            Row(ttsAnswer); Row(ttsState);
            // Runs every 500 ms once Install starts it, and stops only when the status text
            // contains "busy":false exactly, so a reply written with other spacing keeps it
            // polling.
            ttsPoll.Tick += async delegate
            {
                string s = await Tts();
                if (s.Contains("\"busy\":false")) ttsPoll.Stop();
            };

            Row(update, apply);
            // Apply returning true closes the window; otherwise the message names the version that
            // failed.
            apply.Click += delegate
            {
                if (Updater.Apply()) Close();
                else update.Text = "The update " + Updater.ReadyVersion + " could not be applied.";
            };

            Load += async delegate
            {
                ShowRegion(null); ShowOpt(null);
                await Tts();
                // Awaiting here keeps the window usable while the check runs; a null ReadyVersion
                // afterwards leaves the update row empty and the button hidden.
                await check;
                if (Updater.ReadyVersion == null) return;
                update.Text = "Update " + Updater.ReadyVersion + " is ready: " + Updater.Notes;
                apply.Visible = true;
            };
        }

        /// <summary>
        /// A MaximumSize height of 0 leaves the height unbounded, so a long answer wraps at 720
        /// pixels and the label grows downward.
        /// </summary>
        static Label Answer() { return new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(720, 0) }; }
        /// <summary>
        /// Example: "a, b,,c " gives ["a","b","c"]; an empty box gives an empty array, since blanks
        /// are dropped after trimming.
        /// </summary>
        string[] Exes() { return exes.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray(); }

        void Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.AddRange(controls);
            rows.Controls.Add(row);
        }

        // Disabled while its call runs, so a second click cannot start the same job twice.
        static Button Button(string text, Func<Task> click)
        {
            Button b = new Button { Text = text, AutoSize = true };
            b.Click += async delegate
            {
                // The finally block re-enables the button even when the job throws.
                b.Enabled = false;
                try { await click(); }
                finally { b.Enabled = true; }
            };
            return b;
        }

        void ShowRegion(string answer)
        {
            // A null answer, as on Load, only refreshes the state line and leaves the previous
            // answer in place.
            if (answer != null) regionAnswer.Text = "answer: " + answer;
            regionState.Text = "lock: " + NetTool.RegionStatus();
        }
        void ShowOpt(string answer)
        {
            if (answer != null) optAnswer.Text = "answer: " + answer;
            optState.Text = "active: " + NetTool.OptStatus();
        }
        async Task<string> Tts()
        {
            // Returns the raw JSON as well as showing it, so the timer can test it for the end of
            // a download.
            string s = await TtsTool.Status(Program.Http, null, false);
            ttsState.Text = "status: " + s;
            return s;
        }
    }
}
