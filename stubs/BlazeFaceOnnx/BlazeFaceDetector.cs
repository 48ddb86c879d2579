// Stands in for the BlazeFaceOnnx face-detection library: finds faces with OpenCV's Haar cascades from Debian's opencv-data.
using System.IO;
using FaceInView.Interfaces;
using OpenCvSharp;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace BlazeFaceOnnx;

class BlazeFaceDetector : IFaceDetector
{
    private const string CascadeDirectory = "/usr/share/opencv4/haarcascades/";

    private readonly CascadeClassifier _faceCascade = new(CascadeDirectory + "haarcascade_frontalface_default.xml");
    private readonly CascadeClassifier _eyeCascade = new(CascadeDirectory + "haarcascade_eye.xml");

    /// <summary>
    /// A face's confidence is its weight in the cascade's last stage put through the logistic
    /// function. Its marks are the centres of the eyes found in its upper half.
    /// </summary>
    public IList<FaceWithFeatures> FindFaces(MemoryStream inputStream, float threshold)
    {
        using var gray = Cv2.ImDecode(inputStream.ToArray(), ImreadModes.Grayscale);
        Cv2.EqualizeHist(gray, gray);
        var boxes = _faceCascade.DetectMultiScale(gray, out _, out var weights, 1.1, 3, HaarDetectionTypes.ScaleImage, new Size(30, 30), null, true);

        var faces = new List<FaceWithFeatures>();
        for (var i = 0; i < boxes.Length; i++)
        {
            if (1 / (1 + Math.Exp(-weights[i])) < threshold) continue;

            var box = boxes[i];
            using var upperHalf = new Mat(gray, new Rect(box.X, box.Y, box.Width, box.Height / 2));
            var eyes = _eyeCascade.DetectMultiScale(upperHalf, 1.1, 3)
                .Select(eye => new Point(box.X + eye.X + eye.Width / 2, box.Y + eye.Y + eye.Height / 2)).ToList();
            faces.Add(new FaceWithFeatures(box, eyes));
        }

        return faces;
    }
}
