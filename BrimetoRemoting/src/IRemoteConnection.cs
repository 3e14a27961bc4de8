using System;

namespace Brimeto.Remoting
{
    /// <summary>
    /// Interface for a remote connection between a <see cref="IRemotingChannel"/>
    /// and a <see cref="IClientChannel"/>.
    /// </summary>
    public interface IRemoteConnection : IDisposable
    {
        /// <summary>
        /// Reads a value expected to be of type <typeparamref name="T"/> from the remote end
        /// and verifies that the value matches the <paramref name="expectedValue"/> specified.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="expectedValue">The expected value.</param>
        void DeserializeSpecialExpected<T>(T expectedValue) where T : unmanaged;

        /// <summary>
        /// Flushes all pending bytes in the underlying stream to the remote end.
        /// </summary>
        void Flush();

        /// <summary>
        /// Reads an unmanaged value of type <typeparamref name="T"/> from the remote end.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="value">The returned value.</param>
        void DeserializeControlData<T>(out T value) where T : unmanaged;

        /// <summary>
        /// Writes an unmanaged <paramref name="value"/> of type <typeparamref name="T"/> to the remote end.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="value">The value to be written.</param>
        void SerializeControlData<T>(in T value) where T : unmanaged;

        /// <summary>
        /// Reads a string value from the remote end.
        /// </summary>
        /// <param name="value">The returned value.</param>
        void DeserializeControlData(out string value);

        /// <summary>
        /// Writes a string <paramref name="value"/> to the remote end.
        /// </summary>
        /// <param name="value">The value to be written.</param>
        void SerializeControlData(string value);

        /// <summary>
        /// Reads an expected value of type <see cref="FormatSpecifier"/> from the remote end and
        /// verifies that the value matches the <paramref name="expectedFormat"/> specified.
        /// </summary>
        /// <param name="expectedFormat">The expected format.</param>
        void DeserializeControlDataExpected(FormatSpecifier expectedFormat);

        /// <summary>
        /// Reads a format specifier from the remote end and based on the specifier, reads
        /// an unmanaged/string value or an array thereof.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="value">The returned value.</param>
        void DeserializeAny<T>(out T value) where T : unmanaged;

        /// <summary>
        /// Reads a format specifier from the remote end and based on the specifier, reads
        /// an array of unmanaged/string values.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="array">The returned array.</param>
        void DeserializeAny<T>(out T[] array) where T : unmanaged;

        /// <summary>
        /// Reads a format specifier from the remote end and based on the specifier, reads
        /// an instance of <paramref name="T"/>, which could be unmanaged data or a complex
        /// object in the form of a <see cref="IRemotingHandler"/> in cases where the
        /// remote end is the server. When the <paramref name="overloadSelector"/> is <c>null</c>,
        /// the remote end is assumed to be a client.
        /// </summary>
        /// <typeparam name="T">Type of value.</typeparam>
        /// <param name="value">The returned value.</param>
        /// <param name="overloadSelector">The channel.</param>
        void DeserializeAny<T>(out T value, object overloadSelector = null);

        /// <summary>
        /// Reads the specified <paramref name="exception"/> from the remote end. If the
        /// format specifier is not <see cref="FormatSpecifier.Exception"/>, the returned
        /// <paramref name="exception"/> will be <c>null</c>.
        /// </summary>
        /// <param name="exception">The returned exception.</param>
        void DeserializeException(out Exception exception);

        /// <summary>
        /// Writes the specified <paramref name="exception"/> along with the format specifier
        /// of <see cref="FormatSpecifier.Exception"/> to the remote end.
        /// </summary>
        /// <param name="exception">The exception.</param>
        void SerializeException(Exception exception);

        /// <summary>
        /// Reads a format specifier from the remote end, and depending on the specifier,
        /// reads the remote <paramref name="value"/> of type <typeparamref name="T"/> if
        /// the remote object is not a proxy but an actual object, or creates an appropriate
        /// proxy of type <typeparamref name="T"/> to pair with the remote object.
        /// </summary>
        /// <typeparam name="T">Type of remote object.</typeparam>
        /// <param name="value">The returned value.</param>
        void DeserializeObject<T>(out T value);

