using System.Drawing;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Size = OpenCvSharp.Size;
using Bitmap = System.Drawing.Bitmap;
using System.Runtime.InteropServices;
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Thrown when Open or GetCameraName fails. PrepareForCapture catches the failure from Open.
/// </summary>
class VideoDriverException(string message) : Exception(message);

/// <summary>
/// Access to FaceInViewDriverInterop.dll.
/// </summary>
class VideoCaptureDriverInterop
{
    [DllImport("FaceInViewDriverInterop.dll", EntryPoint = "Open")]
    public static extern NativeMethods.HRESULT Open();

    [DllImport("FaceInViewDriverInterop.dll", EntryPoint = "GetCameraName")]
    public static extern NativeMethods.HRESULT GetCameraName([MarshalAs(UnmanagedType.BStr)] out string cameraName);

    [DllImport("FaceInViewDriverInterop.dll", EntryPoint = "GetFrame")]
    public static extern NativeMethods.HRESULT GetFrame(out IntPtr hbitmap);

    [DllImport("FaceInViewDriverInterop.dll", EntryPoint = "Close")]
    public static extern NativeMethods.HRESULT Close();

    [DllImport("FaceInViewDriverInterop.dll", EntryPoint = "Dispose")]
    static extern NativeMethods.HRESULT Dispose();

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern bool DeleteObject(IntPtr hObject);
}

class VideoCaptureViaKernelDriver : IVideoCapture, IDisposable
{
    /// <summary>
    /// Frames at least this large are scaled down and then center-cropped to exactly 640 by 480.
    /// </summary>
    private const int g_maxWidth = 640;
    private const int g_maxHeight = 480;

    public void Open()
    {
        var hr = VideoCaptureDriverInterop.Open();
        if (NativeMethods.FAILED(hr))
            throw new VideoDriverException($"HRESULT={hr:X}");
    }

    public string GetCameraName()
    {
        var hr = VideoCaptureDriverInterop.GetCameraName(out var cameraName);
        if (NativeMethods.FAILED(hr))
            throw new VideoDriverException($"HRESULT={hr:X}");

        return cameraName;
    }

    /// <summary>
    /// Returns false, leaving the size unchanged, when either side is already below its target.
    /// </summary>
    private bool AdjustDimensions(int originalWidth, int originalHeight, out int newWidth, out int newHeight)
    {
        newWidth = originalWidth;
        newHeight = originalHeight;

        var xRatio = originalWidth / (double)g_maxWidth;
        var yRatio = originalHeight / (double)g_maxHeight;
        // For example, 800 by 400 has a yRatio of 0.83, so the frame passes unscaled. It is then
        // also left uncropped, because its height is under 480.
        if (xRatio < 1 || yRatio < 1)
        {
            newWidth = originalWidth;
            newHeight = originalHeight;
            return false;
        }

        // Pick the lower ratio, so that neither side falls below its maximum.
        // For example, if image is 2560 by 1440, the width is
        // 4.0 times g_maxWidth, while the height is 3.0 times g_maxHeight.
        // So we pick 3.0; the excess width is cropped afterwards.
        double lowerRatio = Math.Min(xRatio, yRatio);

        // Now we can just reduce original values by reduction to get new values.
        newWidth = (int)(originalWidth / lowerRatio);
        // For example, 1280 by 720 has ratios of 2.0 and 1.5. Dividing by 1.5 gives 853 by 480,
        // truncated to whole pixels.
        newHeight = (int)(originalHeight / lowerRatio);

        return true;
    }

    public IVideoFrame GetFrame()
    {
        // A failure here throws SystemException rather than VideoDriverException. It escapes the
        // camera loop and faults the task.
        var hr = VideoCaptureDriverInterop.GetFrame(out var hBitmap);
        if (NativeMethods.FAILED(hr))
            throw new SystemException($"HRESULT={hr:X}");

        // If hBitmap == 0, there is no frame available.
        if (hBitmap == IntPtr.Zero)
            return null;

        using var bitmapOriginal = Image.FromHbitmap(hBitmap);
        VideoCaptureDriverInterop.DeleteObject(hBitmap);
        using var bitmap = ResizeImage(bitmapOriginal);
        // BGRA2BGR requires four-channel input, so this step expects a 32-bit bitmap.
        var mat = RemoveAlpha(bitmap);
        var croppedMat = CropImage(mat);
        // A cropped region keeps its own reference to the pixels, so the whole matrix can go.
        if (croppedMat != mat)
            mat.Dispose();

        return new VideoFrame(croppedMat);
    }

    /// <summary>
    /// Crop an image to g_maxWidth x g_maxHeight from a larger image while keeping the main frame contents.
    /// </summary>
    /// <param name="inputMat">The image to crop.</param>
    private Mat CropImage(Mat inputMat)
    {
        var originalWidth = inputMat.Width;
        var originalHeight = inputMat.Height;

        if (originalWidth < g_maxWidth || originalHeight < g_maxHeight)
        {
            return inputMat;
        }

        // Crop if original image is larger than expected size.
        var startX = (originalWidth - g_maxWidth) / 2;
        // The crop is centered. For 853 by 480, startX is 106 and startY is 0.
        var startY = (originalHeight - g_maxHeight) / 2;
        var topLeftPoint = new OpenCvSharp.Point(startX, startY);
        var cropSize = new Size(g_maxWidth, g_maxHeight);
        var cropRect = new Rect(topLeftPoint, cropSize);

        // return a new ROI (Region of Interest) Mat object that represents the input Mat restricted to the cropRect.
        return new Mat(inputMat, cropRect);
    }

    private Bitmap ResizeImage(Bitmap bitmap)
    {
        if (!AdjustDimensions(bitmap.Width, bitmap.Height,
                              out int newWidth, out int newHeight))
            return bitmap;

        return new Bitmap(bitmap, new System.Drawing.Size(newWidth, newHeight));
    }

    static Mat RemoveAlpha(Bitmap bitmap)
    {
        using var bgra = bitmap.ToMat();
        var bgr = new Mat();
        Cv2.CvtColor(bgra, bgr, ColorConversionCodes.BGRA2BGR);

        return bgr;
    }

    public void Close()
    {
        var hr = VideoCaptureDriverInterop.Close();
        if (NativeMethods.FAILED(hr))
            throw new SystemException($"HRESULT={hr:X}");
    }

    /// <summary>
    /// This is empty. The driver session ends through Close.
    /// </summary>
    public void Dispose()
    {
    }
}
