/*
 * Runs a challenge-response exchange: the stored challenge is written to the device, then the
 * response is polled until it holds at least 32 bytes. Challenge and SetChallenge store the
 * challenge, and Read performs the exchange. Read returns null when no challenge is set or no full
 * response arrives.
 */
using System;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to support Cloud Login
    /// </summary>
    public class GNCloudLogin : PlatformProperty
    {
        private const int ChallengeResponseSize = 32;
        private const int MaxNumberOfRetries = 10;
        private byte[] challenge = null;

        public void SetChallenge(byte[] challenge)
        {
            this.challenge = challenge;
        }

        /// <summary>
        /// Sets the challenge and returns the response
        /// </summary>
        public Task<byte[]> Challenge(byte[] challenge)
        {
            this.challenge = challenge;
            return Read();
        }

        /// <summary>
        /// Reads the property
        /// </summary>
        public override async Task<byte[]> Read()
        {
            // Without a challenge, nothing is written or read.
            if (challenge == null) return null;
            await Write(challenge);
            byte[] challengeResponse = null;
      
            var retryCounter = 1;
            // Up to ten polls, each 500 ms after the previous one, for about five seconds of
            // waiting in total.
            while ((challengeResponse == null || challengeResponse.Length < ChallengeResponseSize) && retryCounter <= MaxNumberOfRetries)
            {
                await Task.Delay(500);
                // The large MTU is requested only around each read and lowered again right after
                // it.
                await platform.Device.RequestMTU(GNConstants.LargeMTU);
                var responseWithStatus = await InternalRead();
                await platform.Device.RequestMTU(GNConstants.NormalMTU);
                if (responseWithStatus != null && responseWithStatus.Length > 1)
                {
                    // The first byte is a status byte and is dropped, so a 33-byte read yields a
                    // 32-byte response and ends the loop.
                    challengeResponse = new byte[responseWithStatus.Length - 1];
                    Array.Copy(responseWithStatus, 1, challengeResponse, 0, responseWithStatus.Length - 1);
                }
                retryCounter++;
            }
            if (challengeResponse == null || challengeResponse.Length < ChallengeResponseSize) return null;
            return challengeResponse;
        }

        public override string ToString()
        {
            return "Cloud Login";
        }
    }
}
