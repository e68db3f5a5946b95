/*
 * Wraps a commit hash string with ordinal, case-sensitive equality, treating null as empty so
 * default instances behave like an empty hash.
 */
using System;

namespace Zensavex.Domain.ValueObjects;

public readonly record struct Sha : IEquatable<Sha>
{
    private readonly string? _value;

    [System.Text.Json.Serialization.JsonConstructor]
    public Sha(string? value) => _value = value;

    public string Value => _value ?? string.Empty;
    public bool IsEmpty => Value.Length == 0;

    public string Short => Abbreviated(7);

    /// <summary>
    /// Truncates to length characters; Short passes 7, so a 40-character hash yields its first 7,
    /// and shorter values return unchanged.
    /// </summary>
    public string Abbreviated(int length) =>
        Value.Length > length ? Value[..length] : Value;

    public bool Equals(Sha other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;

    public static implicit operator string(Sha sha) => sha.Value;

    public static Sha? FromNullable(string? value) => value is null ? null : new Sha(value);
}
