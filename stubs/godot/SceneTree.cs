// Stand-in for the Godot engine (GodotSharp 4.4 API): SceneTree (pause, quit, scene changes,
// timers), SceneTreeTimer and Tween. The frame itself is run by GodotStub.Runtime. Nothing is
// rendered and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using System.Reflection;
using GodotStub;

namespace Godot;

public partial class SceneTree : GodotObject
{
    Node _outgoing;
    internal Node PendingScene;

    /// <summary>The pointer starts resting in the middle of the window, until an event moves it.</summary>
    internal SceneTree() =>
        Root = new Window { IsRoot = true, Name = "root", Size = (Vector2I)Runtime.ViewportSize, MousePos = Runtime.ViewportSize / 2 };

    public Window Root { get; }
    public Node CurrentScene { get; set; }
    public bool Paused { get; set; }

    /// <summary>Ends the run once the current frame is over, with that exit code.</summary>
    public void Quit(int exitCode = 0) => Runtime.RequestQuit(exitCode);

    /// <summary>
    /// As Godot 4.4: the scene is made now and the current one leaves the tree at once; at the end of
    /// the frame the old one is freed and the new one joins the tree as the current scene.
    /// </summary>
    public Error ChangeSceneToFile(string path)
    {
        var scene = Runtime.Instantiate(path);
        if (scene == null)
        {
            Runtime.PrintError($"ChangeSceneToFile: can't load \"{path}\".");
            return Error.CantOpen;
        }
        PendingScene?.Free();
        PendingScene = scene;
        if (CurrentScene != null)
        {
            _outgoing = CurrentScene;
            if (CurrentScene.Parent == Root) Root.RemoveChild(CurrentScene);
            CurrentScene = null;
        }
        return Error.Ok;
    }

    internal void FlushSceneChange()
    {
        if (PendingScene == null) return;
        _outgoing?.Free();
        _outgoing = null;
        CurrentScene = PendingScene;
        PendingScene = null;
        Root.AddChild(CurrentScene);
    }

    /// <summary>A one-shot timer; unless processAlways, it stands still while the tree is paused.</summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false) =>
        Runtime.AddTimer(new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways });
}

public partial class SceneTreeTimer : RefCounted
{
    public event Action Timeout;

    internal double TimeLeft;
    internal bool ProcessAlways;

    internal void Fire() => Runtime.Raise(Timeout);
}

/// <summary>
/// Steps run one after another. A property step sets its final value when its time is up (found as
/// the C# property whose snake_case name was given); a callback step calls at its turn.
/// </summary>
public partial class Tween : RefCounted
{
    readonly Node _bound;
    readonly List<Tweener> _steps = new();
    int _next;
    double _elapsed;
    bool _killed;

    public event Action Finished;

    internal Tween(Node bound) => _bound = bound;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var step = new PropertyTweener(@object, property, finalVal, duration);
        _steps.Add(step);
        return step;
    }

    public CallbackTweener TweenCallback(Callable callback)
    {
        var step = new CallbackTweener(callback);
        _steps.Add(step);
        return step;
    }

    public void Kill() => _killed = true;

    /// <summary>Advances the tween; false once it is over (finished, killed, or its node freed).</summary>
    internal bool Step(double delta)
    {
        if (_killed || (_bound != null && _bound.Freed)) return false;
        if (_bound != null && !_bound.CanProcess()) return true;
        _elapsed += delta;
        while (_next < _steps.Count && _elapsed >= _steps[_next].Duration)
        {
            _elapsed -= _steps[_next].Duration;
            _steps[_next++].Finish();
        }
        if (_next < _steps.Count) return true;
        Runtime.Raise(Finished);
        return false;
    }
}

public abstract partial class Tweener : RefCounted
{
    internal double Duration;
    internal abstract void Finish();
}

public partial class PropertyTweener : Tweener
{
    readonly GodotObject _target;
    readonly string _property;
    readonly Variant _final;

    internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
    {
        _target = target;
        _property = property;
        _final = final;
        Duration = duration;
    }

    internal override void Finish()
    {
        if (_target == null || _target.Freed) return;
        var prop = _target.GetType().GetProperty(Signals.Pascal(_property), BindingFlags.Instance | BindingFlags.Public);
        if (prop == null || !prop.CanWrite)
        {
            Runtime.PrintError($"Tween: no property \"{_property}\" on {_target.GetType().Name}.");
            return;
        }
        Runtime.Guard(() => prop.SetValue(_target, _final.As(prop.PropertyType)));
    }
}

public partial class CallbackTweener : Tweener
{
    readonly Callable _callback;

    internal CallbackTweener(Callable callback) => _callback = callback;

    internal override void Finish() => Runtime.Guard(() => _callback.Call());
}
