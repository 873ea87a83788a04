/*
 * Drives the real uploader form end to end against a live FTP server. The constructor builds a
 * temporary tree and starts the server. Open points the current folder at a test folder and writes
 * the page there, so the form's c:/live path resolves inside it, and only then shows the form.
 * Wait pumps the message loop so the form's timers and callbacks run on the test thread. Tests
 * then read the log box and control states and check which files landed under the server root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace StatisticUploader.Tests
{
  // Each test runs the real form over its own working folder, against pyftpdlib on port 21 over a
  // fresh root. Tests of one class run one at a time, so they share the current folder and port.
  // Touching a control off the thread that made it throws, as it does on Windows under a debugger.
  public class StatisticUploaderTests : IDisposable
  {
    private const string name = "cukaricki_fmp__beograd_.php";
    /// <summary>
    /// Static, so the sample page is read once from beside the test assembly and reused by every
    /// test.
    /// </summary>
    private static string sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.htm"));
    private string home = Directory.GetCurrentDirectory();
    /// <summary>
    /// A new Guid per instance gives each test its own tree.
    /// </summary>
    private string work = Path.Combine(Path.GetTempPath(), "uploader-" + Guid.NewGuid().ToString("N"));
    private string root;
    private Process server;
    private StatisticUploader form;

    public StatisticUploaderTests()
    {
      // Makes the form fail loudly if it updates controls from a worker thread.
      Control.CheckForIllegalCrossThreadCalls = true;
      root = Path.Combine(work, "root");
      // The complete sample uploads to ukkls/live and ukkls/result; an unmatched league uploads to
      // live and result.
      foreach (string folder in new string[] { "ukkls/live", "ukkls/result", "live", "result" })
        Directory.CreateDirectory(Path.Combine(root, folder));
      ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -p 21 -u FTP_USER -P FTP_PASSWORD -d " + root + " -w");
      info.UseShellExecute = false;
      info.RedirectStandardError = true;
      server = Process.Start(info);
      // Reading stderr asynchronously keeps the server from blocking on a full pipe.
      server.BeginErrorReadLine();
      // Polls a TCP connect for up to 10 seconds, so no test runs before the server listens.
      Assert.True(Wait(() => { try { new TcpClient("127.0.0.1", 21).Close(); return true; } catch (SocketException) { return false; } }, 10));
    }

    public void Dispose()
    {
      // Null when a test has already disposed its own forms.
      if (form != null)
        form.Dispose();
      server.Kill();
      server.WaitForExit();
      // Restoring the folder first means the next test never starts inside a deleted directory.
      Directory.SetCurrentDirectory(home);
      Directory.Delete(work, true);
    }

    private void Open(string folder, string page)
    {
      Directory.CreateDirectory(folder);
      Directory.SetCurrentDirectory(folder);
      // A null page writes nothing, so the form finds the folder or file missing.
      if (page != null)
        Write(page);
      form = new StatisticUploader();
      form.Show();
    }

    private void Write(string page)
    {
      Directory.CreateDirectory("c:/live");
      // On this Unix host "c:/live" is a relative path, so the file lands under the current
      // folder.
      File.WriteAllText("c:/live/data.htm", page);
    }

    private T Get<T>(string control) where T : Control
    {
      // Looks the control up by its Name among the form's direct children.
      return (T)form.Controls[control];
    }

    private string Log()
    {
      return Get<TextBox>("txtLog").Text;
    }

    private int Count(string text)
    {
      // Splitting on the text gives one more piece than there are matches: "aXbX" split on "X"
      // gives 3 pieces, so 2.
      return Log().Split(new string[] { text }, StringSplitOptions.None).Length - 1;
    }

    private bool Landed(string folder)
    {
      return File.Exists(Path.Combine(root, folder, name));
    }

    private static bool Wait(Func<bool> done, int seconds)
    {
      DateTime end = DateTime.Now.AddSeconds(seconds);
      // The final done() call counts a condition met just at the deadline.
      while (!done() && DateTime.Now < end)
      {
        Application.DoEvents();
        Thread.Sleep(50);
      }
      return done();
    }

    private void ClickStartAndWait()
    {
      Get<Button>("btnStart").PerformClick();
      // The log is the failure message, so a timeout shows what the form reported.
      Assert.True(Wait(() => Log().Contains("Result sent successfully (87:80)"), 10), Log());
    }

    [Fact]
    public void CompletePageShowsTeamsAndSelectsLeague()
    {
      Open(work, sample);
      Assert.Contains("] Čukarički : FMP (Beograd)\r\n", Log());
      Assert.Contains("SELECTED LEAGUE - Košarkaška Liga Srbije", Log());
      Assert.Equal(0, Get<ComboBox>("comboBox1").SelectedIndex);
      Assert.False(Get<ComboBox>("comboBox1").Enabled);
      Assert.True(Get<Button>("btnStart").Enabled);
    }

    [Fact]
    public void UnusablePageIsReportedAndLocksTheForm()
    {
      // Only "nofile" gets the folder, and it gets no page.
      Directory.CreateDirectory(Path.Combine(work, "nofile", "c:", "live"));
      string[][] cases = new string[][]
      {
        new string[] { "nofolder", null, "Directory C:\\live\\ doesn't exist" },
        new string[] { "nofile", null, "File data.htm in directory C:\\live\\ doesn't exist" },
        new string[] { "nomarker", sample.Replace("parent.pageOK = true;", ""), "Wrong file format" }
      };
      foreach (string[] c in cases)
      {
        Open(Path.Combine(work, c[0]), c[1]);
        Assert.Contains(c[2], Log());
        Assert.Contains("Can't send statistics !!!", Log());
        // " : " separates the teams in the log, so its absence shows no teams were listed.
        Assert.DoesNotContain(" : ", Log());
        Assert.False(Get<ComboBox>("comboBox1").Enabled);
        Assert.False(Get<Button>("btnStart").Enabled);
        // Each case's form is disposed before Open replaces the field, and the field is nulled so
        // Dispose skips it.
        form.Dispose();
      }
      form = null;
    }

    [Fact]
    public void UnknownLeagueIsChosenByHand()
    {
      Open(work, sample.Replace("KOSARKASKA LIGA SRBIJE;", "KUP SRBIJE;"));
      Assert.True(Get<ComboBox>("comboBox1").Enabled);
      Assert.False(Get<Button>("btnStart").Enabled);
      // Choosing by hand locks the box and enables Start. This choice sends files to live and
      // result at the root.
      Get<ComboBox>("comboBox1").SelectedIndex = 8;
      Assert.Contains("SELECTED LEAGUE - Other competition ...", Log());
      Assert.False(Get<ComboBox>("comboBox1").Enabled);
      Assert.True(Get<Button>("btnStart").Enabled);
      ClickStartAndWait();
      Assert.True(Landed("live"));
      Assert.True(Landed("result"));
    }

    [Fact]
    public void StartUploadsPageAndResultScript()
    {
      // A quote and a backslash in the team text test escaping in the result script.
      string page = sample.Replace("Čukarički - FMP;", "Kup 'Korać' \\ 1;");
      Open(work, page);
      ClickStartAndWait();
      Assert.Contains("UPLOAD STARTED", Log());
      Assert.Contains("File sent successfully (87:80)", Log());
      Assert.Equal(Encoding.UTF8.GetBytes(page), File.ReadAllBytes(Path.Combine(root, "ukkls/live", name)));
      string key = "['cukaricki_fmp__beograd_']";
      // Each ' becomes \' and each \ becomes \\, so Kup 'Korać' \ 1 becomes Kup \'Korać\' \\ 1.
      Assert.Equal("<?php $r_c" + key + "='Kup \\'Korać\\' \\\\ 1'; $r_m" + key + "=17; $r_d" + key + "=87; $r_g" + key + "=80; ?>", File.ReadAllText(Path.Combine(root, "ukkls/result", name)));
    }

    [Fact]
    public void TimerSkipsIncompletePageAndUploadsTheNextComplete()
    {
      Open(work, sample);
      ClickStartAndWait();
      // With the first uploads removed, only later timer uploads can bring the files back.
      File.Delete(Path.Combine(root, "ukkls/live", name));
      File.Delete(Path.Combine(root, "ukkls/result", name));
      Write(sample.Replace("parent.pageOK = true;", ""));
      Assert.True(Wait(() => Count("Incomplete data in file") == 2, 20), Log());
      Assert.False(Landed("ukkls/live") || Landed("ukkls/result"));
      Write(sample);
      // The click gave the first success line, so a count of 2 means the timer uploaded the
      // restored page.
      Assert.True(Wait(() => Count("Result sent successfully") == 2, 20), Log());
      Assert.True(Landed("ukkls/live") && Landed("ukkls/result"));
    }

    [Fact]
    public void StopEndsUploading()
    {
      Open(work, sample);
      ClickStartAndWait();
      Get<Button>("btnStop").PerformClick();
      Assert.Contains("UPLOAD STOPPED", Log());
      Assert.True(Get<Button>("btnStart").Enabled);
      Assert.False(Get<Button>("btnStop").Enabled);
      File.Delete(Path.Combine(root, "ukkls/live", name));
      // The result is ignored: the file must stay absent for the whole 17 seconds after Stop.
      Wait(() => Landed("ukkls/live"), 17);
      Assert.False(Landed("ukkls/live"));
    }

    [Fact]
    public void FtpErrorIsLoggedAndResultStillSent()
    {
      // Without ukkls/live the server refuses the page upload with reply 550, while ukkls/result
      // still accepts the script.
      Directory.Delete(Path.Combine(root, "ukkls/live"));
      Open(work, sample);
      ClickStartAndWait();
      Assert.Contains("(550)", Log());
      Assert.DoesNotContain("File sent successfully", Log());
      Assert.True(Landed("ukkls/result"));
    }
  }
}
