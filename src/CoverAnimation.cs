/*
 * Plays a frame animation kept as an embedded resource, decoding one frame at a time into a
 * reusable bitmap. Open finds the resource. The constructor reads a header of width, height, frame
 * interval and frame count, indexes each length-prefixed gzip frame without decoding it, and
 * decodes only frame 0. SelectFrame later seeks to a frame, decompresses it, XORs it with frame 0
 * unless it is frame 0, and copies the bytes into Image. The stream, the scratch buffers and Image
 * are shared by every call, so calls must not overlap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Brarero {
    internal sealed class CoverAnimation : IDisposable {
        /// <summary>
        /// Stays open for the object's lifetime, because each SelectFrame seeks back into it.
        /// </summary>
        private readonly Stream source;
        private readonly long[] offsets;
        private readonly int[] lengths;
        /// <summary>
        /// Scratch buffer sized to the largest stored frame and reused for every read.
        /// </summary>
        private readonly byte[] compressed;
        /// <summary>
        /// Decoded frame 0, which is shown as is and is also the XOR key for every other frame.
        /// </summary>
        private readonly byte[] basePixels;
        private readonly byte[] pixels;
        /// <summary>
        /// Starts at -1 so that the first SelectFrame, even for frame 0, draws instead of returning
        /// false.
        /// </summary>
        private int currentFrame = -1;

        public Bitmap Image { get; private set; }
        public int Interval { get; private set; }
        public int FrameCount { get { return lengths.Length; } }
        public int CurrentFrame { get { return currentFrame; } }

        /// <summary>
        /// Returns null when the resource is absent; if the data is rejected, the stream is
        /// disposed before the exception is rethrown.
        /// </summary>
        public static CoverAnimation Open() {
            Stream stream = typeof(Program).Assembly.GetManifestResourceStream("Brarero.cover.animation");
            if (stream == null) return null;
            try { return new CoverAnimation(stream); } catch { stream.Dispose(); throw; }
        }

        private CoverAnimation(Stream resource) {
            source = resource;
            int width, height, maximumLength = 0;
            // The reader leaves the stream open, since frames are read from it later.
            using (BinaryReader header = new BinaryReader(source, Encoding.UTF8, true)) {
                width = header.ReadInt32();
                height = header.ReadInt32();
                Interval = header.ReadInt32();
                int count = header.ReadInt32();
                if (width < 1 || width > 1920 || height < 1 || height > 1080 || Interval < 30
                    || Interval > 1000 || count < 2 || count > 240)
                    throw new InvalidDataException("Invalid cover animation dimensions or timing.");
                offsets = new long[count];
                lengths = new int[count];
                // Upper bound for one compressed frame: raw size plus slack, e.g. 1920 by 1080
                // gives 8,294,400 + 65,536 = 8,359,936 bytes.
                int maximumFrameLength = width * height * 4 + 65536;
                for (int frame = 0; frame < count; frame++) {
                    int length = header.ReadInt32();
                    // Also rejects a length that runs past the end of the stream, so every
                    // recorded frame lies wholly inside it.
                    if (length < 1 || length > maximumFrameLength || length > source.Length - source.Position)
                        throw new InvalidDataException("Invalid cover animation frame.");
                    offsets[frame] = source.Position;
                    lengths[frame] = length;
                    maximumLength = Math.Max(maximumLength, length);
                    source.Position += length;
                }
                // Bytes left after the last frame mean the layout was misread, so the whole
                // resource is refused.
                if (source.Position != source.Length) throw new InvalidDataException("Unexpected cover animation data.");
            }
            compressed = new byte[maximumLength];
            basePixels = new byte[width * height * 4];
            pixels = new byte[basePixels.Length];
            ReadFrame(0, basePixels);
            Image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// Returns false without touching Image when the frame is already shown, so callers can
        /// skip a repaint; frame must lie in 0 to FrameCount - 1.
        /// </summary>
        public bool SelectFrame(int frame) {
            if (frame == currentFrame) return false;
            if (frame == 0) Buffer.BlockCopy(basePixels, 0, pixels, 0, basePixels.Length);
            else {
                ReadFrame(frame, pixels);
                // Other frames store only their difference from frame 0, e.g. a base byte 0x40 and
                // a stored byte 0x05 give 0x45.
                for (int cursor = 0; cursor < pixels.Length; cursor++) pixels[cursor] ^= basePixels[cursor];
            }
            int rowBytes = Image.Width * 4;
            BitmapData data = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try {
                // When rows have no padding, the whole buffer goes in one copy; otherwise each row
                // goes to its own stride offset.
                if (data.Stride == rowBytes) System.Runtime.InteropServices.Marshal.Copy(pixels, 0,
                    data.Scan0, pixels.Length);
                else {
                    for (int row = 0; row < Image.Height; row++)
                        System.Runtime.InteropServices.Marshal.Copy(pixels, row * rowBytes,
                            IntPtr.Add(data.Scan0, row * data.Stride), rowBytes);
                }
            } finally { Image.UnlockBits(data); }
            currentFrame = frame;
            return true;
        }

        private void ReadFrame(int frame, byte[] destination) {
            source.Position = offsets[frame];
            ReadExactly(source, compressed, lengths[frame]);
            using (MemoryStream packed = new MemoryStream(compressed, 0, lengths[frame], false))
            using (GZipStream unpack = new GZipStream(packed, CompressionMode.Decompress)) {
                ReadExactly(unpack, destination, destination.Length);
                // Each frame must decompress to exactly width × height × 4 bytes; both short and
                // extra output are refused.
                if (unpack.ReadByte() != -1) throw new InvalidDataException("Unexpected cover frame size.");
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; a zero return before length is
        /// reached throws.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int length) {
            int read = 0;
            while (read < length) {
                int current = stream.Read(buffer, read, length - read);
                if (current == 0) throw new EndOfStreamException("Incomplete cover animation frame.");
                read += current;
            }
        }

        public void Dispose() {
            Image.Dispose();
            source.Dispose();
        }
    }
}
