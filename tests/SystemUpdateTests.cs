using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SystemUpdate;
using Xunit;

namespace Alnero.Tests
{
  public class SystemUpdateTests
  {
    // The device's hard disk: MONO_IOMAP=all maps the program's "\Жесткий диск\" paths here.
    public const string Disk = "/Жесткий диск/";
    public const string Completed = "Finish: Update completed successfully, please reboot system.";

    public SystemUpdateTests()
    {
      Directory.CreateDirectory(Disk);
      // xUnit builds a new instance for every test, so each test starts without an installed image
      // or a backup.
      File.Delete(Disk + "nk.bin");
      File.Delete(Disk + "nk.bin.org");
    }

    public static string MakeUpdateFile(string platform, string version, string image)
    {
      string file = Path.Combine(Program.NewFolder(), "update.bin");
      using (var stream = File.Create(file))
      {
        // A 30-byte plain header comes before the gzip data: the platform is padded with NULs to
        // 10 bytes and the version to 20. For example, "VIA" takes 3 bytes plus 7 NULs.
        stream.Write(Encoding.ASCII.GetBytes(platform.PadRight(10, '\0') + version.PadRight(20, '\0')), 0, 30);
        using (var gzip = new GZipStream(stream, CompressionMode.Compress))
        {
          // The images used here are ASCII, so their character count equals the UTF-8 byte count.
          gzip.Write(Encoding.UTF8.GetBytes(image), 0, image.Length);
        }
      }
      return file;
    }

    private static List<string> Update(DownloadFrom download, UpdateSettings settings)
    {
      var steps = new List<string>();
      download.Settings = settings;
      download.OnProgressChangedEvent += (sender, e) => steps.Add(e.Step + ": " + e.Message);
      download.CheckConnection();
      download.DoDownload();
      return steps;
    }

    [Fact]
    public void UsbUpdateReplacesSystemImageAndKeepsPrevious()
    {
      var settings = new UpdateSettings { DownloadFromUSB = true, SourceFile = MakeUpdateFile("VIA", "1.0.1", "first image") };

      List<string> steps = Update(new DownloadFromUSB(), settings);

      // Step4 reports 11 because "first image" unpacks to 11 bytes.
      Assert.Equal(new[] { "Step1: VIA - OK", "Step2: 1.0.1 - OK", "Step3: 0" }, steps.Take(3));
      Assert.Contains("Step4: 11 - OK", steps);
      Assert.Equal(Completed, steps.Last());
      Assert.Equal("first image", File.ReadAllText(Disk + "nk.bin"));

      // A second update moves the installed image to nk.bin.org before writing the new one.
      settings.SourceFile = MakeUpdateFile("VIA", "1.0.2", "second image");
      Assert.Equal(Completed, Update(new DownloadFromUSB(), settings).Last());
      Assert.Equal("second image", File.ReadAllText(Disk + "nk.bin"));
      Assert.Equal("first image", File.ReadAllText(Disk + "nk.bin.org"));
    }

    [Fact]
    public void WrongPlatformOldVersionAndMissingFileAbort()
    {
      Assert.Equal("Finish: Process aborted\nARM - Wrong platform - VIA",
        Update(new DownloadFromUSB(), new UpdateSettings { SourceFile = MakeUpdateFile("ARM", "1.0.1", "image") }).Last());
      Assert.Equal("Finish: Process aborted\n0.0.0 - Wrong version",
        Update(new DownloadFromUSB(), new UpdateSettings { SourceFile = MakeUpdateFile("VIA", "0.0.0", "image") }).Last());
      var missing = new DownloadFromUSB { Settings = new UpdateSettings { SourceFile = Path.Combine(Program.NewFolder(), "update.bin") } };
      // A missing source file surfaces as an exception from CheckConnection, not as a progress
      // message.
      Assert.Throws<FileNotFoundException>(() => missing.CheckConnection());
      // No aborted or failed update may leave an installed image behind.
      Assert.False(File.Exists(Disk + "nk.bin"));
    }

