using System;
using MvvmCross.Platform;

namespace Gandalf.Classes
{
    /// <summary>
    /// Provides information about the for the app and the system.
    /// </summary>
    public interface IAppInfo
    {
        /// <summary>
        /// Gets the application version (Major and minor).
        /// Format example: 1.0
        /// </summary>
        /// <value>The application version.</value>
        string AppVersion { get; }
        /// <summary>
        /// Gets the application version for build (Major and minor and build).
        /// Format example: 1.0.123
        /// </summary>
        /// <value>The application version for build.</value>
        string AppVersionBuild { get; }
        /// <summary>
        /// Gets the application system version (Major and minor).
        /// Format example: 123.1
        /// </summary>
        /// <value>The application system version (Major and minor).</value>
        string AppSystemVersion { get; }
        /// <summary>
        /// Gets the app manufacture date.
        /// </summary>
        /// <value>The app manufacture date.</value>
        DateTime AppManufactureDate { get; }
        /// <summary>
        /// Check if the handler properties satisfies the specified major and minor version.
        /// </summary>
        /// <returns><c>true</c>, if does system supports version was doesed, <c>false</c> otherwise.</returns>
        /// <param name="major">The major version, e.g. 123 in version 123.456. Sent the current min major.</param>
        /// <param name="minor">The minor version, e.g. 456 in version 123.456.</param>
        bool DoesSystemSupportVersion(int major, int minor);
    }
}
