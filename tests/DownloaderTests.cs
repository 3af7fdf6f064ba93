// The downloader's jobs, each run in the real window against the stand-in in stubs/, as a user would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using vbox.Sources;
using Xunit;

public class DownloaderTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly Process standIn;
    gui window;

    // Every window runs on this one thread: the asynchronous download reports back to the first thread
    // that ran a window.
    static readonly BlockingCollection<Action> windows = new BlockingCollection<Action>();

    static DownloaderTests()
    {
        // A single background consumer runs the queued windows one after another, so every window
        // shares the same thread; being a background thread, it does not keep the test process
        // alive.
        new Thread(() => { foreach (var run in windows.GetConsumingEnumerable()) run(); }) { IsBackground = true }.Start();
    }

    public DownloaderTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "www.google.com"));
        int port = FreePort();
        // The path climbs four folders from the test binaries' folder to reach stubs/servers.py.
        string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/servers.py");
        // The server process gets the temporary folder and the chosen port as its two arguments;
        // Clip places files under that folder, one subfolder per host name.
        standIn = Process.Start(new ProcessStartInfo("python3", $"{stub} {dir} {port}") { UseShellExecute = false });
        while (!Listens(port)) Thread.Sleep(50);
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
    }

    public void Dispose()
    {
        // The server is killed before the folder it serves is deleted, together with every clip
        // written into it.
        standIn.Kill();
        Directory.Delete(dir, true);
    }

    static int FreePort()
    {
        // Port 0 asks the system for any free loopback port; the listener is stopped at once so
        // the port can be handed on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static bool Listens(int port)
    {
        try { new TcpClient("127.0.0.1", port).Close(); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Writes a clip where the local server can serve it and returns its path; host
    /// "media04.vbox7.com" with code "ab12cd" gives dir/media04.vbox7.com/s/ab/ab12cd.flv.
    /// </summary>
    string Clip(string host, string code, int size)
    {
        string path = Path.Combine(dir, host, "s", code.Substring(0, 2), code + ".flv");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var bytes = new byte[size];
        // Seeding with the size makes the content repeatable: two 1000-byte clips always hold the
        // same bytes.
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Labels and status bars have no PerformClick, so the protected OnClick is called through
    /// reflection to raise their Click event.
    /// </summary>
    static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

    void Download(string address)
    {
        window.Controls["URL_Text"].Text = address;
        gui.start_dl.PerformClick();
    }

    // Opens the window and takes the steps in turn, each while no dialog is open and "Свали" is enabled; the
    // dialogs are answered in turn: a path is typed into the save dialog and saved, any other answer is the
    // button pressed, and a dialog beyond the answers or with no such button is closed. Returns what the
    // dialogs said.
    List<string> Run(string[] answers, params Action[] steps)
    {
        var said = new List<string>();
        var left = new Queue<string>(answers);
        var next = new Queue<Action>(steps);
        var timeout = DateTime.Now.AddSeconds(30);
        bool busy = false;
        var closed = new ManualResetEventSlim();
        // The window is built and run on the shared thread; this thread only queues the work and
        // then waits for it to finish.
        windows.Add(() =>
        {
            window = new gui();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // The last open form is taken to be the dialog on top; the main window alone means
                // no dialog is open.
                var top = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (top != null && top != window)
                {
                    // Dialogs with a private msgbox_text field have it appended to their title,
                    // giving entries such as "Информация: Клипчето: <path>".
                    var text = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(top);
                    said.Add(text == null ? top.Text : top.Text + " " + text);
                    var controls = top.Controls.Cast<Control>();
                    string answer = left.Count > 0 ? left.Dequeue() : null;
                    if (answer != null && Path.IsPathRooted(answer))
                    {
                        // The only editable drop-down in the save dialog is taken as its file-name
                        // box.
                        controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = answer;
                        answer = "Save";
                    }
                    // A null answer matches no button, so the dialog is closed instead.
                    var button = controls.OfType<Button>().FirstOrDefault(pressed => pressed.Text == answer);
                    if (button == null) top.Close(); else button.PerformClick();
                }
                else if (!busy && gui.start_dl.Enabled && next.Count > 0)
                {
                    // busy is set before the step is posted, so later ticks start nothing until
                    // the step has run to its end.
                    busy = true;
                    var step = next.Dequeue();
                    window.BeginInvoke((Action)(() => { step(); busy = false; }));
                }
                else if (!busy && gui.start_dl.Enabled && left.Count == 0 || DateTime.Now > timeout)
                {
                    timer.Stop();
                    // ExitThread ends Application.Run on this thread, which lets the cleanup below
                    // run and signal the waiting test.
                    Application.ExitThread();
                }
            };
            timer.Start();
            Application.Run(window);
            timer.Dispose();
            closed.Set();
        });
        // Allows 60 seconds, longer than the 30-second limit inside the loop, so a hung loop fails
        // the test instead of blocking it.
        Assert.True(closed.Wait(TimeSpan.FromSeconds(60)), "the window's loop did not end");
        return said;
    }

    [Fact]
    public void StartsWithTheAddressBoxAtHand()
    {
        bool focused = false;
        Control cancel = null;
        Run(new string[0], () =>
        {
            // Clicking the label is expected to move focus to the address box; focus is read
            // inside the step, while the window is still running.
            Click(window.Controls["URL_Label"]);
            focused = window.Controls["URL_Text"].Focused;
            cancel = window.Controls["Cancel_Button"];
        });
        // The window object is still readable after its loop has ended, so its titles are checked
        // here.
        Assert.Equal("vBox7/Zazz Downloader", window.Text);
        Assert.Equal("Свали", gui.start_dl.Text);
        Assert.Equal("Прекъсни", cancel.Text);
        Assert.True(focused);
    }

    [Fact]
    public void DownloadsEachClipFromTheServerThatHoldsIt()
    {
        // The two clips differ in host and size, so each saved file can match only the clip it
        // came from.
        string first = Clip("media04.vbox7.com", "ab12cd", 300000), second = Clip("media.vbox7.com", "cd34ef", 1000);
        string firstSaved = Path.Combine(dir, "first.flv"), secondSaved = Path.Combine(dir, "second.flv");
        // The answers follow the dialogs in order: a save path, then OK on the report, once for
        // each download.
        var said = Run(new[] { firstSaved, "OK", secondSaved, "OK" },
            () => Download("http://www.zazz.bg/play:ab12cd"), () => Download("http://vbox7.com/play:cd34ef"));
        Assert.Equal(new[] { "Запиши клипчето като...", "Информация: Клипчето: " + firstSaved,
            "Запиши клипчето като...", "Информация: Клипчето: " + secondSaved }, said);
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(firstSaved));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(secondSaved));
        Assert.Equal("Свалянето завърши успешно.", gui.prgStatus_lb.Text);
        Assert.Equal("Развитие: 100%", gui.prg_lb.Text);
        Assert.True(gui.start_dl.Enabled);
    }

    [Fact]
    public void ReportsAFailedDownloadAndDeletesTheFile()
    {
        // The clip is gone from the server between the probe and the download.
        string clip = Clip("media04.vbox7.com", "ab12cd", 1000), saved = Path.Combine(dir, "failed.flv");
        // Deletes the served clip when the status label shows this text; the handler runs on the
        // window's thread as the label changes.
        EventHandler remove = (sender, e) => { if (gui.prgStatus_lb.Text == "Местоположението определено...") File.Delete(clip); };
        // "Yes" answers the third dialog, which asks about removing the file.
        var said = Run(new[] { saved, "OK", "Yes" }, () =>
        {
            gui.prgStatus_lb.TextChanged += remove;
            Download("http://www.zazz.bg/play:ab12cd");
        });
        // Three dialogs are expected in turn: the save dialog, the error and the removal question.
        Assert.Equal(3, said.Count);
        Assert.StartsWith("Грешка: ", said[1]);
        Assert.StartsWith("Премахване на... ", said[2]);
        Assert.Equal("Свалянето беше неуспешно!", gui.prgStatus_lb.Text);
        Assert.False(File.Exists(saved));
        Assert.True(gui.start_dl.Enabled);
    }

    [Theory]
    [InlineData("http://example.com/x")]
    [InlineData("http://www.zazz.bg/play:a")]
    public void RefusesAWrongAddress(string address)
    {
        // One address has a host other than the served ones and one has a single-character code;
        // each should give only the fatal-error dialog.
        var said = Run(new[] { "OK" }, () => Download(address));
        Assert.Equal(new[] { "Фатална грешка: Моля, въведете съществуващ адрес!" }, said);
        Assert.StartsWith("Грешен адрес", gui.prgStatus_lb.Text);
        Assert.True(gui.start_dl.Enabled);
    }

    [Fact]
    public void StopsWhenTheSaveDialogIsCancelled()
    {
        Clip("media04.vbox7.com", "ab12cd", 1000);
        var said = Run(new[] { "Cancel" }, () => Download("http://www.zazz.bg/play:ab12cd"));
        Assert.Equal(new[] { "Запиши клипчето като..." }, said);
        Assert.StartsWith("Трябва да изберете", gui.prgStatus_lb.Text);
        Assert.True(gui.start_dl.Enabled);
    }

    [Fact]
    public void StopsWhenNoServerHoldsTheClip()
    {
        // No clip is created, so no server holds it, and no dialog is expected.
        var said = Run(new string[0], () => Download("http://www.zazz.bg/play:ab12cd"));
        Assert.Empty(said);
        Assert.Equal("Клипчето не може да бъде свалено!", gui.prgStatus_lb.Text);
        Assert.True(gui.start_dl.Enabled);
    }

    [Fact]
    public void ClosesWithoutTheInternet()
    {
        // The proxy now points at a port where nothing listens, so every request fails to connect.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
        var said = Run(new[] { "OK" }, () => Download("http://www.zazz.bg/play:ab12cd"));
        Assert.Equal(new[] { "Фатална грешка: Не мога да осъществя връзка с интернет.\nПроверете настройките на firewall и/или Интернет връзката си." }, said);
        Assert.False(window.Visible);
    }

    [Fact]
    public void StopsARunningDownloadAndDeletesThePart()
    {
        // A sparse clip of 512 MiB, still running when the first progress shows and "Прекъсни" is pressed.
        using (var clip = File.OpenWrite(Clip("media04.vbox7.com", "ab12cd", 0))) clip.SetLength(1 << 29);
        string saved = Path.Combine(dir, "part.flv"), shown = null;
        EventHandler stop = null;
        stop = (sender, e) =>
        {
            // The handler removes itself first, so only the first progress change presses the
            // cancel button, even if that press changes the label again.
            gui.prg_lb.TextChanged -= stop;
            ((Button)window.Controls["Cancel_Button"]).PerformClick();
            // The label is read after the cancel press, to check what it shows once the download
            // has been stopped.
            shown = gui.prg_lb.Text;
        };
        // "Yes" answers the question about deleting the partly downloaded file.
        var said = Run(new[] { saved, "Yes" }, () =>
        {
            gui.prg_lb.TextChanged += stop;
            Download("http://www.zazz.bg/play:ab12cd");
        });
        Assert.Equal(new[] { "Запиши клипчето като...", "Премахване на... Клипчето не беше свалено напълно, възможно е да е повредено,\nДа го изтрия ли?" }, said);
        Assert.Equal("Свалянето беше спряно!", gui.prgStatus_lb.Text);
        Assert.Equal("Развитие: ...", shown);
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public void ShowsTheAboutBox()
    {
        // Clicking the status bar is expected to open the about box, which is then closed with OK.
        var said = Run(new[] { "OK" }, () => Click(window.Controls["Status_Bar"]));
        Assert.Equal(new[] { "About the author... Written by: Mitko\t\t\t\nMany thanks to Gosho" }, said);
    }
}
