/*
 * Drives a FrameGrabber once from start to end. It prints the detected mode, grabs one frame and
 * saves it as PNG when a bitmap comes back, then changes the grab parameters and the noise filter.
 * After each change it reads the value back so the printout shows what the grabber kept, and it
 * closes the grabber last.
 */
using System;
using Elrorex.FrmGrab;

namespace Elrorex.FrmGrab.Example
{
    // Usage: Example.exe OUTPUT.png. Prints the input's mode, saves a 24-bit frame to OUTPUT.png,
    // then changes and reads back the grab parameters and the noise filter.
    class Program
    {
        static unsafe void Main(string[] aArgs)
        {
            FrameGrabber grabber = new FrameGrabber();
            Console.WriteLine("Mode: " + grabber.DetectVideoMode());

            Frame frame = grabber.GrabFrame(2048);
            // GrabFrame can return null, so both a missing frame and a frame without a bitmap end
            // at the same message.
            System.Drawing.Bitmap bitmap = frame == null ? null : frame.GetBitmap();
            if (bitmap == null)
            {
                Console.WriteLine("No bitmap was made");
            }
            else
            {
                bitmap.Save(aArgs[0], System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("Saved the frame to " + aArgs[0]);
            }

            // The parameters are fetched and changed in place, so fields not touched here keep
            // their current values when written back.
            GrabParams gp = grabber.GetGrabParams();
            gp.SetManualOffsetGain(true);
            gp.SetOffset(40);
            gp.SetGain(200);
            grabber.SetGrabParams(gp);
            // They are read again after setting, so the printed values are those the grabber holds
            // rather than those requested.
            gp = grabber.GetGrabParams();
            Console.WriteLine("Offset {0}, gain {1}, manual offset and gain: {2}", gp.Offset(), gp.Gain(), gp.ManualOffsetGain());

            V2UPropertyValue value = new V2UPropertyValue();
            grabber.GetProperty(V2UPropertyKey.V2UKey_ProductName, ref value);
            Console.WriteLine("Product: " + new string(value.str));
            value.int32 = (Int32)V2UNoiseFilter.V2UNoiseFilter_High;
            grabber.SetProperty(V2UPropertyKey.V2UKey_NoiseFilter, value);
            grabber.GetProperty(V2UPropertyKey.V2UKey_NoiseFilter, ref value);
            Console.WriteLine("Noise filter: " + (V2UNoiseFilter)value.int32);
            grabber.Close();
        }
    }
}
