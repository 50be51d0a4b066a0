/*
 * Factory that creates a CloudManager from the settings given to its constructor, returning the
 * instance in an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Model;
using Persistence;

namespace Cloud
{
    public class CloudManagerFactory : IManagerFactory
    {
        private ICloudManagerSettings settings;

        public CloudManagerFactory(ICloudManagerSettings settings)
        {
	        this.settings = settings;
        }

        public Task<IManager> CreateInstance()
        {
            return Task.FromResult<IManager>(new CloudManager(settings));
        }

		/// <summary>
		/// Reports no dependencies as null rather than an empty list, and asks for initialization
		/// on boot.
		/// </summary>
		public List<Type> Dependencies { get { return null; } }
		public ManagerInitializationMode InitializationMode { get { return ManagerInitializationMode.OnBoot; } }
	}
}
