namespace Gandalf.ROS.Common
{
    /// <summary>
    /// Values are explicit; Both sits between Left and Right, so order-based comparisons do not
    /// mean left-to-right sides.
    /// </summary>
    public enum RsrEarside
    {
        /// <summary>
        /// Situation was not determined
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Situation happened on the left ear only
        /// </summary>
        Left = 1,
        /// <summary>
        /// Situation happened equally to both ears
        /// </summary>
        Both = 2,
        /// <summary>
        /// Situation happened on the right ear only
        /// </summary>
        Right = 3,
    }
}
