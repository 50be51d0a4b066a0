namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Undefined is the default value (0), so an unset field reads as no information given.
    /// </summary>
    public enum RsrWhenDefinition
    {
        /// <summary>
        /// No information was given by the user
        /// </summary>
        Undefined,
        /// <summary>
        /// Situation always happens
        /// </summary>
        AllThetime,
        /// <summary>
        /// Equals the user input "Quiet"
        /// </summary>
        EnvironmentQuiet,
        /// <summary>
        /// Equals the user input "2-3 people"
        /// </summary>
        EnvironmentSmallGroupOfPeople,
        /// <summary>
        /// Equals the user input "Outdoors"
        /// </summary>
        EnvironmentOutdoors,
        /// <summary>
        /// Equals the user input "Listening to music"
        /// </summary>
        EnvironmentListeningToMusic,
        /// <summary>
        /// Equals the user input "Loud sounds"
        /// </summary>
        SoundsLoud,
        /// <summary>
        /// Equals the user input "Soft sounds"
        /// </summary>
        SoundsSoft,
        /// <summary>
        /// Equals the user input "Speech"
        /// </summary>
        SoundsSpeech,
        /// <summary>
        /// Equals the user input "Own voice"
        /// </summary>
        SoundsOwnVoice,
        /// <summary>
        /// Equals the user input "Wind Noise"
        /// </summary>
        SoundsWind,
        /// <summary>
        /// Equals the user input "Noise"
        /// </summary>
        EnvironmentNoise,
        /// <summary>
        /// Equals the user input "Phone call"
        /// </summary>
        EnvironmentPhoneCall,
        /// <summary>
        /// Equals the user input "Streaming audio"
        /// </summary>
        EnvironmentStreamingAudio
    }
}
