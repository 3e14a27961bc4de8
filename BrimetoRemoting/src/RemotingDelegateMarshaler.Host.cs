namespace Brimeto.Remoting
{
	public partial class RemotingDelegateMarshaler
	{
		private sealed partial class Host
		{
			/// <summary>
			/// Writes the count of by-ref arguments, then each one's index and value, as
			/// Proxy.DeserializeByRefArgs reads them.
			/// </summary>
			private static void SerializeByRefArgs(IRemoteConnection c, object[] args, int[] byRefParameterIndexes)
			{
				c.SerializeControlData(byRefParameterIndexes.Length);

				foreach (int index in byRefParameterIndexes)
				{
					c.SerializeControlData(index);
					c.SerializeObject(args[index]);
				}
			}
		}
	}
}
