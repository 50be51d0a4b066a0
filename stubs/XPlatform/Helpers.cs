// Stands in for the cloud SDK's helpers (Base64, JSON, package signature checks, service errors):
// own code written from the app's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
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
    /// Authentication packages and certificates are signed by the service's key (this process's
    /// stand-in for its security module): one kind byte, the content, then a P-256 signature over
    /// kind and content. A check passes only for an unaltered package of the expected kind.
    /// </summary>
    public static class EncryptDecrptHelpers
    {
        internal const byte RftInitial = 1, RftFinal = 2, RfuCertificate = 3;
        private const int SignatureLength = 64;
        private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        internal static byte[] Sign(byte kind, byte[] content)
        {
            var body = new[] { kind }.Concat(content ?? new byte[0]).ToArray();
            return body.Concat(Key.SignData(body, HashAlgorithmName.SHA256)).ToArray();
        }

        private static bool Verify(byte kind, byte[] package)
        {
            if (package == null || package.Length <= SignatureLength || package[0] != kind)
                return false;
            var body = package.Take(package.Length - SignatureLength).ToArray();
            return Key.VerifyData(body, package.Skip(body.Length).ToArray(), HashAlgorithmName.SHA256);
        }

        public static bool VerifyRftInitialCommonPackageFromHsm(byte[] package) => Verify(RftInitial, package);

        public static bool VerifyRftFinalCommonPackageFromHsm(byte[] package) => Verify(RftFinal, package);

        public static bool VerifyRFUCommonPackageCertificate(byte[] certificate) => Verify(RfuCertificate, certificate);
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
