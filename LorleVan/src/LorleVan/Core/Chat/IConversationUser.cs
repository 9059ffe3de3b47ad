using System;

namespace LorleVan.Core.Chat;

/// <summary>
/// Who the current session is signed in as.
/// </summary>
public interface IConversationUser
{
    bool IsLoggedIn { get; }
    /// <summary>
    /// Null while signed out.
    /// </summary>
    string? FullName { get; }

    /// <remarks>
    /// Raised whenever <see cref="IsLoggedIn"/>/<see cref="FullName"/> flip across a
    /// sign-in/sign-out transition.
    /// </remarks>
    event EventHandler? SignInChanged;
}
