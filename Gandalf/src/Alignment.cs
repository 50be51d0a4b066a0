namespace Gandalf
{
    /// <summary>
    /// Alignment enumeration.
    /// </summary>
    public enum Alignment
    {
        /// <summary>
        /// The default.
        /// </summary>
        Default,
        /// <summary>
        /// The left.
        /// </summary>
        Left,
        /// <summary>
        /// The center.
        /// </summary>
        Center,
        /// <summary>
        /// The right.
        /// </summary>
        Right,
        /// <summary>
        /// The bottom.
        /// </summary>
        Bottom,
        /// <summary>
        /// The top.
        /// </summary>
        Top
    }
}
