// Stand-in for the Godot engine (GodotSharp 4.4 API): Node, the scene tree's building block, with
// Godot's lifecycle order. Nothing is rendered and no sound is played anywhere in this stand-in.
using System.Collections.Generic;
using System.Linq;
using GodotStub;

namespace Godot;

public partial class Node : GodotObject
{
    public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }

    static long _serial;

    StringName _name = "";
    Node _parent;
    readonly List<Node> _children = new();
    bool _readied;
    internal SceneTree Tree;
    internal bool IsInternal;
    internal bool QueuedForDeletion;

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value ?? "";
            _parent?.ValidateChildName(this, readable: true);
        }
    }

    /// <summary>The scene root that this node was loaded with; null for nodes made in code.</summary>
    public Node Owner { get; set; }

    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>Engine-side hooks of the built-in node types, around the script callbacks.</summary>
    internal virtual void OnEnteredTree() { }
    internal virtual void OnExitingTree() { }

    internal Node Parent => _parent;
    internal List<Node> Children => _children;

    public bool IsInsideTree() => Tree != null;
    public SceneTree GetTree() => Tree;

    public Viewport GetViewport()
    {
        if (Tree == null) return null;
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null;
    }

    // ------------------------------------------------------------------ children

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node == this || node.Freed)
        {
            Runtime.PrintError("AddChild: invalid node.");
            return;
        }
        if (node._parent != null)
        {
            Runtime.PrintError($"AddChild: can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        node._parent = this;
        node.IsInternal = @internal != InternalMode.Disabled;
        ValidateChildName(node, forceReadableName);
        if (@internal == InternalMode.Front) _children.Insert(_children.TakeWhile(c => c.IsInternal).Count(), node);
        else _children.Add(node);
        Runtime.Invalidate();
        if (Tree != null)
        {
            node.PropagateEnterTree(Tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this)
        {
            Runtime.PrintError("RemoveChild: the node is not a child of this node.");
            return;
        }
        if (node.Tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
        Runtime.Invalidate();
    }

    IEnumerable<Node> Visible(bool includeInternal) => includeInternal ? _children : _children.Where(c => !c.IsInternal);

    public int GetChildCount(bool includeInternal = false) => Visible(includeInternal).Count();

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = Visible(includeInternal).ToList();
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count)
        {
            Runtime.PrintError($"GetChild: index {idx} is out of bounds ({list.Count} children).");
            return null;
        }
        return list[idx];
    }

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Visible(includeInternal));

    void ValidateChildName(Node child, bool readable)
    {
        string name = child._name;
        bool taken(string n) => _children.Any(c => c != child && c._name == n);
        if (name.Length == 0)
            child._name = "@" + child.ClassName + "@" + ++_serial;
        else if (taken(name))
        {
            if (!readable) child._name = "@" + name + "@" + ++_serial;
            else
            {
                int i = 2;
                while (taken(name + i)) i++;
                child._name = name + i;
            }
        }
    }

    /// <summary>The engine class this node is: the nearest Godot type in its ancestry.</summary>
    internal string ClassName
    {
        get
        {
            var t = GetType();
            while (t.Assembly != typeof(Node).Assembly) t = t.BaseType;
            return t.Name;
        }
    }

    // ------------------------------------------------------------------ paths and queries

    public Node GetNode(NodePath path)
    {
        var found = GetNodeOrNull(path);
        if (found == null) Runtime.PrintError($"Node not found: \"{path}\" (relative to \"{Name}\").");
        return found;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    public Node GetNodeOrNull(NodePath path)
    {
        string text = path;
        Node at = this;
        if (text.StartsWith('/'))
        {
            if (Tree == null) return null;
            at = null;
            foreach (var part in text.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (at == null)
                {
                    if (part != Tree.Root.Name) return null;
                    at = Tree.Root;
                    continue;
                }
                at = Step(at, part);
                if (at == null) return null;
            }
            return at;
        }
        foreach (var part in text.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            at = Step(at, part);
            if (at == null) return null;
        }
        return at;
    }

    static Node Step(Node from, string part) => part switch
    {
        "." => from,
        ".." => from._parent,
        _ => from._children.FirstOrDefault(c => c._name == part),
    };

    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
        {
            // As Godot: with owned, a node without an owner is skipped together with its children.
            if (owned && c.Owner == null) continue;
            if (Wildcard.Match(c._name, pattern)) return c;
            if (!recursive) continue;
            var found = c.FindChild(pattern, true, owned);
            if (found != null) return found;
        }
        return null;
    }

    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Collections.Array<Node>();
        Collect(pattern, type ?? "", recursive, owned, found);
        return found;
    }

    void Collect(string pattern, string type, bool recursive, bool owned, Collections.Array<Node> found)
    {
        foreach (var c in _children)
        {
            if (owned && c.Owner == null) continue;
            if ((pattern.Length == 0 || Wildcard.Match(c._name, pattern)) && (type.Length == 0 || c.IsClass(type)))
                found.Add(c);
            if (recursive) c.Collect(pattern, type, true, owned, found);
        }
    }

    /// <summary>An engine class in its ancestry has that name, or a [GlobalClass] script does.</summary>
    internal bool IsClass(string type)
    {
        for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
        {
            if (t.Name != type) continue;
            if (t.Assembly == typeof(Node).Assembly || t.IsDefined(typeof(GlobalClassAttribute), false)) return true;
        }
        return false;
    }

    // ------------------------------------------------------------------ lifecycle

    internal void PropagateEnterTree(SceneTree tree)
    {
        Tree = tree;
        Runtime.Guard(_EnterTree);
        OnEnteredTree();
        foreach (var c in _children.ToList())
            if (c._parent == this && c.Tree == null) c.PropagateEnterTree(tree);
    }

    /// <summary>Children first, then this node; _Ready runs only the first time.</summary>
    internal void PropagateReady()
    {
        foreach (var c in _children.ToList())
            if (c._parent == this && c.Tree != null) c.PropagateReady();
        if (_readied || Tree == null) return;
        _readied = true;
        Runtime.Guard(_Ready);
    }

    /// <summary>Children leave first (last child first), then this node.</summary>
    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i].Tree != null) _children[i].PropagateExitTree();
        Runtime.Guard(_ExitTree);
        OnExitingTree();
        Tree = null;
    }

    internal bool CanProcess()
    {
        if (Tree == null) return false;
        var mode = ProcessModeEnum.Pausable;
        for (var n = this; n != null; n = n._parent)
            if (n.ProcessMode != ProcessModeEnum.Inherit) { mode = n.ProcessMode; break; }
        return mode switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => Tree.Paused,
            _ => !Tree.Paused,
        };
    }

    /// <summary>Frees the node at the end of the frame.</summary>
    public void QueueFree()
    {
        if (QueuedForDeletion || Freed) return;
        QueuedForDeletion = true;
        Runtime.QueueDelete(this);
    }

    /// <summary>Leaves the parent (and the tree), then frees the children and itself.</summary>
    internal void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        while (_children.Count > 0)
        {
            var c = _children[^1];
            RemoveChild(c);
            c.Free();
        }
        Freed = true;
    }

    public Tween CreateTween() => Runtime.AddTween(new Tween(this));
}

/// <summary>Godot's String.match: '*' for any run of characters, '?' for one, case-sensitive.</summary>
static class Wildcard
{
    internal static bool Match(string text, string pattern) => Match(text, 0, pattern, 0);

    static bool Match(string s, int si, string p, int pi)
    {
        while (pi < p.Length)
        {
            if (p[pi] == '*')
            {
                for (int k = si; k <= s.Length; k++)
                    if (Match(s, k, p, pi + 1)) return true;
                return false;
            }
            if (si >= s.Length || (p[pi] != '?' && p[pi] != s[si])) return false;
            si++;
            pi++;
        }
        return si == s.Length;
    }
}
