using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using GARRETRA.UV.Utility;

namespace GARRETRA.UV.IMVA.Formats
{
    public class GARRETRAFormatter : ICustomFormatter, IFormatProvider, IDisposable
    {
        /// <summary>
        /// The static initializer creates the single instance. Dispose clears it and marks the
        /// formatter broken, so formatting after Dispose returns unformatted values.
        /// </summary>
        private static GARRETRAFormatter _singleton = new GARRETRAFormatter();
        private static bool _broken = false;
        private static bool _Initialized = false;
        private static Dictionary<string, FORMATREC> _fmtDict = new Dictionary<string, FORMATREC>();

        public struct FATTRSTR
        {
            /* min field width:  wider widths may be accepted for
			   display, if DWhatever is used.  Cannot be zero */
            public short fwmin;
            /* max field width: above this, revert to BESTw.*/
            public short fwmax;
            /* default width when no .W given */
            public short fwdef;
            /* 1=right justify, 0 do not*/
            public short fjust;
            /* min fractional digits if .f reserved*/
            public short fdmin;
            /* max fractional digits if .f reserved--ignored if <= 0*/
            public short fdmax;
            /*default number of fractional digits if .f reserved*/
            public short fddef;
            public short fmdef;
        }

        public struct FORMATREC
        {
            /* Address of loaded format */
            public unsafe char* code;
            /* Format attributes */
            public FATTRSTR attrs;
        }

