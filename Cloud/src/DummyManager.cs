/*
 * Manager whose system-ready and shutdown callbacks do nothing.
 */
using Common;
using Model;

namespace Cloud
{
    public class DummyManager : IManager
    {
		public void OnManagerSystemReady()
		{
		}

		public void OnManagerSystemShutdown()
		{
		}
	}
}
