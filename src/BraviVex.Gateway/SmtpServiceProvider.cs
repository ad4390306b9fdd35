namespace BraviVex.Gateway;

/// <summary>
/// Simple service provider for SMTP server dependency injection.
/// </summary>
internal sealed class SmtpServiceProvider : IServiceProvider
{
    private readonly Dictionary<Type, object> _services = new();

    public void Add<T>(T instance) where T : class
    {
        // Adding a second instance for the same type replaces the first.
        _services[typeof(T)] = instance;
    }

    public object? GetService(Type serviceType)
    {
        // An unregistered type gives null, which the SMTP library treats as the service not being
        // present.
        return _services.TryGetValue(serviceType, out var service) ? service : null;
    }
}
