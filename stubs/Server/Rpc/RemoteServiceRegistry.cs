// Stand-in for the backend's app-service layer: the registry of contract interfaces and the in-memory
// implementations that serve them. A service is added with one line,
// services.AddRemoteService<IContract, Implementation>(), in Services/StandInServices.cs.
using System.Reflection;

namespace BelreLia.StandIn.Server.Rpc;

/// <summary>Marks an implementation whose methods may be called without a signed-in user.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AnonymousCallsAttribute : Attribute
{
}

public sealed record RemoteServiceRegistration(Type ServiceType, Type ImplementationType);

public static class RemoteServiceCollectionExtensions
{
    /// <summary>Serves <typeparamref name="TService"/> with one shared <typeparamref name="TImplementation"/>.</summary>
    public static IServiceCollection AddRemoteService<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        if (!typeof(TService).IsInterface)
        {
            throw new ArgumentException($"{typeof(TService)} is not a contract interface.");
        }

        services.AddSingleton<TImplementation>();
        services.AddSingleton(new RemoteServiceRegistration(typeof(TService), typeof(TImplementation)));
        return services;
    }
}

public sealed class RemoteService(Type serviceType, Func<object> instance, bool allowsAnonymous)
{
    // Methods of the interface and of the interfaces it extends (e.g. ICrudAppService<...>).
    private readonly MethodInfo[] _methods = serviceType.GetMethods()
        .Concat(serviceType.GetInterfaces().SelectMany(i => i.GetMethods()))
        .ToArray();

    private readonly Lazy<object> _instance = new(instance);

    public Type ServiceType { get; } = serviceType;

    public object Instance => _instance.Value;

    public bool AllowsAnonymous { get; } = allowsAnonymous;

    /// <summary>
    /// The method of that name whose parameters take every argument sent, the others being
    /// optional (or a CancellationToken); among several, the one whose parameters are all sent.
    /// </summary>
    public MethodInfo? FindMethod(string name, IReadOnlyCollection<string> argumentNames)
    {
        return _methods
            .Where(m => m.Name == name)
            .Select(m => (Method: m, Parameters: m.GetParameters().Where(p => p.ParameterType != typeof(CancellationToken)).ToArray()))
            .Where(c => argumentNames.All(a => c.Parameters.Any(p => string.Equals(p.Name, a, StringComparison.OrdinalIgnoreCase)))
                        && c.Parameters.All(p => p.IsOptional || argumentNames.Contains(p.Name!, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(c => c.Parameters.Length - argumentNames.Count)
            .Select(c => c.Method)
            .FirstOrDefault();
    }
}

public sealed class RemoteServiceRegistry
{
    private readonly Dictionary<string, RemoteService> _services = new(StringComparer.Ordinal);

    public RemoteServiceRegistry(IEnumerable<RemoteServiceRegistration> registrations, IServiceProvider services)
    {
        foreach (var registration in registrations)
        {
            _services[registration.ServiceType.FullName!] = new RemoteService(
                registration.ServiceType,
                () => services.GetRequiredService(registration.ImplementationType),
                registration.ImplementationType.IsDefined(typeof(AnonymousCallsAttribute)));
        }
    }

    public IEnumerable<Type> ServiceTypes => _services.Values.Select(s => s.ServiceType);

    public RemoteService? Find(string interfaceFullName) => _services.GetValueOrDefault(interfaceFullName);
}
