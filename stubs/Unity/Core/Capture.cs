// Stand-in for UnityEngine.ScreenCapture (Unity engine): nothing is rendered, so a capture is a blank screen-sized image.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
        // Unity writes the file at the end of the frame.
        public static void CaptureScreenshot(string filename)
            => Engine.endOfFrame.Add(() => File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG()));
    }
}
