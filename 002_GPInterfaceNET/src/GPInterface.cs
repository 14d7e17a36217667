using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TaskProcessor.Communicator;
using Utils;
using Utils.Gfx;

namespace GPInterfaceNET
{
	public static class GPInterface
	{
		#region [interop]

		[UnmanagedFunctionPointer (CallingConvention.StdCall)]
		public delegate bool GPCallback ([In] IntPtr userdata);

		private const UInt32 PixelFormat32bppCMYK = 0x200F;

		public enum PainterCommand : int {
			FillRectangle = 0,
			DrawRectangle = 1,
			Rectangle = 2
		}

		public enum TaskId : int {
			DestroyImage = 0,
			GetInfo,
			SetImageSettings,
			Undo,
			CanUndo,
			Redo,
			CanRedo,
			ClearHistory,
			CreateFromMemoryPixmap,
			LoadFromFile,
			SeekToPage,
			SaveToFile,
			GetRawTile,
			GetTile,
			SetRawTile,
			ConvertColorspace,
			PageOperation,
			Scale,
			Rotate,
			Mirror,
			CropSizeTo,
			ReplaceColor,
			InsertImage,
			AddWatermark,
			SetCallback,
			Painter,
			Grayscale,
			BinaryThreshold,
			AutoCrop,
			Sharpen,
			Levels,
			Contrast,
			Gamma,
			Brightness,
			SmoothingNoise,
			Opaque,

