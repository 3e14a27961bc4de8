using System;

namespace GALNEREL
{
    /// <summary>
    /// Converts a GUID to the 22-character IFC GlobalId form: its 128 bits written in the IFC base-64 alphabet,
    /// most significant first (the first character holds the top 2 bits).
    /// </summary>
    public static class IFCGuidConverter
    {
        private const string Base64Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static IfcGloballyUniqueId ConvertToIfcGuid(Guid guid)
        {
            var hex = guid.ToString("N");
            ulong high = Convert.ToUInt64(hex.Substring(0, 16), 16), low = Convert.ToUInt64(hex.Substring(16), 16);
            var chars = new char[22];
            for (int i = 21; i >= 0; i--)
            {
                chars[i] = Base64Chars[(int)(low & 63)];
                low = (low >> 6) | (high << 58);
                high >>= 6;
            }
            return new IfcGloballyUniqueId(new string(chars));
        }
    }
}