    [Fact]
    public void HttpUpdateGoesThroughProxyWithCredentials()
    {
      byte[] update = File.ReadAllBytes(MakeUpdateFile("VIA", "1.1.0", "http image"));
      var server = new HttpListener();
      // HttpListener needs a fixed prefix, so a port is found by binding to port 0 first.
      int serverPort = FreePort();
      server.Prefixes.Add("http://127.0.0.1:" + serverPort + "/");
      server.Start();
      new Thread(() =>
      {
        while (true)
        {
          HttpListenerContext context = server.GetContext();
          context.Response.ContentLength64 = update.Length;
          context.Response.OutputStream.Write(update, 0, update.Length);
          context.Response.Close();
        }
      }) { IsBackground = true }.Start();

      // The proxy asks for credentials, then forwards the request that carries them to the server. Loopback
      // addresses never go through a proxy, so the request names a host that only the proxy knows.
      string proxiedFile = "http://updates.example/update.bin";
      var proxy = new TcpListener(IPAddress.Loopback, 0);
      proxy.Start();
      var requests = new List<string>();
      string credentials = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("proxyuser:secret"));
      new Thread(() =>
      {
        while (true)
        {
          using (TcpClient client = proxy.AcceptTcpClient())
          using (NetworkStream stream = client.GetStream())
          {
            var reader = new StreamReader(stream);
            string request = "";
            for (string line = reader.ReadLine(); line != ""; line = reader.ReadLine())
            {
              request += line + "\n";
            }
            requests.Add(request);
            // Only a request that carries the expected credentials is forwarded. Proxy = null
            // keeps this forwarding call from going through a proxy itself.
            byte[] body = request.Contains(credentials) ? new WebClient { Proxy = null }.DownloadData("http://127.0.0.1:" + serverPort + "/update.bin") : new byte[0];
            // An empty body means the credentials were missing, so the proxy answers 407 with a
            // Basic challenge.
            string head = body.Length > 0 ? "HTTP/1.1 200 OK" : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"";
            // Connection: close matches the using block, which ends the connection after one
            // response.
            byte[] response = Encoding.ASCII.GetBytes(head + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n").Concat(body).ToArray();
            stream.Write(response, 0, response.Length);
          }
        }
      }) { IsBackground = true }.Start();

      var settings = new UpdateSettings { DownloadFromHTTP = true, SourceFile = "http://127.0.0.1:" + serverPort + "/update.bin" };
      try
      {
        Assert.Equal(Completed, Update(new DownloadFromHTTP(), settings).Last());
        settings.SourceFile = proxiedFile;
        settings.UseProxy = true;
        settings.ProxyAddress = "http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port;
        settings.ProxyAuthenticationIsRequried = true;
        settings.ProxyUser = "proxyuser";
        settings.ProxyPassword = "secret";
        Assert.Equal(Completed, Update(new DownloadFromHTTP(), settings).Last());
      }
      finally
      {
        proxy.Stop();
        server.Close();
      }

      Assert.Equal("http image", File.ReadAllText(Disk + "nk.bin"));
      // Through a proxy, the request line names the absolute URL rather than just the path.
      Assert.StartsWith("GET " + proxiedFile + " HTTP/1.1\n", requests.Last());
      Assert.Contains(credentials, requests.Last());
    }

    [Fact]
    public void FtpUpdateAnonymousAndWithUser()
    {
      string root = Program.NewFolder();
      File.Copy(MakeUpdateFile("VIA", "1.2.0", "ftp image"), Path.Combine(root, "update.bin"));
      var settings = new UpdateSettings { DownloadFromFTP = true, SourceServer = "127.0.0.1", SourceFile = "/update.bin" };

      Assert.Equal(Completed, UpdateFromFtpServer(root, "", settings).Last());
      Assert.Equal("ftp image", File.ReadAllText(Disk + "nk.bin"));

      settings.SourceAuthenticationIsRequried = true;
      settings.SourceUser = "ftpuser";
      settings.SourcePassword = "secret";
      Assert.Equal(Completed, UpdateFromFtpServer(root, " -u ftpuser -P secret", settings).Last());
      // The second FTP update backs up the image installed by the anonymous run.
      Assert.Equal("ftp image", File.ReadAllText(Disk + "nk.bin.org"));
    }