        /// <summary>
        /// Writes a format specifier followed by the specified <paramref name="value"/>
        /// of type <typeparamref name="T"/> that is an actual remote object or a
        /// <see cref="IRemotingHandler"/> if the value is a remoting object to
        /// the remote end.
        /// </summary>
        /// <typeparam name="T">Type of remote object.</typeparam>
        /// <param name="value">The remote object.</param>
        void SerializeObject<T>(in T value);

        /// <summary>
        /// Reads a format specifier from the remote end, and depending on the specifier,
        /// reads the returned <paramref name="value"/> as a <see cref="string"/>.
        /// </summary>
        /// <param name="value">The returned value.</param>
        void DeserializeString(out string value);

        /// <summary>
        /// Writes a format specifier followed by the specified <paramref name="value"/>
        /// as a <see cref="string"/> to the remote end.
        /// </summary>
        /// <param name="value">The value of string to be written.</param>
        void SerializeString(string value);

        /// <summary>
        /// Reads a format specifier from the remote end, and depending on the specifier,
        /// reads the returned <paramref name="array"/> as a <see cref="string"/> array.
        /// </summary>
        /// <param name="array">The returned array.</param>
        void DeserializeStringArray(out string[] array);

        /// <summary>
        /// Writes a format specifier followed by the specified <paramref name="array"/>
        /// as a <see cref="string"/> array to the remote end.
        /// </summary>
        /// <param name="array">The array of strings to be written.</param>
        void SerializeStringArray(string[] array);

        /// <summary>
        /// Reads a format specifier from the remote end, and depending on the specifier,
        /// reads the returned <paramref name="value"/> as an unmanaged type.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="value">The returned value.</param>
        void DeserializeUnmanaged<T>(out T value) where T : unmanaged;

        /// <summary>
        /// Writes a format specifier followed by the specified <paramref name="value"/>
        /// as an unmanaged type to the remote end.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="value">The value to be written.</param>
        void SerializeUnmanaged<T>(in T value) where T : unmanaged;

        /// <summary>
        /// Reads a format specifier from the remote end, and depending on the specifier,
        /// reads the returned <paramref name="array"/> as an array of unmanaged data.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="array">The returned array.</param>
        void DeserializeUnmanaged<T>(out T[] array) where T : unmanaged;

        /// <summary>
        /// Writes a format specifier followed by the specified <paramref name="array"/>
        /// of unmanaged data to the remote end.
        /// </summary>
        /// <typeparam name="T">An unmanaged type.</typeparam>
        /// <param name="array">The array of unmanaged data.</param>
        void SerializeUnmanaged<T>(T[] array) where T : unmanaged;
    }

    /// <summary>
    /// Interface for a remoting channel that creates instances of remoting services
    /// that are invokable from remote clients. The instances will not count toward
    /// the channels reference count, thus do not let the channel stay alive.
    /// </summary>
    public interface IRemotingChannel
    {
        /// <summary>
        /// Creates an unreferenced instance of <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">Type of the returned remoting object.</typeparam>
        T CreateInstance<T>() where T : class;

        /// <summary>
        /// Creates an unreferenced instance of the specified <paramref name="interfaceType"/>.
        /// </summary>
        /// <param name="interfaceType">The interface of a remoting object.</param>
        object CreateInstance(Type interfaceType);

        /// <summary>
        /// Creates an unreferenced instance of <typeparamref name="T"/> named <paramref name="name"/>.
        /// </summary>
        /// <typeparam name="T">Type of instance.</typeparam>
        /// <param name="name">Name of instance.</param>
        T CreateInstanceByName<T>(string name) where T : class;

        /// <summary>
        /// Creates an unreferenced instance of the specified <paramref name="interfaceType"/>
        /// named <paramref name="name"/>.
        /// </summary>
        /// <param name="interfaceType">The interface of a remoting object.</param>
        /// <param name="name">Name of instance.</param>
        object CreateInstanceByName(Type interfaceType, string name);
    }
}