        /// <summary>
        /// The explicit offsets lay these structs out to match native memory; WZ_FMTPAR's are for
        /// 8-byte pointers.
        /// Pointers and ints at the same offset are unions, so only one member of each pair holds a
        /// meaningful value at a time.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct XFRWSTR
        {
            [FieldOffset(0)]
            public unsafe fixed byte goo1[88];
            [FieldOffset(80)]
            public unsafe byte* cntlOutFileName;
            [FieldOffset(84)]
            public unsafe fixed byte goo2[35];
            [FieldOffset(105)]
            public byte lookupType;
            [FieldOffset(106)]
            public unsafe fixed byte goo3[8];
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct WZ_FMTPAR
        {

            [FieldOffset(0)]
            public int w;
            [FieldOffset(4)]
            public int d;
            [FieldOffset(8)]
            public unsafe double* from_floc;
            /// <summary>
            /// from_uloc shares its storage with from_floc: numeric input uses the double pointer
            /// and character input uses the byte pointer.
            /// </summary>
            [FieldOffset(8)]
            public unsafe byte* from_uloc;
            [FieldOffset(16)]
            public int fromw;
            [FieldOffset(24)]
            public unsafe double* to_floc;
            [FieldOffset(24)]
            public unsafe byte* to_uloc;
            [FieldOffset(32)]
            public int tow;
            [FieldOffset(36)]
            public int retw;
        }

        /* Inits the format subsystem, if you need safmts extended functionality*/
        [DllImport("jazxfbrs.dll")]
        static extern int xfinit();

        [DllImport("jazxfbrs.dll")]
        static extern unsafe int xfname(byte* iffname,
                                        int iffnamelen,
                                        byte ifftype,
                                        FATTRSTR* fattrstr,
                                        char** iffcode);

        [DllImport("jazxfbrs.dll")]
        static extern unsafe int xffmt(WZ_FMTPAR* fmtpar, char* iffcode);

        private GARRETRAFormatter()
        {
            _singleton = this;
        }

        public static GARRETRAFormatter GetGARRETRAFormatter()
        {
            return _singleton;
        }

        public void Dispose()
        {
            // The cache is cleared before _broken is set, and no new loads follow because
            // loadGARRETRAFormat returns early once _broken is true.
            EmptyCache();
            _singleton = null;
            _broken = true;
        }

        public static string Format(GARRETRACharacter data, GARRETRAFormat fmt)
        {
            return Format(data, fmt.Name, fmt.Width, fmt.Decimals);
        }

        private static unsafe string Format(GARRETRACharacter data, string aFormat, int w, int d)
        {
            if (_broken)
                return data.Value;

            if (!_Initialized)
                init();

            string sValue = data.Value;
            FORMATREC fr;

            string lFormat = aFormat;
            // With no format name, character data uses the $ format.
            if (string.IsNullOrEmpty(aFormat))
                lFormat = "$";
            lFormat = lFormat.Trim();
            if (!_fmtDict.ContainsKey(lFormat))
                fr = loadGARRETRAFormat(lFormat);
            else
                fr = _fmtDict[lFormat];

            if (fr.code == null || sValue == null)
            {
                // An unknown format, or a null value, shows the data as its string cast with
                // trailing blanks removed, and keeps null as null.
                string sData = (string)data;
                return sData == null ? null : sData.TrimEnd();
            }

            // setup fmt parameters
            WZ_FMTPAR fp = new WZ_FMTPAR();
            // A width of zero means the format's default width, fwdef.
            fp.w = ((w != 0) ? w : fr.attrs.fwdef);
            fp.d = d;

            int fwmax = fr.attrs.fwmax;
            byte[] dest = new byte[fwmax];
            fp.tow = fwmax;

            // fromw is the encoded byte count because the native side reads bytes, and the
            // length in the default code page can differ from the string's character count.
            byte[] source = Encoding.Default.GetBytes(sValue);
            fp.fromw = source.Length;

            int result;
            fixed (byte* pdest = dest, psource = source)
            {
                fp.to_uloc = pdest;
                fp.from_uloc = psource;
                result = xffmt(&fp, fr.code);
            }
            // xffmt reports failure in the low bit of its return value, so the other bits are
            // ignored here; a failed format throws rather than returning a partial buffer.
            if ((result & 1) == 1) // LSB is 1, then "Did not format"
            {
                throw new ExternalException(@"safmts subsystem could not format character """ + (string)data + @""" to format (" + lFormat + @").");
            }

            // The output is cut to the requested width, capped by the buffer length, so a width
            // above fwmax never reads past dest.
            return Encoding.Default.GetString(dest, 0, Math.Min(fp.w, dest.Length)).TrimEnd();
        }

        public static string Format(object data, GARRETRAFormat fmt)
        {
            Type tData = data.GetType();
            if (tData == typeof(GARRETRACharacter))
                return Format(data as GARRETRACharacter, fmt.Name, fmt.Width, fmt.Decimals);
            else if (tData == typeof(GARRETRANumeric))
                return Format(data as GARRETRANumeric, fmt.Name, fmt.Width, fmt.Decimals);
            else
                return data.ToString();
        }

        public static string Format(GARRETRANumeric data, GARRETRAFormat fmt)
        {
            return Format(data, fmt.Name, fmt.Width, fmt.Decimals);
        }

        private static unsafe string Format(GARRETRANumeric data, string aFormat, int w, int d)
        {
            if (_broken)
                return data.Value.ToString();

            if (!_Initialized)
                init();

            // Missing values are returned before any native call, as the missing text of the data.
            if (data.IsMissing())
                return data.Missing;

            double value = data.Value;
            string lFormat = aFormat;
            if (string.IsNullOrEmpty(aFormat))
            {
                // With no format name, the numeric formatter uses BEST when no width is given and
                // F when one is.
                if (w == 0)
                    lFormat = "BEST";
                else
                    lFormat = "F";
            }
            lFormat = lFormat.Trim();
            FORMATREC fr;
            if (!_fmtDict.ContainsKey(lFormat))
            {
                fr = loadGARRETRAFormat(lFormat);
            }
            else
            {
                fr = _fmtDict[lFormat];
            }
            if (fr.code == null)
            {
                return string.Format("{0}", data).TrimEnd();
            }
            // setup fmt parameters
            WZ_FMTPAR fp = new WZ_FMTPAR();
            fp.w = ((w != 0) ? w : fr.attrs.fwdef);
            fp.d = d;
            // fromw gives the width of the value that from_floc points at.
            fp.fromw = sizeof(double);

            int fwmax = fr.attrs.fwmax;
            byte[] dest = new byte[fwmax];
            fp.tow = fwmax;

            int result;
            fixed (byte* pdest = dest)
            {
                fp.to_uloc = pdest;
                // value is a local on the stack, so its address stays valid without pinning for
                // the whole native call.
                fp.from_floc = &value;
                result = xffmt(&fp, fr.code);
            }
            if ((result & 1) == 1) // LSB is 1, then "Did not format"
            {
                throw new ExternalException(@"safmts subsystem could not format numeric """ + data + @""" to format (" + lFormat + @").");
            }
            string buf = System.Text.Encoding.Default.GetString(dest);
            // The native output is NUL-terminated inside a buffer of fwmax bytes; the text stops
            // at the first NUL, so a NUL at index 0 gives empty text.
            int len = buf.IndexOf('\0');
            if (len >= 0)
            {
                buf = buf.Substring(0, len);
            }
            return buf.TrimEnd();
        }

        private static unsafe FORMATREC loadGARRETRAFormat(string aFormat)
        {
            FORMATREC fr = new FORMATREC();
            fr.code = null;
            if (_broken) return fr;

            if (!_Initialized)
                init();

            string format = aFormat.Trim();
            FATTRSTR attrs = new FATTRSTR();

            int result;
            char* iffcode;
            byte[] formatascii = Encoding.Default.GetBytes(format);
            fixed (byte* p = formatascii)
            {
                // The name length passed in is the character count, while the buffer holds the
                // bytes encoded in the default code page. The two match only when every character
                // encodes to one byte.
                result = xfname(p, format.Length, /*FFTYPANY=*/69, &attrs, &iffcode);
                // Only found formats are cached. A name that is not found is looked up again on
                // every call and comes back with a null code, which makes the caller fall back to
                // plain text.
                if (result == 0) // found it!
                {
                    var f = new FORMATREC();                    
                    // The cache keeps the pointer that the native library returned. EmptyCache
                    // only forgets the pointer and leaves the loaded format in native memory.
                    f.code = iffcode;
                    f.attrs = attrs;

                    // The key is the trimmed name, which is the same form callers use for their
                    // lookups. Add throws on a duplicate key, so callers check ContainsKey first.
                    _fmtDict.Add(format, f);
                    return f;
                }
            }
            return fr;
        }

        /// <summary>
        /// initializes the format subsystem. You will not need to do this unless you are doing extended
        /// formatting (e.g. $, $_D, etc.)
        /// </summary>
        private static void init()
        {
            // The format directory is put at the front of PATH before xfinit runs, so the native
            // library can find its format files.
            AddEnvironmentPaths();
            Exception inner = null;
            try
            {
                // Any records cached before this point belong to an earlier session and must not
                // be reused after a new init.
                EmptyCache(); // need to start fresh after init
                int result = xfinit();
                _Initialized = (result == 0);
            }
            catch (Exception ex)
            {
                inner = ex;
                _Initialized = false;
            }
            // if init failed, bust.
            if (!_Initialized)
            {
                _broken = true;
                throw new System.Runtime.InteropServices.ExternalException("safmts subsystem failed to initialize. GARRETRA formatting will not be available.", inner);
            }

        }

        /// <summary>
        /// this actually doesn't remove any formats in memory; it does cause the
        /// format library to hit the disk again, so it's better to do this only
        /// when a new file is being read and the format list should probably be 
        /// clean when you do that.
        /// </summary>
        public static void EmptyCache()
        {
            _fmtDict.Clear();
        }

        /// <summary>
        /// register format library path from Registry Key
        /// </summary>
        private static void AddEnvironmentPaths()
        {
            string formatPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARRETRA Institute Inc.\Common Data\Shared Files\Formats", "Path", null) as string;
            string p = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // If the registry value is missing, formatPath is null and concatenates as empty, so
            // PATH gets a leading separator.
            p = formatPath + Path.PathSeparator + p;
            Environment.SetEnvironmentVariable("PATH", p);
        }
        #region ICustomFormatter Members

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (arg == null || format == null)
                return null;

            // The format string is expected as "name,width,decimals", for example "F,8,2". Fewer
            // than three parts returns null, and a width or decimals part that is not a number
            // makes int.Parse throw.
            string[] formatArr = format.Split(',');
            if (formatArr.Length < 3)
                return null;
            string fmt = formatArr[0];
            int w = int.Parse(formatArr[1]);
            int d = int.Parse(formatArr[2]);
            Type argType = arg.GetType();

            if (argType == typeof(GARRETRACharacter))
            {
                return Format(arg as GARRETRACharacter, fmt, w, d);
            }
            else if (argType == typeof(GARRETRANumeric))
            {
                return Format(arg as GARRETRANumeric, fmt, w, d);
            }
            return arg.ToString();
        }

        #endregion

        #region IFormatProvider Members

        public object GetFormat(Type formatType)
        {
            // This class acts as its own custom formatter for String.Format and returns null for
            // any other requested service.
            if (formatType == typeof(ICustomFormatter))
                return this;
            else
                return null;
        }

        #endregion
    }

}
