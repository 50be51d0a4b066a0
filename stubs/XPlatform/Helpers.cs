// Stands in for the cloud SDK's helpers (Base64, JSON, package signature checks that nothing passes,
// service errors): own code written from the app's callers.
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace ReSound.XPlatform.Helpers
{
    public static class ConversionHelpers
    {
        public static string GetBase64StringFromBytes(this byte[] bytes) => bytes == null ? null : Convert.ToBase64String(bytes);

        public static byte[] GetBytesFromBase64EncodedString(this string text) => text == null ? null : Convert.FromBase64String(text);
    }

    public static class Serializer
    {
        public static T Deserialize<T>(string data) => JsonConvert.DeserializeObject<T>(data);
    }

    /// <summary>
    /// Checks of the authentication packages and certificates that the service signs. No service
    /// signs anything here (its licence server refuses every client), so no package passes.
    /// </summary>
    public static class EncryptDecrptHelpers
    {
        public static bool VerifyRftInitialCommonPackageFromHsm(byte[] package) => false;

        public static bool VerifyRftFinalCommonPackageFromHsm(byte[] package) => false;

        public static bool VerifyRFUCommonPackageCertificate(byte[] certificate) => false;
    }

    /// <summary>An error answer of the service: the HTTP status and error codes with their texts.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(HttpStatusCode statusCode, string code, string message) : base(message)
        {
            StatusCode = statusCode;
            Errors = new Dictionary<string, string> { { code, message } };
        }

        public HttpStatusCode StatusCode { get; }

        public Dictionary<string, string> Errors { get; }
    }
}
