namespace Brimeto.Remoting
{
    /// <summary>
    /// Denotes the remoting serializaion format of instances and messages.
    /// </summary>
    public enum FormatSpecifier
    {
        /// <summary>
        /// Indicates an expected exception.
        /// </summary>
        Exception = -1,

        /// <summary>
        /// Indicates an expected reference.
        /// </summary>
        None,

        /// <summary>
        /// Indicates a complex object.
        /// </summary>
        Object,

        /// <summary>
        /// Indicates a struct or a standard type that is marked as unmanaged.
        /// </summary>
        Unmanaged,

        /// <summary>
        /// Indicates an array of unmanaged data specified by a <see cref="FormatSpecifier.Unmanaged"/> specifier.
        /// </summary>
        UnmanagedArray,

        /// <summary>
        /// Indicates a <see cref="string"/> data.
        /// </summary>
        String,

        /// <summary>
        /// Indicates an array of <see cref="string"/> data.
        /// </summary>
        StringArray,

        /// <summary>
        /// Deprecated. No longer used.
        /// </summary>
        SimpleStruct
    }
}
