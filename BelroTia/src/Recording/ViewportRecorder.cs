using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BelroTia.Rendering;
using NAudio.MediaFoundation;

namespace BelroTia.Recording
{
    /// <summary>
    /// Records the frames the render surface hands to FrameCaptured as an H.264 .mp4, through
    /// Media Foundation's sink writer. Frames are copied on the UI thread and encoded on a worker
    /// thread, so a slow encoder doesn't stall the view.
    /// </summary>
    public sealed class ViewportRecorder
    {
        // NAudio declares the sink writer but only audio types; these are the video ones (mfapi.h).
        private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
        private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
        private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
        private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        private const int MFVideoInterlace_Progressive = 2;
        // A few frames of slack for the encoder; past that, frames are dropped rather than queued.
        private const int MaxQueuedFrames = 8;

        private readonly D3D11HostControl _view;
        // One delegate instance, so Detach can tell whether the view still holds it.
        private readonly Action<nint, int, int, int> _onFrame;
        private readonly Stopwatch _clock = new();
        private BlockingCollection<Frame>? _frames;
        private Thread? _encoder;
        private string _path = string.Empty;
        private long _frameTicks;
        private long _nextFrameTicks;
        private int _width;
        private int _height;
        private int _framesWritten;
        private volatile bool _failed;

        public ViewportRecorder(D3D11HostControl view)
        {
            _view = view;
            _onFrame = OnFrame;
        }

        /// <summary>Raised with the error text when encoding fails, possibly off the UI thread; the recording has then stopped.</summary>
        public event Action<string>? Failed;

        /// <summary>Burns the mouse pointer into the frames.</summary>
        public bool ShowCursor { get; set; }

        public bool IsRecording => _frames != null && !_failed;

        public TimeSpan Elapsed => _clock.Elapsed;

        public int FramesWritten => Volatile.Read(ref _framesWritten);

        /// <summary>True while the view's size differs from its size when recording began; those frames are left out.</summary>
        public bool SkippingResizedFrames { get; private set; }

        /// <summary>Starts writing an .mp4 at path with at most fps frames a second.</summary>
        public void Start(string path, int fps)
        {
            _path = path;
            _frameTicks = TimeSpan.TicksPerSecond / fps;
            _nextFrameTicks = 0;
            _width = _height = 0;
            _framesWritten = 0;
            _failed = false;
            SkippingResizedFrames = false;
            var frames = new BlockingCollection<Frame>(MaxQueuedFrames);
            _frames = frames;
            _encoder = new Thread(() => Encode(frames, path, fps)) { IsBackground = true, Name = "Viewport recorder" };
            _encoder.Start();
            _clock.Restart();
            _view.FrameCaptured = _onFrame;
        }

        /// <summary>Finishes the file. Returns its path, or null when no frame was written.</summary>
        public string? Stop()
        {
            if (_frames == null) return null;
            Detach();
            _frames.CompleteAdding();
            // Waits for the queued frames and the file's finalization.
            _encoder!.Join();
            _frames.Dispose();
            _frames = null;
            _clock.Stop();
            return !_failed && FramesWritten > 0 ? _path : null;
        }

        private void Detach()
        {
            // CaptureAsync may have taken the callback meanwhile: only ours is removed.
            if (_view.FrameCaptured == _onFrame) _view.FrameCaptured = null;
        }

        /// <summary>Runs on the UI thread; pixels are valid only during the call.</summary>
        private void OnFrame(nint pixels, int rowPitch, int width, int height)
        {
            if (_failed || _frames == null)
            {
                // Stop isn't called after a failure, so the view stops capturing here.
                Detach();
                return;
            }

            long now = _clock.Elapsed.Ticks;
            if (now < _nextFrameTicks) return;

            // The H.264 encoder takes even sizes only, so an odd last column or row is cut off.
            int w = width & ~1, h = height & ~1;
            if (w == 0 || h == 0) return;
            if (_width == 0)
            {
                _width = w;
                _height = h;
            }
            SkippingResizedFrames = w != _width || h != _height;
            if (SkippingResizedFrames) return;

            // Each frame is stamped at the start of its 1/fps slot, and the next may come from the
            // following slot on.
            long slot = now / _frameTicks;
            _nextFrameTicks = (slot + 1) * _frameTicks;

            var copy = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                Marshal.Copy(pixels + y * rowPitch, copy, y * w * 4, w * 4);
            if (ShowCursor && _view.TryGetCursorInFrame(width, height, out int x, out int cursorY))
                CursorOverlay.Draw(copy, w, h, x, cursorY);
            _frames.TryAdd(new Frame(copy, w, h, slot * _frameTicks));
        }

