/*
 * Turns a stream of pictures into an H.264 MP4 through a Media Foundation sink writer. The
 * constructor starts Media Foundation and calls Open, which builds the writer with an H.264 output
 * type and an RGB32 input type. It asks for hardware transforms first and, if that throws, retries
 * in software. Each AddFrame copies one picture into a memory buffer, wraps it in a sample timed
 * by the frame count and hands it to the writer. Finish finalizes the file, then Dispose releases
 * the writer and shuts Media Foundation down; after that no more frames are accepted.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace VALVINOR.MeltaVik.Editor {

    /// <summary>
    /// Writes MP4 files from the pictures of the 3D view, using Windows' own H.264 encoder (Media Foundation, mfreadwrite + mfplat).
    ///
    /// The graphics card's own encoder is asked for first; when it cannot be used, the file is written by Windows' software encoder instead.
    /// COM, P/Invoke and GDI only, and every object is released the moment it is no longer needed.
    ///
    /// The COM definitions below are the writing half of the Media Foundation interfaces (mfobjects.h, mfidl.h, mfreadwrite.h);
    /// the vtable only has to line up for the methods that are called - the rest stand for slots that are never used.
    /// </summary>
    public sealed class VideoWriter : IDisposable {
        /// <summary>
        /// Attribute keys and type identifiers from the Media Foundation headers; the Set helpers
        /// take them as parameters so they can be passed by ref to the COM methods.
        /// </summary>
        private static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        private static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        private static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        private static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        private static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        private static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static readonly Guid MF_MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        private static readonly Guid MF_MT_ALL_SAMPLES_INDEPENDENT = new Guid("c9173739-5e56-461c-b713-46fb995cb95f");
        private static readonly Guid MF_MT_MPEG2_PROFILE = new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036");
        private static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
        private static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new Guid("a634a91c-822b-41b9-a494-4de4643612b0");
        private static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new Guid("150ff23f-4abc-478b-ac4f-e1916fba1cca");
        private static readonly Guid MFTranscodeContainerType_MPEG4 = new Guid("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
        /// <summary>
        /// Only SetUINT32, SetUINT64 and SetGUID are called through this interface, and their place
        /// among the declared slots decides which native method runs.
        /// </summary>
        [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFAttributes {
            // The methods before SetUINT32 are not used: a vtable only has to line up for the methods that ARE called, and this one is only written to.
            void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID();
            void GetStringLength(); void GetString(); void GetAllocatedString(); void GetBlobSize(); void GetBlob(); void GetAllocatedBlob();
            void GetUnknown(); void SetItem(); void DeleteItem(); void DeleteAllItems();
            void SetUINT32(ref Guid key, int value);
            void SetUINT64(ref Guid key, long value);
            void SetDouble(); void SetGUID(ref Guid key, ref Guid value); void SetString(); void SetBlob(); void SetUnknown();
            void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex(); void CopyAllItems();
        }
        /// <summary>
        /// All five buffer methods are declared in their native order; Lock must be matched by
        /// Unlock before the buffer is handed to a sample.
        /// </summary>
        [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaBuffer {
            void Lock(out IntPtr buffer, out int maxLength, out int currentLength);
            void Unlock();
            void GetCurrentLength(out int length);
            void SetCurrentLength(int length);
            void GetMaxLength(out int length);
        }
        [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFMediaType : IMFAttributes {
            // A COM interface declared in C# repeats its base's slots before its own.
            new void GetItem(); new void GetItemType(); new void CompareItem(); new void Compare(); new void GetUINT32(); new void GetUINT64(); new void GetDouble(); new void GetGUID();
            new void GetStringLength(); new void GetString(); new void GetAllocatedString(); new void GetBlobSize(); new void GetBlob(); new void GetAllocatedBlob();
            new void GetUnknown(); new void SetItem(); new void DeleteItem(); new void DeleteAllItems();
            new void SetUINT32(ref Guid key, int value);
            new void SetUINT64(ref Guid key, long value);
            new void SetDouble(); new void SetGUID(ref Guid key, ref Guid value); new void SetString(); new void SetBlob(); new void SetUnknown();
            new void LockStore(); new void UnlockStore(); new void GetCount(); new void GetItemByIndex(); new void CopyAllItems();
            /// <summary>
            /// The five methods a media type adds after the attribute slots are placeholders here,
            /// since the types are filled in only through the attribute setters.
            /// </summary>
            void GetMajorType(); void IsCompressedFormat(); void IsEqual(); void GetRepresentation(); void FreeRepresentation();
        }
        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSample : IMFAttributes {
            new void GetItem(); new void GetItemType(); new void CompareItem(); new void Compare(); new void GetUINT32(); new void GetUINT64(); new void GetDouble(); new void GetGUID();
            new void GetStringLength(); new void GetString(); new void GetAllocatedString(); new void GetBlobSize(); new void GetBlob(); new void GetAllocatedBlob();
            new void GetUnknown(); new void SetItem(); new void DeleteItem(); new void DeleteAllItems();
            new void SetUINT32(ref Guid key, int value);
            new void SetUINT64(ref Guid key, long value);
            new void SetDouble(); new void SetGUID(ref Guid key, ref Guid value); new void SetString(); new void SetBlob(); new void SetUnknown();
            new void LockStore(); new void UnlockStore(); new void GetCount(); new void GetItemByIndex(); new void CopyAllItems();
            /// <summary>
            /// Only SetSampleTime, SetSampleDuration and AddBuffer are called, and their places
            /// depend on every placeholder before them keeping its position.
            /// </summary>
            void GetSampleFlags(); void SetSampleFlags();
            void GetSampleTime();
            /// <summary>
            /// Time and duration are in 100-nanosecond units, the Media Foundation time base.
            /// </summary>
            void SetSampleTime(long time);
            void GetSampleDuration();
            void SetSampleDuration(long duration);
            void GetBufferCount(); void GetBufferByIndex(); void ConvertToContiguousBuffer();
            void AddBuffer(IMFMediaBuffer buffer);
            void RemoveBufferByIndex(); void RemoveAllBuffers(); void GetTotalLength(); void CopyToBuffer();
        }
        /// <summary>
        /// The writer is driven in a fixed order: AddStream, SetInputMediaType, BeginWriting, any
        /// number of WriteSample calls, then DoFinalize.
        /// </summary>
        [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMFSinkWriter {
            void AddStream(IMFMediaType targetType, out int streamIndex);
            void SetInputMediaType(int streamIndex, IMFMediaType inputType, IMFAttributes encodingParameters);
            void BeginWriting();
            void WriteSample(int streamIndex, IMFSample sample);
            void SendStreamTick(); void PlaceMarker(); void NotifyEndOfSegment(); void Flush();
            void DoFinalize();
            void GetServiceForStream(); void GetStatistics();
        }
        /// <summary>
        /// Each import returns an HRESULT as an int, which callers pass through Check so any
        /// negative value becomes a COMException.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFShutdown();
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateSample(out IMFSample sample);
        [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
        /// <summary>
        /// With no byte stream given, the sink writer creates the file at the path itself, and the
        /// container type in the attributes picks MP4.
        /// </summary>
        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int MFCreateSinkWriterFromURL(
            [MarshalAs(UnmanagedType.LPWStr)] string url, IntPtr byteStream, IMFAttributes attributes, out IMFSinkWriter writer);
        private const int MF_VERSION = 0x00020070; // MF_SDK_VERSION 2 << 16 | MF_API_VERSION 0x70
        /// <summary>
        /// Null once the video is finished, disposed or failed to open; AddFrame refuses to run
        /// then.
        /// </summary>
        private IMFSinkWriter writer;
        /// <summary>
        /// Stream index returned by AddStream; every WriteSample must use it.
        /// </summary>
        private int stream;
        /// <summary>
        /// Frames written so far; it drives the timestamps and advances only after WriteSample
        /// succeeds.
        /// </summary>
        private int frames;
        private readonly int width, height, fps;
        /// <summary>
        /// Set only after BeginWriting succeeded, so Finish calls DoFinalize only on a writer that
        /// began writing.
        /// </summary>
        private bool started;
        /// <summary>
        /// Pairs the one MFStartup with exactly one MFShutdown, however often Dispose runs.
        /// </summary>
        private bool mfUp;

        /// <summary>Writes the picture rows into the video in reverse order, bottom row first.</summary>
        public static bool FlipRows = false;

        /// <summary>Whether the next file asks for the graphics card's H.264 encoder first.</summary>
        public static bool Hardware = true;

        /// <summary>
        /// Count of pictures accepted by WriteSample so far.
        /// </summary>
        public int Frames { get { return frames; } }
        public string Path { get; private set; }

        /// <summary>
        /// Sizes must be even and at least 16 each way, and the rate 1 to 120: 1920 x 1080 at 30
        /// passes, while 1921 x 1080 throws before Media Foundation is started.
        /// </summary>
        public VideoWriter(string path, int width, int height, int fps, int bitrate) {
            if (width < 16 || height < 16 || (width & 1) != 0 || (height & 1) != 0)
                throw new ArgumentException("the picture must be at least 16 x 16 and of even size");
            if (fps < 1 || fps > 120) throw new ArgumentException("1 to 120 frames a second");
            this.width = width; this.height = height; this.fps = fps; Path = path;
            // Media Foundation is started before any object is created, and mfUp records it so
            // every failure path below can shut it down through Dispose.
            Check(MFStartup(MF_VERSION, 0), "MFStartup");
            mfUp = true;
            // HardwareUsed takes the request of the attempt that opened without throwing.
            try { Open(path, bitrate, Hardware); HardwareUsed = Hardware; }
            catch (Exception) {
                // Without a usable hardware encoder, Windows' own software encoder writes the same file.
                if (!Hardware) { Dispose(); throw; }
                // The half-built writer from the failed attempt is released before a second writer
                // is created at the same path.
                Release(writer); writer = null;
                // A failure here as well ends with Media Foundation shut down and the exception
                // passed on to the caller.
                try { Open(path, bitrate, false); HardwareUsed = false; }
                catch { Dispose(); throw; }
            }
        }

        /// <summary>Whether the file is being encoded by the graphics card's H.264 encoder.</summary>
        public bool HardwareUsed { get; private set; }

        /// <summary>
        /// Builds the sink writer for one attempt, adding the hardware-transform attribute when hw
        /// is set. If it throws, the writer field may already hold the new writer, which the
        /// constructor releases.
        /// </summary>
        private void Open(string path, int bitrate, bool hw) {
            IMFAttributes a = null;
            try {
                // At most two attributes are set, matching the initial size requested.
                Check(MFCreateAttributes(out a, 2), "MFCreateAttributes");
                SetGuid(a, MF_TRANSCODE_CONTAINERTYPE, MFTranscodeContainerType_MPEG4);
                if (hw) SetInt(a, MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
                // Any file already at the path is deleted first, including one left by a failed
                // earlier attempt, so the writer starts on a new file.
                if (File.Exists(path)) File.Delete(path);
                Check(MFCreateSinkWriterFromURL(path, IntPtr.Zero, a, out writer), "MFCreateSinkWriterFromURL");
                IMFMediaType outType = null, inType = null;
                try {
                    Check(MFCreateMediaType(out outType), "MFCreateMediaType");
                    SetGuid(outType, MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    SetGuid(outType, MF_MT_SUBTYPE, MFVideoFormat_H264);
                    // The bit rate has a floor of 500000 bits a second: a request of 200000 is
                    // written as 500000, while 8000000 is kept.
                    SetInt(outType, MF_MT_AVG_BITRATE, Math.Max(500000, bitrate));
                    SetInt(outType, MF_MT_INTERLACE_MODE, 2); // MFVideoInterlace_Progressive
                    SetInt(outType, MF_MT_MPEG2_PROFILE, 100); // eAVEncH264VProfile_High
                    // Size and rates go in as one 64-bit value, high part first: width then
                    // height, numerator then denominator, so 30 fps is 30/1 and square pixels are
                    // 1/1.
                    SetPair(outType, MF_MT_FRAME_SIZE, width, height);
                    SetPair(outType, MF_MT_FRAME_RATE, fps, 1);
                    SetPair(outType, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
                    // The output type must be added first, because the input type is set on the
                    // stream that AddStream creates.
                    writer.AddStream(outType, out stream);
                    Check(MFCreateMediaType(out inType), "MFCreateMediaType");
                    SetGuid(inType, MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    // The input is uncompressed 32-bit RGB at 4 bytes a pixel, which the writer
                    // encodes to H.264.
                    SetGuid(inType, MF_MT_SUBTYPE, MFVideoFormat_RGB32);
                    SetInt(inType, MF_MT_INTERLACE_MODE, 2);
                    SetInt(inType, MF_MT_DEFAULT_STRIDE, width * 4); // top row first - the pictures are copied as they stand
                    // Every raw frame is marked as standing alone, with no input sample depending
                    // on another.
                    SetInt(inType, MF_MT_ALL_SAMPLES_INDEPENDENT, 1);
                    SetPair(inType, MF_MT_FRAME_SIZE, width, height);
                    SetPair(inType, MF_MT_FRAME_RATE, fps, 1);
                    SetPair(inType, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
                    // With null encoding parameters, only the settings in the two types are given
                    // to the encoder.
                    writer.SetInputMediaType(stream, inType, null);
                    // After BeginWriting no stream or type can change, and from here on
                    // WriteSample is allowed.
                    writer.BeginWriting();
                    started = true;
                } finally { Release(outType); Release(inType); }
            } finally { Release(a); }
        }

        /// <summary>One picture as encoded image bytes (e.g. PNG); it is scaled to the video's size when it does not fit it.</summary>
        public void AddFrame(byte[] picture) {
            // The stream stays open for as long as the decoded Bitmap is used, which GDI+ needs
            // for images read from a stream.
            using (var ms = new MemoryStream(picture)) using (var img = new Bitmap(ms)) {
                // A picture that already matches the video size is passed on without a copy.
                if (img.Width == width && img.Height == height) { AddFrame(img); return; }
                // Otherwise it is stretched to fill the frame, not letterboxed: a 1280 x 720
                // picture becomes 1920 x 1080 with both axes scaled by 1.5, and a 4:3 picture is
                // widened.
                using (var fit = new Bitmap(width, height, PixelFormat.Format32bppRgb)) {
                    using (var g = Graphics.FromImage(fit)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, width, height);
                    }
                    AddFrame(fit);
                }
            }
        }

        /// <summary>
        /// The bitmap must cover at least width x height pixels, since that rectangle is locked,
        /// and it is read as 32-bit RGB whatever its own format.
        /// </summary>
        public void AddFrame(Bitmap bmp) {
            if (writer == null) throw new InvalidOperationException("the video is closed");
            // Example: 1920 x 1080 gives a stride of 7680 bytes and a frame of 8294400 bytes.
            int stride = width * 4, size = stride * height;
            IMFMediaBuffer buffer = null;
            IMFSample sample = null;
            try {
                Check(MFCreateMemoryBuffer(size, out buffer), "MFCreateMemoryBuffer");
                IntPtr ptr;
                int maxLength, current;
                // The media buffer stays locked while rows are copied in, and it is unlocked in
                // the same finally as the bitmap.
                buffer.Lock(out ptr, out maxLength, out current);
                var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try {
                    // Rows pass through a managed array because the bitmap's stride can differ
                    // from width * 4, with padding or a negative value for bottom-up images, while
                    // the buffer is packed tightly.
                    var row = new byte[stride];
                    for (int y = 0; y < height; y++) {
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, stride);
                        // With FlipRows on, source row y lands at height - 1 - y, so with 1080
                        // rows row 0 becomes row 1079; the flag is read on every row, so changing
                        // it mid-video affects the following frames.
                        Marshal.Copy(row, 0, new IntPtr(ptr.ToInt64() + ((long)(FlipRows ? height - 1 - y : y) * stride)), stride);
                    }
                } finally { bmp.UnlockBits(data); buffer.Unlock(); }
                // The current length is set by hand, because copying through the pointer does not
                // change it.
                buffer.SetCurrentLength(size);
                Check(MFCreateSample(out sample), "MFCreateSample");
                sample.AddBuffer(buffer);
                // Times run on the frame count, not on the wall clock, so a slow encoder does not change the video's timing.
                long begin = frames * 10000000L / fps, end = (frames + 1) * 10000000L / fps;
                // At 30 fps frame 1 runs from 333333 to 666666 and frame 2 from 666666 to 1000000,
                // so the durations of 333333 or 333334 keep the total from drifting.
                sample.SetSampleTime(begin);
                sample.SetSampleDuration(end - begin);
                // If WriteSample throws, frames is not advanced, so the next frame takes the same
                // time slot.
                writer.WriteSample(stream, sample);
                frames++;
            } finally { Release(sample); Release(buffer); }
        }

        /// <summary>Closes the file - the video is on disk and playable the moment this returns.</summary>
        public void Finish() {
            // A second Finish, or Finish after Dispose, does nothing.
            if (writer == null) return;
            // Dispose runs even if DoFinalize throws, so Media Foundation is shut down either way;
            // DoFinalize is skipped when writing never began.
            try { if (started) writer.DoFinalize(); }
            finally { Dispose(); }
        }

        /// <summary>
        /// Releases without finalizing, and it can run repeatedly because writer is cleared and
        /// mfUp is checked.
        /// </summary>
        public void Dispose() {
            Release(writer); writer = null;
            if (mfUp) { mfUp = false; MFShutdown(); }
        }

        /// <summary>
        /// Null and non-COM values are ignored, so cleanup can release fields that were never
        /// filled.
        /// </summary>
        private static void Release(object o) { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
        /// <summary>
        /// A negative HRESULT is a failure; the message names the call and gives the code as eight
        /// hex digits.
        /// </summary>
        private static void Check(int hr, string what) { if (hr < 0) throw new COMException(what + " failed (0x" + hr.ToString("X8") + ")", hr); }
        private static void SetGuid(IMFAttributes a, Guid key, Guid value) { a.SetGUID(ref key, ref value); }
        private static void SetInt(IMFAttributes a, Guid key, int value) { a.SetUINT32(ref key, value); }
        /// <summary>
        /// The low half is cast to uint so it is not sign-extended into the high half: width 1920
        /// and height 1080 give (1920 &lt;&lt; 32) | 1080.
        /// </summary>
        private static void SetPair(IMFAttributes a, Guid key, int hi, int lo) { long v = ((long)hi << 32) | (uint)lo; a.SetUINT64(ref key, v); }
    }
}
