/*
 * Animates an orbit camera by interpolating keyframes of target, distance, yaw and pitch along a
 * Catmull-Rom spline. The host view's FrameTick event drives the animation. Play resets the clock
 * and shows the first keyframe. Each Tick then advances the time, wraps it or finishes, and writes
 * the evaluated state to the view's Camera. Keyframes can be edited directly or regenerated by
 * MakeTurntable.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace BelroTia.Rendering
{
    public readonly struct CameraState
    {
        public Vector3 Target { get; }
        public float Distance { get; }
        public float Yaw { get; }
        public float Pitch { get; }

        public CameraState(Vector3 target, float distance, float yaw, float pitch)
        {
            Target = target;
            Distance = distance;
            Yaw = yaw;
            Pitch = pitch;
        }
    }

    public sealed class CameraAnimator
    {
        private readonly D3D11HostControl _view;
        private double _time;
        private bool _playOnce;

        public List<CameraState> Keyframes { get; } = new List<CameraState>();
        public float DurationSeconds { get; set; } = 8f;
        public bool Loop { get; set; } = true;
        public bool EaseInOut { get; set; } = true;
        public event Action Finished;

        public CameraAnimator(D3D11HostControl view)
        {
            _view = view;
            // The subscription lasts as long as the view holds it, so Tick runs every frame and
            // returns early while not playing.
            _view.FrameTick += Tick;
        }

        public bool IsPlaying { get; private set; }
        /// <summary>
        /// Evaluate needs a pair of keyframes per segment, so fewer than two cannot be played.
        /// </summary>
        public bool CanPlay => Keyframes.Count >= 2;

        public bool Play(bool once = false)
        {
            if (!CanPlay) return false;
            _time = 0;
            _playOnce = once;
            IsPlaying = true;
            // Sets the camera at once so the first keyframe shows before the first tick arrives.
            _view.Camera = Evaluate(0f);
            return true;
        }

        public void Stop() => IsPlaying = false;

        /// <summary>
        /// Slow turntable keyframes around the starting camera.
        /// </summary>
        public void MakeTurntable(CameraState start)
        {
            Keyframes.Clear();
            // Five keyframes a quarter turn apart, so the last has the start yaw plus 2π and the
            // orbit ends one full revolution later.
            for (int i = 0; i <= 4; i++)
            {
                Keyframes.Add(new CameraState(
                    start.Target,
                    start.Distance,
                    start.Yaw + i * (float)Math.PI / 2f,
                    start.Pitch));
            }
        }

        private void Tick(double dt)
        {
            if (!IsPlaying) return;
            // Stops playback if keyframes were removed while it was running.
            if (!CanPlay) { IsPlaying = false; return; }

            double duration = Math.Max(0.5, DurationSeconds);
            _time += dt;

            if (_time >= duration)
            {
                if (Loop && !_playOnce)
                {
                    // Keeps the overshoot, so with duration 8 a time of 8.3 continues at 0.3.
                    _time %= duration;
                }
                else
                {
                    // A run that does not repeat ends on the last keyframe exactly.
                    _view.Camera = Evaluate(1f);
                    IsPlaying = false;
                    Finished?.Invoke();
                    return;
                }
            }

            _view.Camera = Evaluate((float)(_time / duration));
        }

        private CameraState Evaluate(float t)
        {
            // Smoothstep easing, for example t 0.25 gives 0.15625.
            float u = EaseInOut ? t * t * (3f - 2f * t) : t;
            int n = Keyframes.Count;
            // With n 5 and u 0.6, f is 2.4, giving segment 2 at 0.4. At u 1, f is 4, which is
            // clamped to segment 3 at 1.
            float f = u * (n - 1);
            int i1 = Math.Min((int)Math.Floor(f), n - 2);
            float seg = f - i1;

            var p1 = Keyframes[i1];
            var p2 = Keyframes[i1 + 1];
            // Missing outer neighbours are mirrored through the end keyframe, giving p0 = 2·p1 −
            // p2.
            var p0 = i1 > 0 ? Keyframes[i1 - 1] : Extrapolate(p1, p2);
            var p3 = i1 + 2 < n ? Keyframes[i1 + 2] : Extrapolate(p2, p1);

            return new CameraState(
                CatmullRom(p0.Target, p1.Target, p2.Target, p3.Target, seg),
                Math.Max(0.0001f, CatmullRom(p0.Distance, p1.Distance, p2.Distance, p3.Distance, seg)),
                CatmullRom(p0.Yaw, p1.Yaw, p2.Yaw, p3.Yaw, seg),
                CatmullRom(p0.Pitch, p1.Pitch, p2.Pitch, p3.Pitch, seg));
        }

        /// <summary>
        /// Reflects toward through from, so the spline's end tangent follows the first or last
        /// segment.
        /// </summary>
        private static CameraState Extrapolate(CameraState from, CameraState toward)
        {
            return new CameraState(
                from.Target * 2f - toward.Target,
                from.Distance * 2f - toward.Distance,
                from.Yaw * 2f - toward.Yaw,
                from.Pitch * 2f - toward.Pitch);
        }

        /// <summary>
        /// Uniform Catmull-Rom returns p1 at t 0 and p2 at t 1.
        /// </summary>
        private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * ((2f * p1)
                + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            return new Vector3(
                CatmullRom(p0.X, p1.X, p2.X, p3.X, t),
                CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, t),
                CatmullRom(p0.Z, p1.Z, p2.Z, p3.Z, t));
        }
    }
}
