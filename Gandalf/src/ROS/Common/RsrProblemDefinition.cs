using System;

namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Represents the problem perceived by the consumer
    /// </summary>
    [Flags]
    public enum RsrProblemDefinition
    {
        /// <summary>
        /// No problem, this value is included as a safety feature
        /// </summary>
        None = 0,
        /// <summary>
        /// Equals the user input "Too loud"
        /// </summary>
        TooLoud = 1,
        /// <summary>
        /// Equals the user input "Too soft"
        /// </summary>
        TooSoft = 2,
        /// <summary>
        /// Equals the user input "Muffled/not enough high freq"
        /// </summary>
        Muffled = 4,
        /// <summary>
        /// Equals the user input "Too sharp/piercing"
        /// </summary>
        TooSharp = 8,
        /// <summary>
        /// Equals the user input "Static/rumbling"
        /// </summary>
        Static = 16,
        /// <summary>
        /// Equals the user input "Fluctuation/disappear"
        /// </summary>
        Fluctuation = 32,
        /// <summary>
        /// Equals the user input "Other"
        /// </summary>
        Other = 64,
    }
}
