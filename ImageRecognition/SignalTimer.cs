using System;
using System.Threading;

namespace ImageRecognition
{
   /// <summary>
   /// One-shot timer: Start calls the callback once after the delay; a new Start or Stop cancels the pending call.
   /// </summary>
   internal sealed class SignalTimer : IDisposable
   {
      private Timer m_timer;

      public void Start(int milliseconds, object state, WaitOrTimerCallback callback)
      {
         Stop();
         m_timer = new Timer(s => callback(s, true), state, milliseconds, Timeout.Infinite);
      }

      public void Stop()
      {
         Interlocked.Exchange(ref m_timer, null)?.Dispose();
      }

      public void Dispose()
      {
         Stop();
      }
   }
}
