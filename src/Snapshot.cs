/*
 * Holds five mutable values (an origin, a length, a count, an index and a scale) with value
 * semantics: equality, hashing, cloning and text output each read every field. Two instances are
 * equal only when their RuntimeType also matches. A subclass that adds state would need to
 * override RuntimeType, AppendFields, Equals and Clone together, because each base member reads
 * only these private fields.
 */
using System.Runtime.CompilerServices;
using System.Text;
using App.Resources;

namespace App.Stages;

public class Snapshot : IEquatable<Snapshot>
{
    private long _origin;
    private long _length;
    private int _count;
    private int _index;
    private double _scale;

    public Snapshot(long origin, long length, int count, int index, double scale)
    {
        _origin = origin;
        _length = length;
        _count = count;
        _index = index;
        _scale = scale;
    }

    /// <summary>
    /// Copies all five fields one by one; Clone calls it, and a derived copy constructor can chain
    /// to it.
    /// </summary>
    protected Snapshot(Snapshot original)
    {
        _origin = original._origin;
        _length = original._length;
        _count = original._count;
        _index = original._index;
        _scale = original._scale;
    }

    /// <summary>
    /// Equality and the hash both start from this value, so a subclass that returns its own type
    /// never equals a base instance with the same fields.
    /// </summary>
    protected virtual Type RuntimeType => typeof(Snapshot);

    public long GetOrigin() => _origin;
    public void SetOrigin(long value) => _origin = value;

    public long GetLength() => _length;
    public void SetLength(long value) => _length = value;

    public int GetCount() => _count;
    public void SetCount(int value) => _count = value;

    public int GetIndex() => _index;
    public void SetIndex(int value) => _index = value;

    public double GetScale() => _scale;
    public void SetScale(double value) => _scale = value;

    /// <summary>
    /// The space before the closing brace is added only when AppendFields reports that it wrote
    /// something.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(StringTable.GetText256());
        sb.Append(StringTable.GetText257());
        if (AppendFields(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    protected virtual bool AppendFields(StringBuilder sb)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when nested
        // overrides recurse too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        sb.Append(StringTable.GetText258());
        sb.Append(GetOrigin().ToString());
        sb.Append(StringTable.GetText259());
        sb.Append(GetLength().ToString());
        sb.Append(StringTable.GetText260());
        sb.Append(GetCount().ToString());
        sb.Append(StringTable.GetText261());
        sb.Append(GetIndex().ToString());
        sb.Append(StringTable.GetText262());
        sb.Append(GetScale().ToString());
        return true;
    }

    /// <summary>
    /// ReferenceEquals makes two nulls equal; a null left with a non-null right falls through to
    /// false without calling Equals.
    /// </summary>
    public static bool operator ==(Snapshot? left, Snapshot? right)
        => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public static bool operator !=(Snapshot? left, Snapshot? right) => !(left == right);

    public override int GetHashCode()
    {
        // Each step multiplies the running hash and adds one field's hash; in an unchecked context
        // the int arithmetic wraps silently on overflow.
        const int multiplier = -1521134295;
        int hash = RuntimeType.GetHashCode();
        hash = hash * multiplier + _origin.GetHashCode();
        hash = hash * multiplier + _length.GetHashCode();
        hash = hash * multiplier + _count.GetHashCode();
        hash = hash * multiplier + _index.GetHashCode();
        hash = hash * multiplier + _scale.GetHashCode();
        return hash;
    }

    public override bool Equals(object? obj) => Equals(obj as Snapshot);

    public virtual bool Equals(Snapshot? other)
    {
        if (ReferenceEquals(this, other)) return true;
        // Comparing _scale with Equals rather than == treats NaN as equal to NaN, so an instance
        // with a NaN scale still equals itself and its clone.
        return other is not null
            && RuntimeType == other.RuntimeType
            && _origin == other._origin
            && _length == other._length
            && _count == other._count
            && _index == other._index
            && _scale.Equals(other._scale);
    }

    /// <summary>
    /// The copy equals its source until either one is changed through a setter.
    /// </summary>
    public virtual Snapshot Clone() => new Snapshot(this);

    public void Deconstruct(out long origin, out long length, out int count, out int index, out double scale)
    {
        origin = GetOrigin();
        length = GetLength();
        count = GetCount();
        index = GetIndex();
        scale = GetScale();
    }
}
