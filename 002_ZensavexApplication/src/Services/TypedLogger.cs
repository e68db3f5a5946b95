using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services;

/// <summary>
/// Adapts a non-generic <see cref="ILogger"/> to <see cref="ILogger{T}"/>.
/// Delegates every call to the supplied inner logger.
/// </summary>
internal sealed class TypedLogger<T> : ILogger<T>
{
    private readonly ILogger _inner;
    public TypedLogger(ILogger inner) => _inner = inner;
    /// <summary>
    /// Every member forwards to the inner logger. Level filtering and scope behaviour are entirely
    /// the inner logger's.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);
    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
        => _inner.Log(logLevel, eventId, state, exception, formatter);
}
