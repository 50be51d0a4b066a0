/*
 * Fetches the device history record through a challenge-response exchange. GetDHR stores the
 * challenge and calls Read, which writes it and polls until the reply, minus its leading status
 * byte, reaches 68 bytes. The large MTU is requested before the write and kept for the whole
 * polling loop, then the normal MTU is requested again. Read returns null when no challenge is set
 * or when ten polls pass without a full reply.
 */
using System;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Platform Property to read the Device History Record
    /// </summary>
    public class GNDHR : PlatformProperty
    {
        private const int ChallengeResponseSize = 68;
        private const int MaxNumberOfRetries = 10;
        private byte[] challenge = null;

        public void SetChallenge(byte[] challenge)
        {
            this.challenge = challenge;
        }

        /// <summary>
        /// Sets the challenge and returns the response
        /// </summary>
        /// <param name="challenge">The challenge</param>
        /// <returns>The DHR response</returns>
        public async Task<byte[]> GetDHR(byte[] challenge)
        {
            SetChallenge(challenge);
            return await Read();
        }

        /// <summary>
        /// Reads the property. 
        /// </summary>
        /// <returns>The property data</returns>
        public override async Task<byte[]> Read()
        {
            if (challenge == null) return null;
            await platform.Device.RequestMTU(GNConstants.LargeMTU);
            await Write(challenge);
            byte[] challengeResponse = null;

            var retryCounter = 1;
            while ((challengeResponse == null || challengeResponse.Length < ChallengeResponseSize) && retryCounter <= MaxNumberOfRetries)
            {
                // The delay grows with each attempt (100 ms, then 200 ms, up to 1000 ms), for 5.5
                // seconds across all ten polls.
                await Task.Delay(100*retryCounter);
                var responseWithStatus = await InternalRead();
                if (responseWithStatus != null && responseWithStatus.Length > 1)
                {
                    // Drops the status byte, so a read must return at least 69 bytes to count as
                    // complete.
                    challengeResponse = new byte[responseWithStatus.Length - 1];
                    Array.Copy(responseWithStatus, 1, challengeResponse, 0, responseWithStatus.Length - 1);
                }
                retryCounter++;
            }
            await platform.Device.RequestMTU(GNConstants.NormalMTU);
            if (challengeResponse == null || challengeResponse.Length < ChallengeResponseSize) return null;
            return challengeResponse;
        }

        public override string ToString()
        {
            return "Device History Record";
        }
    }
}