        private void Encode(BlockingCollection<Frame> frames, string path, int fps)
        {
            IMFSinkWriter? writer = null;
            try
            {
                int stream = 0;
                foreach (Frame frame in frames.GetConsumingEnumerable())
                {
                    // The video's size is the first frame's.
                    writer ??= CreateWriter(path, frame.Width, frame.Height, fps, out stream);
                    WriteFrame(writer, stream, frame, fps);
                    Interlocked.Increment(ref _framesWritten);
                }
                writer?.DoFinalize();
            }
            catch (Exception ex)
            {
                _failed = true;
                Failed?.Invoke(ex.Message);
            }
            finally
            {
                if (writer != null) Marshal.ReleaseComObject(writer);
            }
        }

        private static IMFSinkWriter CreateWriter(string path, int width, int height, int fps, out int stream)
        {
            MediaFoundationApi.Startup();
            // The .mp4 extension picks the MPEG-4 container.
            MediaFoundationInterop.MFCreateSinkWriterFromURL(path, null, null, out IMFSinkWriter writer);

            IMFMediaType output = VideoType(MFVideoFormat_H264, width, height, fps);
            // About 0.15 bits a pixel: crisp for a mostly still render.
            output.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, (int)Math.Min(int.MaxValue, width * (long)height * fps * 15 / 100));
            writer.AddStream(output, out stream);

            IMFMediaType input = VideoType(MFVideoFormat_RGB32, width, height, fps);
            // A positive stride means rows top to bottom, as the frames come (RGB32 is bottom-up by default).
            input.SetUINT32(MF_MT_DEFAULT_STRIDE, width * 4);
            writer.SetInputMediaType(stream, input, null);
            writer.BeginWriting();
            Marshal.ReleaseComObject(output);
            Marshal.ReleaseComObject(input);
            return writer;
        }

        private static IMFMediaType VideoType(Guid subtype, int width, int height, int fps)
        {
            IMFMediaType type = MediaFoundationApi.CreateMediaType();
            type.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
            type.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtype);
            type.SetUINT32(MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
            type.SetUINT64(MF_MT_FRAME_SIZE, Pack(width, height));
            type.SetUINT64(MF_MT_FRAME_RATE, Pack(fps, 1));
            type.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1));
            return type;
        }

        // Media Foundation keeps size and ratio pairs in one 64-bit value, the first in the high half.
        private static long Pack(int high, int low) => ((long)high << 32) | (uint)low;

        private static void WriteFrame(IMFSinkWriter writer, int stream, Frame frame, int fps)
        {
            int length = frame.Pixels.Length;
            IMFMediaBuffer buffer = MediaFoundationApi.CreateMemoryBuffer(length);
            IMFSample sample = MediaFoundationApi.CreateSample();
            try
            {
                buffer.Lock(out IntPtr data, out _, out _);
                Marshal.Copy(frame.Pixels, 0, data, length);
                buffer.Unlock();
                buffer.SetCurrentLength(length);
                sample.AddBuffer(buffer);
                // Times are in 100 ns units, the same as TimeSpan ticks.
                sample.SetSampleTime(frame.Time);
                sample.SetSampleDuration(TimeSpan.TicksPerSecond / fps);
                writer.WriteSample(stream, sample);
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
                Marshal.ReleaseComObject(buffer);
            }
        }

        private readonly record struct Frame(byte[] Pixels, int Width, int Height, long Time);
    }
}