    // pyftpdlib on the port that DownloadFromFTP connects to.
    private static List<string> UpdateFromFtpServer(string root, string user, UpdateSettings settings)
    {
      // An empty user string starts an anonymous server. Otherwise the string begins with a space
      // that separates it from the root argument.
      var start = new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -d \"" + root + "\"" + user)
      {
        UseShellExecute = false,
        RedirectStandardError = true
      };
      using (Process server = Process.Start(start))
      {
        server.BeginErrorReadLine();
        try
        {
          // Waits up to 100 × 100 ms = 10 s for the server to accept connections, and stops early
          // if the process exits.
          for (int i = 0; i < 100 && !server.HasExited; i++)
          {
            try { new TcpClient("127.0.0.1", 21).Close(); break; }
            catch (SocketException) { Thread.Sleep(100); }
          }
          return Update(new DownloadFromFTP(), settings);
        }
        finally
        {
          // Waiting for the exit frees port 21 before the next server starts.
          server.Kill();
          server.WaitForExit();
        }
      }
    }

    private static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    [Fact]
    public void SettingsRoundTripThroughNewRegistryKey()
    {
      // Passing false means no exception is thrown when the key is absent. Clearing it means
      // ReadSetting sees only the values SaveSettings wrote.
      Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SystemUpdate", false);
      var saved = new UpdateSettings
      {
        DownloadFromFTP = true, SourceServer = "127.0.0.1", SourceFile = "/nk.gz",
        SourceAuthenticationIsRequried = true, SourceUser = "user", SourcePassword = "secret",
        UseProxy = true, ProxyAddress = "http://127.0.0.1:3128",
        ProxyAuthenticationIsRequried = true, ProxyUser = "proxyuser", ProxyPassword = "word"
      };

      saved.SaveSettings();
      UpdateSettings read = UpdateSettings.ReadSetting();

      // Every public property is compared, so a property added later is checked without changing
      // this test.
      foreach (var property in typeof(UpdateSettings).GetProperties())
      {
        Assert.Equal(property.GetValue(saved), property.GetValue(read));
      }
    }

    [Fact]
    public void ProxyDialogChangesSettingsOnlyOnOk()
    {
      var settings = new UpdateSettings { ProxyAddress = "http://old:8080" };
      var download = new DownloadFromHTTP { Settings = settings };
      Action<UseProxyForm> fill = form =>
      {
        form.UseProxy = true;
        form.ProxyAddress = "http://127.0.0.1:3128";
        form.ProxyAuthenticationIsRequried = true;
        form.ProxyUser = "proxyuser";
        form.ProxyPassword = "secret";
      };

      // SetupProxy blocks in the modal dialog, so the answer is scheduled first. It runs from the
      // dialog's message loop.
      AnswerProxyDialog(form => { fill(form); form.CancelButton.PerformClick(); });
      download.SetupProxy();
      // Cancel must leave every proxy setting as it was.
      Assert.Equal(new object[] { false, "http://old:8080", false, null, null },
        new object[] { settings.UseProxy, settings.ProxyAddress, settings.ProxyAuthenticationIsRequried, settings.ProxyUser, settings.ProxyPassword });

      AnswerProxyDialog(form => { fill(form); form.AcceptButton.PerformClick(); });
      download.SetupProxy();
      Assert.Equal(new object[] { true, "http://127.0.0.1:3128", true, "proxyuser", "secret" },
        new object[] { settings.UseProxy, settings.ProxyAddress, settings.ProxyAuthenticationIsRequried, settings.ProxyUser, settings.ProxyPassword });
    }

    [Fact]
    public void MainFormUpdatesFromSavedUsbSettings()
    {
      new UpdateSettings { DownloadFromUSB = true, SourceFile = MakeUpdateFile("VIA", "1.3.0", "form image") }.SaveSettings();
      // The form's label shows the final message without its "Finish: " prefix.
      string completed = Completed.Substring("Finish: ".Length);

      using (var form = new MainForm())
      {
        form.Show();
        form.Controls.OfType<Button>().Single(button => button.Text == "Update").PerformClick();
        // Messages are pumped because the update reports its progress to the form while this loop
        // waits, for 10 s at most.
        for (int i = 0; i < 100 && !form.Controls.OfType<Label>().Any(label => label.Text == completed); i++)
        {
          Application.DoEvents();
          Thread.Sleep(100);
        }
        Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == completed);
      }
      Assert.Equal("form image", File.ReadAllText(Disk + "nk.bin"));
    }

    private static void AnswerProxyDialog(Action<UseProxyForm> answer)
    {
      var timer = new System.Windows.Forms.Timer { Interval = 100 };
      timer.Tick += (sender, e) =>
      {
        // The timer is disposed in its first tick so the answer is given only once.
        timer.Dispose();
        answer(Application.OpenForms.OfType<UseProxyForm>().Single());
      };
      timer.Start();
    }
  }
}
