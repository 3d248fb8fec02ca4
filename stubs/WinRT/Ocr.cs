/*
 * Stand-in for the Windows Runtime OCR (Windows.Media.Ocr and the buffer, bitmap and task helpers
 * that Reader calls with it), for machines without Windows. Only the members Reader calls are
 * here. Recognition is real: the pixels go to Debian's tesseract-ocr as a grey PGM image on its
 * standard input, digits only, and its one line of text comes back as the result. Without a
 * tesseract on PATH no engine is made, as on a Windows without an OCR language.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer { }
    sealed class Buffer : IBuffer { public byte[] Bytes; }
}

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { }
    sealed class Operation<TResult> : IAsyncOperation<TResult> { public Task<TResult> Task; }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal byte[] Pixels;
        internal int Width, Height;
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            return new SoftwareBitmap { Pixels = (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone(), Width = width, Height = height };
        }
        public void Dispose() { Pixels = null; }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrResult { public string Text { get; internal set; } }

    public sealed class OcrEngine
    {
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            return path.Split(':').Any(dir => dir != "" && File.Exists(Path.Combine(dir, "tesseract"))) ? new OcrEngine() : null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            // The grey value is the blue byte of each BGRA pixel; Reader hands in black and white.
            byte[] header = Encoding.ASCII.GetBytes("P5\n" + bitmap.Width + " " + bitmap.Height + "\n255\n");
            byte[] image = new byte[header.Length + bitmap.Width * bitmap.Height];
            header.CopyTo(image, 0);
            for (int i = 0; i < bitmap.Width * bitmap.Height; i++) image[header.Length + i] = bitmap.Pixels[i * 4];
            return new Operation<OcrResult> { Task = Task.Run(() => new OcrResult { Text = Recognize(image) }) };
        }

        static string Recognize(byte[] image)
        {
            var start = new ProcessStartInfo("tesseract", "stdin stdout --psm 7 -c tessedit_char_whitelist=0123456789")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.BaseStream.Write(image, 0, image.Length);
                process.StandardInput.Close();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit(); errors.Wait();
                return string.Join(" ", text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
            }
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) { return new global::Windows.Storage.Streams.Buffer { Bytes = source }; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return ((Operation<TResult>)source).Task; }
    }
}
