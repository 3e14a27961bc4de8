/*
 * Supplies fixed host and proxy factory types for one service type T. Both lookups answer only for
 * exactly T, ignore interfaceTypes and create a new factory instance on each successful call.
 */
using System;
using Brimeto.Remoting.Proxies;

namespace Brimeto.Remoting.CodeGeneration
{
    /// <summary>
    /// Remoting service that allows public access to generated proxy and host classes.
    /// </summary>
    /// <typeparam name="T">Original type.</typeparam>
    /// <typeparam name="THostFactory">Type of generated host factory.</typeparam>
    /// <typeparam name="TProxyFactory">Type of generated proxy factory.</typeparam>
    public class GeneratedRemotingServiceMarshaler<T, THostFactory, TProxyFactory> : IRemotingServiceMarshaler
        where THostFactory : IRemotingHostFactory, new()
        where TProxyFactory : IRemotingProxyFactory, new()
    {
        bool IRemotingServiceMarshaler.TryGetRemotingHostFactory(Type type, Type[] interfaceTypes, out IRemotingHostFactory factory)
        {
            // Exact type comparison: a type derived from T or implementing it does not match, and
            // factory is then set to null.
            if (type == typeof(T))
            {
                factory = new THostFactory();

                return true;
            }

            factory = null;

            return false;
        }

        bool IRemotingServiceMarshaler.TryGetRemotingProxyFactory(Type type, Type[] interfaceTypes, out IRemotingProxyFactory factory)
        {
            if (type == typeof(T))
            {
                factory = new TProxyFactory();

                return true;
            }

            factory = null;

            return false;
        }
    }
}
