// The host's COM type library as an interop assembly, in tlbimp's form; only what Controller uses.
using System.Runtime.InteropServices;

namespace Interop.ImageRecognition
{
   /// <summary>
   /// Passed by value to each Analyze method as a 32-bit int, 0 or 1.
   /// </summary>
   public enum PSServiceType
   {
      PSServiceType_Single = 0,
      PSServiceType_Multi = 1
   }

   /// <summary>
   /// Sequential with Pack = 8 lays each wrapper out as one 64-bit field, so it crosses to native
   /// code by value unchanged.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, Pack = 8)]
   public struct _LARGE_INTEGER
   {
      public long QuadPart;
   }

   [StructLayout(LayoutKind.Sequential, Pack = 8)]
   public struct _ULARGE_INTEGER
   {
      public ulong QuadPart;
   }

   [StructLayout(LayoutKind.Sequential, Pack = 8)]
   public struct tagSTATSTG
   {
      public _ULARGE_INTEGER cbSize;
   }

   /// <summary>
   /// With InterfaceIsIUnknown, methods map to vtable slots in declaration order after the three
   /// IUnknown slots, so reordering or inserting members here changes which native method a call
   /// reaches.
   /// </summary>
   [ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   public interface IStream
   {
      void RemoteRead(out byte pv, uint cb, out uint pcbRead);
      void RemoteSeek(_LARGE_INTEGER dlibMove, uint dwOrigin, out _ULARGE_INTEGER plibNewPosition);
      void Stat(out tagSTATSTG pstatstg, uint grfStatFlag);
   }

   [ComImport, Guid("6A1D3C52-7F0B-4C1E-9B7A-2E4D5F60A101"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   public interface IImageRecognitionNotification
   {
      void OnRequestStarted();
      void OnRequestProcessing();
      /// <summary>
      /// result is marshalled as a BSTR and arrives as a managed string.
      /// </summary>
      void OnRequestComplete([MarshalAs(UnmanagedType.BStr)] string result);
      /// <summary>
      /// The answer comes back through the out parameter; when managed code implements this
      /// interface, an exception thrown here reaches the caller as a failing HRESULT.
      /// </summary>
      void OnQueryEnabled(out int enabled);
   }

   /// <summary>
   /// These calls return void, so a failing HRESULT from the native object is thrown as a
   /// COMException.
   /// </summary>
   [ComImport, Guid("6A1D3C52-7F0B-4C1E-9B7A-2E4D5F60A102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   public interface IImageRecognitionCommands
   {
      void AnalyzeFileAsync([MarshalAs(UnmanagedType.BStr)] string filename, PSServiceType serviceType);
      void AnalyzeClipboardAsync(PSServiceType serviceType);
      void AnalyzeAreaAsync(int left, int top, int right, int bottom, PSServiceType serviceType);
      void AnalyzeCachedAreaAsync([MarshalAs(UnmanagedType.BStr)] string imageHash, PSServiceType serviceType);
      /// <summary>
      /// The stream is passed as a COM interface pointer.
      /// </summary>
      void AnalyzeImage([MarshalAs(UnmanagedType.Interface)] IStream image, PSServiceType serviceType);
   }

   [ComImport, Guid("6A1D3C52-7F0B-4C1E-9B7A-2E4D5F60A103"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   public interface IImageRecognitionConfiguration
   {
      void SetServerName([MarshalAs(UnmanagedType.BStr)] string serverName);
      void SetThumbnailSize(int size);
      void SetConnectionTimeout(int seconds);
      void SetLanguage([MarshalAs(UnmanagedType.BStr)] string lang, [MarshalAs(UnmanagedType.BStr)] string isoLang);
   }

   [ComImport, Guid("6A1D3C52-7F0B-4C1E-9B7A-2E4D5F60A104"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   public interface IImageRecognitionController
   {
      void Init();
      void Done();
      void RegisterForNotifications([MarshalAs(UnmanagedType.Interface)] IImageRecognitionNotification notification);
   }
}
