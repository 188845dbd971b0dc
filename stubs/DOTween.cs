// Stand-in for DOTween (DG.Tweening): tweens that really run over the stand-in's frames. Start values are read when a
// tween first runs; a tween whose target is destroyed is killed, as DOTween's safe mode does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, InQuad, OutQuad, OutBack, InOutQuint }

    public enum RotateMode { Fast, LocalAxisAdd }

    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal object target;
        internal float duration;
        internal float elapsed;
        internal Ease ease = Ease.OutQuad;
        internal int loops = 1;
        internal int completedLoops;
        internal bool started;
        internal bool killed;
        internal bool complete;
        internal bool nested;
        internal TweenCallback onUpdate;
        internal TweenCallback onComplete;

        internal bool IsAlive => !killed && !complete;

        /// <summary>Moves the tween on by dt.</summary>
        internal void Step(float dt)
        {
            if (!IsAlive) return;
            if (!started)
            {
                started = true;
                Startup();
            }
            elapsed += dt;
            while (true)
            {
                float position = duration <= 0 ? 1f : Math.Min(elapsed / duration, 1f);
                Apply(position);
                if (killed) return;
                onUpdate?.Invoke();
                if (elapsed < duration) return;
                completedLoops++;
                if (loops >= 0 && completedLoops >= loops)
                {
                    complete = true;
                    onComplete?.Invoke();
                    return;
                }
                elapsed -= Math.Max(duration, 1e-4f);
                Rewind();
                if (elapsed <= 0) return;
            }
        }

        internal abstract void Startup();
        internal abstract void Apply(float position);
        internal virtual void Rewind() { }
        internal virtual bool Targets(object value) => ReferenceEquals(target, value);

        internal virtual bool TargetDestroyed => target is UnityEngine.Object o && o == null;

        internal void Finish(bool withCallbacks)
        {
            if (!IsAlive) return;
            if (!started)
            {
                started = true;
                Startup();
            }
            elapsed = duration;
            Apply(1f);
            complete = true;
            if (withCallbacks) onComplete?.Invoke();
        }

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InQuad:
                    return t * t;
                case Ease.OutBack:
                    const float s = 1.70158f;
                    t -= 1;
                    return t * t * ((s + 1) * t + s) + 1;
                case Ease.InOutQuint:
                    return t < 0.5f ? 16 * t * t * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 5) / 2;
                default:
                    return 1 - (1 - t) * (1 - t);
            }
        }
    }

    public class Tweener : Tween
    {
        readonly Action startup;
        readonly Action<float> apply;

        internal Tweener(object target, float duration, Action startup, Action<float> apply)
        {
            this.target = target;
            this.duration = duration;
            this.startup = startup;
            this.apply = apply;
        }

        internal override void Startup() => startup();
        internal override void Apply(float position) => apply(position);
        internal override void Rewind() => startup();
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float start, Tween tween)> items = new List<(float, Tween)>();

        internal void Add(Tween tween, float start)
        {
            tween.nested = true;
            items.Add((start, tween));
            duration = Math.Max(duration, start + tween.duration);
        }

        internal override void Startup() { }

        internal override void Apply(float position)
        {
            foreach (var (start, tween) in items)
            {
                if (elapsed < start || tween.complete || tween.killed) continue;
                float wanted = Math.Min(elapsed - start, tween.duration);
                tween.Step(Math.Max(0, wanted - tween.elapsed));
            }
        }

        internal override void Rewind()
        {
            foreach (var (_, tween) in items)
            {
                tween.elapsed = 0;
                tween.started = false;
                tween.complete = false;
                tween.completedLoops = 0;
            }
        }

        internal override bool Targets(object value) => items.Any(i => i.tween.IsAlive && i.tween.Targets(value));
        internal override bool TargetDestroyed => items.Any(i => i.tween.TargetDestroyed);
    }

    public static class DOTween
    {
        internal static readonly List<Tween> tweens = new List<Tween>();

        public static Sequence Sequence() => Register(new Sequence());

        /// <summary>
        /// alsoCheckIfIsPlaying is ignored in this stub, unlike DOTween, which then counts only
        /// tweens that are playing.
        /// </summary>
        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            return tweens.Any(t => t.IsAlive && t.Targets(targetOrId));
        }

        internal static T Register<T>(T tween) where T : Tween
        {
            tweens.Add(tween);
            return tween;
        }

        internal static void Kill(object target, bool complete)
        {
            foreach (var tween in tweens.Where(t => t.IsAlive && t.Targets(target)).ToArray())
            {
                if (complete) tween.Finish(false);
                tween.killed = true;
            }
        }

        internal static void Update(float dt)
        {
            foreach (var tween in tweens.ToArray())
            {
                if (tween.nested || !tween.IsAlive) continue;
                if (tween.TargetDestroyed)
                {
                    tween.killed = true;
                    continue;
                }
                tween.Step(dt);
            }
            tweens.RemoveAll(t => !t.IsAlive);
        }

        internal static void Reset() => tweens.Clear();
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween
        {
            tween.ease = ease;
            return tween;
        }

        public static T SetLoops<T>(this T tween, int loops) where T : Tween
        {
            tween.loops = loops;
            return tween;
        }

        public static T OnUpdate<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onUpdate = action;
            return tween;
        }

        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onComplete = action;
            return tween;
        }

        public static T Play<T>(this T tween) where T : Tween => tween;

        public static Sequence Append(this Sequence sequence, Tween tween)
        {
            sequence.Add(tween, sequence.duration);
            return sequence;
        }

        public static Sequence AppendInterval(this Sequence sequence, float interval)
        {
            sequence.duration += interval;
            return sequence;
        }
    }

    public static class ShortcutExtensions
    {
        static Tweener To(object target, float duration, Action startup, Action<float> apply, bool eased = true)
        {
            Tweener tweener = null;
            tweener = new Tweener(target, duration, startup, p => apply(eased ? Tween.Evaluate(tweener.ease, p) : p));
            return DOTween.Register(tweener);
        }

        public static Tweener DOScale(this Transform transform, float endValue, float duration)
        {
            Vector3 from = Vector3.zero;
            var to = new Vector3(endValue, endValue, endValue);
            return To(transform, duration, () => from = transform.localScale, p => transform.localScale = Vector3.Lerp(from, to, p));
        }

        public static Tweener DOMove(this Transform transform, Vector3 endValue, float duration)
        {
            Vector3 from = Vector3.zero;
            return To(transform, duration, () => from = transform.position, p => transform.position = Vector3.Lerp(from, endValue, p));
        }

        /// <summary>
        /// elasticity is ignored in this stub, unlike DOTween, where it sets how far the punch
        /// swings back past the start.
        /// </summary>
        public static Tweener DOPunchScale(this Transform transform, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            Vector3 from = Vector3.zero;
            return To(transform, duration, () => from = transform.localScale, p => transform.localScale = from + punch * Punch(p, vibrato), false);
        }

        /// <summary>
        /// Only punch.z is applied, around the z axis, and elasticity is ignored in this stub;
        /// DOTween punches on all three axes.
        /// </summary>
        public static Tweener DOPunchRotation(this Transform transform, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            float from = 0;
            return To(transform, duration, () => from = transform.localEulerAngles.z,
                p => transform.localRotation = Quaternion.Euler(0, 0, from + punch.z * Punch(p, vibrato)), false);
        }

        /// <summary>
        /// Only endValue.z is used in this stub, and Fast interpolates the raw z angle; DOTween
        /// rotates on all three axes and takes the shortest way in Fast mode.
        /// </summary>
        public static Tweener DORotate(this Transform transform, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            float from = 0;
            return To(transform, duration, () => from = transform.localEulerAngles.z, p =>
            {
                float z = mode == RotateMode.LocalAxisAdd ? from + endValue.z * p : from + (endValue.z - from) * p;
                transform.localRotation = Quaternion.Euler(0, 0, z);
            });
        }

        public static Tweener DOFade(this CanvasGroup group, float endValue, float duration)
        {
            float from = 0;
            return To(group, duration, () => from = group.alpha, p => group.alpha = from + (endValue - from) * p);
        }

        public static Tweener DOColor(this Graphic graphic, Color endValue, float duration)
        {
            Color from = Color.white;
            return To(graphic, duration, () => from = graphic.color, p => graphic.color = Color.Lerp(from, endValue, p));
        }

        /// <summary>
        /// Always returns 0 in this stub; DOTween returns the number of tweens killed.
        /// </summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            DOTween.Kill(target, complete);
            return 0;
        }

        /// <summary>
        /// Always returns 0 in this stub; DOTween returns the number of tweens completed.
        /// </summary>
        public static int DOComplete(this Component target, bool withCallbacks = false)
        {
            foreach (var tween in DOTween.tweens.Where(t => t.IsAlive && !t.nested && t.Targets(target)).ToArray())
                tween.Finish(withCallbacks);
            return 0;
        }

        /// <summary>A decaying shake that starts and ends at zero.</summary>
        static float Punch(float p, int vibrato) => (float)(Math.Sin(Math.PI * Math.Max(1, vibrato) * p) * (1 - p));
    }
}
