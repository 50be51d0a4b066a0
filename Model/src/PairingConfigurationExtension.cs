namespace Model
{
    /// <summary>
    /// Extension class for PairingConfiguration to ease identifing the count.
    /// </summary>
    public static class PairingConfigurationExtension
    {
        /// <summary>
        /// Used to get the number of pairing's in the configuration.
        /// </summary>
        /// <param name="e">enum <see cref="PairingConfiguration"/></param>
        /// <returns>count if side configure to pair</returns>
        public static int DeviceCount(this PairingConfiguration e)
        {
            switch (e)
            {
                //bind 2 left and right
                case PairingConfiguration.Both:
                    // Both means left and right, so two devices are paired.
                    return 2;
                //bind 0 left and right
                case PairingConfiguration.None:
                    return 0;
                // rest one either right or left
                default:
                    // Every value other than Both and None counts as one side, so any new enum
                    // value also yields 1.
                    return 1;
            }

        }
    }
}
