using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Text;
using System.Windows.Forms;

// The launcher's window: the installed version, what is being done, the update's progress and
// the releases' notes. Every member may be called from another thread, so each one hands its
// work to the window's own thread.
internal class LauncherScreen : Form
{
    // the update's stages, by the slots of Updater.Step
    private static readonly string[] Stages = { "", "Checking your files", "Finding what this PC has already", "Downloading", "Putting it together", "Putting it in place", "Done" };
    private static readonly string[] Starts = { "", "Starting: the game's database", "Starting: the game's server", "Starting: the game" };

    private readonly Label version = new Label { Dock = DockStyle.Top, Height = 24 };
    private readonly Label stage = new Label { Dock = DockStyle.Top, Height = 24 };
    private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Maximum = 1000 };
    private readonly Label status = new Label { Dock = DockStyle.Top, Height = 40 };
    private readonly TextBox notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Visible = false };

    // --hidden: no sound
    public bool Quiet;

    // true once releases' notes are on the window
    public bool HasNotes { get; private set; }

    public LauncherScreen(string installed)
    {
        ClientSize = new Size(520, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        Padding = new Padding(12);
        // Docked controls stack from the last added, so the notes fill what the labels leave.
        Controls.AddRange(new Control[] { notes, status, bar, stage, version });
        version.Text = installed.Length > 0 ? "Version " + installed : "Not updated yet";
    }

    public void Say(string text)
    {
        BeginInvoke(new MethodInvoker(delegate { status.Text = text; }));
    }

    public void Step(int slot, long done, long total)
    {
        // Nothing to do (a total of 0) counts as all of it done.
        int at = total > 0 ? (int)Math.Min(1000L, done * 1000L / total) : 1000;
        BeginInvoke(new MethodInvoker(delegate
        {
            stage.Text = Stages[slot] + (slot < 6 ? " (" + slot + " of 5)" : "");
            bar.Value = at;
        }));
    }

    public void Found(string from, string to, List<Updater.Release> found)
    {
        BeginInvoke(new MethodInvoker(delegate { version.Text = "Updating " + (from.Length > 0 ? from : "the game") + " to " + to; }));
        if (found.Count > 0) ShowNotes("WHAT'S NEW IN " + to, found);
    }

    public void ShowNotes(string title, List<Updater.Release> found)
    {
        HasNotes = true;
        var text = new StringBuilder(title + "\r\n");
        foreach (Updater.Release r in found)
        {
            text.Append("\r\n" + r.Version + (r.Title.Length > 0 ? " - " + r.Title : "") + "\r\n");
            foreach (string n in r.Notes) text.Append("  - " + n + "\r\n");
        }
        BeginInvoke(new MethodInvoker(delegate { notes.Text = text.ToString(); notes.Visible = true; }));
    }

    public void Launch(int stage)
    {
        BeginInvoke(new MethodInvoker(delegate { this.stage.Text = Starts[stage]; bar.Value = stage * 1000 / 3; }));
    }

    public void Failed()
    {
        BeginInvoke(new MethodInvoker(delegate { stage.Text = "The update failed"; stage.ForeColor = Color.Firebrick; }));
        if (!Quiet) SystemSounds.Hand.Play();
    }
}
