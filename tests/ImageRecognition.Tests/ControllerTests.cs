/*
 * Drives the image-recognition controller through its COM-style interfaces against a local HTTP
 * service and checks the HTML result it reports. A class fixture locates the service DLL under the
 * source tree's stubs folder and starts it on a free port. Run registers a notification sink, sets
 * the server, calls Init, runs one command, waits for OnRequestComplete and then calls Done. Tests
 * feed pictures from files, the clipboard, a screen area, a cached area, a host stream and a
 * watched folder, and use throwaway HttpListener servers to hold requests or answer with error
 * statuses. Parallel runs are turned off because tests share the clipboard, environment variables
 * and static telemetry.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Interop.ImageRecognition;
using ManagedTelemetryClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageRecognition.Tests
{
   /// <summary>
   /// Starts the stand-in service (stubs/ImageRecognitionService) once for all tests.
   /// </summary>
   public sealed class ServiceFixture : IDisposable
   {
      /// <summary>
      /// The service process, started once for the whole test class and killed on dispose.
      /// </summary>
      private readonly Process m_service;

      public ServiceFixture()
      {
         string dir = AppDomain.CurrentDomain.BaseDirectory;
         // Walks up from the output folder until a parent that contains a stubs folder is reached.
         while (!Directory.Exists(Path.Combine(dir, "stubs")))
         {
            // Trimming the trailing '/' matters because GetDirectoryName of a path ending in a
            // separator returns that same folder, which would loop forever.
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
         }
         // Any build configuration under bin will do, and the first match is used.
         string dll = Directory.GetFiles(Path.Combine(dir, "stubs", "ImageRecognitionService", "bin"), "ImageRecognitionService.dll", SearchOption.AllDirectories).First();
         int port = ControllerTests.FreePort();
         Address = "http://127.0.0.1:" + port;
         // The port is the service's only argument.
         m_service = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
         // Output is redirected and drained into an empty handler, so the child never blocks on a
         // full output pipe.
         m_service.OutputDataReceived += (s, e) => { };
         m_service.BeginOutputReadLine();
         // Up to 100 tries, 200 ms apart (about 20 seconds), for the port to accept connections;
         // the constructor returns either way.
         for (int i = 0; i < 100 && !ControllerTests.Listening(port); i++)
         {
            Thread.Sleep(200);
         }
      }

      public string Address { get; }

      public void Dispose()
      {
         m_service.Kill();
      }
   }

   public class ControllerTests : IClassFixture<ServiceFixture>
   {
      private readonly ServiceFixture m_service;

      public ControllerTests(ServiceFixture service)
      {
         m_service = service;
      }

      internal static int FreePort()
      {
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }

      /// <summary>
      /// A successful TCP connect means the port is listening, and the connection is closed at
      /// once.
      /// </summary>
      internal static bool Listening(int port)
      {
         try
         {
            using (new TcpClient("127.0.0.1", port))
            {
               return true;
            }
         }
         catch (SocketException)
         {
            return false;
         }
      }

      /// <summary>
      /// Counts each notification kind, answers the enabled query with Enabled (0 unless a test
      /// sets it), and releases Complete with the result text.
      /// </summary>
      private sealed class Sink : IImageRecognitionNotification
      {
         public readonly ManualResetEventSlim Complete = new ManualResetEventSlim();
         public int Started, Processing, Enabled, Completed;
         public string Result = "";

         public void OnRequestStarted() => Started++;
         public void OnRequestProcessing() => Processing++;
         public void OnQueryEnabled(out int enabled) => enabled = Enabled;

         public void OnRequestComplete(string result)
         {
            Completed++;
            Result = result;
            Complete.Set();
         }
      }

      /// <summary>The host's stream, as IStream hands it over.</summary>
      private sealed class HostStream : IStream
      {
         private readonly byte[] m_data;

         public HostStream(byte[] data)
         {
            m_data = data;
         }

         /// <summary>
         /// pv is the first byte of the caller's buffer, and pinning it gives an address to copy
         /// into. Each call copies min(cb, data length) bytes from the start of the data.
         /// </summary>
         public unsafe void RemoteRead(out byte pv, uint cb, out uint pcbRead)
         {
            pv = 0;
            pcbRead = Math.Min(cb, (uint)m_data.Length);
            fixed (byte* p = &pv)
            {
               Marshal.Copy(m_data, 0, (IntPtr)p, (int)pcbRead);
            }
         }

         public void RemoteSeek(_LARGE_INTEGER dlibMove, uint dwOrigin, out _ULARGE_INTEGER plibNewPosition)
         {
            // No position is kept; the requested offset is simply reported back.
            plibNewPosition = new _ULARGE_INTEGER { QuadPart = (ulong)dlibMove.QuadPart };
         }

         public void Stat(out tagSTATSTG pstatstg, uint grfStatFlag)
         {
            // The size, set to the data length, is the only field filled in.
            pstatstg = new tagSTATSTG { cbSize = new _ULARGE_INTEGER { QuadPart = (ulong)m_data.Length } };
         }
      }

      /// <summary>
      /// Writes a solid-colour PNG of the given size to a new temp file and returns its path;
      /// results describe pictures by size and main colour.
      /// </summary>
      private static string Picture(Color colour, int width, int height)
      {
         string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
         using (var bitmap = new Bitmap(width, height))
         using (var graphics = Graphics.FromImage(bitmap))
         {
            graphics.Clear(colour);
            bitmap.Save(path, ImageFormat.Png);
         }
         return path;
      }

      /// <summary>Runs one command on the controller (a new one by default) and returns what OnRequestComplete got.</summary>
      private static string Run(string server, Action<IImageRecognitionCommands> command, Sink sink = null, Controller controller = null)
      {
         // The sink is registered and the server set before Init, and Done runs in the finally
         // block even when the wait fails.
         sink ??= new Sink();
         controller ??= new Controller();
         ((IImageRecognitionController)controller).RegisterForNotifications(sink);
         controller.SetServerName(server);
         ((IImageRecognitionController)controller).Init();
         try
         {
            command(controller);
            // Thirty seconds without OnRequestComplete fails the test with "no result".
            Assert.True(sink.Complete.Wait(TimeSpan.FromSeconds(30)), "no result");
            return sink.Result;
         }
         finally
         {
            ((IImageRecognitionController)controller).Done();
         }
      }

      private string Run(Action<IImageRecognitionCommands> command, Sink sink = null, Controller controller = null) => Run(m_service.Address, command, sink, controller);

      private static void ThrowsHResult(int hresult, Action action)
      {
         // Any exception type passes; only its HResult is compared.
         Assert.Equal(hresult, Assert.ThrowsAny<Exception>(action).HResult);
      }

      [Theory]
      [InlineData("A picture 64 by 48 pixels, mostly red.", false)]
      [InlineData("File format not supported", true)]
      public void AnalyzeFileDescribesThePicture(string expected, bool noPicture)
      {
         string path = Picture(Color.Red, 64, 48);
         if (noPicture)
         {
            // Overwriting the PNG with text keeps the .png name, so the refusal comes from the
            // content alone.
            File.WriteAllText(path, "not a picture");
         }
         Assert.Contains(expected, Run(c => c.AnalyzeFileAsync(path, PSServiceType.PSServiceType_Single)));
      }

      [Fact]
      public void AnalyzeClipboardSendsTheFirstImageOfAFileList()
      {
         // The first entry does not exist, so the blue 30×20 picture after it is the one expected
         // to be analysed.
         Clipboard.SetFileDropList(new StringCollection { "/nonexistent.png", Picture(Color.Blue, 30, 20) });
         Assert.Contains("A picture 30 by 20 pixels, mostly blue.", Run(c => c.AnalyzeClipboardAsync(PSServiceType.PSServiceType_Single)));
         Clipboard.Clear();
      }

      [Theory]
      [InlineData("empty", COMError.E_JAWS_LOCATION_1002)]
      [InlineData("text file", COMError.E_JAWS_LOCATION_1001)]
      [InlineData("unreadable image", COMError.E_JAWS_LOCATION_1000)]
      public void AnalyzeClipboardRefusesWhatIsNoImage(string content, int hresult)
      {
         // The clipboard is cleared first so the "empty" case really is empty. Each case has its
         // own code: empty gives 1002, a non-image file gives 1001 and an unreadable image gives
         // 1000.
         Clipboard.Clear();
         if (content == "text file")
         {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "not a picture");
            Clipboard.SetFileDropList(new StringCollection { path });
         }
         else if (content == "unreadable image")
         {
            // Mono's X11 clipboard says it holds an image but hands back none: the image cannot be read.
            Clipboard.SetImage(new Bitmap(8, 8));
         }
         var controller = (IImageRecognitionCommands)new Controller();
         ThrowsHResult(hresult, () => controller.AnalyzeClipboardAsync(PSServiceType.PSServiceType_Single));
         Clipboard.Clear();
      }

      [Fact]
      public void AnalyzeCachedAreaSendsTheKeptAreaAgain()
      {
         var controller = new Controller();
         var commands = (IImageRecognitionCommands)controller;
         // With nothing captured yet, a cached-area call is refused with 1003.
         ThrowsHResult(COMError.E_JAWS_LOCATION_1003, () => commands.AnalyzeCachedAreaAsync("ps0", PSServiceType.PSServiceType_Single));
         string html;
         // A red window on the screen around the area.
         using (var window = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Red, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 100, 100), ShowInTaskbar = false })
         {
            // Showing, refreshing and pumping events gets the red window drawn before the area is
            // captured.
            window.Show();
            window.Refresh();
            Application.DoEvents();
            // This uses the same controller as the cached calls, so the captured area stays with
            // it. Area 10,20,50,50 yields 40 by 30, so the numbers are left, top, right and
            // bottom: 50−10 = 40 and 50−20 = 30.
            html = Run(c => c.AnalyzeAreaAsync(10, 20, 50, 50, PSServiceType.PSServiceType_Single), controller: controller);
         }
         Assert.Contains("A picture 40 by 30 pixels, mostly red.", html);
         // The result carries the area's key, which is "ps" followed by 32 hex digits.
         string hash = Regex.Match(html, "ps[0-9a-f]{32}").Value;
         // A well-formed key that was never captured gets 1004, unlike the 1003 given when nothing
         // is kept.
         ThrowsHResult(COMError.E_JAWS_LOCATION_1004, () => commands.AnalyzeCachedAreaAsync("ps" + new string('0', 32), PSServiceType.PSServiceType_Single));
         Assert.Contains("A picture 40 by 30 pixels, mostly red.", Run(c => c.AnalyzeCachedAreaAsync(hash, PSServiceType.PSServiceType_Single), controller: controller));
      }

      [Fact]
      public void AnalyzeImageReadsTheHostStream()
      {
         byte[] png = File.ReadAllBytes(Picture(Color.Yellow, 50, 40));
         // The PNG bytes reach the controller only through the IStream members above.
         Assert.Contains("A picture 50 by 40 pixels, mostly yellow.", Run(c => c.AnalyzeImage(new HostStream(png), PSServiceType.PSServiceType_Single)));
      }

      [Fact]
      public void WatchedFolderAnalysesANewPictureWhenTheHostAllows()
      {
         string pictures = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
         // A fresh path in XDG_PICTURES_DIR gives the controller an empty pictures folder of its
         // own.
         Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
         // The copy only succeeds if the PictureSmart folder exists once Init has run. Enabled = 1
         // is what the sink answers when the controller asks.
         string html = Run(c => File.Copy(Picture(Color.Green, 60, 30), Path.Combine(pictures, "PictureSmart", "new.png")), new Sink { Enabled = 1 });
         Assert.Contains("A picture 60 by 30 pixels, mostly green.", html);
         // Sent is searched while holding a lock on it, and the watched-folder analysis must be
         // recorded with Type "watcher".
         lock (TelemetryDataPoint.Sent)
         {
            Assert.Contains(TelemetryDataPoint.Sent, p => p.Name == "IRAnalyze" && p.Attributes.Any(a => a.Name == "Type" && a.Value == "watcher"));
         }
      }

      [Fact]
      public void MultiServiceShowsBothServicesWithTheSettings()
      {
         var controller = new Controller();
         controller.SetLanguage("deu", "de");
         // A requested size of 5000 on a 64-pixel-wide picture is still expected to give a
         // 200-pixel-wide thumbnail.
         controller.SetThumbnailSize(5000);
         string html = Run(c => c.AnalyzeFileAsync(Picture(Color.Red, 64, 48), PSServiceType.PSServiceType_Multi), controller: controller);
         Assert.Contains("<html lang=\"de\">", html);
         // Multi shows both services, so the description appears twice.
         Assert.Equal(2, Regex.Matches(html, "mostly red").Count);
         Assert.Contains("<h2>google</h2>", html);
         // The first base64 data in the HTML is decoded and opened as the thumbnail to read its
         // width.
         using (var thumbnail = Image.FromStream(new MemoryStream(Convert.FromBase64String(Regex.Match(html, "base64,([^\"]*)").Groups[1].Value))))
         {
            Assert.Equal(200, thumbnail.Width);
         }
      }

      [Fact]
      public void CallsWhileARequestRunsAreDropped()
      {
         // A loopback server that holds the request until the test lets it answer.
         var listener = new HttpListener();
         int port = FreePort();
         listener.Prefixes.Add($"http://127.0.0.1:{port}/");
         listener.Start();
         var received = new ManualResetEventSlim();
         var answer = new ManualResetEventSlim();
         // Only one context is ever taken, and its callback blocks on answer, holding the first
         // request open while the later calls are made.
         listener.BeginGetContext(r =>
         {
            var context = listener.EndGetContext(r);
            received.Set();
            answer.Wait();
            context.Response.StatusCode = 500;
            context.Response.Close();
         }, null);
         var sink = new Sink();
         string picture = Picture(Color.Red, 8, 8);
         Run($"http://127.0.0.1:{port}", c =>
         {
            c.AnalyzeFileAsync(picture, PSServiceType.PSServiceType_Single);
            Assert.True(received.Wait(TimeSpan.FromSeconds(30)), "no request");
            // each later call is dropped, whichever service type dropped the one before
            foreach (var serviceType in new[] { PSServiceType.PSServiceType_Multi, PSServiceType.PSServiceType_Single, PSServiceType.PSServiceType_Multi })
            {
               // Each later call comes one second after the previous one while the first request
               // is still open.
               c.AnalyzeFileAsync(picture, serviceType);
               Thread.Sleep(1000);
            }
            // Releasing answer lets the held request finish with status 500.
            answer.Set();
         }, sink);
         // A short pause gives any late start or completion notice time to arrive before the
         // counts are read.
         Thread.Sleep(500);
         listener.Close();
         // One start and one completion mean the three later calls were dropped, not queued.
         Assert.Equal((1, 1), (sink.Started, sink.Completed));
      }

      [Theory]
      [InlineData(410, "Please upgrade to a later version.")]
      [InlineData(500, "The server returned an unexpected error.<br/><br/>Internal Server Error (InternalServerError)")]
      [InlineData(0, "The service is unavailable at this time.")]
      public void ServiceAnswersBecomeMessages(int status, string expected)
      {
         // A loopback server that answers every request with the status, or never (0).
         var listener = new HttpListener();
         int port = FreePort();
         listener.Prefixes.Add($"http://127.0.0.1:{port}/");
         listener.Start();
         // With status 0 the request is never answered, so the controller has to give up on its
         // own.
         listener.BeginGetContext(r =>
         {
            var context = listener.EndGetContext(r);
            if (status != 0)
            {
               context.Response.StatusCode = status;
               context.Response.Close();
            }
         }, null);
         var sink = new Sink();
         var controller = new Controller();
         // Bounds the wait for the status-0 case so it ends inside Run's 30-second limit.
         controller.SetConnectionTimeout(5);
         Assert.Contains(expected, Run($"http://127.0.0.1:{port}", c => c.AnalyzeFileAsync(Picture(Color.Red, 8, 8), PSServiceType.PSServiceType_Single), sink, controller));
         listener.Close();
         Assert.Equal(1, sink.Started);
         // Only the unanswered case is required to send progress notices while waiting.
         Assert.True(status != 0 || sink.Processing > 0, "no progress notice");
      }
   }
}
