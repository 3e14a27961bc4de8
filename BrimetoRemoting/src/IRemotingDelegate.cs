namespace Brimeto.Remoting
{
    /// <summary>
    /// Represents a remoting delegate that is called from a client to invoke a method on the server.
    /// </summary>
    [RemotingServiceAttribute(typeof(RemotingDelegateMarshaler))]
    public interface IRemotingDelegate
    {
        /// <summary>
        /// Dynamically invokes the wrapped method with specified arguments.
        /// </summary>
        /// <param name="args">The arguments for the wrapped method.</param>
        object DynamicInvoke(object[] args);
    }
}
