/*
 * Checks FrameGrabber against a picture written to a temporary PPM file, whose path is passed
 * through the FRMGRAB_SIGNAL environment variable, with FRMGRAB_VFREQ giving the frequency.
 * Helpers build that file, fill it with predictable colours and compare it pixel by pixel with the
 * grabbed bitmap. The tests cover mode detection with and without a signal, grabbing with padded
 * rows, and read-back of grab parameters and properties. The variables are process-wide, so tests
 * clear those whose absence later steps depend on.
 */
using System;
using System.Drawing;
using System.IO;
using Elrorex.FrmGrab;
using Xunit;

namespace Elrorex.FrmGrab.Tests
{
    // One class, so the tests run one at a time: the stand-in reads its signal from the process's
    // environment.
    public class FrameGrabberTests
    {
        /// <summary>
        /// Writes a binary PPM with the P6 magic, then width and height, a maximum sample of 255
        /// and the raw RGB bytes, three per pixel in row order. Each call makes a new temp file and
        /// points the variable at it, replacing the previous signal.
        /// </summary>
        private static void SetSignal(int aWidth, int aHeight, byte[] aRgb)
        {
            string path = Path.GetTempFileName();
            using (FileStream file = File.Create(path))
            {
                byte[] header = System.Text.Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", aWidth, aHeight));
                file.Write(header, 0, header.Length);
                file.Write(aRgb, 0, aRgb.Length);
            }
            Environment.SetEnvironmentVariable("FRMGRAB_SIGNAL", path);
        }

        /// <summary>
        /// Multiplying by 37, which is odd, and wrapping at 256 gives distinct bytes for the first
        /// 256 indexes, so swapped channels or pixels show up. The bytes start 11, 48, 85, and
        /// index 7 gives 270, which wraps to 14.
        /// </summary>
        private static byte[] DistinctColours(int aCount)
        {
            byte[] rgb = new byte[aCount * 3];
            for (int i = 0; i < rgb.Length; i++)
            {
                rgb[i] = (byte)(i * 37 + 11);
            }
            return rgb;
        }

        private static void AssertPixels(byte[] aRgb, int aWidth, Bitmap aBitmap)
        {
            // Pixel i sits at column i % width and row i / width, so with width 5, pixel 7 is at
            // (2, 1).
            for (int i = 0; i < aRgb.Length / 3; i++)
            {
                Assert.Equal(Color.FromArgb(aRgb[3 * i], aRgb[3 * i + 1], aRgb[3 * i + 2]), aBitmap.GetPixel(i % aWidth, i / aWidth));
            }
        }

        [Fact]
        public void DetectVideoModeGivesThePicturesModeOrNoSignal()
        {
            FrameGrabber grabber = new FrameGrabber();
            SetSignal(4, 2, DistinctColours(8));
            // 59940 comes back as 59.94 Hz, so the value is in thousandths of a hertz, and the
            // text form shows one decimal.
            Environment.SetEnvironmentVariable("FRMGRAB_VFREQ", "59940");
            VideoMode mode = grabber.DetectVideoMode();
            // Cleared right after detection so the frequency does not carry into later tests.
            Environment.SetEnvironmentVariable("FRMGRAB_VFREQ", null);
            Assert.Equal(4, mode.GetWidth());
            Assert.Equal(2, mode.GetHeight());
            Assert.Equal(59.94f, mode.GetFrequency());
            Assert.Equal("4x2 59.9 Hz", mode.ToString());

            // With no signal path set, detection yields an invalid mode whose text is No signal.
            Environment.SetEnvironmentVariable("FRMGRAB_SIGNAL", null);
            mode = grabber.DetectVideoMode();
            Assert.False(mode.IsValid());
            Assert.Equal("No signal", mode.ToString());
            grabber.Close();
        }

