/*
 * Runs file-information jobs on the engine and writes the answers back into the request's ini.
 * Each job reads [Query] Filepath and builds a GetInfo_DataExchange through NewRequest. The
 * request then runs either straight through GetDocInfo (Run) or through the first helper listed
 * for the file's type and mode (RunWithHelper). Both runners print Ok or the error to the console
 * and fill errorDetails on failure, so the jobs copy fields into [Result] or other sections only
 * after success. ExifValues parses raw EXIF blocks for metadata items that carry no dictionary of
 * their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary>
    /// File information jobs (GetDocInfo of the engine): type, pages, page sizes, colour, blank pages, barcodes, metadata.
    /// Answers go into [Result] of the request.
    /// </summary>
    internal class FileInfoWrapper
    {
        /// <summary>
        /// The shared core whose engine, console, log, file-type check and helper list every job
        /// uses; readonly, so it is fixed for the wrapper's life.
        /// </summary>
        readonly TLCore tlc;

        internal FileInfoWrapper(TLCore tlc)
        {
            this.tlc = tlc;
        }

        /// <summary> A GetDocInfo request for [Query] Filepath (PageRange, passwords of [General] SrcPwd). </summary>
        ITaskProc.GetInfo_DataExchange NewRequest(IniFile ini, ITaskProc.EGetInfoMode mode)
        {
            // The path as the request gives it; the engine gets its aliased form in sFile, while
            // mw.srcFilepath below keeps this one unchanged.
            var filepath = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
            var dx = new ITaskProc.GetInfo_DataExchange
            {
                sFile = this.tlc.AliasedFile(filepath),
                jobIniFile = ini,
                nMode = mode,
                sPageRange = ini.GetString(Tags.Ini.Query, "PageRange", "all"),
                // the colour-page thresholds of the Filter action's [FileInfo] settings (its defaults when unset)
                minColorPixelsQtyPercentThreshold = ini.GetFloat(Converter.IniSection_FileInfo, "ColorPage_PixelThreshold", 0.3m),
                minColorChannelsDifferencePercentThreshold = ini.GetFloat(Converter.IniSection_FileInfo, "ColorPage_ChannelThreshold", 6),
                // the share of non-white pixels under which a page is blank ([FileInfo] of the Convert dialogs' "Blank pages")
                minEmptyPagePixelsQtyPercentThreshold = ini.GetFloat(Converter.IniSection_FileInfo, "BlankPage_PixelThreshold", 0.1m),
            };
            dx.mw.srcFilepath = filepath;
            // Source passwords from [General] SrcPwd are added to the request's set; when none are
            // stored, nothing is added.
            var pwd = ini.GetEncryptedStringList(TaskInvoker.IniSection_General, "SrcPwd");
            if (pwd != null)
                dx.saPassword.UnionWith(pwd);
            return dx;
        }

        RC Run(ref ITaskProc.GetInfo_DataExchange dx, ref string errorDetails)
        {
            // Clearing the helper log first means the append after the call carries only this
            // call's output.
            this.tlc.log.ClearTPHelperLog();
            RC rc = this.tlc.tpImpl.GetDocInfo(ref dx);
            this.tlc.log.TryAppendFromTPHelperLog_IfVerbose(rc, false);
            if (rc == RC.Success)
                this.tlc.con.Ok(" Ok \n");
            else
            {
                // Example: a failed GetPages run on a.pdf reads 'GetPages of "a.pdf": ' followed
                // by the return code's description.
                errorDetails = $"{dx.nMode} of \"{dx.sFile}\": {rc.GetDescription()}";
                this.tlc.con.Error($"Error: {errorDetails}\n");
            }
            return rc;
        }

        /// <summary>
        /// The jobs the engine runs with a given helper (GetFileInfo): the first helper that tells mode of the file's
        /// type, the next one while the engine allows it.
        /// </summary>
        RC RunWithHelper(ref ITaskProc.GetInfo_DataExchange dx, ITaskProc.EGetInfoMode mode, ref string errorDetails)
        {
            // Helpers are chosen by file type, so a type that cannot be found ends the job before
            // any helper runs.
            RC rc = this.tlc.GetFileType(dx.sFile, out FileType ft, out _);
            if (rc != RC.Success)
            {
                errorDetails = $"Unknown type of \"{dx.sFile}\"";
                return rc;
            }
            var helpers = this.tlc.Cfw.GetInfoHelpers(ft, mode);
            // An empty list means no configured helper gives this mode for this type, which is
            // reported as an unsupported format without trying anything.
            if (helpers.Count == 0)
            {
                errorDetails = $"No helper gives {mode} of \"{dx.sFile}\"";
                return RC.FileFormatNotSupported;
            }
            // A ref parameter cannot be captured by a lambda, so the callback works on this local
            // copy and sets its helperID on each try; the copy is written back into dx afterwards.
            var info = dx;
            rc = this.tlc.Cfw.TryHelpers(helpers, info, helperID =>
            {
                info.helperID = helperID;
                return this.tlc.tpImpl.GetFileInfo(ref info);
            });
            dx = info;
            if (rc == RC.Success)
                this.tlc.con.Ok(" Ok \n");
            else
            {
                errorDetails = $"{mode} of \"{dx.sFile}\": {rc.GetDescription()}";
                this.tlc.con.Error($"Error: {errorDetails}\n");
            }
            return rc;
        }

        /// <summary> Number of pages of a file; -1 when it cannot be told. </summary>
        internal int FastGetPagesCount(string filepath)
        {
            // Runs with no passwords and no aliasing, and prints nothing to the console, so a
            // protected file or any other failure simply yields -1.
            var dx = new ITaskProc.GetInfo_DataExchange { sFile = filepath, nMode = ITaskProc.EGetInfoMode.GetPages, sPageRange = "all" };
            dx.mw.srcFilepath = filepath;
            this.tlc.log.ClearTPHelperLog();
            RC rc = this.tlc.tpImpl.GetDocInfo(ref dx);
            this.tlc.log.TryAppendFromTPHelperLog_IfVerbose(rc, false);
            return rc == RC.Success ? dx.nPages : -1;
        }

        internal RC GetFileType(IniFile ini, ref string errorDetails)
        {
            var filepath = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
            // FileType goes to [Result] as its integer value; the call's second output is
            // discarded.
            RC rc = this.tlc.GetFileType(filepath, out FileType ft, out _);
            if (rc == RC.Success)
                ini.SetInt(Tags.Ini.Result, "FileType", (int)ft);
            else
                errorDetails = $"Unknown type of \"{filepath}\"";
            return rc;
        }

        internal RC GetPagesCount(IniFile ini, ref string errorDetails)
        {
            var dx = NewRequest(ini, ITaskProc.EGetInfoMode.GetPages);
            RC rc = Run(ref dx, ref errorDetails);
            if (rc == RC.Success)
                ini.SetInt(Tags.Ini.Result, "PagesCount", dx.nPages);
            return rc;
        }

        /// <summary> [Result] Unit (the engine's: inches), Pages, P_i = page index (0-based, as the actions read it), width, height. </summary>
        internal RC GetPageSizes(IniFile ini, ref string errorDetails)
        {
            var dx = NewRequest(ini, ITaskProc.EGetInfoMode.GetPageSizes);
            RC rc = Run(ref dx, ref errorDetails);
            if (rc == RC.Success)
            {
                // A missing list counts as empty, so Pages is written as 0 and no P_i keys follow.
                var sizes = dx.pageSizesList ?? new List<Tuple<int, System.Drawing.SizeF>>();
                ini.SetInt(Tags.Ini.Result, "Unit", (int)dx.getPageSizeUnits);
                ini.SetInt(Tags.Ini.Result, "Pages", sizes.Count);
                for (int i = 0; i < sizes.Count; i++)
                {
                    var key = $"P_{i}";
                    // Item1 is one more than the stored index (engine page 1 becomes index 0),
                    // written as the first value of P_i, with width and height as its second and
                    // third values.
                    ini.SetInt(Tags.Ini.Result, key, sizes[i].Item1 - 1, 0);
                    ini.SetFloat(Tags.Ini.Result, key, (decimal)sizes[i].Item2.Width, 1);
                    ini.SetFloat(Tags.Ini.Result, key, (decimal)sizes[i].Item2.Height, 2);
                }
            }
            return rc;
        }

        /// <summary> [Result] Pages, P_i = page index (0-based), is colour. </summary>
        internal RC GetColorInfoPageList(IniFile ini, ref string errorDetails)
        {
            var dx = NewRequest(ini, ITaskProc.EGetInfoMode.GetColorInfoPageList);
            RC rc = Run(ref dx, ref errorDetails);
            if (rc == RC.Success)
            {
                var list = dx.colorInfoPageList ?? new List<Tuple<int, bool>>();
                ini.SetInt(Tags.Ini.Result, "Pages", list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    // Same layout as the page sizes: the 0-based index first, then the colour flag
                    // as the second value.
                    ini.SetInt(Tags.Ini.Result, $"P_{i}", list[i].Item1 - 1, 0);
                    ini.SetBool(Tags.Ini.Result, $"P_{i}", list[i].Item2, 1);
                }
            }
            return rc;
        }

        /// <summary> [Result] PageRange of the pages that are not blank, PagesCount. </summary>
        internal RC GetNotEmptyPages(IniFile ini, ref string errorDetails)
        {
            // GetPages is added to the request so that nPages is filled alongside the non-blank
            // pages, while the helper is chosen by the GetNotEmptyPages mode alone.
            var dx = NewRequest(ini, ITaskProc.EGetInfoMode.GetNotEmptyPages | ITaskProc.EGetInfoMode.GetPages);
            RC rc = RunWithHelper(ref dx, ITaskProc.EGetInfoMode.GetNotEmptyPages, ref errorDetails);
            // PagesCount is written whatever rc is, taking whatever nPages holds after the run.
            ini.SetInt(Tags.Ini.Result, "PagesCount", dx.nPages);
            if (rc == RC.Success)
                ini.SetString(Tags.Ini.Result, "PageRange", dx.sNotEmptyPages ?? "");
            return rc;
        }

        /// <summary> [Result] Pages, PagesCount; sections P_i: Page, Barcodes. </summary>
        internal RC GetPagesWithBarcodes(IniFile ini, ref string errorDetails)
        {
            var dx = NewRequest(ini, ITaskProc.EGetInfoMode.GetBarcodes | ITaskProc.EGetInfoMode.GetPages);
            // Given barcode formats narrow the search; an empty or absent list leaves the
            // request's own value in place.
            var formats = ini.GetIntList(Tags.Ini.Query, "BarcodeFormats");
            if (!formats.IsNullOrEmpty())
                dx.naAcceptableBarcodeFormats = formats;
            RC rc = RunWithHelper(ref dx, ITaskProc.EGetInfoMode.GetBarcodes, ref errorDetails);
            ini.SetInt(Tags.Ini.Result, "PagesCount", dx.nPages);
            if (rc == RC.Success)
            {
                var pages = dx.saPagesWithBarcodes ?? new List<Tuple<int, List<string>>>();
                ini.SetInt(Tags.Ini.Result, "Pages", pages.Count);
                for (int i = 0; i < pages.Count; i++)
                {
                    // Each page gets its own section P_i; Page is stored as the engine gives it,
                    // with none of the minus-one shift used by the other jobs.
                    ini.SetInt($"P_{i}", "Page", pages[i].Item1);
                    ini.SetStringList($"P_{i}", "Barcodes", pages[i].Item2 ?? new List<string>());
                }
            }
            return rc;
        }

        /// <summary>
        /// The values of the EXIF block (TIFF-structured: IFD0 with its EXIF and GPS IFDs) that Rename's Exif_ macros name; the
        /// GPS coordinates as degrees, minutes and seconds with their N/S, E/W reference.
        /// </summary>
        static IDictionary ExifValues(byte[] b)
        {
            var values = new Dictionary<string, string>();
            // In the TIFF header, 'I' at the start marks little-endian order and anything else is
            // read as big-endian; a block of eight bytes or fewer is always read big-endian.
            bool le = b.Length > 8 && b[0] == 'I';
            // U16 and U32 read unsigned values at offset o in the block's byte order; U32 is built
            // from two U16 reads.
            int U16(int o) => le ? b[o] | b[o + 1] << 8 : b[o] << 8 | b[o + 1];
            uint U32(int o) => le ? (uint)(U16(o) | U16(o + 2) << 16) : (uint)(U16(o) << 16 | U16(o + 2));
            // GPS IFD tags are looked up with 0x10000 added, so they cannot clash with IFD0 or
            // EXIF tags of the same number; for example, GPS tag 2 becomes 0x10002, GPSLatitude.
            var names = new Dictionary<int, string> { [0x010E] = "ImageDescription", [0x010F] = "Make", [0x0110] = "Model", [0x0131] = "Software",
                [0x9003] = "DateTimeOriginal", [0x10001] = "GPSLatitudeRef", [0x10002] = "GPSLatitude", [0x10003] = "GPSLongitudeRef", [0x10004] = "GPSLongitude" };
            // Walks one IFD: a 16-bit entry count, then 12-byte entries of tag, type, count and
            // value-or-offset, with space ORed into every tag.
            void Ifd(int at, int space)
            {
                // The loop stops when the next entry would run past the block, so a truncated IFD
                // yields only its complete entries.
                for (int i = 0, n = U16(at); i < n && at + 14 + 12 * i <= b.Length; i++)
                {
                    int e = at + 2 + 12 * i, tag = U16(e) | space, type = U16(e + 2), count = (int)U32(e + 4);
                    // Rationals (types 5 and 10) take 8 bytes per value, SHORT 2, LONG 4 and
                    // anything else 1; values of up to 4 bytes sit inline at e+8, while larger
                    // ones sit at the offset stored there.
                    int size = count * (type == 5 || type == 10 ? 8 : type == 3 ? 2 : type == 4 ? 4 : 1), v = size > 4 ? (int)U32(e + 8) : e + 8;
                    // The EXIF and GPS pointer tags recurse into their sub-IFD instead of being
                    // stored, and the GPS pointer switches to the 0x10000 tag space.
                    if (tag == 0x8769 || tag == 0x8825)
                        Ifd((int)U32(e + 8), tag == 0x8825 ? 0x10000 : 0);
                    else if (names.TryGetValue(tag, out var name) && v + size <= b.Length)
                        values[name] = type == 5 ? string.Join(" ", Enumerable.Range(0, count).Select(k => $"{(double)U32(v + 8 * k) / U32(v + 8 * k + 4):0.######}"))
                            : System.Text.Encoding.ASCII.GetString(b, v, count).TrimEnd('\0', ' ');
                }
            }
            try
            {
                // IFD0's offset is the 32-bit value at byte 4 of the header.
                Ifd((int)U32(4), 0);
            }
            catch (Exception)
            {
                // a block cut short: the values read so far
            }
            // Appends the hemisphere reference, so "48 51 29.17" with Ref "N" becomes "48 51 29.17
            // N"; a coordinate without its reference is left as it is.
            foreach (var c in new[] { "GPSLatitude", "GPSLongitude" })
                if (values.ContainsKey(c) && values.TryGetValue(c + "Ref", out var r))
                    values[c] += " " + r;
            return values;
        }

        /// <summary> [Metadata] name = value of the metadata the engine reads; [Result] BadNames of those it cannot show. </summary>
        internal RC GetFileMetadata(IniFile ini, ref string errorDetails)
        {
            var dx = NewRequest(ini, ITaskProc.EGetInfoMode.GetFileMetadata);
            RC rc = Run(ref dx, ref errorDetails);
            if (rc == RC.Success)
            {
                // Optional filter: only items whose type name contains MetadataType, ignoring
                // case, are written.
                var kind = ini.GetString(Tags.Ini.Query, "MetadataType", "");
                var badNames = new List<string>();
                foreach (var md in dx.metadataList ?? new List<ITaskProc.FileMetadataBase>())
                {
                    if (!kind.IsNullOrEmpty() && md.GetType().Name.IndexOf(kind, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A public field named info holding an IDictionary wins; otherwise EXIF items
                    // with raw bytes go through ExifValues, and anything else ends up null here.
                    var info = md.GetType().GetField("info")?.GetValue(md) as IDictionary ?? (md is ITaskProc.FileMetadataExif && md.binaryData != null ? ExifValues(md.binaryData) : null);
                    if (info != null)
                        foreach (DictionaryEntry e in info)
                            ini.SetString("Metadata", e.Key.ToString(), e.Value?.ToString() ?? "");
                    else if (md.binaryData != null)
                    {
                        // With ExpandBinaryToReadable, the raw bytes are stored as dash-separated
                        // hex under the type name (bytes 01 AB become "01-AB"); otherwise the type
                        // name is added to BadNames.
                        if (ini.GetBool(Tags.Ini.Query, "ExpandBinaryToReadable"))
                            ini.SetString("Metadata", md.GetType().Name, BitConverter.ToString(md.binaryData));
                        else
                            badNames.Add(md.GetType().Name);
                    }
                }
                // Written on every success, and left empty when every item could be shown.
                ini.SetStringList(Tags.Ini.Result, "BadNames", badNames);
            }
            return rc;
        }
    }
}
