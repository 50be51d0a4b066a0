/*
 * Exception type for cloud failures, exposing the three standard Exception constructor shapes.
 */
using System;

namespace Cloud
{
	public class CloudException: Exception
	{
		public CloudException():base()
		{
		}

		public CloudException(string message):base(message)
		{
		}

		public CloudException(string message,Exception inner):base(message, inner)
		{
		}
	}
}