        [Fact]
        public void GrabFrameGivesTheBitmapOfTheSignal()
        {
            FrameGrabber grabber = new FrameGrabber();
            byte[] rgb = DistinctColours(8);
            SetSignal(4, 2, rgb);
            Frame frame = grabber.GrabFrame(2048);
            Bitmap bitmap = frame.GetBitmap();
            Assert.Equal(new Size(4, 2), bitmap.Size);
            AssertPixels(rgb, 4, bitmap);
            // A second GetBitmap call returns the same Bitmap object instead of building a new
            // one.
            Assert.Same(bitmap, frame.GetBitmap());

            // 5 pixels of 3 bytes give rows of 15 bytes, which GDI+ pads to 16.
            rgb = DistinctColours(10);
            SetSignal(5, 2, rgb);
            AssertPixels(rgb, 5, grabber.GrabFrame(2048).GetBitmap());

            Environment.SetEnvironmentVariable("FRMGRAB_SIGNAL", null);
            // Without a signal, GrabFrame gives null rather than an empty frame.
            Assert.Null(grabber.GrabFrame(2048));
            grabber.Close();
        }

        [Fact]
        public void GrabParamsComeBackAsSet()
        {
            FrameGrabber grabber = new FrameGrabber();
            GrabParams gp = grabber.GetGrabParams();
            gp.SetManualOffsetGain(true);
            gp.SetManualPLL(true);
            gp.SetOffset(40);
            gp.SetGain(200);
            Assert.True(grabber.SetGrabParams(gp));
            GrabParams read = grabber.GetGrabParams();
            // The whole underlying struct is compared, so every field set through the helpers must
            // come back unchanged.
            Assert.Equal(gp.iGp, read.iGp);

            read.SetManualPLL(false);
            // Clearing manual PLL leaves only the manual offset and gain flag, which this shows to
            // have the value 4.
            Assert.Equal(4u, read.iGp.flags);

            read.iGp.offset_r = 10;
            read.iGp.offset_g = 20;
            read.iGp.offset_b = 33;
            // Offset gives the mean of the three channel offsets: (10 + 20 + 33) / 3 = 21.
            Assert.Equal(21, read.Offset());
            grabber.Close();
        }

        [Fact]
        public unsafe void PropertiesComeBackAsSet()
        {
            FrameGrabber grabber = new FrameGrabber();
            V2UPropertyValue value = new V2UPropertyValue();
            Assert.True(grabber.GetProperty(V2UPropertyKey.V2UKey_ProductName, ref value));
            Assert.Equal("Frame grabber stand-in", new string(value.str));

            // A fresh value, so nothing from the product name read carries into the values being
            // set.
            value = new V2UPropertyValue();
            value.int32 = (Int32)V2UNoiseFilter.V2UNoiseFilter_High;
            Assert.True(grabber.SetProperty(V2UPropertyKey.V2UKey_NoiseFilter, value));
            value.int32 = (Int32)V2UDigitalModeDetect.V2UDigitalMode_DualLink;
            Assert.True(grabber.SetProperty(V2UPropertyKey.V2UKey_DigitalModeDetect, value));
            value.vgamode.idx = 7;
            value.vgamode.vesa_mode.width = 1024;
            value.vgamode.vesa_mode.height = 768;
            value.vgamode.vesa_mode.vfreq = 75000;
            Assert.True(grabber.SetProperty(V2UPropertyKey.V2UKey_VGAMode, value));

            V2UPropertyValue read = new V2UPropertyValue();
            grabber.GetProperty(V2UPropertyKey.V2UKey_NoiseFilter, ref read);
            Assert.Equal(V2UNoiseFilter.V2UNoiseFilter_High, (V2UNoiseFilter)read.int32);
            grabber.GetProperty(V2UPropertyKey.V2UKey_DigitalModeDetect, ref read);
            Assert.Equal(V2UDigitalModeDetect.V2UDigitalMode_DualLink, (V2UDigitalModeDetect)read.int32);
            grabber.GetProperty(V2UPropertyKey.V2UKey_VGAMode, ref read);
            // value still holds the VGA mode set last, so the whole vgamode struct must match,
            // including the index and the VESA width, height and frequency.
            Assert.Equal(value.vgamode, read.vgamode);
            grabber.Close();
        }
    }
}
