/*
 * Runs one picture analysis through the component and prints each notification it sends back.
 * Program registers itself as the notification sink, passes the server address, and calls Init. It
 * then starts a file, clipboard or screen-area request according to the second argument.
 * OnRequestComplete signals the event that Main waits on, and Done runs after the try block
 * whether the request succeeded or threw.
 */
using System;
using System.Threading;
using Interop.ImageRecognition;

namespace ImageRecognitionExample
{
   /// <summary>
   /// Does the host's part: prints what the component reports while it analyses one picture.
   /// Usage: server-address file PATH | clipboard | area LEFT TOP RIGHT BOTTOM
   /// </summary>
   internal class Program : IImageRecognitionNotification
   {
      /// <summary>
      /// Set only by OnRequestComplete, so Main's wait ends early only when a result arrives.
      /// </summary>
      private readonly ManualResetEvent m_complete = new ManualResetEvent(false);

      public void OnRequestStarted() => Console.WriteLine("Request started");
      public void OnRequestProcessing() => Console.WriteLine("Processing...");
      /// <summary>
      /// Always answers the query with 0.
      /// </summary>
      public void OnQueryEnabled(out int enabled) => enabled = 0;

      public void OnRequestComplete(string result)
      {
         Console.WriteLine(result);
         m_complete.Set();
      }

      private static int Main(string[] args)
      {
         var host = new Program();
         var controller = new ImageRecognition.Controller();
         ((IImageRecognitionController)controller).RegisterForNotifications(host);
         controller.SetServerName(args[0]);
         ((IImageRecognitionController)controller).Init();
         var commands = (IImageRecognitionCommands)controller;
         bool done;
         try
         {
            switch (args[1])
            {
               case "file":
                  commands.AnalyzeFileAsync(args[2], PSServiceType.PSServiceType_Single);
                  break;
               case "clipboard":
                  commands.AnalyzeClipboardAsync(PSServiceType.PSServiceType_Single);
                  break;
               // Any second argument other than file or clipboard takes this branch, and a
               // non-numeric coordinate throws into the catch below.
               default:
                  commands.AnalyzeAreaAsync(int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), PSServiceType.PSServiceType_Single);
                  break;
            }
            // Gives up after 60 seconds and returns false, so a missing completion yields exit
            // code 1.
            done = host.m_complete.WaitOne(TimeSpan.FromSeconds(60));
         }
         catch (Exception e)
         {
            // A COM host receives the component's failure as its HRESULT.
            Console.WriteLine($"Failed: HRESULT 0x{e.HResult:X8} ({e.GetType().Name})");
            done = false;
         }
         ((IImageRecognitionController)controller).Done();
         // Returns 0 only when a result arrived in time.
         return done ? 0 : 1;
      }
   }
}
