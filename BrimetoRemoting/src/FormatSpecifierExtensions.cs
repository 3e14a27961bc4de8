/*
 * Maps each FormatSpecifier value to a fixed display name for messages. Any value outside the
 * listed cases, such as a cast integer, yields "Unknown (Value = …)" with the raw value.
 */
using System;

namespace Brimeto.Remoting
{
	public static class FormatSpecifierExtensions
	{
		public static string GetName(this FormatSpecifier type)
		{
			return type switch
			{
				FormatSpecifier.Exception => "Exception",
				FormatSpecifier.None => "None",
				FormatSpecifier.Object => "Object",
				FormatSpecifier.Unmanaged => "Unmanaged",
				FormatSpecifier.UnmanagedArray => "UnmanagedArray",
				FormatSpecifier.String => "String",
				FormatSpecifier.StringArray => "StringArray",
				FormatSpecifier.SimpleStruct => "SimpleStruct",
				_ => $"Unknown (Value = {type})",
			};
		}
	}
}
