// Stand-in for LeanTween (LeanTween, LTDescr): a tween moves its value linearly over its time on the player loop (ease choices are accepted and ignored), sets the final value and calls onComplete.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One running tween. Its settings are chained; it advances once per frame of the player loop by Time.deltaTime.</summary>
public class LTDescr
{
    private static int _nextId;

    private readonly GameObject _target;
    private readonly Func<float[]> _read;
    private readonly Action<float[]> _write;
    private readonly float[] _to;
    private readonly float _time;
    private float[] _from;
    private float _delay;
    private float _passed;
    private bool _pingPong;
    private bool _reverse;
    private bool _started;
    private Action _onComplete;

    internal LTDescr(GameObject target, float time, float[] to, Func<float[]> read, Action<float[]> write)
    {
        id = ++_nextId;
        _target = target;
        _time = time;
        _to = to;
        _read = read;
        _write = write;
    }

    /// <summary>The tween's id, for LeanTween.isTweening.</summary>
    public int id { get; }

    internal GameObject Target => _target;

    internal bool IsFinished { get; private set; }

    internal bool IsAlive => !IsFinished && _target;

    public LTDescr setOnComplete(Action onComplete)
    {
        _onComplete = onComplete;
        return this;
    }

    public LTDescr setDelay(float delay)
    {
        _delay = delay;
        return this;
    }

    /// <summary>Repeats the tween forward and back until it is cancelled; it never completes.</summary>
    public LTDescr setLoopPingPong()
    {
        _pingPong = true;
        return this;
    }

    /// <summary>Accepted and ignored: the stand-in's tweens are linear.</summary>
    public LTDescr setEaseInOutQuad() => this;

    internal void Cancel() => IsFinished = true;

    /// <summary>Advances by one frame; false once the tween has ended.</summary>
    internal bool Advance(float deltaTime)
    {
        if (!IsAlive)
        {
            IsFinished = true;
            return false;
        }

        if (_delay > 0f)
        {
            _delay -= deltaTime;
            if (_delay > 0f)
            {
                return true;
            }

            deltaTime = -_delay;
            _delay = 0f;
        }

        if (!_started)
        {
            _started = true;
            _from = _read();
        }

        _passed += deltaTime;
        if (_time > 0f && _passed < _time)
        {
            Write(_passed / _time);
            return true;
        }

        if (_pingPong)
        {
            _reverse = !_reverse;
            _passed = _time > 0f ? _passed % _time : 0f;
            Write(_time > 0f ? _passed / _time : 0f);
            return true;
        }

        Write(1f);
        IsFinished = true;
        _onComplete?.Invoke();
        return false;
    }

    private void Write(float ratio)
    {
        if (_reverse)
        {
            ratio = 1f - ratio;
        }

        var values = new float[_to.Length];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = _from[i] + (_to[i] - _from[i]) * ratio;
        }

        _write(values);
    }
}

/// <summary>Starts, cancels and reports tweens. Each tween is driven by the engine's player loop, one step per frame.</summary>
public static class LeanTween
{
    private static readonly List<LTDescr> _tweens = new List<LTDescr>();

    public static LTDescr alphaCanvas(CanvasGroup canvasGroup, float to, float time)
    {
        return Start(new LTDescr(canvasGroup.gameObject, time, new[] { to },
            () => new[] { canvasGroup.alpha },
            v => canvasGroup.alpha = v[0]));
    }

    public static LTDescr moveLocal(GameObject gameObject, Vector3 to, float time)
    {
        Transform transform = gameObject.transform;
        return Start(new LTDescr(gameObject, time, new[] { to.x, to.y, to.z },
            () => new[] { transform.localPosition.x, transform.localPosition.y, transform.localPosition.z },
            v => transform.localPosition = new Vector3(v[0], v[1], v[2])));
    }

    public static LTDescr moveLocalY(GameObject gameObject, float to, float time)
    {
        Transform transform = gameObject.transform;
        return Start(new LTDescr(gameObject, time, new[] { to },
            () => new[] { transform.localPosition.y },
            v => transform.localPosition = new Vector3(transform.localPosition.x, v[0], transform.localPosition.z)));
    }

    public static LTDescr scale(RectTransform rectTrans, Vector3 to, float time)
    {
        return Start(new LTDescr(rectTrans.gameObject, time, new[] { to.x, to.y, to.z },
            () => new[] { rectTrans.localScale.x, rectTrans.localScale.y, rectTrans.localScale.z },
            v => rectTrans.localScale = new Vector3(v[0], v[1], v[2])));
    }

    /// <summary>Stops every tween on the object; their onComplete is not called.</summary>
    public static void cancel(GameObject gameObject)
    {
        foreach (LTDescr tween in _tweens.ToArray())
        {
            if (tween.Target == gameObject)
            {
                Stop(tween);
            }
        }
    }

    public static bool isTweening(int uniqueId)
    {
        _tweens.RemoveAll(t => !t.IsAlive);
        return _tweens.Exists(t => t.id == uniqueId);
    }

    private static LTDescr Start(LTDescr tween)
    {
        _tweens.RemoveAll(t => !t.IsAlive);
        _tweens.Add(tween);
        ScheduleStep(tween);
        return tween;
    }

    private static void ScheduleStep(LTDescr tween)
    {
        EngineLoop.Schedule(() =>
        {
            if (tween.Advance(Time.deltaTime))
            {
                ScheduleStep(tween);
            }
            else
            {
                _tweens.Remove(tween);
            }
        });
    }

    private static void Stop(LTDescr tween)
    {
        tween.Cancel();
        _tweens.Remove(tween);
    }
}
