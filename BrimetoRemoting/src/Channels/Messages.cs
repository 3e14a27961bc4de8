/*
 * Defines the wire layout of each remoting command and its reply as matched pairs of serialize and
 * deserialize methods over an IRemoteConnection. Each message starts with a version byte written
 * by Version.Serialize, and the reader checks it with DeserializeAndValidate before reading
 * anything else, so both sides must currently be at Legacy. The connection carries no field names,
 * so fields after the version must be read in exactly the order they were written. Replies end
 * with an exception slot, and their Deserialize methods turn a non-null exception into a thrown
 * TargetInvocationException, so callers get results only from calls that succeeded on the server.
 */
using System;
using System.Reflection;

namespace Brimeto.Remoting.Channels
{
    /*
     * Commands from client:
     *      CreateInstance
     *      InvokeMember
     *      DecrementRefCount
     *      IncrementRefCount
     *      ReserveChannel
     *      ReleaseChannel
     *
     * Commands from server:
     *      CreateInstance response
     *      InvokeMember response
     *      ReserveChannel response
     */

    /// <summary>
    /// Contains serialization methods and members to manage remoting messages.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Methods and memebers to serialize/deserialize request messages to/from the server to create instances of remoting services.
        /// </summary>
        public static class CreateInstanceRequest
        {
            /// <summary>
            /// Layout: version byte, then the service name as a string.
            /// </summary>
            public static void Serialize(IRemoteConnection c, string serviceName)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(serviceName);
            }