			//names of the newer interface (012 GPHelper)
			TID_GET_INFO = GetInfo,
			TID_SET_IMAGE_SETTING = SetImageSettings,
			TID_LOAD_FROM_FILE = LoadFromFile,
			TID_WORK_PAGE = SeekToPage,
			TID_SAVE_PAGE_TO_FILE = SaveToFile,
			TID_ROTATE = Rotate,
			TID_MIRROR = Mirror,
			TID_CROP_SIZETO = CropSizeTo,
			TID_REPLACE_COLOR = ReplaceColor,
			TID_ADD_WATERMARK = AddWatermark,
			TID_SET_CALLBACK = SetCallback,
			TID_PAINTER = Painter,
			TID_GRAYSCALE = Grayscale,
			TID_BINARY_THRESHOLD = BinaryThreshold,
			TID_AUTO_CROP = AutoCrop,
			TID_SHARPEN = Sharpen,
			TID_LEVELS = Levels,
			TID_CONTRAST = Contrast,
			TID_GAMMA = Gamma,
			TID_BRIGHTNESS = Brightness,
			TID_SMOOTH_NOISE = SmoothingNoise
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_IOData
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public String filepath;         //path to file, for LoadFromFile, SaveToFile
			public IntPtr buffer;           //internal: buffer for the given file path
			public UIntPtr bufferSize;      //internal: buffer size for the given file path
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_MemoryPixmap			//for CreateFromMemoryPixmap, SetRawTile, GetRawTile, SaveToFile
		{
			public Int32 width, height, stride;
			public UInt32 pixelType;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = 256)]
			public UInt32[] palette;        //pixel type: for indexed pixmaps only, in RGBA order
			public IntPtr scan0;            //pointer to pixels (normally aligned by 4)
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_CreateImage
		{
			public Data_MemoryPixmap mpx;
			public UInt64 backgroundColor;  // UInt16 rgba
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Scale		//x == -1 or y == -1 --> makes proportions
		{
			public IntPtr width, height;
			public IntPtr srcRegX, srcRegY;             //crop, default 0
			public IntPtr srcRegWidth, srcRegHeight;    //crop, default equals to image size
			public ScaleType scaleType;
			public byte proportionally;

			public Data_Scale (Int32 width, Int32 height)
			{
				// Source width and height of -1 select the whole image; proportional
				// nearest-neighbour scaling is the default.
				this = new Data_Scale ();
				this.scaleType = ScaleType.ST_NEARESTNEIGHBOUR;
				this.proportionally = (byte)1;
				this.width = (IntPtr)width;
				this.height = (IntPtr)height;
				this.srcRegWidth = this.srcRegHeight = (IntPtr)(-1);
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_CropSizeTo
		{
			public IntPtr x0, y0, x1, y1;
			public UInt64 backgroundColor;      //UInt16 rgba
			public Int32 x1y1mode;              //normally X1Y1_AS_SIZE

			public Data_CropSizeTo (Int32 x0, Int32 y0, Int32 width, Int32 height)
			{
				this.x0 = (IntPtr)x0;
				this.y0 = (IntPtr)y0;
				this.x1 = (IntPtr)width;
				this.y1 = (IntPtr)height;
				// All 16-bit channels set to full marks the background as transparent.
				this.backgroundColor = 0xffffffffffffffff;      //translarent
				// A mode of 2 makes x1 and y1 be read as width and height instead of as the far
				// corner.
				this.x1y1mode = 2;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_ReplaceColor
		{
			public UInt64 srccolor;             //colors: UInt16 rgba
			public Double tolerance;
			public Byte asTransparent;
			public UInt64 targetcolor;
			public Byte exactReplace;

			private Data_ReplaceColor (UInt64 srccolor, UInt64 targetcolor,
				Boolean exactReplace = true, Double tolerance = 0, Boolean asTransparent = false)
			{
				this.srccolor = srccolor;
				this.tolerance = tolerance;
				this.asTransparent = (Byte)(asTransparent ? 1 : 0);
				this.targetcolor = targetcolor;
				this.exactReplace = (Byte)(exactReplace ? 1 : 0);
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_AutoCrop
		{
			public UInt64 backgroundColor;      //UInt16 rgba
			public Double tolerance;

			public Data_AutoCrop (Double tolerance)
			{
				this.tolerance = tolerance;
				this.backgroundColor = 0xffffffffffffffff;      //translarent
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Mirror
		{
			public Int32 flip;  //1: horizontal flip, 2: vertical flip

			public Data_Mirror (Int32 flip)
			{
				this.flip = flip;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Rotate
		{
			public Double angle;
			public Byte interpolate;
			public UInt64 backgroundColor;      //for uninterpolated UInt16 rgba

			public Data_Rotate (Double angle)
			{
				this.angle = angle;
				this.interpolate = 1;
				this.backgroundColor = 0xffffffffffffffff;      //translarent
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_GetInfo
		{
			//int
			public IntPtr pageIdx;          //in file
			public IntPtr width, height;    //current size of the userimage
			public IntPtr pages;            //pages in userimage

			//u16
			public UInt64 pictureFormat;    //settings at load time: format of the underlying file

			//u32
			public UInt32 pixelType;        //current pixeltype
			public Single xres, yres;       //current resolution
			public Byte isEmpty;            //if the image has no content, so far

			//256 entries for palette
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = (Int32)256)]
			public UInt32[] pal;

			//Metadata
			public Data_Metadata meta;

			//orientation tag (Original orientation degrees contained by exif, added by angle and mirror contained on layer)
			//angle is 0, 90, 180 or 270
			//maybe values needn't to be fully parsed, so FlipH, FlipV don't indicate 'backward' ops in the case of Angle > 0
			public Int32 orientationTag, orientationAngle;
			public Byte orientationHorMirror, orientationVerMirror;

			//original
			public Int32 photometricInterpretation;
			//BitsPerSample in original file, 0 if error getting info, negative if mixed depths.
			public Int32 bitsPerSample;
			//SamplesPerPixel (the number of samples per pixel) in original file, 0 if error getting info, negative if mixed depths.
			public Int32 samplesPerPixel;

			public Data_GetInfo (Boolean empty = true)
			{
				//structure is not initted
				this = new Data_GetInfo ();
				this.pageIdx = IntPtr.Zero;
				this.pixelType = (UInt32)PixelType.PT_UNDEF;
				// All ones means no picture format is known yet.
				this.pictureFormat = 0xffffffffffffffff;
				this.isEmpty = (Byte)(empty ? 1 : 0);
				this.pal = new UInt32[256];
				this.meta = new Data_Metadata ();
				this.meta.Init ();
				this.orientationTag = 1;
				this.orientationAngle = 0;
				this.orientationHorMirror = this.orientationVerMirror = 0;
				this.photometricInterpretation = -1;
				this.bitsPerSample = this.samplesPerPixel = 0;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_AddWatermark
		{
			public Int32 xpos, ypos;
			public Double rotationAngle, xOffset, yOffset;
			public Int32 blendingMode;			//wm_blending_mode
			public UInt64 backgroundColor;		//16-bit rgba, used only if(blendingMode == wm_BlendingMode_WithColor)
			public Byte keepSrcColorspace;

			[MarshalAs (UnmanagedType.LPTStr)]
			public String text;
			[MarshalAs (UnmanagedType.LPTStr)]
			public String fontFamily;
			public Double textSizePercent;
			public UInt32 textBackColor, textForeColor;
			public Int32 offsetUnit;            //0 (px) or 1 (%)
			public Byte bold, italic, underline, hasBorder;

			public Data_IOData io;
			public Double imageSizePercent;
			public Byte setOpacity;             //set opacity for underlying image
			public Int32 opacity;               //0..100%

			public Data_AddWatermark (String text, String imageWatermarkPath)
			{
				this.xpos = 0;
				this.ypos = 0;
				this.rotationAngle = 0;
				this.xOffset = 0;
				this.yOffset = 0;
				this.blendingMode = 0;
				this.backgroundColor = 0xffffffffffffffff;
				this.keepSrcColorspace = 0;

				this.text = text;
				this.fontFamily = "Arial";
				this.textSizePercent = 1;
				this.textBackColor = 0xffffffff;
				this.textForeColor = 0xff000000;
				this.bold = 0; this.italic = 0; this.underline = 0;
				this.hasBorder = 0;
				this.offsetUnit = 1;

				this.io = new Data_IOData () { filepath = (imageWatermarkPath) };
				this.imageSizePercent = 3;
				this.setOpacity = 0;
				this.opacity = 100;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Painter
		{
			public PainterCommand cmd;
			public Int32 x, y, width, height;
			public Double penWidth;
			public Double roundRadius;
			public UInt64 brushColor;		//16-bit rgba
			public UInt64 penColor;			//16-bit rgba
			public Byte unitInPercents;
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_SeekToPage
		{
			public Int32 pageIndex;

			public Data_SeekToPage (Int32 pageIndex) { this.pageIndex = pageIndex; }
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_LoadFromFile
		{
			public Data_IOData io;

			public UInt64 loadAsFormat;         //PictureFormat, default=0, which is PF_UNDEF: use the original format
			public Int32 sampleDepthBehavior;   //loadBehaviorType, default=0, which is LBT_SAVE_ORIGIN: save origin indexed images as indexed images
			public UInt64 backgroundColor;      //UInt16 rgba, default: transparent

			public Int32 colorProfileAction;    //colorProfileAction, default: CPA_TAG_TO_BUILTIN
			public IntPtr colorProfile;         //only if(colorProfileAction == CPA_USER_SUPPLIED/CPA_USER_SUPPLIED): pointer to raw data of color profile
			public UIntPtr colorProfileSize;    //only if(colorProfileAction == CPA_USER_SUPPLIED/CPA_USER_SUPPLIED): raw data size

			public Byte makeRawOutput;
			public Byte autoRotateByExifOrientationTag;

			public UInt64 pictureFormat;        //the format associated with the io property, default=0xffffffffffffffff PF_UNDEF: the format was auto detected

			public Int32 pages;                 //count of pages after operation

			[MarshalAs(UnmanagedType.LPWStr)]
			public String lastError;

			public Data_LoadFromFile (String filepath)
			{
				this.io = new Data_IOData() { filepath = filepath };
				this.loadAsFormat = 0;
				this.sampleDepthBehavior = 0;
				this.backgroundColor = 0xffffffffffffffff;		//transparent
				this.colorProfileAction = 3;
				this.colorProfile = IntPtr.Zero;
				this.colorProfileSize = UIntPtr.Zero;
				this.pages = 0;
				this.pictureFormat = 0xffffffffffffffff;
				this.makeRawOutput = 0;
				this.autoRotateByExifOrientationTag = 1;
				this.lastError = null;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_SetCallback
		{
			public GPCallback clbFun;
			public IntPtr clbParam;
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_CallbackData
		{
			public Int32 mode;
			public Double pos;
			public IntPtr userData;
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_ImageSettings
		{
			[MarshalAs (UnmanagedType.LPWStr)]
			public String spoolFilePath;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		public struct Data_Metadata
		{
			public IntPtr exif;
			public Int32 exifSize;
			public IntPtr icc;
			public Int32 iccSize;
			public IntPtr iptc;
			public Int32 iptcSize;
			public IntPtr xmp;
			public Int32 xmpSize;
			public Byte expandBinaryToReadable;

			public void Init ()
			{
				this.exif = IntPtr.Zero;
				this.exifSize = 0;
				this.icc = IntPtr.Zero;
				this.iccSize = 0;
				this.iptc = IntPtr.Zero;
				this.iptcSize = 0;
				this.xmp = IntPtr.Zero;
				this.xmpSize = 0;
				this.expandBinaryToReadable = 0;
			}
		}

		[StructLayout (LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		public struct Data_SaveToFile
		{
			public Data_IOData io;
			public UInt64 firstPage;
			public UInt64 pagesNumber;
			public UInt64 insertAtPos;
			public UInt64 pictureFormat;     // PictureFormat
			public UInt32 pixelType;
			public Single xres, yres;
			public Byte dither;
			public Byte appendToFile;
			public Byte createThumbnail;
			public IntPtr formatDetails;
			public Data_Metadata meta;

			public Data_SaveToFile (String filepath)
			{
				this.io = new Data_IOData () { filepath = filepath };
				this.firstPage = 0;
				this.pagesNumber = 0xffffffffffffffff;			//all
				this.insertAtPos = 0xffffffffffffffff;			//don't insert, set at the end
				this.pictureFormat = (UInt64)Utils.Gfx.PictureFormat.PF_PNG;
				this.pixelType = (UInt32)Utils.Gfx.PixelType.PT_RGB;
				this.xres = this.yres = 0;
				this.dither = 1;        //it should be 1 at app start
				this.appendToFile = 0;
				this.createThumbnail = 0;
				this.formatDetails = IntPtr.Zero;		//format specified, default format
				this.meta = new Data_Metadata ();
				this.meta.Init ();
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct TIFF_Details
		{
			public Int32 compression;				//use_gpiCompression: Uncompressed, CCITTFAX1D, CCITTFAX3, CCITTFAX4, Fax, LZW, Flate, Jpeg
			public Int32 flateCompressionLevel;		//from -1 to 9
			public Int32 jpegQuality;				//from 0 to 100
			public Int32 fillOrder;					//fillOrder: gpiFILLORDER_MSB2LSB or 0 and gpiFILLORDER_LSB2MSB or 1
			public Int32 phMono;					//PhotometricInterpretation: PhotometricInterpretation_WhiteIsZero = 0, PhotometricInterpretation_BlackIsZero = 1
			public Int32 t4Options;					//T4Options: only for CCITTFAX3 and CCITTFAX4 and and new subformat codec: Fax
			public Int32 jpegSampling;				//jpeg sampling factor, 4 bits each: YV, YH, CrV, CrH, Cb = YV, Cb = YH, i.e. #define JpegSampling(yv, CbCrH) ((yv) | ((yv) << 4) | ((CbCrH) << 8) | ((CbCrH) << 12))
			public Byte isBigTIFF;					//int isBigTIFF; /* 0: no, !=0: yes */
			public Byte littleendian;
			public Byte tiled;
			public Byte multiStrip;
			public Byte use_LZW_Flate_Predictor;	//more compression
			public Byte toCMYK;						//colorspace console

			public TIFF_Details (Int32 compression)
			{
				this.compression = compression;
				this.flateCompressionLevel = -1;
				this.jpegQuality = 85;
				this.fillOrder = 0;		//gpiFILLORDER_MSB2LSB
				this.phMono = 0;		//PhotometricInterpretation_WhiteIsZero
				this.t4Options = 0;
				this.jpegSampling = 0x11111111;
				this.isBigTIFF = 0;
				this.littleendian = 1;
				this.tiled = 0;
				this.multiStrip = 1;
				this.use_LZW_Flate_Predictor = 1;
				this.toCMYK = 0;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct XNG_Details
		{
			public Int32 compressionLevel;                //from -1 to 9
			public Int32 quality;                         //from 0 to 100

			public XNG_Details (Int32 compressionLevel = 5)
			{
				this.compressionLevel = compressionLevel;           //0 is the best speed, 9 is the best compression
				this.quality = 85;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct JPEG_Details
		{
			public Int32 mode;                          //JpegMods: might be baseline or lossless, based on FreeImage im zips
			public Int32 quality;                       //from 0 to 100
			public Int32 sampling;                      //jpeg sampling factor, 4 bits each: YV, YH, CrV, CrH, Cb = YV, Cb = YH, i.e. #define JpegSampling(yv, CbCrH) ((yv) | ((yv) << 4) | ((CbCrH) << 8) | ((CbCrH) << 12))
			public Int32 restartIntervalInRows;         //0 disables
			public Int32 losslessPredictor;             //from 1 to 7
			public Int32 losslessPointTransform;        //from 0 to 15
			public Byte opthuff;                        //to use optimized huffman, but this parameter only affect on JPEGs saved at Baseline sequential mode
			public Byte interleaved;                    //default: ON; it always sets to 0 with CMYK stuff

			public JPEG_Details (Int32 mode = 192)
			{
				this.mode = mode;
				this.quality = 85;
				this.sampling = 0x11111111;
				this.restartIntervalInRows = 0;     // this seems mandatory
				this.losslessPredictor = 1;			// losslessPredictor: from 1 to 7
				this.losslessPointTransform = 0;	// losslessPointTransform: from 0 to 15
				this.opthuff = 0;					// to use optimized huffman, but this parameter only affect on JPEGs saved at Baseline sequential mode, so ignored in all other cases
				this.interleaved = 1;				// default in jpgmem.cx
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct GIF_Details
		{
			public Int32 colors;					//2 -> 256
			public Byte interlace;
			public Byte createGlobalPalette;		//creates single for all frames
			public Byte nearbyFramesInterpolation;	//speed up saving by interpolation of frames based on quantisation range of each two neighbor frames

			public GIF_Details (Int32 colors = 256)
			{
				this.colors = colors;
				this.interlace = 0;
				this.createGlobalPalette = 1;
				this.nearbyFramesInterpolation = 0;
			}
		}

		//Display Data
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_GetRawTile
		{
			public Data_MemoryPixmap mpx;           //prepared
			public Int32 x0, y0;
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_SetRawTile
		{
			public Data_MemoryPixmap mpx;
			public Int32 x0, y0;
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_GetTile
		{
			public Data_MemoryPixmap mpx;           //prepared
			public Int32 srcX, srcY, srcRegWidth, srcRegHeight;
			public ScaleType scaleType;
			public Byte proportionally;

			public Byte formatBGR;					//is in GPI_PF_BGR_ format?

			public Data_GetTile (
				Data_MemoryPixmap mpx, Int32 srcX, Int32 srcY, Int32 srcRegWidth, Int32 srcRegHeight)
			{
				this.mpx = mpx;
				this.srcX = srcX;
				this.srcY = srcY;
				this.srcRegWidth = srcRegWidth;
				this.srcRegHeight = srcRegHeight;
				this.scaleType = ScaleType.ST_NEARESTNEIGHBOUR;
				this.proportionally = (byte)1;

				// BGR byte order is set so that tiles match the layout GDI+ uses for 32-bit
				// display pixels.
				this.formatBGR = (Byte)1;		//GPI_PT_RGBA uses BGR format on display: therefore, all 'or' colors must be BGR also, although the PixmapAPI uses GPI_PF_RGBA and so on
			}
		}

		//ColorSpace
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_ConvertColorspace
		{
			public UInt32 pixelType;

			public Data_ConvertColorspace (PixelType pixelType)
			{
				this.pixelType = (UInt32)pixelType;
			}
		}

		//Filters
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Grayscale
		{
			public Int32 type;      // GrayscaleCalculationType

			public Data_Grayscale (Int32 type)
			{
				this.type = type;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Sharpen
		{
			public Double radius;        //0.5 is default
			public Int32 amount;         //0 dissables operation
			public Int32 threshold;      //3 is default

			public Data_Sharpen (Double radius) : this ()
			{
				this.radius = radius;       // valid values greater than 0.0,
				this.amount = 100;      // valid values greater than 0
				this.threshold = 3;     // 0 < threshold <= MAXRGB
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Levels
		{
			public Byte autoLevels;

			public Data_Levels (Byte autoLevels = 1)
			{
				this.autoLevels = autoLevels;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Contrast
		{
			public Byte autoContrast;
			public Int32 percent;           //from -10 to 10 %

			public Data_Contrast (Byte autoContrast)
			{
				this.autoContrast = autoContrast;
				this.percent = 0;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Gamma
		{
			public Int32 percent;         // from 0 to 80%

			public Data_Gamma (Int32 percent)
			{
				this.percent = percent;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Brightness
		{
			public Int32 percent;         // from -100% to 100%

			public Data_Brightness (Int32 percent)
			{
				this.percent = percent;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_SmoothingNoise
		{
			public Int32 type;           // type: GPI_SMOOTHING = 0, GPI_NOISE = 1

			public Data_SmoothingNoise (Int32 type)
			{
				this.type = type;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_BinaryThreshold
		{
			public Byte threshold;      //r,g,b and a are all the same, so 200 means 200r, 200g, 200b and 200a (also opacity)

			public Data_BinaryThreshold (Byte threshold)
			{
				this.threshold = threshold;
			}
		}

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct Data_Opaque
		{
			public UInt16 alpha;		//from 0 to 0xffff
		}

		#endregion [interop]

		public static RC CreateImage (out IntPtr image)
		{
			image = IntPtr.Zero;

			try {
				if(IntPtr.Size == sizeof (ulong))
					image = GP64.CreateImage ();
				else
					image = GP32.CreateImage ();
			}
			catch {
				// Any failure to reach the plugin, including a missing native library, is reported
				// as EC_FILE_NOT_FOUND.
				return RC.EC_FILE_NOT_FOUND;
			}

			return RC.OK;
		}

		/// <summary>
		/// Only nearest-neighbour, linear and Hermite scaling reach the plugin; any other type
		/// falls back to nearest-neighbour.
		/// </summary>
		public static ScaleType SupportedByGP (this ScaleType sm)
		{
			if(sm == ScaleType.ST_NEARESTNEIGHBOUR || sm == ScaleType.ST_LINEAR || sm == ScaleType.ST_HERMIT)
				return sm;

			return ScaleType.ST_NEARESTNEIGHBOUR;
		}

		/// <summary>
		/// The request struct is marshalled into a temporary HGlobal block, and the plugin writes
		/// its results into that same block. The block is read back into targetStruct even when rc
		/// is not OK. A null struct sends IntPtr.Zero.
		/// </summary>
		public static RC ProcessImage (IntPtr image, TaskId taskid, Object taskDataStruct, out Object targetStruct)
		{
			targetStruct = null;
			RC rc = RC.EC_ASSERTION_FAIL;

			IntPtr ptr = IntPtr.Zero;

			try {
				if(taskDataStruct != null) {
					ptr = Marshal.AllocHGlobal (Marshal.SizeOf (taskDataStruct));
					Marshal.StructureToPtr (taskDataStruct, ptr, false);
				}

				// The native entry point is picked by pointer size: 8 bytes means a 64-bit
				// process.
				rc = IntPtr.Size == sizeof (ulong) ?
					(RC)GP64.ProcessImage (image, (Int32)taskid, ptr) :
					(RC)GP32.ProcessImage (image, (Int32)taskid, ptr);

				if(taskDataStruct != null)
					targetStruct = Marshal.PtrToStructure (ptr, taskDataStruct.GetType ());
			}
			catch {
				rc = RC.EC_GPI_ROOT;
			}
			finally {
				if(ptr != IntPtr.Zero)
					Marshal.FreeHGlobal (ptr);
			}

			return rc;
		}

		/// <summary>
		/// Sends a zeroed buffer of size T. The result is filled in only when rc is OK, and stays
		/// null otherwise.
		/// </summary>
		public static RC ProcessImage<T> (IntPtr image, TaskId taskid, out T? targetStruct) where T : struct
		{
			targetStruct = null;
			RC rc = RC.EC_ASSERTION_FAIL;

			IntPtr ptr = IntPtr.Zero;

			try {
				ptr = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (T)));
				NativeMethods.RtlZeroMemory (ptr, (UIntPtr)(UInt64)Marshal.SizeOf (typeof (T)));

				rc = IntPtr.Size == sizeof (ulong) ?
					(RC)GP64.ProcessImage (image, (Int32)taskid, ptr) :
					(RC)GP32.ProcessImage (image, (Int32)taskid, ptr);

				if(rc == RC.OK)
					targetStruct = (T)Marshal.PtrToStructure (ptr, typeof (T));
			}
			catch {
				rc = RC.EC_GPI_ROOT;
			}
			finally {
				if(ptr != IntPtr.Zero)
					Marshal.FreeHGlobal (ptr);
			}

			return rc;
		}

		public static RC GetInfoFromFile (String filepath, out Data_GetInfo? iinfo)
		{
			iinfo = null;
			RC rc = RC.EC_ASSERTION_FAIL;

			IntPtr ptr = IntPtr.Zero;

			try {
				ptr = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (Data_GetInfo)));
				NativeMethods.RtlZeroMemory (ptr, (UIntPtr)(UInt64)Marshal.SizeOf (typeof (Data_GetInfo)));

				rc = IntPtr.Size == sizeof (ulong) ?
					(RC)GP64.GetInfoFromFile (filepath, ptr) :
					(RC)GP32.GetInfoFromFile (filepath, ptr);

				if(rc == RC.OK)
					iinfo = (Data_GetInfo)Marshal.PtrToStructure (ptr, typeof (Data_GetInfo));
			}
			catch {
				rc = RC.EC_GPI_ROOT;
			}
			finally {
				if(ptr != IntPtr.Zero)
					Marshal.FreeHGlobal (ptr);
			}

			return rc;
		}

		#region [static helpers]

		public static Utils.Gfx.PixelType PixelFormat2PixelType (PixelFormat pf)
		{
			switch(pf) {
				case PixelFormat.Format24bppRgb: return Utils.Gfx.PixelType.PT_RGB;
				case PixelFormat.Format32bppRgb: return Utils.Gfx.PixelType.PT_32BPP_RGB;
				case PixelFormat.Format1bppIndexed: return Utils.Gfx.PixelType.PT_1BPP;
				case PixelFormat.Format4bppIndexed: return Utils.Gfx.PixelType.PT_4BPP;
				case PixelFormat.Format8bppIndexed: return Utils.Gfx.PixelType.PT_8BPP_INDEXED;
				case PixelFormat.Format16bppGrayScale: return Utils.Gfx.PixelType.PT_16BPP_GRAY;
				case PixelFormat.Format48bppRgb: return Utils.Gfx.PixelType.PT_48BPP_RGB;
				case PixelFormat.Format32bppPArgb:
				case PixelFormat.Format32bppArgb: return Utils.Gfx.PixelType.PT_32BPP_RGBA;
				case PixelFormat.Format64bppPArgb:
				case PixelFormat.Format64bppArgb: return Utils.Gfx.PixelType.PT_64BPP_RGBA;
				case ((PixelFormat)PixelFormat32bppCMYK): return Utils.Gfx.PixelType.PT_32BPP_CMYK;
				default: return Utils.Gfx.PixelType.PT_UNDEF;
			};
		}

		public static PixelFormat PixelType2PixelFormat (Utils.Gfx.PixelType pt)
		{
			switch(pt) {
				case Utils.Gfx.PixelType.PT_RGB: return PixelFormat.Format24bppRgb;
				case Utils.Gfx.PixelType.PT_32BPP_RGB: return PixelFormat.Format32bppRgb;
				case Utils.Gfx.PixelType.PT_1BPP: return PixelFormat.Format1bppIndexed;
				case Utils.Gfx.PixelType.PT_4BPP: return PixelFormat.Format4bppIndexed;
				case Utils.Gfx.PixelType.PT_8BPP_INDEXED: return PixelFormat.Format8bppIndexed;
				case Utils.Gfx.PixelType.PT_16BPP_GRAY: return PixelFormat.Format16bppGrayScale;
				case Utils.Gfx.PixelType.PT_48BPP_RGB: return PixelFormat.Format48bppRgb;
				case Utils.Gfx.PixelType.PT_32BPP_RGBA: return PixelFormat.Format32bppArgb;
				case Utils.Gfx.PixelType.PT_64BPP_RGBA: return PixelFormat.Format64bppArgb;
				case Utils.Gfx.PixelType.PT_32BPP_CMYK: return (PixelFormat)PixelFormat32bppCMYK;
				default: return PixelFormat.Undefined;
			};
		}

		/// <summary>
		/// Rounds a row up to whole 32-bit words. Example: width 3 at 24 bpp is 72 bits, so 12
		/// bytes.
		/// </summary>
		public static UInt32 BytesAlign32 (Int32 width, UInt32 bpp)
		{
			//forAlignment DWORD
			return ((((UInt32)width * bpp) + 31) >> 5) << 2;
		}

		/// <summary>
		/// Rounds a row up to whole bytes with no padding. Example: width 3 at 1 bpp is 1 byte.
		/// </summary>
		public static UInt32 Bytes (Int32 width, UInt32 bpp)
		{
			return (((UInt32)width * bpp) + 7) >> 3;
		}

		public static UInt32 GetLineBytes (Int32 width, UInt32 bpp, Boolean gap = true)
		{
			return gap ? BytesAlign32 (width, bpp) : Bytes (width, bpp);
		}

		public static UInt32 GetLineBytes (Int32 width, Utils.Gfx.PixelType pt, Boolean gap = true)
		{
			return GetLineBytes (width, (UInt32)pt.PT_BitsPerPixel (), gap);
		}

		/// <summary>
		/// Writes a PAM (P7) file. Every row is trimmed to its packed width in bytes,
		/// which drops the stride padding.
		/// </summary>
		public static RC Mpx_SaveToFile (String filepath, Data_MemoryPixmap mpx)
		{
			try {
				if(mpx.scan0 == IntPtr.Zero)
					return RC.EC_FILE_PARAMS_INVALID;

				using(FileStream fs = LongFile.OpenWrite (filepath)) {
					String bufImageType = null;			//mpx.pixelType only fits PBM, PGM and PPM, so... we should use PAM
					PixelType pt = (PixelType)mpx.pixelType;

					switch(pt) {
						// For indexed and 1-bit types, only an RGB header is written and the
						// method returns OK with no pixel data.
						case PixelType.PT_1BPP_GRAY:
						case PixelType.PT_1BPP:
						case PixelType.PT_4BPP:
						case PixelType.PT_8BPP_INDEXED: {
								Byte[] header = Encoding.ASCII.GetBytes (
									String.Format ("P7\nWIDTH {0}\nHEIGHT {1}\nDEPTH 3\nMAXVAL {2}\nTUPLTYPE RGB\nENDHDR\n",
									mpx.width, mpx.height, Byte.MaxValue));
								fs.Write (header, 0, header.Length);
								return RC.OK;
							}

						case PixelType.PT_8BPP_GRAY:
						case PixelType.PT_16BPP_GRAY:
							bufImageType = "GRAYSCALE";
							break;

						case PixelType.PT_RGB:
						case PixelType.PT_48BPP_RGB:
							bufImageType = "RGB";
							break;

						case PixelType.PT_32BPP_RGBA:
						case PixelType.PT_64BPP_RGBA:
							bufImageType = "RGB_ALPHA";
							break;
					}

					Byte[] buffile = Encoding.ASCII.GetBytes (
						String.Format ("P7\nWIDTH {0}\nHEIGHT {1}\nDEPTH {2}\nMAXVAL {3}\nTUPLTYPE {4}\nENDHDR\n",
						mpx.width, mpx.height, pt.PT_SamplesPerPixel (),
						(1 << pt.PT_BitsPerSample ()) - 1,
						bufImageType ?? "?"
					));
					fs.Write (buffile, 0, buffile.Length);

					Byte[] arr = new Byte[mpx.height * mpx.stride];
					Marshal.Copy (mpx.scan0, arr, 0, arr.Length);
					Int32 p = 0;

					for(Int32 h = 0; h < mpx.height; h++) {
						fs.Write (arr, p, (Int32)GetLineBytes (mpx.width, pt, false));
						p += mpx.stride;
					}
				}

				return RC.OK;
			}
			catch {
			}

			return RC.EC_FAIL;
		}

		public static Bitmap ConvertColorspaceViaGP (this Image image, out RC rc, PixelFormat pf, IniFile ini = null,
			GPCallback clbFun = null, Object clbParam = null)
		{
			rc = RC.EC_ASSERTION_FAIL;
			Bitmap rawbmp = null;
			Utils.Gfx.PixelType pt = PixelFormat2PixelType (pf);

			if(pt == Utils.Gfx.PixelType.PT_UNDEF) {
				rc = RC.EC_GDIPLUS_PFORMAT_UNSUPPORTED;
				return null;
			}

			// GDI+ 1bpp indexed is asked of the plugin as 1bpp gray.
			if(pt == Utils.Gfx.PixelType.PT_1BPP)
				pt = Utils.Gfx.PixelType.PT_1BPP_GRAY;

			Bitmap _bmp = null;

			if(image is Metafile) {
				Metafile meta = (Metafile)image;
				_bmp = RasterizeMetafile (meta);

				if(_bmp == null) {
					rc = RC.EC_METAFILE_RASTER_FAILED;
					return null;
				}
			}
			else if(image is Bitmap) {
				_bmp = (Bitmap)image;
			}
			else {
				rc = RC.EC_ARG_INVALID;
				return null;
			}

			IntPtr image2 = IntPtr.Zero;
			var argrgbhandle = default (GCHandle?);
			UnmanagedCallbackHolder<GPCallback> clb = null;

			//Don't use using () for this task - GPI plugins may continue operate on BitmapData aftermath when we exit
			try {
				// This works on a 24-bit RGB copy of a CMYK GDI+ bitmap instead of passing CMYK
				// pixels on.
				if(_bmp.PixelFormat == ((PixelFormat)PixelFormat32bppCMYK)) {
					_bmp = _bmp.Clone (new Rectangle (0, 0, _bmp.Width, _bmp.Height), PixelFormat.Format24bppRgb);
				}

				rc = CreateImage (out image2);

				if(rc != RC.OK)
					return null;

				if(ini == null)
					ini = new IniFile ();

				//image operation feedback
				//SetCallback operation must be processed before others, otherwise Gamma, /NoiseSmoothing/ and other long-time ops throw an exception
				if(clbFun != null) {
					if(clb == null)
						clb = new UnmanagedCallbackHolder<GPCallback> (clbFun, clbParam);

					Data_SetCallback setclb = new Data_SetCallback {
						clbFun = clb.Callback,
						clbParam = clb.Pointer
					};

					rc = ProcessImage (image2, TaskId.SetCallback, setclb, out _);

					if(rc != RC.OK)
						return null;
				}

				BitmapData bdata = _bmp.LockBits (new Rectangle (0, 0, _bmp.Width, _bmp.Height), ImageLockMode.ReadOnly, _bmp.PixelFormat);

				Data_CreateImage createData =
				new Data_CreateImage {
					mpx = new Data_MemoryPixmap {
						width = bdata.Width,
						height = bdata.Height,
						stride = bdata.Stride,
						pixelType = (UInt32)PixelFormat2PixelType (bdata.PixelFormat),
						scan0 = bdata.Scan0
					}
				};

				Utils.Gfx.PixelType plt = (Utils.Gfx.PixelType)createData.mpx.pixelType;

				switch(plt) {
					case Utils.Gfx.PixelType.PT_1BPP:
					case Utils.Gfx.PixelType.PT_4BPP:
					case Utils.Gfx.PixelType.PT_8BPP_INDEXED: {
							createData.mpx.palette = new UInt32[256];

							// The palette is always 256 entries long to match the marshalled
							// ByValArray size; entries the bitmap does not have stay 0.
							for(Int32 i = 0; i < Math.Min (_bmp.Palette.Entries.Length, 256); i++)
								createData.mpx.palette[i] = (UInt32)_bmp.Palette.Entries[i].ToArgb ();

							break;
						}

					case Utils.Gfx.PixelType.PT_UNDEF:
						rc = RC.EC_GDIPLUS_PFORMAT_UNSUPPORTED;
						return null;
				}

				rc = ProcessImage (image2, TaskId.CreateFromMemoryPixmap, createData, out _);
				_bmp.UnlockBits (bdata);

				if(rc != RC.OK)
					return null;

				Data_ConvertColorspace convertData = new Data_ConvertColorspace (pt);
				rc = ProcessImage (image2, TaskId.ConvertColorspace, convertData, out _);

				if(rc != RC.OK)
					return null;

				Data_GetRawTile getRawData = new Data_GetRawTile();
				getRawData.mpx.width = _bmp.Width;
				getRawData.mpx.height = _bmp.Height;
				// The output stride is DWORD aligned, as System.Drawing.Bitmap expects when it is
				// built on a scan0 pointer.
				getRawData.mpx.stride = (Int32)GetLineBytes (getRawData.mpx.width, pt);
				getRawData.mpx.pixelType = (UInt32)pt;

				Byte[] arr = new Byte[getRawData.mpx.stride * getRawData.mpx.height];
				argrgbhandle = GCHandle.Alloc (arr, GCHandleType.Pinned);
				getRawData.mpx.scan0 = argrgbhandle?.AddrOfPinnedObject () ?? IntPtr.Zero;

				rc = ProcessImage (image2, TaskId.GetRawTile, getRawData, out var getRawObj);

				if(rc != RC.OK)
					return null;

				// The pixels are copied into a bitmap that owns its memory, so the array can be
				// unpinned in finally.
				rawbmp = new Bitmap (getRawData.mpx.width, getRawData.mpx.height, pf);
				BitmapData rawdata = rawbmp.LockBits (new Rectangle (0, 0, rawbmp.Width, rawbmp.Height), ImageLockMode.WriteOnly, pf);
				for(Int32 h = 0; h < rawdata.Height; h++)
					Marshal.Copy (arr, h * getRawData.mpx.stride, rawdata.Scan0 + h * rawdata.Stride, Math.Min (getRawData.mpx.stride, rawdata.Stride));
				rawbmp.UnlockBits (rawdata);
				rawbmp.SetResolution (image.HorizontalResolution, image.VerticalResolution);

				if(getRawObj is Data_GetRawTile) {
					getRawData = (Data_GetRawTile)getRawObj;

					// Formats under 24 bits are indexed here; the palette the plugin returns is
					// copied into the bitmap, up to the smaller of the two lengths.
					if(pt.PT_BitsPerPixel () < 24) {
						ColorPalette pal = rawbmp.Palette;

						for(int i = 0, len0 = Math.Min (pal.Entries.Length, getRawData.mpx.palette.Length); i < len0; i++)
							pal.Entries.SetValue (getRawData.mpx.palette[i].ToSystemDrawingColor (), i);

						rawbmp.Palette = pal;
					}
				}
			}
			catch(OutOfMemoryException) {
				rc = RC.EC_ALLOC_MEMORY;
			}
			catch {
				//swallow
			}
			finally {
				if(argrgbhandle.HasValue && argrgbhandle.Value.IsAllocated)
					argrgbhandle.Value.Free ();

				// The image handle is always destroyed, even when creation failed and the handle
				// is still IntPtr.Zero.
				ProcessImage (image2, TaskId.DestroyImage, null, out _);
				clb?.Dispose ();
			}

			return rawbmp;
		}

		/// <summary>
		/// Draws the metafile at its own size into a new 32bpp bitmap. On failure the partial
		/// bitmap is disposed and null is returned.
		/// </summary>
		public static Bitmap RasterizeMetafile (Metafile meta)
		{
			Bitmap bmp = null;

			try {
				bmp = new Bitmap (meta.Width, meta.Height);

				using(Graphics gx = Graphics.FromImage (bmp))
					gx.DrawImage (meta, 0, 0, meta.Width, meta.Height);

				return bmp;
			}
			catch {
				bmp?.Dispose ();
			}

			return null;
		}

		public static RC SaveToFileViaGP (this Image image, String filepath, IniFile ini,
			GPCallback clbFun = null, Object clbParam = null)
		{
			if(image == null)
				return RC.EC_ARG_INVALID;

			IntPtr image2 = IntPtr.Zero;
			List<IntPtr> frees = new List<IntPtr> ();
			UnmanagedCallbackHolder<GPCallback> clb = null;
			RC rc = RC.EC_ASSERTION_FAIL;

			try {
				// GIF frames are counted along the time dimension and other images along pages.
				// The loop below selects frames along the same dimension.
				FrameDimension framedim = image.RawFormat.Guid == ImageFormat.Gif.Guid ? FrameDimension.Time : FrameDimension.Page;
				Int32 framecount = image.GetFrameCount (framedim);

				if(framecount == 0)
					return RC.EC_FILE_PARAMS_INVALID;

				rc = CreateImage (out image2);

				if(rc != RC.OK)
					return rc;

				if(ini == null)
					ini = new IniFile ();

				//image operation feedback
				if(clbFun != null) {
					if(clb == null)
						clb = new UnmanagedCallbackHolder<GPCallback> (clbFun, clbParam);

					Data_SetCallback setclb = new Data_SetCallback {
						clbFun = clb.Callback,
						clbParam = clb.Pointer
					};

					rc = ProcessImage (image2, TaskId.SetCallback, setclb, out _);

					if(rc != RC.OK)
						return rc;
				}

				// A FrameIndex of -1 saves every frame; any other value saves just that frame.
				Int32 frameIdx = ini.GetInt ("Image", "FrameIndex", -1);
				PictureFormat picfmt = ((FileType)ini.GetInt ("Image", "PictureFormat", (Int32)FileType.Tiff)).ToPictureFormat ();
				Boolean predefappend = ini.GetBool ("Image", "Append", false);

				for(Int32 frameIdx0 = 0; frameIdx0 < framecount; frameIdx0++)
				{
					if(frameIdx == -1 || frameIdx0 == frameIdx) {
						image.SelectActiveFrame (framedim, frameIdx0);

						if(image is Bitmap) {
							Bitmap img = (Bitmap)image;
							BitmapData bdata = img.LockBits (new Rectangle (0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, img.PixelFormat);

							Data_CreateImage createData =
							new Data_CreateImage {
								mpx = new Data_MemoryPixmap {
									width = bdata.Width,
									height = bdata.Height,
									stride = bdata.Stride,
									pixelType = (UInt32)PixelFormat2PixelType (bdata.PixelFormat),
									scan0 = bdata.Scan0
								}
							};

							Utils.Gfx.PixelType plt = (Utils.Gfx.PixelType)createData.mpx.pixelType;

							switch(plt) {
								case Utils.Gfx.PixelType.PT_1BPP:
								case Utils.Gfx.PixelType.PT_4BPP:
								case Utils.Gfx.PixelType.PT_8BPP_INDEXED: {
										createData.mpx.palette = new UInt32[256];

										for(Int32 i = 0; i < Math.Min (img.Palette.Entries.Length, 256); i++)
											createData.mpx.palette[i] = (UInt32)img.Palette.Entries[i].ToArgb ();

										break;
									}

								case Utils.Gfx.PixelType.PT_UNDEF:
									return RC.EC_GDIPLUS_PFORMAT_UNSUPPORTED;
							}

							rc = ProcessImage (image2, TaskId.CreateFromMemoryPixmap, createData, out _);

							img.UnlockBits (bdata);

							if(rc != RC.OK)
								return rc;

							Data_SaveToFile params0 = new Data_SaveToFile (filepath) {
								pictureFormat = (UInt64)picfmt,
								pixelType = (UInt32)ini.GetInt ("Image", "PixelType", (Int32)Utils.Gfx.PixelType.PT_RGB),
								appendToFile = ((predefappend)
								|| (picfmt == PictureFormat.PF_TIFF && frameIdx0 > 0)) ? (Byte)1 : (Byte)0,
								xres = (Single)ini.GetFloat ("Image", "XRes", (Decimal)image.HorizontalResolution),
								yres = (Single)ini.GetFloat ("Image", "YRes", (Decimal)image.VerticalResolution),
								dither = (Byte)(ini.GetBool ("Image", "Dithering", true) ? 1 : 0),
								firstPage = 0,
								pagesNumber = 1
							};

							switch((PictureFormat)params0.pictureFormat) {
								case PictureFormat.PF_TIFF: {
										// The details struct is copied to unmanaged memory. Its
										// pointer is kept in frees and released only in finally,
										// after all SaveToFile calls are done.
										TIFF_Details details = new TIFF_Details (ini.GetInt ("Image", "TiffCompression", (int)TiffCompression.Flate));
										params0.formatDetails = details.StructToPtr ();
										break;
									}

								case PictureFormat.PF_JPEG: {
										JPEG_Details details = new JPEG_Details (192) { quality = ini.GetInt ("Image", "JpegQuality", 85) };
										params0.formatDetails = details.StructToPtr ();
										break;
									}
							}

							if(params0.formatDetails != IntPtr.Zero)
								frees.Add (params0.formatDetails);

							rc = ProcessImage (image2, TaskId.SaveToFile, params0, out _);

							if(rc != RC.OK)
								return rc;
						}
					}
				}
			}
			catch(Exception) {
				rc = RC.EC_GPI_SAVE;
			}
			finally {
				ProcessImage (image2, TaskId.DestroyImage, null, out _);
				clb?.Dispose ();

				// Unmanaged format-detail blocks are freed only after the plugin handle has been
				// destroyed.
				frees.ForEach (ptr => Marshal.FreeHGlobal (ptr));
			}

			return rc;
		}

		public static RC ResizeImage (IntPtr image, in Tp_Scale scale)
		{
			// Zero for both width and height means the original size is kept.
			if(scale.width == 0 && scale.height == 0)
				return RC.OK;

			// Lengths in physical units are turned into pixels using the dpi from scale. The
			// conversion writes back into the in-parameter's fields, so the values below are all
			// in pixels.
			if(scale.units != Measurement.Unit.Pixels && scale.units != Measurement.Unit.Percents) {
				scale.width = Measurement.Convert (scale.dpi, scale.units, scale.width, Measurement.Unit.Pixels);
				scale.height = Measurement.Convert (scale.dpi, scale.units, scale.height, Measurement.Unit.Pixels);
				scale.units = Measurement.Unit.Pixels;
			}

			Int32 i_width, i_height;
			RC rc = GetSizeOfOpenedImage (out i_width, out i_height, image);

			if(rc != RC.OK)
				return rc;

			Int32 o_width = i_width, o_height = i_height;

			// Adding 0.5 rounds a decimal size to the nearest whole pixel. A value of -3 stands
			// for the larger side of the current image, so -3 on a 640x480 image becomes 640.
			Int32 opt_width = scale.width == -3 ? -3 : (Int32)(scale.width + 0.5M),
				o_width0 = opt_width != -3 ? opt_width : Math.Max (i_width, i_height);

			Int32 opt_height = scale.height == -3 ? -3 : (Int32)(scale.height + 0.5M),
				o_height0 = opt_height != -3 ? opt_height : Math.Max (i_width, i_height);

			FitMode fitmode = scale.fitMode;
			Boolean isnsch = true;

			if(scale.units == Measurement.Unit.Pixels) {
				o_width = o_width0 > 0 ? o_width0 : o_width;
				o_height = o_height0 > 0 ? o_height0 : o_height;
			}
			else if(o_width0 == 100 && o_height0 == 100) {
				isnsch = false;		//just skip GP
			}
			else {
				// Percent mode: 50 turns a 640x480 image into 320x240. A percent of 0 or below (at
				// most 0.0001 as a fraction) is taken as 100 % for that axis.
				Double perX = o_width0 / 100.0, perY = o_height0 / 100.0;

				if(perX <= 0.0001)
					perX = 1;

				if(perY <= 0.0001)
					perY = 1;

				o_width = (Int32)((Double)i_width * perX + 0.5);
				o_height = (Int32)((Double)i_height * perY + 0.5);
			}

			// With nozoom the image keeps its size where the mode would enlarge it: fit (and fit-and-pad)
			// when neither side is smaller, fill by the width, crop-by-height by the height, the other
			// modes when either side is not smaller; 300x200 fitted to 400x100 is still scaled.
			Boolean noZoom = scale.nozoom && (
				(fitmode == FitMode.PRESERVE_ASPECT_FIT || fitmode == FitMode.PRESERVE_ASPECT_FIT_PAD) ? (o_width >= i_width && o_height >= i_height) :
				fitmode == FitMode.PRESERVE_ASPECT_FILL ? o_width >= i_width :
				fitmode == FitMode.PRESERVE_ASPECT_CROP_BY_HEIGHT ? o_height >= i_height :
				(o_width >= i_width || !(o_height < i_height)));

			// With no zoom, every mode except fit-and-pad returns without touching the image,
			// while fit-and-pad skips only the scale and still pads up to the target size.
			if(noZoom && (fitmode != FitMode.PRESERVE_ASPECT_FIT_PAD))
				isnsch = false;		//would be just rounded

			// Fill keeps only the target width and crop-by-height keeps only the target height;
			// both then run as a proportional fit, so the cleared side is worked out by the
			// proportional step below.
			if(fitmode == FitMode.PRESERVE_ASPECT_FILL) {
				o_height0 = 0;
				fitmode = FitMode.PRESERVE_ASPECT_FIT;
			}
			else if(fitmode == FitMode.PRESERVE_ASPECT_CROP_BY_HEIGHT) {
				o_width0 = 0;
				fitmode = FitMode.PRESERVE_ASPECT_FIT;
			}

			if(o_width0 == 0 && o_height0 == 0)
				isnsch = false;

			// Returns OK and leaves the image unchanged whenever the rules above decide that no
			// scaling is needed.
			if(!isnsch)	//If both of width, height are 0, then shows the original image size. A value of -3 is a special case, which indicates that +Width/+Height is used instead.
				return RC.OK;

			//proportionality always
			if(o_width0 == 0 || o_height0 == 0) {
				if(o_width0 == 0) {
					o_width = Int32.MaxValue;
					GfxExtensions.MakeProportionalSize (ref o_width, ref o_height, i_width, i_height);
				}
				else {
					o_height = Int32.MaxValue;
					GfxExtensions.MakeProportionalSize (ref o_width, ref o_height, i_width, i_height);
				}
			}

			Data_Scale scaledata = new Data_Scale (o_width, o_height) {
				scaleType = scale.scaleType.SupportedByGP (),
				proportionally = (Byte)1
			};

			// DONT_SCALE sends the exact target size with proportionally switched off, so the
			// aspect ratio may change.
			switch((Int32)fitmode) {
				case (Int32)FitMode.PRESERVE_ASPECT_DONT_SCALE:
					scaledata.proportionally = (Byte)0;
					rc = ProcessImage (image, TaskId.Scale, scaledata, out _);
					break;

				case (Int32)FitMode.PRESERVE_ASPECT_FIT:
					rc = ProcessImage (image, TaskId.Scale, scaledata, out _);
					break;

				case (Int32)FitMode.PRESERVE_ASPECT_FIT_PAD:
					if(!noZoom)
						rc = ProcessImage (image, TaskId.Scale, scaledata, out _);

					if(rc == RC.OK) {
						rc = GetSizeOfOpenedImage (out i_width, out i_height, image);

						if(rc != RC.OK)
							return rc;

						// Padding is done with CropSizeTo, using the requested size as the frame
						// and fillColor as the background. A negative origin puts the image at the
						// middle or at the right and bottom of the larger frame; for a 300-wide
						// image in a 400 frame, Middle gives x0 = -50.
						if(i_width < o_width || i_height < o_height) {
							Data_CropSizeTo data = new Data_CropSizeTo (0, 0, o_width, o_height) {
								backgroundColor = Rgb.RGBA32_2_RGBA64 (scale.fillColor)
							};

							switch((Int32)scale.fitAlign) {
								case (Int32)Position.Middle:
									data.x0 = (IntPtr)((i_width - o_width) / 2);
									data.y0 = (IntPtr)((i_height - o_height) / 2);
									break;

								case (Int32)Position.RightOrBottom:
									data.x0 = (IntPtr)(i_width - o_width);
									data.y0 = (IntPtr)(i_height - o_height);
									break;

								case (Int32)Position.LeftOrTop:
									break;
							}

							rc = ProcessImage (image, TaskId.CropSizeTo, data, out _);
						}
					}

					break;

				case (Int32)FitMode.PRESERVE_ASPECT_CROP:
					Boolean scaleByX = false;
					// Crop mode scales by the larger of the two ratios, so the scaled image covers
					// the target on both axes; the part that hangs over is then cut off by
					// CropSizeTo. Example: a 400x200 image into 100x100 has perX 0.25 and perY
					// 0.5, so it is scaled to 200x100 and cropped to 100x100.
					Double perY2 = (Double)o_height / (Double)i_height, perX2 = (Double)o_width / (Double)i_width, per;

					if(perY2 > perX2) {
						per = perY2;
					}
					else {
						per = perX2;
						scaleByX = true;
					}

					o_width0 = (Int32)((Double)i_width * per + 0.5);
					o_height0 = (Int32)((Double)i_height * per + 0.5);

					scaledata.width = (IntPtr)o_width0;
					scaledata.height = (IntPtr)o_height0;

					rc = ProcessImage (image, TaskId.Scale, scaledata, out _);

					if(rc == RC.OK) {
						Data_CropSizeTo data = new Data_CropSizeTo (0, 0, o_width, o_height) {
							backgroundColor = Rgb.RGBA32_2_RGBA64 (scale.fillColor)
						};

						// Only Middle moves the crop origin, and only along the axis that
						// overhangs. RightOrBottom and LeftOrTop both cut from the origin at 0,0.
						switch(scale.fitAlign) {
							case Position.Middle:
								if(scaleByX)
									data.y0 = (IntPtr)((o_height0 - o_height) / 2);
								else
									data.x0 = (IntPtr)((o_width0 - o_width) / 2);

								break;

							case Position.RightOrBottom:
								break;
						}

						rc = ProcessImage (image, TaskId.CropSizeTo, data, out _);
					}

					break;
			}

			return rc;
		}

		public static RC LoadFromFileViaGP (out Bitmap bitmap, String filepath, Boolean setOpacity, Int32 opacityPercent,
			GPCallback clbFun = null, Object clbParam = null)
		{
			bitmap = null;
			RC rc = RC.EC_ASSERTION_FAIL;

			GPImageWrapper image = null;
			GpBitmapData bdata = null;

			try {
				image = new GPImageWrapper ();

				rc = image.Create ();

				if(rc != RC.OK)
					return rc;

				rc = image.SetCallback (clbFun, clbParam);

				if(rc != RC.OK)
					return rc;

				//& Open
				rc = image.LoadFromFile (filepath);

				if(rc != RC.OK)
					return rc;

				if(setOpacity) {
					Boolean hasalpha = ((Utils.Gfx.PixelType)image.Info.pixelType).PT_HasAlpha ();

					// An image without alpha is first converted to 32bpp ARGB, but only when it is
					// to be made partly transparent.
					if(!hasalpha && opacityPercent < 100) {
						rc = image.ConvertColorspace (PixelFormat.Format32bppArgb);
						if(rc != RC.OK)
							return rc;

						hasalpha = true;
					}

					if(hasalpha) {
						// The opacity percent is mapped onto 16-bit alpha, so 50 % becomes 32768.
						rc = image.Opaque ((UInt16)((Double)opacityPercent * 65535.0 / 100 + 0.5));
						if(rc != RC.OK)
							return rc;
					}
				}

				rc = image.ConvertColorspace (PixelFormat.Format32bppArgb);
				if(rc != RC.OK)
					return rc;

				rc = image.GetPageBitmapData (out bdata, false);
				if(rc != RC.OK)
					return rc;

				bitmap = Utils.Func.CreateBitmap (bdata.Data, bdata.Width, bdata.Height, PixelFormat.Format32bppArgb);
			}
			catch(OverflowException) {
				rc = RC.EC_ALLOC_MEMORY;
			}
			catch {
				rc = RC.EC_GPI_IMGLOAD;
			}
			finally {
				bdata?.Dispose ();
				image?.Dispose ();
			}

			return rc;
		}

		public static Bitmap LoadFromFileViaGP (String filepath, Boolean setOpacity, Int32 opacityPercent)
		{
			Bitmap bmp;
			var rc = LoadFromFileViaGP (out bmp, filepath, setOpacity, opacityPercent);

			// Turns a failed return code, or a missing bitmap, into an exception that carries the
			// code's description.
			if(rc != RC.OK || bmp == null)
				throw new Exception ("LoadFromFileViaGP failed, " + rc.GetDescription ());

			return bmp;
		}

		public static RC LoadImageViaGP (out Bitmap bitmap, String filepath, Byte[] embeddedImageData, Boolean setOpacity, Int32 opacityPercent,
			GPCallback clbFun = null, Object clbParam = null)
		{
			bitmap = null;

			using(GPImageWrapper image = new GPImageWrapper()) {
				RC rc = image.Create ();

				if(rc != RC.OK)
					return rc;

				rc = image.SetCallback (clbFun, clbParam);

				if(rc != RC.OK)
					return rc;

				// A non-null filepath takes priority over the embedded bytes.
				rc = filepath != null ? image.LoadFromFile (filepath) : image.LoadFromMemory (embeddedImageData);

				if(rc != RC.OK)
					return rc;

				return image.GetBitmap (out bitmap, setOpacity, opacityPercent);
			}
		}

		#endregion

		/// <summary>
		/// Get Size of the image currently held by the given image handle
		/// </summary>
		private static RC GetSizeOfOpenedImage (out Int32 iwidth, out Int32 iheight, IntPtr image)
		{
			iwidth = iheight = 0;
			// Asks for page index -1 and reads back only width and height; the size is left at
			// zero unless the call returns OK and a Data_GetInfo comes back.
			Data_GetInfo getInfData = new Data_GetInfo { pageIdx = (IntPtr)(-1) };

			RC rc = ProcessImage (image, TaskId.GetInfo, getInfData, out object getInfObj);

			if(rc == RC.OK && getInfObj is Data_GetInfo) {
				Data_GetInfo getInf = (Data_GetInfo)getInfObj;
				iwidth = (Int32)getInf.width;
				iheight = (Int32)getInf.height;
			}

			return rc;
		}
	}
}
