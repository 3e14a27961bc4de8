namespace Brimeto.Remoting.Channels
{
    /// <summary>
    /// Interface for a client channel that is responsible for the described commands
    /// on their corresponding <see cref="IRemotingChannel" /> counterpart on the
    /// server.
    /// </summary>
    public interface IClientChannel
    {
        /// <summary>
        /// The unique name to be used in both local process and remote server processes.
        /// </summary>
        string LocalChannelName { get; }

        /// <summary>
        /// The remote name to be used only in metadata responses fom the remote server.
        /// Calling applications should not use this property.
        /// </summary>
        string RemoteChannelName { get; }

        /// <summary>
        /// Creates an instance of a remote object given the interface name.
        /// </summary>
        /// <param name="interfaceName">The interface the remote object should be casted to.</param>
        /// <returns>A remote object identifier.</returns>
        RemoteObjectId CreateInstance(string interfaceName);

        /// <summary>
        /// Creates or loads a named instance of a remote object.
        /// </summary>
        /// <param name="name">The specific factory to create the object.</param>
        /// <returns>A remote object identifier.</returns>
        RemoteObjectId CreateInstanceByName(string name);

        /// <summary>
        /// Increments the reference count of a remote object.
        /// </summary>
        /// <param name="objectId">The object id whose reference count should be incremented.</param>
        void IncrementRefCount(RemoteObjectId objectId);

        /// <summary>
        /// Decrements the reference count of a remote object.
        /// </summary>
        /// <param name="objectId">The object id whose reference count should be decremented.</param>
        void DecrementRefCount(RemoteObjectId objectId);

        /// <summary>
        /// Creates a new connection to server. The command sent will be either synchronous
        /// or asynchronous, depending on the command type. After sending the command, the
        /// connection is read to interpret the results.
        /// </summary>
        /// <param name="commandType">The type of the command to create.</param>
        IRemoteConnection NewCommand(CommandType commandType);
    }
}
