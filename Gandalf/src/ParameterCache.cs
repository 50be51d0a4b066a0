/*
 * Holds objects under newly generated GUID keys, so code can pass a string id and later fetch the
 * object.
 */
using System;
using System.Collections.Generic;
using Gandalf;

namespace Gandalf
{
	public class ParameterCache : Common.IManager
	{
		private Dictionary<string, Object> parameters = new Dictionary<string, object>();

		public string storeParameter(Object parameter)
		{
			String guid = Guid.NewGuid().ToString();
			parameters[guid] = parameter;
			return guid;
		}

		public Object fetchParameter(string paramterId)
		{
			// An unknown id throws KeyNotFoundException; entries are never removed, so an id can
			// be fetched repeatedly.
			return parameters[paramterId];
		}

		public void OnManagerSystemShutdown()
		{
			parameters = null;
		}

		public void OnManagerSystemReady()
		{
		}
	}
}
