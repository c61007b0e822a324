/*
 * Exception whose message is meant for the user, optionally wrapping the underlying cause.
 */
namespace Launcher.Core;

/// <summary>
/// A user-presentable update failure.
/// </summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }

    public UpdateException(string message, Exception innerException) : base(message, innerException) { }
}
