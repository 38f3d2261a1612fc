/*
 * Wraps a native frame-grabber library for .NET. FrameGrabber owns the native handle, and every
 * call into frmgrab.dll passes that handle. GrabFrame returns a Frame that holds the native frame
 * pointer; GetBitmap copies its pixels once into a GDI+ Bitmap, and the finalizer hands the native
 * frame back through the grabber that made it. VideoMode and GrabParams wrap value copies of
 * native structs. GrabParams exposes its struct as a field so the grabber can pin it and pass its
 * address. The explicit-layout structs and enums below cross into native code as raw bytes or
 * integers, so their layout and numbering must match the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace Elrorex.FrmGrab
{
	/// <summary>
	/// Opens the local grabber through the native library and hands its frames, grab parameters
	/// and properties to the classes below. Structs go to native code by pointer, so their bytes
	/// stay as laid out here.
	/// </summary>
	public class FrameGrabber
	{
		/// <summary>
		/// Native handle from FrmGrabLocal_Open. Close sets it back to IntPtr.Zero, which is how
		/// Close recognizes a second call.
		/// </summary>
		private IntPtr iHandle;

		[DllImport ("frmgrab.dll")]
		static extern IntPtr FrmGrabLocal_Open();

		[DllImport ("frmgrab.dll")]
		static extern void FrmGrab_Close(IntPtr aHandle);

		[DllImport ("frmgrab.dll")]
		static extern unsafe void FrmGrab_DetectVideoMode(IntPtr aHandle, V2U_VideoMode *aMode);

		[DllImport ("frmgrab.dll")]
		static extern unsafe V2U_GrabFrame2 *FrmGrab_Frame(IntPtr aHandle, UInt32 aPalette);

		[DllImport ("frmgrab.dll")]
		static extern unsafe void FrmGrab_Release(IntPtr aHandle, V2U_GrabFrame2 *aFrame);

		[DllImport ("frmgrab.dll")]
		static extern unsafe void FrmGrab_GetGrabParams(IntPtr aHandle, V2U_GrabParameters *aParams);

		[DllImport ("frmgrab.dll")]
		static extern unsafe Boolean FrmGrab_SetGrabParams(IntPtr aHandle, V2U_GrabParameters *aParams);

		[DllImport ("frmgrab.dll")]
		static extern unsafe Boolean FrmGrab_GetProperty(IntPtr aHandle, V2UPropertyKey aKey, V2UPropertyValue *aValue);

		[DllImport ("frmgrab.dll")]
		static extern unsafe Boolean FrmGrab_SetProperty(IntPtr aHandle, V2UPropertyKey aKey, V2UPropertyValue *aValue);

		public FrameGrabber()
		{
			iHandle = FrmGrabLocal_Open();
		}

		public void Close()
		{
			// The handle is zeroed after closing, so calling Close again does nothing.
			if (iHandle != IntPtr.Zero)
			{
				FrmGrab_Close(iHandle);
				iHandle = IntPtr.Zero;
			}
		}

		public unsafe VideoMode DetectVideoMode()
		{
			// mode is a local on the stack, so its address can be taken without fixed. The native
			// call fills it, and VideoMode then keeps a copy of the struct.
			V2U_VideoMode mode = new V2U_VideoMode();
			FrmGrab_DetectVideoMode(iHandle, &mode);
			return new VideoMode(mode);
		}

		/// <summary>
		/// Grabs the whole picture in aPalette (16 = RGB565, 2048 = 24-bit RGB), or returns null
		/// when no frame came.
		/// </summary>
		public unsafe Frame GrabFrame(UInt32 aPalette)
		{
			V2U_GrabFrame2 *frame = FrmGrab_Frame(iHandle, aPalette);
			// A null pointer from native code becomes a null Frame. Otherwise the Frame keeps both
			// the pointer and this grabber, so it can give the frame back later.
			return frame == null ? null : new Frame(this, frame);
		}

		/// <summary>
		/// Frame.Release calls this so the frame goes back through the same handle it was grabbed
		/// from.
		/// </summary>
		internal unsafe void ReleaseFrame(V2U_GrabFrame2 *aFrame)
		{
			FrmGrab_Release(iHandle, aFrame);
		}

		public unsafe GrabParams GetGrabParams()
		{
			GrabParams gp = new GrabParams();
			// gp is a heap object that the garbage collector may move, so iGp is pinned for the
			// duration of the native call. The filled struct is returned inside gp.
			fixed (V2U_GrabParameters *p = &gp.iGp)
			{
				FrmGrab_GetGrabParams(iHandle, p);
			}
			return gp;
		}

		public unsafe Boolean SetGrabParams(GrabParams aParams)
		{
			fixed (V2U_GrabParameters *p = &aParams.iGp)
			{
				// The pin lasts until the native call returns, and its result is then passed on to
				// the caller.
				return FrmGrab_SetGrabParams(iHandle, p);
			}
		}

		public unsafe Boolean GetProperty(V2UPropertyKey aKey, ref V2UPropertyValue aValue)
		{
			// Through ref, aValue may live inside a heap object, so it is pinned. Whatever native
			// code writes lands in the caller's variable.
			fixed (V2UPropertyValue *p = &aValue)
			{
				return FrmGrab_GetProperty(iHandle, aKey, p);
			}
		}

		public unsafe Boolean SetProperty(V2UPropertyKey aKey, V2UPropertyValue aValue)
		{
			// aValue is a by-value copy on this method's stack, so it needs no pin. Any change
			// native code makes to it is not seen by the caller.
			return FrmGrab_SetProperty(iHandle, aKey, &aValue);
		}
	};

	public class Frame
	{
		/// <summary>
		/// Native frame pointer held until Release, then null.
		/// </summary>
		private unsafe V2U_GrabFrame2 *iFrame;
		private FrameGrabber iGrabber;
		/// <summary>
		/// Cached copy built by the first successful GetBitmap call. It stays null while the
		/// palette is unsupported.
		/// </summary>
		private System.Drawing.Bitmap iBitmap;
		
		/// <summary>
		/// Copies raw bytes from the native frame buffer into the bitmap's locked pixels.
		/// </summary>
		[DllImport ("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
    	static extern void memcpy(IntPtr dest, IntPtr src, int length);

		internal unsafe Frame(FrameGrabber aGrabber, V2U_GrabFrame2 *aFrame)
		{
       		iGrabber = aGrabber;
       		iFrame = aFrame;
       		iBitmap = null;
		}
		
    	/// <summary>
    	/// Gives the frame back at most once. Clearing iGrabber makes a repeat call find null and
    	/// return without touching native code.
    	/// </summary>
    	private unsafe void Release()
    	{
        	if (iGrabber != null)
        	{
            	iGrabber.ReleaseFrame(iFrame);
            	iGrabber = null;
            	iFrame = null;
            	iBitmap = null;
        	}
    	}

		public unsafe System.Drawing.Bitmap GetBitmap()
		{
        	// Builds the bitmap once and returns the cached one on later calls. After Release both
        	// fields are null, so the method returns null.
        	if (iBitmap == null && iFrame != null)
        	{
            	int bytes_in_pixel = 0;
            	System.Drawing.Imaging.PixelFormat pixel_format = System.Drawing.Imaging.PixelFormat.Undefined;

            	// Only the low 16 bits pick the format, so upper bits in palette don't affect the
            	// match. For example, 2048 gives 24-bit RGB at 3 bytes per pixel; any value other
            	// than 16 or 2048 leaves the format Undefined and no bitmap is made.
            	switch (iFrame->palette & 0xFFFFu)
            	{
                	case 16u: pixel_format = System.Drawing.Imaging.PixelFormat.Format16bppRgb565;  bytes_in_pixel = 2; break;
                	case 2048u: pixel_format = System.Drawing.Imaging.PixelFormat.Format24bppRgb;     bytes_in_pixel = 3; break;
            	}

                if (pixel_format != System.Drawing.Imaging.PixelFormat.Undefined)
                {
                    // Source rows are packed. A 1023-pixel-wide 24-bit crop gives stride 3069 and
                    // size height * 3069.
                    int stride = iFrame->crop.width * bytes_in_pixel;
                    int size = iFrame->crop.height * stride;

                    iBitmap = new System.Drawing.Bitmap(iFrame->crop.width, iFrame->crop.height, pixel_format);
                    // GDI+ pads bitmap rows to a multiple of 4 bytes. For the 1023-wide example,
                    // bmpdata.Stride is 3072, so the row-by-row branch runs.
                    System.Drawing.Imaging.BitmapData bmpdata = iBitmap.LockBits(new System.Drawing.Rectangle(0, 0, iBitmap.Width, iBitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, iBitmap.PixelFormat);

                    // When the row lengths match, the frame buffer is copied in one block.
                    // Otherwise it is copied row by row, so the rows don't drift.
                    if (bmpdata.Stride == stride)
                    {
                        memcpy(bmpdata.Scan0, new System.IntPtr(iFrame->pixbuf), size);
                    }
                    else
                    {
                        for (int row = 0; row < iFrame->crop.height; row++)
                        {
                            // Each destination row starts at row * bmpdata.Stride and each source
                            // row at row * stride. Only stride bytes are copied per row, so the
                            // padding bytes are left as they were.
                            memcpy(bmpdata.Scan0 + row * bmpdata.Stride, new System.IntPtr((byte*)iFrame->pixbuf + row * stride), stride);
                        }
                    }
                    // UnlockBits commits the copied pixels. From then on the bitmap holds its own
                    // copy, independent of the native buffer.
                    iBitmap.UnlockBits(bmpdata);
                }
        	}
        	return iBitmap;
		}
		
        /// <summary>
        /// Release is called from here, so the native frame is returned whenever the garbage
        /// collector finalizes this object.
        /// </summary>
        ~Frame()
        {
            Release();
        }
	};

    public class VideoMode
    {
        /// <summary>
        /// Copy of the native struct; later native calls don't change it.
        /// </summary>
        private V2U_VideoMode iVideoMode;

        public VideoMode(V2U_VideoMode aVideoMode)
        {
            iVideoMode = aVideoMode;
        }

        public int GetWidth()
        {
            return iVideoMode.width;
        }

        public int GetHeight()
        {
            return iVideoMode.height;
        }

        public float GetFrequency()
        {
            // vfreq counts thousandths of a hertz, so 59940 gives 59.94f.
            return (float)iVideoMode.vfreq / 1000;
        }

        public Boolean IsValid()
        {
            // A zero or negative width or height counts as no signal, which is what ToString
            // reports.
            return iVideoMode.width > 0 && iVideoMode.height > 0;
        }

        public override string ToString()
        {
            if (!IsValid())
            {
                return ("No signal");
            }
            else
            {
                // Adding 50 rounds to one decimal before the split. For example, 59940 becomes
                // 59990, giving 59 and 990 / 100 = 9, so "59.9 Hz"; 60004 gives "60.0 Hz".
                return string.Format("{0:d}x{1:d} {2:d}.{3:d} Hz", iVideoMode.width, iVideoMode.height, (iVideoMode.vfreq + 50) / 1000, ((iVideoMode.vfreq + 50) % 1000) / 100);
            }
        }
    };

	public class GrabParams
	{
		/// <summary>
		/// Public so FrameGrabber can pin it and pass its address. The methods below change only
		/// this copy; changes reach the device only through SetGrabParams.
		/// </summary>
		public V2U_GrabParameters iGp;

        /// <summary>
        /// Each Manual flag is one bit of flags: 1, 2, 4, 8 and 16, in the order of these methods.
        /// </summary>
        public Boolean ManualHShift()
        {
            return (iGp.flags & 1u) != 0;
        }

        public Boolean ManualPhase()
        {
            return (iGp.flags & 2u) != 0;
        }
        public Boolean ManualOffsetGain()
        {
            return (iGp.flags & 4u) != 0;
        }
        public Boolean ManualVShift()
        {
            return (iGp.flags & 8u) != 0;
        }
        public Boolean ManualPLL()
        {
            return (iGp.flags & 16u) != 0;
        }

        /// <summary>
        /// The setters OR the bit in, or AND with its complement to clear it, leaving the other
        /// bits untouched. For example, flags 0x1F after SetManualPhase(false) becomes 0x1D.
        /// </summary>
        public void SetManualHShift(Boolean aManual)
        {
            if (aManual)
            {
                iGp.flags |= 1u;
            }
            else
            {
                iGp.flags &= ~1u;
            }
        }

        public void SetManualPhase(Boolean aManual)
        {
            if (aManual)
            {
                iGp.flags |= 2u;
            }
            else
            {
                iGp.flags &= ~2u;
            }
        }

        public void SetManualOffsetGain(Boolean aManual)
        {
            if (aManual)
            {
                iGp.flags |= 4u;
            }
            else
            {
                iGp.flags &= ~4u;
            }
        }

        public void SetManualVShift(Boolean aManual)
        {
            if (aManual)
            {
                iGp.flags |= 8u;
            }
            else
            {
                iGp.flags &= ~8u;
            }
        }

        public void SetManualPLL(Boolean aManual)
        {
            if (aManual)
            {
                iGp.flags |= 16u;
            }
            else
            {
                iGp.flags &= ~16u;
            }
        }

        /// <summary>
        /// The bytes are widened to int before adding, so the sum (at most 765) can't wrap. The
        /// mean is truncated: 10, 11 and 13 give 11.
        /// </summary>
        public byte Offset()
        {
            return (byte)((iGp.offset_r + iGp.offset_g + iGp.offset_b) / 3);
        }

        public byte Gain()
        {
            return (byte)((iGp.gain_r + iGp.gain_g + iGp.gain_b) / 3);
        }

        /// <summary>
        /// Writes one value to all three channels, so a following Offset() returns it exactly.
        /// </summary>
        public void SetOffset(byte aOffset)
        {
            iGp.offset_r = iGp.offset_g = iGp.offset_b = aOffset;
        }

        /// <summary>
        /// Same as SetOffset, so a following Gain() returns aGain exactly.
        /// </summary>
        public void SetGain(byte aGain)
        {
            iGp.gain_r = iGp.gain_g = iGp.gain_b = aGain;
        }
    };

    public enum V2UNoiseFilter
    {
        V2UNoiseFilter_Auto = 0,
        V2UNoiseFilter_None = 1,
        V2UNoiseFilter_Low = 2,
        V2UNoiseFilter_Moderate = 3,
        V2UNoiseFilter_High = 4,
        V2UNoiseFilter_Extreme = 5,
    };

    public enum V2UDigitalModeDetect
    {
        V2UDigitalMode_AutoDetect = 0,
        V2UDigitalMode_SingleLink = 1,
        V2UDigitalMode_DualLink = 2,
        V2UDigitalMode_Count = 3	// Just to get consts count value.
    };

    /// <summary>
    /// Members after the first take consecutive values from 0. Inserting or reordering a name
    /// shifts the value of every later member.
    /// </summary>
    public enum V2UProductType
    {
        V2UProductOther = 0,
        V2UProductVGA2USB,
        V2UProductKVM2USB,
        V2UProductDVI2USB,
        V2UProductVGA2USBPro,
        V2UProductVGA2USBLR,
        V2UProductDVI2USBSolo,
        V2UProductDVI2USBDuo,
        V2UProductKVM2USBPro,
        V2UProductKVM2USBLR,
        V2UProductDVI2USBRespin,
        V2UProductVGA2USBHR,
        V2UProductVGA2USBLRRespin,
        V2UProductVGA2USBHRRespin,
        V2UProductVGA2USBProRespin,
        V2UProductVGA2FIFO,
        V2UProductKVM2FIFO,
        V2UProductDVI2FIFO,
        V2UProductDVI2Davinci1,
        V2UProductVGA2PCI,
        V2UProductKVM2USBLRRespin
    };
    
    /// <summary>
    /// Keys run from 0 in declared order and are passed to native calls as that integer, so their
    /// order must not change.
    /// </summary>
    public enum V2UPropertyKey
    {
        V2UKey_UsbProductID,
        V2UKey_ProductType,
        V2UKey_DirectShowFixRes,
        V2UKey_DirectShowFlags,
        V2UKey_DirectShowDefaultBmp,
        V2UKey_ModeMeasurmentsDump,
        V2UKey_ResetADC,
        V2UKey_DirectShowScaleMode,
        V2UKey_HardwareCompression,
        V2UKey_AdjustmentsRange,
        V2UKey_Version,
        V2UKey_EDID,
        V2UKey_DirectShowMaxFps,
        V2UKey_KVMCapable,
        V2UKey_VGAMode,
        V2UKey_CurrentVGAMode,
        V2UKey_ModeMeasureInterval,
        V2UKey_EDIDSupport,
        V2UKey_ProductName,
        V2UKey_TuneInterval,
        V2UKey_UserData,
        V2UKey_SerialNumber,
        V2UKey_InputSignalType,
        V2UKey_DigitalModeDetect,
        V2UKey_NoiseFilter,
        V2UKey_HSyncThreshold,
        V2UKey_VSyncThreshold,
        V2UKey_DeviceCaps,
    };

    /// <summary>
    /// Values after V2UScaleNone follow declared order, so reordering changes what each name means.
    /// </summary>
    public enum V2UScaleMode
    {
        V2UScaleNone = 0,
        V2UScaleModeNearestNeighbor,
        V2UScaleModeWeightedAverage,
        V2UScaleModeFastBilinear,
        V2UScaleModeBilinear,
        V2UScaleModeBicubic,
        V2UScaleModeExperimental,
        V2UScaleModePoint,
        V2UScaleModeArea,
        V2UScaleModeBicubLin,
        V2UScaleModeSinc,
        V2UScaleModeLanczos,
        V2UScaleModeSpline,
    };

    /// <summary>
    /// All members share offset 0, so the struct is a union as large as its largest member. Write
    /// the member that fits the key and read back that same member.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct V2UPropertyValue
    {
		[FieldOffset(0)]
		public SByte int8;
		
		[FieldOffset(0)]
		public Byte uint8;
		
		[FieldOffset(0)]
		public Int16 int16;
		
		[FieldOffset(0)]
		public UInt16 uint16;
		
		[FieldOffset(0)]
		public Int32 int32;
		
		[FieldOffset(0)]
		public UInt32 uint32;
		
		[FieldOffset(0)]
		public Int64 int64;
		
		[FieldOffset(0)]
		public UInt64 uint64;
		
		[FieldOffset(0)]
		public Int32 boolean;
		
		[FieldOffset(0)]
		public V2UProductType product_type;
		
		[FieldOffset(0)]
		public V2USize size;
		
		[FieldOffset(0)]
		public V2URect rect;
		
		[FieldOffset(0)]
		public V2UScaleMode scale;
		
		[FieldOffset(0)]
		public V2UVersion version;
		
        [FieldOffset(0)]
        public V2UVGAMode vgamode;
		
		[FieldOffset(0)]
		public fixed char str[256];
		
		[FieldOffset(0)]
		public fixed byte edid[128];
		
		[FieldOffset(0)]
		public fixed byte blob[256];
		
		[FieldOffset(0)]
		public fixed byte userdata[8];
    };

    /// <summary>
    /// Four 32-bit ints, 16 bytes in all; embedded at offset 12 in V2U_GrabFrame2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct V2URect
    {
        [FieldOffset(0)]
        public Int32 x;

        [FieldOffset(4)]
        public Int32 y;

        [FieldOffset(8)]
        public Int32 width;

        [FieldOffset(12)]
        public Int32 height;
    };

    [StructLayout(LayoutKind.Explicit)]
    public struct V2USize
    {
        [FieldOffset(0)]
        public Int32 width;

        [FieldOffset(4)]
        public Int32 height;
    };

    [StructLayout(LayoutKind.Explicit)]
    public struct V2UVersion
    {
        [FieldOffset(0)]
        public Int32 major;

        [FieldOffset(4)]
        public Int32 minor;

        [FieldOffset(8)]
        public Int32 micro;

        [FieldOffset(12)]
        public Int32 nano;
    };

    /// <summary>
    /// Filled by FrmGrab_DetectVideoMode. Its 12 bytes match V2UVideoModeDescr field for field.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct V2U_VideoMode
    {
        [FieldOffset(0)]
        public Int32 width;

        [FieldOffset(4)]
        public Int32 height;

        /// <summary>
        /// In thousandths of a hertz.
        /// </summary>
        [FieldOffset(8)]
        public Int32 vfreq;
    };

    [StructLayout(LayoutKind.Explicit)]
    public struct V2UVideoModeDescr
    {
        [FieldOffset(0)]
        public Int32 width;

        [FieldOffset(4)]
        public Int32 height;

        [FieldOffset(8)]
        public Int32 vfreq;
    };

    /// <summary>
    /// flags takes bytes 0–3 and the six channel bytes take 4–9. GrabParams reads and writes this
    /// struct in place.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct V2U_GrabParameters
    {
        [FieldOffset(0)]
        public UInt32 flags;

        [FieldOffset(4)]
        public Byte offset_r;

        [FieldOffset(5)]
        public Byte offset_g;

        [FieldOffset(6)]
        public Byte offset_b;

        [FieldOffset(7)]
        public Byte gain_r;

        [FieldOffset(8)]
        public Byte gain_g;

        [FieldOffset(9)]
        public Byte gain_b;
    };

    /// <summary>
    /// The offsets are those of a 64-bit process, where pixbuf takes 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct V2U_GrabFrame2
    {
        /// <summary>
        /// Start of the pixel data. GetBitmap reads it as packed rows of crop.width pixels.
        /// </summary>
        [FieldOffset(0)]
        public void *pixbuf;

        [FieldOffset(8)]
        public UInt32 palette;

        /// <summary>
        /// crop.width and crop.height set the bitmap's size in GetBitmap.
        /// </summary>
        [FieldOffset(12)]
        public V2URect crop;
    };

    /// <summary>
    /// An index followed by a 12-byte mode description at offset 4; carried in
    /// V2UPropertyValue.vgamode.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct V2UVGAMode
    {
        [FieldOffset(0)]
        public Int32 idx;

        [FieldOffset(4)]
        public V2UVideoModeDescr vesa_mode;
    };
}
