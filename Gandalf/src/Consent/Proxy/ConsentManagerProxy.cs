/*
 * Provides an IConsentManager whose consent lookups return a ConsentInfo deserialized from an
 * embedded JSON resource, with no network access. RequestConsentAsync returns GotConsentNo, and
 * the lifecycle and handler-registration calls do nothing. The remaining members throw
 * NotImplementedException. ConsentFactory holds one ConsentData, which reads
 * Resources.Consent.consentinfo and turns it into a ConsentInfo through a Newtonsoft.Json wrapper.
 */
using Model;
using Model.Consent;
using Common;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Gandalf.Consent.Proxy
{
    public class ConsentManagerProxy: IConsentManager, IManager
    {
        public ConsentManagerProxy()
        {
        }

        public IConsentContext ConsentContextInstance
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public void AbortConsentFlow()
        {
            throw new NotImplementedException();
        }

        public IConsentHandler GetConsentHandlerForstate(ConsentState state)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// GetLatestConsentAsync and GetUserConsentAsync both return already completed tasks with
        /// the same resource-based content.
        /// </summary>
        public Task<ConsentInfo> GetLatestConsentAsync()
        {
            return Task.FromResult(ConsentFactory.GetConsentInfo());
        }

        public Task<ConsentInfo> GetUserConsentAsync()
        {
            return Task.FromResult(ConsentFactory.GetConsentInfo());
        }

        public Task<ConsentInfo> GetUserConsentStatusAsync()
        {
            throw new NotImplementedException();
        }

        public Task GiveConsentAsync(ConsentResponse result)
        {
            throw new NotImplementedException();
        }

        public Task GiveConsentAsync(string consentId, ConsentResult result)
        {
            throw new NotImplementedException();
        }

        public void OnManagerSystemReady()
        {
            return;
        }

        public void OnManagerSystemShutdown()
        {
            return;
        }

        public Task<ConsentResult> PersistUserConsent(ConsentResponse context)
        {
            throw new NotImplementedException();
        }

        public Task<ConsentResult> PersistUserConsent(ConsentInfo consentInfo)
        {
            throw new NotImplementedException();
        }

        public void RegisterConsentHandlerForStates(IConsentHandler handler, IEnumerable<ConsentState> states)
        {
            return;
        }

        /// <summary>
        /// Reports a refusal without showing any flow, whatever the state.
        /// </summary>
        public Task<ConsentResult> RequestConsentAsync(ConsentState state)
        {
            return Task.FromResult(ConsentResult.GotConsentNo);
        }

        public void UpdateNotificationsCount(ConsentResult result)
        {
            throw new NotImplementedException();
        }
    }

    static class ConsentFactory
    {
        /// <summary>
        /// Created once in the static constructor and shared by every call.
        /// </summary>
        static readonly ConsentData _consentData;

        static ConsentFactory()
        {
            _consentData = new ConsentData();
        }

        /// <summary>
        /// Each call deserializes the resource again, so every caller gets a new ConsentInfo
        /// object.
        /// </summary>
        internal static ConsentInfo GetConsentInfo()
        {
            return _consentData.RetrieveAndInitializeConsentInfo();
        }
    }

    /// <summary>
    /// Base class used to to handle deserialization of data
    /// </summary>
    public abstract class DataFileTestBase
    {
        /// <summary>
        /// A single serializer instance shared by all derived classes.
        /// </summary>
        protected static readonly JsonSerializerForTests DefaultSerializer = new JsonSerializerForTests();

        protected abstract string DataSubfolder { get; set; }
    }

    /// <summary>
    /// This serializer should be used when serializing mock objects to JSON
    /// </summary>
    public class JsonSerializerForTests
    {
        /// <summary>
        /// Uses JsonConvert with its default settings in both directions.
        /// </summary>
        public string Serialize(object serializableObject)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(serializableObject);
        }

        public T Deserialize<T>(string serializedObject)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(serializedObject);
        }
    }

    class ConsentData: DataFileTestBase
    {
        private string dataSubFolder = "Consent";

        protected override string DataSubfolder
        {
            get
            {
                return dataSubFolder;
            }
            set
            {
                dataSubFolder = value;
            }
        }

        /// <summary>
        /// Deserialization throws a Newtonsoft.Json exception if the resource text is not valid
        /// JSON for ConsentInfo.
        /// </summary>
        internal ConsentInfo RetrieveAndInitializeConsentInfo()
        {
            return (DefaultSerializer.Deserialize<ConsentInfo>(CreateAndInitializeConsentInfoData()));
        }

        string CreateAndInitializeConsentInfoData()
        {
            return Resources.Consent.consentinfo;
        }
    }
}
