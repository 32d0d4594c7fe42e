using System;
using System.Threading;
using System.Threading.Tasks;

namespace Drametia.Services;

/// <summary>Manages the login state and the admin session token.</summary>
public interface IAuthService
{
    /// <summary>Raised when a session is invalidated (401 with a token).</summary>
    event EventHandler SessionExpired;

    /// <summary>True when a session token is present.</summary>
    bool HasValidToken { get; }

    /// <summary>Current session token.</summary>
    string Token { get; }

    /// <summary>Logged-in username.</summary>
    string Username { get; }

    /// <summary>True when the logged-in user has the admin role.</summary>
    bool IsAdmin { get; }

    /// <summary>Returns true when the user has the given section permission.</summary>
    bool HasPermission(string section);

    /// <summary>True when the user may view the device directory.</summary>
    bool CanSeeDevices { get; }

    /// <summary>True when the user may use file tools.</summary>
    bool CanSeeTools { get; }

    /// <summary>True when the user must change their password before continuing.</summary>
    bool MustChangePassword { get; }

    /// <summary>Performs a login against the server.</summary>
    Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct = default);

    /// <summary>Changes the password of the logged-in user.</summary>
    Task<LoginResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);

    /// <summary>Clears the session without contacting the server.</summary>
    void SignOut();

    /// <summary>External signal that the admin session is no longer valid.</summary>
    void ReportUnauthorized();
}

/// <summary>Why a login failed.</summary>
public enum LoginFailureReason
{
    /// <summary>
    /// InvalidCredentials is value 0, so an unassigned reason reads as a credentials failure rather
    /// than a server problem. Values follow declaration order, and inserting a member renumbers
    /// every one after it.
    /// </summary>
    InvalidCredentials,
    Disabled,
    RateLimited,
    ServerError,
    ServerUnavailable,
    InvalidConfig,
    InvalidResponse
}

/// <summary>Overall health of the Drametia server.</summary>
public enum ServerHealthStatus
{
    /// <summary>
    /// Checking is value 0, so a status that was never assigned shows as checking rather than
    /// online or offline.
    /// </summary>
    Checking,
    Online,
    Offline
}
