namespace BelsaRel.Core;

/// <summary>A read-only list that equals another with the same items in the same order, so records holding one compare by value.</summary>
public sealed class EquatableList<T>(IEnumerable<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>([.. items]), IEquatable<EquatableList<T>>
{
    public bool Equals(EquatableList<T>? other) => other is not null && this.SequenceEqual(other);

    public override bool Equals(object? obj) => Equals(obj as EquatableList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in this) hash.Add(item);
        return hash.ToHashCode();
    }
}
