// Stand-in for the Godot engine (GodotSharp 4.4 API): Variant, StringName, NodePath, Callable, the
// script attributes and the shared enums. Nothing is rendered and no sound is played anywhere in
// this stand-in.
using System;
using System.Globalization;
using System.Reflection;

namespace Godot;

/// <summary>
/// A boxed value as the engine passes it around. Integers are kept as long and floats as double,
/// as in Godot; the explicit casts convert between the number kinds.
/// </summary>
public readonly struct Variant
{
    internal readonly object Obj;

    Variant(object value) => Obj = value;

    internal bool IsNull => Obj == null;

    internal static Variant FromObject(object value) => value switch
    {
        null => default,
        Variant v => v,
        int i => new Variant((long)i),
        float f => new Variant((double)f),
        _ => new Variant(value),
    };

    /// <summary>The value converted to a C# type, for signal handlers, deferred calls and tweens.</summary>
    internal object As(Type type)
    {
        if (type == typeof(Variant)) return this;
        if (Obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(Obj)) return Obj;
        if (type == typeof(string)) return Obj.ToString();
        if (type == typeof(StringName)) return new StringName(Obj.ToString());
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(Obj, CultureInfo.InvariantCulture));
        return Convert.ChangeType(Obj, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only these nine types convert implicitly here. Godot's Variant also converts implicitly from
    /// many more, such as Vector3, Godot arrays and dictionaries.
    /// </summary>
    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);

    /// <summary>
    /// Only bool, double and string have explicit casts here. Godot's Variant also casts explicitly
    /// to int, long, float and many other types.
    /// </summary>
    public static explicit operator bool(Variant from) => (bool)from.As(typeof(bool));
    public static explicit operator double(Variant from) => (double)from.As(typeof(double));
    public static explicit operator string(Variant from) => from.Obj == null ? "" : (string)from.As(typeof(string));

    public override string ToString() => Obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => Obj.ToString(),
    };
}

public sealed class StringName : IEquatable<StringName>
{
    readonly string _name;

    public StringName() : this("") { }
    public StringName(string name) => _name = name ?? "";

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._name;

    public static bool operator ==(StringName left, StringName right) =>
        ReferenceEquals(left, right) || (left is not null && right is not null && left._name == right._name);
    public static bool operator !=(StringName left, StringName right) => !(left == right);

    public bool Equals(StringName other) => other is not null && _name == other._name;
    public override bool Equals(object obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
}

public sealed class NodePath : IEquatable<NodePath>
{
    readonly string _path;

    public NodePath() : this("") { }
    public NodePath(string path) => _path = path ?? "";

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path;

    public bool Equals(NodePath other) => other is not null && _path == other._path;
    public override bool Equals(object obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}

/// <summary>A callable: here always a C# delegate.</summary>
public readonly struct Callable
{
    internal readonly Delegate Delegate;

    Callable(Delegate d) => Delegate = d;

    public static Callable From(Action action) => new(action);

    /// <summary>
    /// In Godot, Call is public and returns the call's result as a Variant. Here it is internal and
    /// returns nothing.
    /// </summary>
    internal void Call(params Variant[] args) => Signals.Invoke(Delegate, args);
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

/// <summary>
/// This attribute takes no arguments. Godot's Export takes an optional property hint and hint
/// string.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ExportAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

/// <summary>Godot's error codes (the values match the engine's).</summary>
public enum Error : long
{
    /// <summary>
    /// Only some of Godot's error codes are defined here.
    /// </summary>
    Ok = 0,
    Failed = 1,
    Unavailable = 2,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 13,
    CantOpen = 19,
    CantConnect = 25,
    InvalidData = 30,
    InvalidParameter = 31,
    DoesNotExist = 33,
    MethodNotFound = 37,
    ParseError = 43,
}

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }

/// <summary>Finds and raises a signal's C# event (the event's backing delegate) by its name.</summary>
static class Signals
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>"id_pressed" and "IdPressed" both name the IdPressed event.</summary>
    internal static string Pascal(string snake)
    {
        if (!snake.Contains('_') && snake.Length > 0 && char.IsUpper(snake[0])) return snake;
        var parts = snake.Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
        return string.Concat(parts);
    }

    internal static Error Emit(object target, string name, Variant[] args)
    {
        string pascal = Pascal(name);
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var field = t.GetField(name, Fields) ?? t.GetField(pascal, Fields);
            if (field == null || !typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
            if (field.GetValue(target) is Delegate d)
                foreach (var handler in d.GetInvocationList())
                    GodotStub.Runtime.Guard(() => Invoke(handler, args));
            return Error.Ok;
        }
        GodotStub.Runtime.PrintError($"Can't emit non-existing signal \"{name}\".");
        return Error.Unavailable;
    }

    /// <summary>Calls a delegate with Variant arguments converted to its parameter types.</summary>
    internal static void Invoke(Delegate d, Variant[] args)
    {
        var parameters = d.GetType().GetMethod("Invoke").GetParameters();
        var values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            values[i] = i < args.Length ? args[i].As(parameters[i].ParameterType) : Type.Missing;
        try
        {
            d.DynamicInvoke(values);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
