// Stand-in for Nethermind.Libp2p (not served here): the DI registration LibP2pNetworkAdapter uses.
using Microsoft.Extensions.DependencyInjection;
using Nethermind.Libp2p.Core;
using Nethermind.Libp2p.Protocols;
using Nethermind.Libp2p.Protocols.Pubsub;

namespace Nethermind.Libp2p
{
    /// <summary>
    /// The setup callback's choices change nothing: the same three singletons are always
    /// registered.
    /// </summary>
    public interface ILibp2pPeerFactoryBuilder
    {
        ILibp2pPeerFactoryBuilder WithPubsub();
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddLibp2p(this IServiceCollection services,
            Func<ILibp2pPeerFactoryBuilder, ILibp2pPeerFactoryBuilder>? factorySetup = null)
        {
            factorySetup?.Invoke(new Builder());
            services.AddSingleton<IPeerFactory, PeerFactory>();
            services.AddSingleton<PubsubRouter>();
            services.AddSingleton<MDnsDiscoveryProtocol>();
            return services;
        }

        private sealed class Builder : ILibp2pPeerFactoryBuilder
        {
            public ILibp2pPeerFactoryBuilder WithPubsub() => this;
        }
    }
}
