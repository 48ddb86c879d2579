/*
 * Turns image sources (a file, the clipboard, a screen area, a COM stream, or a file dropped into
 * a watched Pictures subfolder) into a JPEG upload, posts it to an image analysis web service, and
 * turns the XML reply into localized markup through a compiled XSLT stylesheet. Each entry point
 * encodes the image, picks an AnalyzeStreamDelegate by service type and runs it on the thread
 * pool. TryStartRequest lets only one request run at a time. ProcessMemoryStream reports start,
 * periodic progress (through a self-restarting 4000 ms timer) and exactly one completion string to
 * the registered notification sink. Init must run before requests so that the stylesheets and the
 * folder watcher exist, and Done tears them down.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;
using System.Windows.Forms;
using FSLogging;
using InteropImageRecognition = Interop.ImageRecognition;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using ManagedTelemetryClient;
using System.Net;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Xml.Resolvers;
using ImageRecognition.Properties;
using System.Reflection;
using System.Linq;
using LocalizerDotNetAPI;

#nullable enable

namespace ImageRecognition
{
   [Guid("AC7DD155-567D-4EED-ABA6-FDBBF62914F1")]
   [ClassInterface(ClassInterfaceType.None)]
   [ComVisible(true)]
   public class Controller :
      InteropImageRecognition.IImageRecognitionCommands,
      InteropImageRecognition.IImageRecognitionConfiguration,
      InteropImageRecognition.IImageRecognitionController
   {
      /// <summary>
      /// Guards m_inProgressTimer and the check-and-set of m_requestInProgress in TryStartRequest.
      /// </summary>
      private object m_timerLock = new();
      /// <summary>
      /// True from TryStartRequest until ProcessMemoryStream finishes; OnProgressNotification keeps
      /// re-arming the timer only while it is set.
      /// </summary>
      private bool m_requestInProgress = false;
      private SignalTimer? m_inProgressTimer;
      /// <summary>
      /// Copy of the last captured screen area, kept so AnalyzeCachedAreaAsync can resend it;
      /// replaced on each capture.
      /// </summary>
      private Bitmap? m_cachedAreaBitmap;

      #region CoAnalyzeStream

      /// <summary>
      /// PSServiceType_Multi maps to AnalyzeStreamMulti, which requests two services. Every other
      /// value maps to AnalyzeStream, which requests one.
      /// </summary>
      private AnalyzeStreamDelegate GetDelegate(InteropImageRecognition.PSServiceType serviceType)
      {
         if (serviceType == InteropImageRecognition.PSServiceType.PSServiceType_Multi)
         {
            return this.AnalyzeStreamMulti;
         }
         return this.AnalyzeStream;
      }

      /// <summary>
      /// Disposes any previous timer before creating the next, so at most one progress timer is
      /// live. It passes this controller as state so the static callback can reach the instance.
      /// </summary>
      private void StartNewTimer()
      {
         lock (m_timerLock)
         {
            m_inProgressTimer?.Dispose();
            m_inProgressTimer = new SignalTimer();
            m_inProgressTimer.Start(4000, this, OnProgressNotification);
         }
      }

      /// <summary>
      /// Each firing sends one processing notice and then calls StartNewTimer, so notices repeat
      /// about every 4 s until m_requestInProgress is cleared or the timer is disposed. Exceptions
      /// from the sink are swallowed so that the chain of timers is not broken.
      /// </summary>
      private static void OnProgressNotification(object state, bool timedOut)
      {
         if (state is Controller c && c.m_requestInProgress)
         {
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
               c.Notification?.OnRequestProcessing();
            }
            catch (Exception)
            {
            }
#pragma warning restore CA1031 // Do not catch general exception types
            c.StartNewTimer();
         }
      }

      /// <summary>
      /// Sink exceptions are logged and not rethrown, so a failing client cannot escape into the
      /// request task.
      /// </summary>
      private void NotifyRequestComplete(string result)
      {
#pragma warning disable CA1031 // Do not catch general exception types
         try
         {
            Notification?.OnRequestComplete(result);
         }
         catch (Exception e)
         {
            Logging.FSLogError(Logger.Controller, e);
         }
#pragma warning restore CA1031 // Do not catch general exception types
      }

      private void NotifyRequestStarted()
      {
#pragma warning disable CA1031 // Do not catch general exception types
         try
         {
            Notification?.OnRequestStarted();
         }
         catch (Exception e)
         {
            Logging.FSLogError(Logger.Controller, e);
         }
#pragma warning restore CA1031 // Do not catch general exception types
      }

      /// <summary>
      /// Sends a single request end to end. It builds a base64 JPEG thumbnail, re-encodes the image
      /// as JPEG if needed, posts it as multipart form data with validation headers, and transforms
      /// the reply through ProcessDocument. Every path ends with one NotifyRequestComplete call
      /// carrying either the rendered result or a localized error string. Afterwards it clears the
      /// in-progress flag and disposes the timer.
      /// </summary>
      private async Task ProcessMemoryStream(MemoryStream ms, bool isJPEG, bool multiService, string scriptName)
      {
         m_requestInProgress = true;
         StartNewTimer();
         string serverUrl = AnalyzeImageUrl;
         try
         {
            NotifyRequestStarted();
            string thumbnailBase64 = string.Empty;
            // Image.FromStream throws on bytes that are not an image, and that is caught by the
            // outer handler as an unexpected error.
            using (Image sourceImg = Image.FromStream(ms))
            {
               // The thumbnail keeps the source proportions: with m_thumbnailSize 200, an 800x600
               // source gives aspect 0.75 and a 200x150 thumbnail.
               float aspectRatio = (float)sourceImg.Height / sourceImg.Width;
               using (var thumbnailImage = sourceImg.GetThumbnailImage(m_thumbnailSize, (int)(m_thumbnailSize * aspectRatio), null, IntPtr.Zero))
               using (var thumbMS = new MemoryStream())
               {
                  thumbnailImage.Save(thumbMS, ImageFormat.Jpeg);
                  thumbnailBase64 = Convert.ToBase64String(thumbMS.ToArray());
               }

               // Streams from the file, clipboard and area paths are already JPEG. Only the COM
               // stream path passes false, so its stream is swapped for a JPEG copy and the
               // original is disposed.
               if (!isJPEG)
               {
                  var oldMS = ms;
                  ms = new MemoryStream();
                  sourceImg.Save(ms, ImageFormat.Jpeg);
                  oldMS.Dispose();
               }
            }
            // Rewinds because Save leaves the position at the end, and ReadBytes would otherwise
            // return nothing.
            ms.Seek(0, SeekOrigin.Begin);
            using (var reader = new BinaryReader(ms))
            {
               byte[] imageBytes = reader.ReadBytes((int)ms.Length);
               using (var imageData = new ByteArrayContent(imageBytes))
               {
                  string? returnValue = null;
                  using (var form = new MultipartFormDataContent())
                  {
                     imageData.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("image/jpeg");
                     form.Add(imageData, "image", "image.jpg");

                     // The services field names either two services or one, depending on the multi
                     // flag.
                     if (multiService)
                     {
                        form.Add(new StringContent("microsoft,google"), "services");
                     }
                     else
                     {
                        form.Add(new StringContent("microsoft"), "services");
                     }
                     if (!string.IsNullOrEmpty(m_lang))
                     {
                        form.Add(new StringContent(m_lang), "language");
                     }
                     // Network and service failures are mapped here to localized messages, so the
                     // caller always receives displayable text rather than an exception.
                     try
                     {
                        using (HttpClient client = new())
                        {
                           client.Timeout = m_connectionTimeout;
                           // Validation pairs a random number with the MD5 of the key followed by
                           // that number, formatted as 32 uppercase hex digits (two per byte over
                           // 16 bytes). It is sent as X-Validation and X-Transaction.
                           int validation = RandomNumberGenerator.GetInt32(int.MaxValue);
                           byte[] inBytes = Encoding.ASCII.GetBytes(AnalyzeImageSecurityKey + validation.ToString());
                           byte[] outBytes = MD5.Create().ComputeHash(inBytes);
                           StringBuilder transaction = new StringBuilder();
                           for (int i = 0; i < outBytes.Length; i++)
                           {
                              transaction.Append(outBytes[i].ToString("X2"));
                           }

                           // Debug mode, set in Init from the PictureSmartDebug environment
                           // variable, adds this header and also turns on the debug XSLT
                           // parameter.
                           if (m_debugMode)
                           {
                              client.DefaultRequestHeaders.Add("DEBUGSERVICE", "1");
                           }
                           client.DefaultRequestHeaders.Add("X-Version", "1");
                           client.DefaultRequestHeaders.Add("X-Validation", validation.ToString());
                           client.DefaultRequestHeaders.Add("X-Transaction", transaction.ToString());
                           var response = await client.PostAsync(serverUrl, form);
                           if (response.IsSuccessStatusCode)
                           {
                              string s = await response.Content.ReadAsStringAsync();
                              returnValue = ProcessDocument(thumbnailBase64, s, multiService, scriptName);
                           }
                           else
                           {
                              Logging.FSLogError(Logger.Controller, "Post failed {0}, {1}", response.StatusCode, response.ReasonPhrase);
                              // HTTP 410 Gone is shown as the upgrade message. Any other failure
                              // shows the reason and status name, for example "Internal Server
                              // Error (InternalServerError)" for a 500.
                              if (response.StatusCode == HttpStatusCode.Gone)
                              {
                                 returnValue = LocalizedStrings.UpgradeRequired;
                              }
                              else
                              {
                                 returnValue = string.Format(LocalizedStrings.ServerError + "<br/><br/>{0} ({1}) ", response.ReasonPhrase, response.StatusCode);
                              }
                           }
                        }
                     }
                     catch (TaskCanceledException)
                     {
                        Logging.FSLogWarning(Logger.Controller, "URL Cancelled {0}", serverUrl);
                        returnValue = LocalizedStrings.ServiceUnavailable;
                     }
                     catch (Exception e)
                     {
                        Logging.FSLogInformation(Logger.Controller, "URL Exception {0}", serverUrl);
                        Logging.FSLogError(Logger.Controller, e);
                        returnValue = LocalizedStrings.UnexpectedErrorOccurred + "<br/><br/>" + e.Message;
                     }
                  }

                  // The timer is disposed before completion is reported, so no new processing
                  // notice is scheduled from it after the result is delivered.
                  if (returnValue != null)
                  {
                     lock (m_timerLock)
                     {
                        m_inProgressTimer?.Dispose();
                     }
                     NotifyRequestComplete(returnValue);
                  }
               }
            }
         }
         catch (Exception e)
         {
            Logging.FSLogInformation(Logger.Controller, "URL Exception {0}", serverUrl);
            Logging.FSLogError(Logger.Controller, e);
            lock (m_timerLock)
            {
               m_inProgressTimer?.Dispose();
            }
            string returnValue = LocalizedStrings.UnexpectedErrorOccurred + "<br/><br/>" + e.Message;
            NotifyRequestComplete(returnValue);
         }
         // Clears the flag even after failures, so that TryStartRequest accepts the next request.
         m_requestInProgress = false;
         lock (m_timerLock)
         {
            m_inProgressTimer?.Dispose();
            m_inProgressTimer = null;
         }
      }

      // Checks and sets the in-progress flag in one step, so of two calls arriving together only one
      // starts a request.
      private bool TryStartRequest()
      {
         lock (m_timerLock)
         {
            bool start = !m_requestInProgress;
            m_requestInProgress = true;
            return start;
         }
      }

      /// <summary>
      /// Requests arriving while one is in flight are dropped without notification, but their
      /// stream is still disposed. As async void, the wrapping Task.Run finishes at the first
      /// await, not when the request ends.
      /// </summary>
      private async void AnalyzeStream(MemoryStream ms, bool isJPEG, string scriptName)
      {
         if (TryStartRequest())
         {
            await ProcessMemoryStream(ms, isJPEG, false, scriptName);
         }
         ms?.Dispose();
      }

      /// <summary>
      /// Same as AnalyzeStream but asks ProcessMemoryStream for the multi-service form.
      /// </summary>
      private async void AnalyzeStreamMulti(MemoryStream ms, bool isJPEG, string scriptName)
      {
         if (TryStartRequest())
         {
            await ProcessMemoryStream(ms, isJPEG, true, scriptName);
         }
         ms?.Dispose();
      }

      /// <summary>
      /// Built from m_serverName, which SetServerName sets or resets to the default host.
      /// </summary>
      private string AnalyzeImageUrl
      {
         get
         {
            return $"{m_serverName}/api/v8/AnalyzeImage";
         }
      }

      private string AnalyzeImageSecurityKey
      {
         get
         {
            return "YOUR_ANALYZE_IMAGE_SECURITY_KEY";
         }
      }

      #endregion

      #region Control Interfaces

#pragma warning disable CA1031 // Do not catch general exception types
      /// <summary>
      /// Loads the file and re-encodes it as JPEG so the worker receives isJPEG true. The script
      /// name handed to the XSLT embeds the file name. Used by the COM command and by the folder
      /// watcher.
      /// </summary>
      private void AnalyzeFile(string filename, InteropImageRecognition.PSServiceType serviceType)
      {
         try
         {
            using (Image sourceImg = Image.FromFile(filename))
            {
               var ms = new MemoryStream();
               sourceImg.Save(ms, ImageFormat.Jpeg);
               ms.Seek(0, SeekOrigin.Begin);
               AnalyzeStreamDelegate del = this.GetDelegate(serviceType);
               // The stream is owned by the delegate from here on. It is not disposed in this
               // method because the work continues on a thread-pool thread.
               System.Threading.Tasks.Task.Run(() =>
               {
                  del(ms, true, $"PictureSmartWithSelectedFileCommon(\"{filename}\",1)");
               });
            }
         }
         catch (OutOfMemoryException)
         {
            Logging.FSLogWarning(Logger.Controller, "File Format not supported");
            NotifyRequestComplete(LocalizedStrings.FileFormatNotSupported);
         }
         catch (Exception err)
         {
            Logging.FSLogError(Logger.Controller, err);
            string returnValue = LocalizedStrings.UnexpectedErrorOccurred + "<br/><br/>" + err.Message;
            NotifyRequestComplete(returnValue);
         }
      }
#pragma warning restore CA1031 // Do not catch general exception types

      void InteropImageRecognition.IImageRecognitionCommands.AnalyzeFileAsync(string filename, InteropImageRecognition.PSServiceType serviceType)
      {
         Logging.FSLog(Logger.Controller, "Filename: {0}", filename);
         AnalyzeFile(filename, serviceType);
      }

      /// <summary>
      /// A bitmap on the clipboard takes precedence. Otherwise the first file in a file drop list
      /// that exists and decodes is analyzed and the method returns. Undecodable files throw
      /// InvalidClipboardFormatException. If no listed file exists, the method returns without
      /// starting a request. A clipboard with neither content throws EmptyClipboardException.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionCommands.AnalyzeClipboardAsync(InteropImageRecognition.PSServiceType serviceType)
      {
         Logging.FSLog(Logger.Controller);
         if (Clipboard.ContainsImage())
         {
            using (var sourceImg = Clipboard.GetImage())
            {
               if (sourceImg != null)
               {
                  var ms = new MemoryStream();
                  sourceImg.Save(ms, ImageFormat.Jpeg);
                  ms.Seek(0, SeekOrigin.Begin);
                  AnalyzeStreamDelegate del = this.GetDelegate(serviceType);
                  System.Threading.Tasks.Task.Run(() =>
                  {
                     del(ms, true, "$PictureSmartWithClipboardMultiService");
                  });
               }
               else
               {
                  Logging.FSLogWarning(Logger.Controller, "Clipboard Format Unknown");
                  throw new BadClipboardException();
               }
            }
         }
         else
         {
            if (Clipboard.ContainsFileDropList())
            {
               foreach (string s in Clipboard.GetFileDropList())
               {
                  if (File.Exists(s))
                  {
                     try
                     {
                        using (var sourceImg = Image.FromFile(s))
                        {
                           var ms = new MemoryStream();
                           sourceImg.Save(ms, ImageFormat.Jpeg);
                           ms.Seek(0, SeekOrigin.Begin);
                           AnalyzeStreamDelegate del = this.GetDelegate(serviceType);
                           System.Threading.Tasks.Task.Run(() =>
                           {
                              del(ms, true, "$PictureSmartWithClipboardMultiService");
                           });
                           return;
                        }
                     }
#pragma warning disable CA1031 // Do not catch general exception types
                     catch (OutOfMemoryException)
#pragma warning restore CA1031 // Do not catch general exception types
                     {
                        Logging.FSLogWarning(Logger.Controller, "File Format Unknown");
                        throw new InvalidClipboardFormatException();
                     }
                  }
                  else
                  {
                     Logging.FSLogWarning(Logger.Controller, "File not found");
                  }
               }
            }
            else
            {
               Logging.FSLogWarning(Logger.Controller, "Clipboard Empty");
               throw new EmptyClipboardException();
            }
         }
      }


      /// <summary>
      /// Lowercase hex MD5 with a "ps" prefix, giving 34 characters. The same form is computed for
      /// the area capture and checked again in AnalyzeCachedAreaAsync.
      /// </summary>
      private string CalculateImageHash(byte[] imageBytes)
      {
         using (MD5 md5 = MD5.Create())
         {
            byte[] hashBytes = md5.ComputeHash(imageBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
               sb.Append(hashBytes[i].ToString("x2"));
            }
            // "ps" prefix parsable as non-scientific number
            return "ps" + sb.ToString();
         }
      }

      /// <summary>
      /// Converts the corner coordinates to a rectangle. For example, 10,20,110,70 gives a 100x50
      /// capture at (10,20). The screen is copied into a new bitmap, which is cached, then
      /// JPEG-encoded and hashed. The hash goes into the script name so a later call can name this
      /// capture.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionCommands.AnalyzeAreaAsync(int left, int top, int right, int bottom, InteropImageRecognition.PSServiceType serviceType)
      {
         Logging.FSLog(Logger.Controller, "Area {0},{1},{2},{3}", left, top, right, bottom);
         var bounds = new System.Drawing.Rectangle(left, top, (right - left), (bottom - top));
         using (var image = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
         {
            using (var graphics = System.Drawing.Graphics.FromImage(image))
            {
               graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
            }
            // A clone is kept because the captured bitmap is disposed at the end of the using
            // block; the clone outlives it so a later AnalyzeCachedAreaAsync can resend the same
            // area. Each capture disposes the previous clone and replaces it.
            m_cachedAreaBitmap?.Dispose();
            m_cachedAreaBitmap = (Bitmap)image.Clone();

            var ms = new MemoryStream();
            image.Save(ms, ImageFormat.Jpeg);
            ms.Seek(0, SeekOrigin.Begin);
            // The hash comes from the same JPEG bytes that are uploaded, since ToArray copies the
            // whole buffer regardless of position.
            string imageHash = CalculateImageHash(ms.ToArray());
            AnalyzeStreamDelegate del = this.GetDelegate(serviceType);
            System.Threading.Tasks.Task.Run(() =>
            {
               del(ms, true, $"PictureSmartWithCachedArea(\"{imageHash}\",1)");
            });
         }
      }

      /// <summary>
      /// Resends the cached capture only if the caller's hash equals the hash of the cached bitmap
      /// re-encoded as JPEG. A missing capture throws NoCachedImageException and a different hash
      /// throws CachedImageMismatchException, so a stale hash cannot resend a newer capture.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionCommands.AnalyzeCachedAreaAsync(string imageHash, InteropImageRecognition.PSServiceType serviceType)
      {
         Logging.FSLog(Logger.Controller, "cached area: {0}", imageHash);
         if (m_cachedAreaBitmap == null)
         {
            Logging.FSLogError(Logger.Controller, "no cached image, given hash: [{0}]", imageHash);
            throw new NoCachedImageException();
         }

         var ms = new MemoryStream();
         m_cachedAreaBitmap.Save(ms, ImageFormat.Jpeg);
         ms.Seek(0, SeekOrigin.Begin);
         var cachedImageHash = CalculateImageHash(ms.ToArray());

         // both (cached, requested) hash values must be the same.
         if (imageHash != cachedImageHash)
         {
            Logging.FSLogError(Logger.Controller, "image hash mismatch: given/cached: [{0}/{1}]", imageHash, cachedImageHash);
            throw new CachedImageMismatchException();
         }
         AnalyzeStreamDelegate del = this.GetDelegate(serviceType);
         System.Threading.Tasks.Task.Run(() =>
         {
            del(ms, true, $"PictureSmartWithCachedArea(\"{imageHash}\",1)");
         });
      }

      /// <summary>
      /// Reads the whole COM stream from offset 0, with its size taken from Stat, into a byte
      /// array. The bytes are passed on with isJPEG false, so ProcessMemoryStream decodes and
      /// re-encodes them. A null stream is ignored without notification.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionCommands.AnalyzeImage(InteropImageRecognition.IStream image, InteropImageRecognition.PSServiceType serviceType)
      {
         Logging.FSLog(Logger.Controller);
         if (image != null)
         {
            var li = new InteropImageRecognition._LARGE_INTEGER();
            li.QuadPart = 0;
            InteropImageRecognition._ULARGE_INTEGER ul;
            image.RemoteSeek(li, 0, out ul);
            InteropImageRecognition.tagSTATSTG statstg;
            image.Stat(out statstg, 0);
            uint cb = (uint)statstg.cbSize.QuadPart;
            Byte[] bytes = new Byte[cb];
            uint read;
            // Passing bytes[0] by reference lets the marshaller fill the array from its first
            // element for up to cb bytes.
            image.RemoteRead(out bytes[0], cb, out read);
            var ms = new MemoryStream(bytes);
            AnalyzeStreamDelegate del = this.GetDelegate(serviceType);
            System.Threading.Tasks.Task.Run(() =>
            {
               del(ms, false, "$PictureSmartWithControlMultiService");
            });
         }
      }

      /// <summary>
      /// Null or empty restores the default host; any other value is used as given as the URL
      /// prefix.
      /// </summary>
      public void SetServerName(string serverName)
      {
         if (string.IsNullOrEmpty(serverName))
         {
            m_serverName = m_defaultServerName;
         }
         else
         {
            m_serverName = serverName;
         }
      }

      /// <summary>
      /// Values outside 1..1024 fall back to 200. For example, 0 and 1500 both give 200, and 512 is
      /// kept.
      /// </summary>
      public void SetThumbnailSize(int size)
      {
         if (size <= 0 || size > 1024)
         {
            m_thumbnailSize = m_defaultThumbnailSize;
         }
         else
         {
            m_thumbnailSize = size;
         }
      }

      /// <summary>
      /// Values outside 1..600 seconds fall back to the 20-second default. For example, 30 gives 30
      /// s and 601 gives 20 s.
      /// </summary>
      public void SetConnectionTimeout(int seconds)
      {
         if (seconds <= 0 || seconds > 600)
         {
            m_connectionTimeout = m_defaultTimeout;
         }
         else
         {
            m_connectionTimeout = new TimeSpan(0, 0, seconds);
         }
      }

      /// <summary>
      /// lang is sent to the service as the language form field, defaulting to "enu". isoLang is
      /// only passed to the result stylesheet, and an empty value is stored as an empty string.
      /// </summary>
      public void SetLanguage(string lang, string isoLang)
      {
         if (string.IsNullOrEmpty(lang))
         {
            m_lang = m_defaultLang;
         }
         else
         {
            m_lang = lang;
         }
         if (string.IsNullOrEmpty(isoLang))
         {
            m_isoLang = "";
         }
         else
         {
            m_isoLang = isoLang;
         }
      }

      public InteropImageRecognition.IImageRecognitionNotification? Notification
      {
         get { return m_notification; }
      }

      /// <summary>
      /// The first call reads the debug environment variable, builds the stylesheets and starts the
      /// folder watcher. Later calls only rebuild the stylesheets, which picks up the current
      /// localization.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionController.Init()
      {
         if (!m_initialized)
         {
            Logging.FSLogInformation(Logger.Initialization, "Starting");
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PictureSmartDebug")))
            {
               m_debugMode = true;
            }
            InitXslt();
            InitWatcher();

            m_initialized = true;
         }
         else
         {
            InitXslt();
         }
      }

      /// <summary>
      /// Runs only after Init. It clears the flag first, so a later Init performs full setup again.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionController.Done()
      {
         if (m_initialized)
         {
            m_initialized = false;

            Logging.FSLogInformation(Logger.Initialization, "Stopping");

            DoneWatcher();
            DoneXslt();
         }
      }

      /// <summary>
      /// Only one sink is kept; a later registration replaces the earlier one.
      /// </summary>
      void InteropImageRecognition.IImageRecognitionController.RegisterForNotifications(InteropImageRecognition.IImageRecognitionNotification notification)
      {
         m_notification = notification;
      }

#pragma warning disable CA1031 // Do not catch general exception types
      /// <summary>
      /// Watches the PictureSmart folder under the user's Pictures folder, creating it if possible.
      /// Creation errors are ignored, and the watcher is created only if the folder then exists.
      /// The debounce timer is created either way.
      /// </summary>
      private void InitWatcher()
      {
         if (m_imageWatcher != null)
         {
            m_imageWatcher.EnableRaisingEvents = false;
            m_imageWatcher.Dispose();
            m_imageWatcher = null;
         }

         var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), m_customPath);
         try
         {
            if (!Directory.Exists(path))
            {
               Directory.CreateDirectory(path);
            }
         }
         catch
         {
         }
         if (Directory.Exists(path))
         {
            m_imageWatcher = new FileSystemWatcher();
            m_imageWatcher.Path = path;
            m_imageWatcher.Filter = "*.*";
            m_imageWatcher.Created += new FileSystemEventHandler(imageWatcher_Created);
            m_imageWatcher.Changed += new FileSystemEventHandler(imageWatcher_Changed);
            m_imageWatcher.EnableRaisingEvents = true;
         }
         m_timerImageWatcher = new SignalTimer();
      }

      private void DoneWatcher()
      {
         m_timerImageWatcher?.Dispose();
         m_timerImageWatcher = null;

         if (m_imageWatcher != null)
         {
            m_imageWatcher.EnableRaisingEvents = false;
            m_imageWatcher.Dispose();
            m_imageWatcher = null;
         }
      }

      /// <summary>
      /// Opening with FileShare.None fails with IOException while another process still holds the
      /// file, for example while it is still being written. Other exceptions propagate to the
      /// caller.
      /// </summary>
      protected bool IsFileLocked(FileInfo file)
      {
         FileStream? stream = null;

         try
         {
            stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
         }
         catch (IOException)
         {
            return true;
         }
         finally
         {
            if (stream != null)
               stream.Close();
         }

         return false;
      }

      private static void LogTelemetryComponent()
      {
         TelemetryDataPoint.Submit("IRAnalyze",
            new List<TelemetryAttribute>
            {
               new TelemetryAttribute("Type","watcher")
            });
      }

      /// <summary>
      /// Timer callback for the folder watcher. It proceeds only when a file is pending and no
      /// event has arrived for 3 seconds. It takes and clears the pending name under the lock,
      /// skips the file if it is still locked, then analyzes it with the single service.
      /// </summary>
      private static void WaitProc(object state, bool timedOut)
      {
         Controller? controller = state as Controller;
         if (controller == null)
         {
            return;
         }
         string filename;
         lock (controller.m_lastLock)
         {
            if (string.IsNullOrEmpty(controller.m_lastFileName))
            {
               return;
            }
            // Debounce: if a second event arrived 2 s after the first, this firing returns and the
            // pending name is kept.
            if (DateTime.Now - controller.m_lastUpdateTime < new TimeSpan(0, 0, 3))
            {
               return;
            }
            filename = controller.m_lastFileName;
            controller.m_lastFileName = null;
         }
         FileInfo file = new FileInfo(filename);
         if (controller.IsFileLocked(file))
         {
            return;
         }
         try
         {
            // Telemetry failures are swallowed so they never stop the analysis.
            LogTelemetryComponent();
         }
         catch (Exception) // eat them
         {
         }
         controller.AnalyzeFile(filename, InteropImageRecognition.PSServiceType.PSServiceType_Single);
      }

      /// <summary>
      /// Created and Changed events both land here. Directories are ignored. The timer is stopped
      /// on every file event, and if the client reports the feature disabled, or the query throws,
      /// the event is dropped. Otherwise the newest path replaces any pending one and the 3000 ms
      /// timer restarts, so a burst of events yields one analysis of the last file.
      /// </summary>
      private void QueueItem(FileSystemEventArgs e)
      {
         var fileInfo = new FileInfo(e.FullPath);
         if (fileInfo.Attributes.HasFlag(FileAttributes.Directory))
         {
            return;
         }
         m_timerImageWatcher?.Stop();
         try
         {
            int enabled = 0;
            Notification?.OnQueryEnabled(out enabled);
            if (enabled == 0)
            {
               return;
            }
         }
         catch (Exception ex)
         {
            Logging.FSLogError(Logger.Controller, ex);
            return;
         }
         lock (m_lastLock)
         {
            this.m_lastFileName = e.FullPath;
            m_lastUpdateTime = DateTime.Now;
         }
         m_timerImageWatcher?.Start(3000, this, WaitProc);
      }

      private void imageWatcher_Created(object sender, FileSystemEventArgs e)
      {
         QueueItem(e);

      }

      private void imageWatcher_Changed(object sender, FileSystemEventArgs e)
      {
         QueueItem(e);
      }


      /// <summary>
      /// Builds the result stylesheet in two stages. The localizing stylesheet is loaded first, and
      /// the DescribeImage stylesheet is passed through it, so m_transform is compiled from
      /// localized XSLT. XsltSettings(false, false) disables the document() function and embedded
      /// script. LanguageResolver localizes included stylesheets in the same way, and
      /// m_languageTranslation must be loaded before m_transform is compiled because the resolver
      /// uses it.
      /// </summary>
      private void InitXslt()
      {
         m_xsltSettings = new XsltSettings(false, false);

         m_xmlResolver = new LanguageResolver(this);

         m_languageTranslation = new XslCompiledTransform();
         using (StringReader reader = new StringReader(Properties.Resources.LocalizeXSLTFiles ?? string.Empty))
         {
            using (XmlReader xmlReader = XmlReader.Create(reader))
            {
               m_languageTranslation.Load(xmlReader);
            }
         }

         var sb = new StringBuilder();
         using (StringReader reader = new StringReader(Properties.Resources.DescribeImage))
         {
            using (XmlReader xmlReader = XmlReader.Create(reader))
            {
               using (XmlWriter writer = XmlWriter.Create(sb))
               {
                  m_languageTranslation.Transform(xmlReader, new XslArguments(false), writer);
               }
            }
         }
         m_transform = new XslCompiledTransform();
         using (StringReader reader = new StringReader(sb.ToString()))
         {
            using (XmlReader xmlReader = XmlReader.Create(reader))
            {
               m_transform.Load(xmlReader, m_xsltSettings, m_xmlResolver);
            }
         }

         // The logo is stored as base64 PNG and handed to the result stylesheet as the msftlogo
         // parameter.
         using (var msftLogoMS = new MemoryStream())
         {
            Properties.Resources.MSFT_logo_rgb_C_Gray.Save(msftLogoMS, ImageFormat.Png);
            m_msftLogo = Convert.ToBase64String(msftLogoMS.ToArray());
         }
      }

      #region XSLT Extensions

      /// <summary>
      /// Extension functions callable from the stylesheets under the urn:ext-describe namespace,
      /// registered by XslArguments.
      /// </summary>
      [Obfuscation(Exclude = true)]
      public class XslExtensions
      {
         public XslExtensions()
         {
         }

         [Obfuscation(Exclude = true)]
         public string ToLowerString(string input)
         {
            return input.ToLower();
         }

         [Obfuscation(Exclude = true)]
         public string LocalizeString(string input, bool replaceSpaces)
         {
            // With replaceSpaces, spaces become the non-breaking space entity before the lookup,
            // so the localized key is matched in that form.
            string localInput = replaceSpaces ? input.Replace(" ", "&#160;") : input;
            return Localizer.Localize("xslt", localInput);
         }

         [Obfuscation(Exclude = true)]

         public string CleanupString(string input)
         {
            // Ampersands are escaped first, so the entities added after them are not escaped
            // again. For example, " x & y\nz " becomes "x &amp; y<br/>z".
            var output = new StringBuilder(input.Trim());
            output.Replace("&", "&amp;");
            output.Replace("<", "&lt;");
            output.Replace(">", "&gt;");
            output.Replace("\n", "<br/>");
            return output.ToString();
         }
      }

      /// <summary>
      /// Each transform gets a fresh list with the extension object. The debug parameter is added
      /// as 1 only when requested.
      /// </summary>
      private class XslArguments : XsltArgumentList
      {
         public XslArguments(bool debug) : base()
         {
            AddExtensionObject("urn:ext-describe", new XslExtensions());
            if (debug)
            {
               AddParam("debug", "", 1);
            }
         }
      }
      #endregion

      #region Resolver

      /// <summary>
      /// Serves stylesheet includes that the preloaded store does not have. When the base lookup
      /// throws, it reads the file from disk, localizes it through m_languageTranslation if it has
      /// an .xslt extension, and adds it to the store so later lookups of the same URI are found
      /// there. The text is returned as UTF-16 bytes.
      /// </summary>
      private class LanguageResolver : XmlPreloadedResolver
      {
         private Controller m_controller;

         public LanguageResolver(Controller controller)
         {
            m_controller = controller;
         }

         public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
         {
#pragma warning disable CA1031 // Do not catch general exception types
            try
            {
               return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
            catch
            {
               var s = File.ReadAllText(absoluteUri.LocalPath);
               if (Path.GetExtension(absoluteUri.LocalPath).ToLower() == ".xslt")
               {
                  using (StringReader reader = new StringReader(s))
                  {
                     using (XmlReader xmlReader = XmlReader.Create(reader))
                     {
                        var sb = new StringBuilder();
                        using (XmlWriter writer = XmlWriter.Create(sb))
                        {
                           m_controller.m_languageTranslation.Transform(xmlReader, new XslArguments(false), writer);
                        }
                        s = sb.ToString();
                     }
                  }
               }
               Add(absoluteUri, s);
               return new MemoryStream(System.Text.Encoding.Unicode.GetBytes(s));
            }
         }
      }
      #endregion
      #endregion

      private void DoneXslt()
      {
      }

      /// <summary>
      /// Applies m_transform to the service's XML reply. Parameters carry the thumbnail, script
      /// name, ISO language and logo, plus multiservice=1 when two services were asked. Init must
      /// have run, or m_transform is still null.
      /// </summary>
      private string ProcessDocument(string base64Image, string xml, bool multiService, string scriptName)
      {
         using (StringReader reader = new StringReader(xml))
         {
            using (XmlReader xmlReader = XmlReader.Create(reader))
            {
               var sb = new StringBuilder();
               using (XmlWriter writer = XmlWriter.Create(sb))
               {
                  XslArguments xslArgs = new XslArguments(m_debugMode);
                  if (multiService)
                  {
                     xslArgs.AddParam("multiservice", "", 1);
                  }
                  xslArgs.AddParam("ourimage", "", base64Image);
                  xslArgs.AddParam("script", "", scriptName);
                  xslArgs.AddParam("language", "", m_isoLang);
                  xslArgs.AddParam("msftlogo", "", m_msftLogo);
                  m_transform.Transform(xmlReader, xslArgs, writer);
               }
               return sb.ToString();
            }
         }
      }

      /// <summary>
      /// Signature shared by AnalyzeStream and AnalyzeStreamMulti, so that callers can choose
      /// between them at run time through GetDelegate.
      /// </summary>
      protected delegate void AnalyzeStreamDelegate(MemoryStream ms, bool isJPEG, string scriptName);

      // datamembers
      private string m_serverName = m_defaultServerName;
      private const string m_defaultServerName = "https://imagerecognition.example";

      private int m_thumbnailSize = m_defaultThumbnailSize;
      private const int m_defaultThumbnailSize = 200;

      private TimeSpan m_connectionTimeout = m_defaultTimeout;

      private string m_lang = m_defaultLang;
      private const string m_defaultLang = "enu";
      private string m_isoLang = "";

      private bool m_debugMode = false;
      private bool m_initialized = false;

      private InteropImageRecognition.IImageRecognitionNotification? m_notification;

      private FileSystemWatcher? m_imageWatcher;                 // Image file watcher.
      private const string m_customPath = "PictureSmart";
      /// <summary>
      /// Newest path reported by the folder watcher and its event time. Both are guarded by
      /// m_lastLock and consumed by WaitProc.
      /// </summary>
      private string? m_lastFileName;
      private DateTime m_lastUpdateTime;
      private object m_lastLock = new Object();
      private SignalTimer? m_timerImageWatcher;

      private XsltSettings? m_xsltSettings;
      private LanguageResolver? m_xmlResolver;
      private XslCompiledTransform? m_languageTranslation;
      private XslCompiledTransform? m_transform;
      private String m_msftLogo = string.Empty;

      /// <summary>
      /// 20-second default used when no timeout, or an out-of-range timeout, is set.
      /// </summary>
      private static readonly TimeSpan m_defaultTimeout = new TimeSpan(0, 0, 20);

      /// <summary>
      /// Each property calls the localizer on every access, so messages follow the current language
      /// rather than the one active at startup.
      /// </summary>
      private static class LocalizedStrings
      {
         public static string FileFormatNotSupported
         {
            get
            {
               return Localizer.Localize("File format not supported");
            }
         }
         public static string UnexpectedErrorOccurred
         {
            get
            {
               return Localizer.Localize("An unexpected error has occurred.");
            }
         }
         public static string ServiceUnavailable
         {
            get
            {
               return Localizer.Localize("The service is unavailable at this time.  Please try again later.");
            }
         }
         public static string ServerError
         {
            get
            {
               return Localizer.Localize("The server returned an unexpected error.");
            }
         }
         public static string UpgradeRequired
         {
            get
            {
               return Localizer.Localize("The Picture Smart feature is not available for this version of your software. Please upgrade to a later version.");
            }
         }
      }

   }
}
