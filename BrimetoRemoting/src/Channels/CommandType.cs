/*
 * Lists the commands a client channel can issue; IClientChannel.NewCommand takes one of them to
 * open a connection for that command. Values run from 0 in declaration order.
 */
namespace Brimeto.Remoting.Channels
{
    /// <summary>
    /// Denotes the command to be issued to the server from a client channel.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Value 0, and so the default of an unset CommandType. CreateInstance is 1 and
        /// ReleaseChannel is 7, and these values change if members are reordered.
        /// </summary>
        None,

        /// <summary>
        /// Creates an instance of a remote object to be used in the client.
        /// </summary>
        CreateInstance,

        /// <summary>
        /// Creates or loads a named instance of a remote object to be used in the client.
        /// </summary>
        CreateInstanceByName,

        /// <summary>
        /// Invokes a remote method.
        /// </summary>
        InvokeMember,

        /// <summary>
        /// Decrements a server object reference count remotely.
        /// </summary>
        DecrementRefCount,

        /// <summary>
        /// Increments a server object reference count remotely.
        /// </summary>
        IncrementRefCount,

        /// <summary>
        /// Increments a channel reference count remotely so that the channel server will not terminate until the
        /// client releases the held reference count after some reconnect retries are exhausted.
        /// </summary>
        ReserveChannel,

        /// <summary>
        /// Decrements a channel reference count remotely that was increment toward reserving the channel.
        /// </summary>
        ReleaseChannel
    }
}
