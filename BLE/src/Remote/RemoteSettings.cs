namespace BLE.Remote
{
	public static class RemoteSettings
	{
		/// <summary>
		/// These settings are used by the Proxy on the Host Platform to
		/// wait for responses from the remote platforms to make sure
		/// the operations are mostly called. If the remote process hangs,
		/// then these threads calling in the proxy will return with exceptions.
		/// </summary>
		public static int READ_TIMEOUT = 150000;
		public static int WRITE_TIMEOUT = 150000;
		public static int DISCOVER_TIMEOUT = 150000;
		public static int DISCONNECT_TIMEOUT = 150000;
		public static int CREATE_BOND_TIMEOUT = 150000;
	}

}
