using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;

namespace BraviVex.Gateway;

/// <summary>
/// SMTP user authenticator that validates credentials against the configured email password.
/// </summary>
public sealed class SmtpUserAuthenticator : IUserAuthenticator, IUserAuthenticatorFactory, ISessionContextInstanceFactory<IUserAuthenticator>
{
    private readonly Func<string> _passwordProvider;

    public SmtpUserAuthenticator(Func<string> passwordProvider)
    {
        _passwordProvider = passwordProvider ?? throw new ArgumentNullException(nameof(passwordProvider));
    }

    /// <summary>
    /// Authenticates a user with the provided credentials.
    /// Validates the password against the configured email password.
    /// Username is accepted as-is for forward compatibility.
    /// </summary>
    public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
    {
        var expectedPassword = _passwordProvider();
        // The username is never checked; any name with the one configured password signs in.
        var isValid = password == expectedPassword;

        // The outcome and the user name are logged, but the password is not.
        Console.WriteLine($"[SMTP-AUTH] Authentication attempt for user '{user}': {(isValid ? "SUCCESS" : "FAILED")}");

        return Task.FromResult(isValid);
    }

    /// <summary>
    /// Creates an instance of this authenticator (IUserAuthenticatorFactory).
    /// </summary>
    public IUserAuthenticator CreateInstance(ISessionContext context)
    {
        // A new instance is made for each session, all sharing the same password provider.
        return new SmtpUserAuthenticator(_passwordProvider);
    }
}