            public static void Deserialize(IRemoteConnection c, out string serviceName)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out serviceName);
            }
        }

        /// <summary>
        /// Methods and memebers to serialize/deserialize response messages from the server to return an instance of a remoting service.
        /// </summary>
        public static class CreateInstanceResponse
        {
            /// <summary>
            /// Layout: version byte, object id, then the exception slot; a successful reply passes
            /// no exception.
            /// </summary>
            public static void Serialize(IRemoteConnection c, RemoteObjectId objectId, Exception exception = null)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(objectId);
                c.SerializeException(exception);
            }

            public static void Deserialize(IRemoteConnection c, out RemoteObjectId objectId)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                // Both fields are read before the exception is checked, so the connection is left
                // positioned after the whole reply.
                c.DeserializeControlData(out objectId);
                c.DeserializeException(out Exception exception);

                if (exception != null)
                {
                    // Wraps the remote exception, which becomes InnerException, so it surfaces
                    // like a failed reflection call.
                    throw new TargetInvocationException(exception);
                }
            }
        }

        /// <summary>
        /// Methods and memebers to serialize/deserialize request messages to/from the clients to let their callback handler objects
        /// be deallocated by garbage collection on the server, if unreferenced from the client side.
        /// </summary>
        public static class DecrementRefCountCommand
        {
            /// <summary>
            /// Layout: version byte and the object id whose count should drop; the command list
            /// above names no server response for it.
            /// </summary>
            public static void Serialize(IRemoteConnection c, RemoteObjectId objectId)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(objectId);
            }

            public static void Deserialize(IRemoteConnection c, out RemoteObjectId objectId)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out objectId);
            }
        }

        /// <summary>
        /// Methods and memebers to serialize/deserialize request messages to/from the clients to request lifetime extension for their
        /// callback handler objects on the server, potientially in addition to the callback-timeout provided lifetime extensions.
        /// </summary>
        public static class IncrementRefCountCommand
        {
            /// <summary>
            /// The bytes are identical to those of DecrementRefCountCommand, so the receiver must
            /// already know which command it is reading.
            /// </summary>
            public static void Serialize(IRemoteConnection c, RemoteObjectId objectId)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(objectId);
            }

            public static void Deserialize(IRemoteConnection c, out RemoteObjectId objectId)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out objectId);
            }
        }

        /// <summary>
        /// Methods and memebers to serialize/deserialize messages to remotely invoke remote methods.
        /// </summary>
        public static class InvokeMemberRequest
        {
            /// <summary>
            /// Layout: version byte, target object id, member token, then a string slot. The
            /// signature is sent only when memberToken is 0, and null is written otherwise: token 0
            /// carries the signature, token 5 carries null, and the reader always finds a string in
            /// this position.
            /// </summary>
            public static void SerializeHeader(IRemoteConnection c, RemoteObjectId targetObject, int memberToken, string signature)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(targetObject);
                c.SerializeControlData(memberToken);

                c.SerializeControlData(memberToken == 0 ? signature : null);
            }

            public static void DeserializeHeader(IRemoteConnection c, out RemoteObjectId targetObject, out int memberToken, out string signature)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out targetObject);
                c.DeserializeControlData(out memberToken);

                // Reads the slot unconditionally; it holds the signature only when memberToken is
                // 0.
                c.DeserializeControlData(out signature);
            }
        }

        /// <summary>
        /// Methods and memebers to serialize/deserialize messages to remotely return remote method invocation results.
        /// </summary>
        public static class InvokeMemberResponse
        {
            /// <summary>
            /// Header only: version byte, member token, then the exception slot.
            /// </summary>
            public static void SerializeHeader(IRemoteConnection c, int memberToken, Exception exception = null)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(memberToken);
                c.SerializeException(exception);
            }

            public static void DeserializeHeader(IRemoteConnection c, out int memberToken)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out memberToken);
                c.DeserializeException(out Exception exception);

                if (exception != null)
                {
                    throw new TargetInvocationException(exception);
                }
            }
        }

        /// <summary>
        /// Methods and members to serialize/deserialize request messages to/from the server to increment reference count
        /// for a specific server-channel that the client should do to let the channel to stay active for a certain amount
        /// of time for reconnection.
        /// </summary>
        public static class ReserveChannelRequest
        {
            /// <summary>
            /// Carries nothing but the version byte.
            /// </summary>
            public static void Serialize(IRemoteConnection c)
            {
                Version.Serialize(c, Version.Legacy);
            }

            public static void Deserialize(IRemoteConnection c)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);
            }
        }

        /// <summary>
        /// Methods and members to serialize/deserialize response messages from the server to handle reserving a server-channel request.
        /// </summary>
        public static class ReserveChannelResponse
        {
            /// <summary>
            /// Layout: version byte, channel name, then the exception slot.
            /// </summary>
            public static void Serialize(IRemoteConnection c, string channelName, Exception exception = null)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(channelName);
                c.SerializeException(exception);
            }

            public static void Deserialize(IRemoteConnection c, out string channelName)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out channelName);
                c.DeserializeException(out Exception exception);

                if (exception != null)
                {
                    throw new TargetInvocationException(exception);
                }
            }
        }

        /// <summary>
        /// Methods and memebers to serialize/deserialize request messages to/from the server to decrement reference count
        /// for a specific server-channel that the client has used.
        /// </summary>
        public static class ReleaseChannelCommand
        {
            /// <summary>
            /// Layout: version byte and the name of the channel being released.
            /// </summary>
            public static void Serialize(IRemoteConnection c, string channelName)
            {
                Version.Serialize(c, Version.Legacy);

                c.SerializeControlData(channelName);
            }

            public static void Deserialize(IRemoteConnection c, out string channelName)
            {
                Version.DeserializeAndValidate(c, Version.Legacy);

                c.DeserializeControlData(out channelName);
            }
        }

        /// <summary>
        /// Version prefix shared by every message above; Legacy, value 0, is the only version
        /// written or accepted.
        /// </summary>
        private static class Version
        {
            public const byte Legacy = 0;

            public static void Serialize(IRemoteConnection c, byte version)
            {
                c.SerializeControlData(version);
            }

            public static void DeserializeAndValidate(IRemoteConnection c, byte expectedVersion)
            {
                c.DeserializeControlData(out byte actualVersion);

                // A mismatch stops deserialization before any payload is read: reading 1 while
                // expecting 0 throws RemotingException with "Unsupported version 1; expected 0".
                if (actualVersion != expectedVersion)
                {
                    throw new RemotingException($"Unsupported version {actualVersion}; expected {expectedVersion}");
                }
            }
        }
    }
}
