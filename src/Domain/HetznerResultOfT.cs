using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The answer to a query on Hetzner Cloud: either a <see cref="Value"/> or a <see cref="Failure"/>.
/// </summary>
/// <typeparam name="T">The value carried when the query was accepted.</typeparam>
public sealed class HetznerResult<T>
    where T : class
{
    /// <summary>
    /// Null only in a refused answer; Value throws rather than hand that null out.
    /// </summary>
    readonly T _value;

    /// <summary>
    /// Private, so every answer comes from Accept or Fail: a value with no failure, or a failure
    /// with no value.
    /// </summary>
    HetznerResult(T value, HetznerFailure? failure)
    {
        _value = value;
        Failure = failure;
    }

    /// <summary>
    /// Why the query was refused, or nothing when it was accepted.
    /// </summary>
    public HetznerFailure? Failure { get; }

    /// <summary>
    /// The value the query accepted. Only an accepted query carries one.
    /// </summary>
    /// <exception cref="InvalidOperationException">The answer carries no value.</exception>
    public T Value => _value ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>
    /// An accepted answer carrying <paramref name="value"/>.
    /// </summary>
    public static HetznerResult<T> Accept(T value) => new(value, null);

    /// <summary>
    /// A refused answer, saying why.
    /// </summary>
    public static HetznerResult<T> Fail(HetznerFailure failure) => new(null!, failure);

    /// <summary>A value stands for the accepted answer carrying it.</summary>
    public static implicit operator HetznerResult<T>(T value) => Accept(value);

    /// <summary>A failure stands for the refused answer.</summary>
    public static implicit operator HetznerResult<T>(HetznerFailure failure) => Fail(failure);
}
