/*
 * Decodes a Radiance RGBE image from a stream into a float RGBA buffer, shrinks it, and offers two
 * whole-image analyses. Load reads the entire stream into memory and parses the text header and
 * resolution line. It then decodes each scanline, either per-channel run-length or flat four-byte
 * pixels, expands RGBE to floats, and halves the image with HalfSize while it is wider than
 * MaxWidth. NormalizeBrightness rescales Pixels in place, and FindKeyLightDirection sums luminance
 * into lat/long buckets to pick a direction; both use Luminance.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace BelroTia.Rendering
{
    // A decoded Radiance .hdr (RGBE) lighting environment. Images wider than 2048 px are halved
    // until they fit.
    internal sealed class HdrImage
    {
        /// <summary>
        /// Width cap applied after decoding; the height halves along with it, so 8192×4096 becomes
        /// 2048×1024 after two halvings.
        /// </summary>
        private const int MaxWidth = 2048;

        public int Width { get; }
        public int Height { get; }
        // Row-major linear RGBA, alpha kept at 1.
        public float[] Pixels { get; }

        private HdrImage(int width, int height, float[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public static HdrImage Load(Stream stream)
        {
            // The whole stream is buffered so the parser can index bytes directly; pos is the read
            // cursor shared by ReadLine and the pixel decoder.
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                var data = ms.ToArray();
                var pos = 0;
                // Reads up to the next newline as ASCII, drops a trailing carriage return and
                // moves pos past the newline. At the end of the data it returns the remainder and
                // leaves pos one past data.Length.
                string ReadLine()
                {
                    var end = pos;
                    while (end < data.Length && data[end] != '\n') end++;
                    var line = Encoding.ASCII.GetString(data, pos, end - pos);
                    pos = end + 1;
                    return line.TrimEnd('\r');
                }
                // The first line only has to start with "#?"; the rest of it is not checked.
                if (!ReadLine().StartsWith("#?", StringComparison.Ordinal))
                    throw new InvalidDataException("Not a Radiance .hdr file.");
                // Header lines run until the first empty line, and data that ends before one
                // throws. Only a FORMAT line is validated; other header lines are ignored.
                while (true)
                {
                    if (pos >= data.Length)
                        throw new InvalidDataException("The .hdr header never ends.");
                    var line = ReadLine();
                    if (line.Length == 0)
                        break;
                    if (line.StartsWith("FORMAT=", StringComparison.Ordinal) &&
                        line != "FORMAT=32-bit_rle_rgbe")
                    {
                        throw new InvalidDataException("Only RGBE .hdr files are supported (not " + line.Substring(7) + ").");
                    }
                }
                // Only the "-Y height +X width" orientation is accepted, so file row 0 becomes the
                // first row of Pixels.
                var resolution = ReadLine().Split(' ');
                if (resolution.Length != 4 || resolution[0] != "-Y" || resolution[2] != "+X")
                    throw new InvalidDataException("Unsupported .hdr orientation.");
                var height = int.Parse(resolution[1]);
                var width = int.Parse(resolution[3]);
                // Every row takes at least four bytes of the file, and the decoded pixels must fit one array.
                if (width <= 0 || height <= 0 || (long)width * height * 4 > int.MaxValue ||
                    (long)height * 4 > data.Length - Math.Min(pos, data.Length))
                    throw new InvalidDataException("Invalid .hdr image size.");
                // scanline holds one row as interleaved R, G, B, E bytes and is reused for every
                // row.
                var scanline = new byte[width * 4];
                var pixels = new float[width * height * 4];
                for (var row = 0; row < height; row++)
                {
                    // A run-length row starts with bytes 2, 2 and then the width as a big-endian
                    // 16-bit value. Widths below 8 or from 0x8000 up never take this path, so such
                    // rows are read flat.
                    var isNewRle = width >= 8 && width < 0x8000 && pos + 4 <= data.Length &&
                                   data[pos] == 2 && data[pos + 1] == 2 && ((data[pos + 2] << 8) | data[pos + 3]) == width;
                    if (isNewRle)
                    {
                        // Each of the four channels is stored as its own sequence of width values,
                        // so one channel pass fills every fourth byte of scanline.
                        pos += 4;
                        for (var channel = 0; channel < 4; channel++)
                        {
                            var x = 0;
                            while (x < width)
                            {
                                if (pos >= data.Length)
                                    throw new InvalidDataException("The .hdr pixel data is truncated.");
                                var run = data[pos++];
                                // A count up to 128 is a literal run: that many bytes follow and
                                // are copied one by one. The bounds check stops the run from
                                // overrunning the row or the data.
                                if (run <= 128)
                                {
                                    if (run > width - x || run > data.Length - pos)
                                        throw new InvalidDataException("Corrupt .hdr run-length data.");
                                    for (var i = 0; i < run; i++)
                                        scanline[x++ * 4 + channel] = data[pos++];
                                }
                                else
                                {
                                    // A count above 128 repeats the single next byte count − 128
                                    // times; 130 followed by 7 writes 7 into two pixels.
                                    run -= 128;
                                    if (run > width - x || pos >= data.Length)
                                        throw new InvalidDataException("Corrupt .hdr run-length data.");
                                    var value = data[pos++];
                                    for (var i = 0; i < run; i++)
                                        scanline[x++ * 4 + channel] = value;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Flat rows are raw RGBE quadruples, width × 4 bytes. The first test is
                        // needed because ReadLine can leave pos beyond data.Length.
                        if (pos > data.Length || data.Length - pos < width * 4)
                            throw new InvalidDataException("The .hdr pixel data is truncated.");
                        Buffer.BlockCopy(data, pos, scanline, 0, width * 4);
                        pos += width * 4;
                    }
                    var offset = row * width * 4;
                    for (var x = 0; x < width; x++)
                    {
                        // Mantissa 128 with exponent 129 gives 128 × 2^(129−136) = 1.0; an
                        // exponent of 0 means black, whatever the mantissa.
                        var exponent = scanline[x * 4 + 3];
                        var scale = exponent == 0 ? 0f : (float)Math.Pow(2, exponent - 136); // mantissa / 256 * 2^(e - 128)
                        pixels[offset + x * 4] = scanline[x * 4] * scale;
                        pixels[offset + x * 4 + 1] = scanline[x * 4 + 1] * scale;
                        pixels[offset + x * 4 + 2] = scanline[x * 4 + 2] * scale;
                        pixels[offset + x * 4 + 3] = 1;
                    }
                }
                var image = new HdrImage(width, height, pixels);
                while (image.Width > MaxWidth)
                    image = image.HalfSize();
                return image;
            }
        }

        // Box-filtered 2x downsample.
        private HdrImage HalfSize()
        {
            // Integer division drops an odd last column or row: a 4097-wide image gives 2048
            // columns.
            var width = Width / 2;
            var height = Height / 2;
            var pixels = new float[width * height * 4];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    for (var c = 0; c < 4; c++)
                    {
                        // Each output pixel averages the 2×2 block at (2x, 2y) over all four
                        // channels, so alpha stays 1.
                        pixels[(y * width + x) * 4 + c] =
                            0.25f * (Pixels[(2 * y * Width + 2 * x) * 4 + c] +
                                     Pixels[(2 * y * Width + 2 * x + 1) * 4 + c] +
                                     Pixels[((2 * y + 1) * Width + 2 * x) * 4 + c] +
                                     Pixels[((2 * y + 1) * Width + 2 * x + 1) * 4 + c]);
                    }
            return new HdrImage(width, height, pixels);
        }

        // Scales the whole image so its median luminance reaches targetMedian, unless that would
        // push the solid-angle-weighted mean luminance past maxMean.
        public void NormalizeBrightness(float targetMedian = 0.3f, float maxMean = 0.75f)
        {
            var count = Width * Height;
            var lumas = new float[count];
            double weightedSum = 0, weightSum = 0;
            for (var y = 0; y < Height; y++)
            {
                // Sine weighting compensates for lat/long density, so background pixels near the
                // poles count less, like the solid angle they actually cover.
                var weight = Math.Sin((y + 0.5) / Height * Math.PI);
                for (var x = 0; x < Width; x++)
                {
                    var l = Luminance(y * Width + x);
                    lumas[y * Width + x] = l;
                    weightedSum += l * weight;
                    weightSum += weight;
                }
            }
            // The median is taken over the sorted luminances with no weighting; for an even count,
            // index count/2 picks the upper middle.
            Array.Sort(lumas);
            var median = lumas[count / 2];
            var mean = (float)(weightedSum / weightSum);
            if (median <= 1e-6f || mean <= 1e-6f)
                return; // (nearly) black: nothing to scale
            // The smaller factor wins, so brightening stops at the mean cap: median 0.1 and mean
            // 0.5 give min(3, 1.5) = 1.5. The factor can also fall below 1 and darken a bright
            // image.
            var factor = Math.Min(targetMedian / median, maxMean / mean);
            // Only RGB are scaled, so alpha stays 1.
            for (var i = 0; i < count; i++)
            {
                Pixels[i * 4] *= factor;
                Pixels[i * 4 + 1] *= factor;
                Pixels[i * 4 + 2] *= factor;
            }
        }

        // Centre of the HDR's brightest latitude/longitude bucket, as a world-space direction:
        // a painted sun (or a bright sky window) ends up as the key light.
        public Vector3 FindKeyLightDirection()
        {
            // The bucket sums use raw luminance, without the sine weighting that
            // NormalizeBrightness applies.
            const int LongBuckets = 64, LatBuckets = 32;
            var buckets = new double[LongBuckets * LatBuckets];
            for (var y = 0; y < Height; y++)
            {
                // Integer arithmetic maps each row and column to a bucket; in a 2048×1024 image
                // each bucket covers 32×32 pixels.
                var lat = y * LatBuckets / Height;
                for (var x = 0; x < Width; x++)
                    buckets[lat * LongBuckets + x * LongBuckets / Width] += Luminance(y * Width + x);
            }
            var best = 0;
            // The strict comparison keeps the lowest index on ties, so an all-black image yields
            // bucket 0.
            for (var i = 1; i < buckets.Length; i++)
                if (buckets[i] > buckets[best]) best = i;
            // The direction comes from the bucket centre: index 70 is column 6, row 1, giving u =
            // 6.5/64 ≈ 0.102 and v = 1.5/32 ≈ 0.047.
            var u = (best % LongBuckets + 0.5f) / LongBuckets;
            var v = (best / LongBuckets + 0.5f) / LatBuckets;
            return EnvironmentMap.DirectionFromUv(u, v);
        }

        /// <summary>
        /// Rec. 709 luminance weights applied to linear RGB.
        /// </summary>
        private float Luminance(int pixel) =>
            0.2126f * Pixels[pixel * 4] + 0.7152f * Pixels[pixel * 4 + 1] + 0.0722f * Pixels[pixel * 4 + 2];
    }
}
