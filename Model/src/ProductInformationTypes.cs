namespace Model
{
    /// <summary>
    /// The fields ProductInformation reads from a device name such as "RS.D1.Top.BeBTE45DWHO.0.0".
    /// The order of Platform matters: comparisons such as Platform >= Palpatine6 rely on it.
    /// </summary>
    public enum ProductInformationBrand
    {
        None,
        ReSound,
        Obrirex,
        Fenvora,
        CochlearCBAS,
        CochlearCIL,
        Welnedor
    }

    public enum ProductInformationPlatform
    {
        None,
        Palpatine4,
        Palpatine5,
        Palpatine6,
        Dooku1,
        Niagara
    }

    public enum ProductInformationPricePoint
    {
        None,
        TopSegment,
        PlusSegment,
        BasicSegment,
        BasicTop,
        BasicPlus,
        BasicLow,
        BasicBudget,
        BudgetSegment,
        BudgetTop,
        BudgetPlus,
        BudgetBasic,
        BudgetBudgetLow
    }

    public enum ProductInformationPricePointShortForm
    {
        None,
        Top,
        Plus,
        Basic,
        Budget
    }

    public enum ProductInformationPricePointFamily
    {
        None,
        Regular,
        Tinnitus,
        Pediatric,
        KeyAccountRegular,
        KeyAccountTinnitus,
        KeyAccountPediatric
    }

    /// <summary>
    /// Shares its values with ProjectToken.
    /// </summary>
    public enum ProductInformationProject
    {
        None,
        Be
    }

    /// <summary>
    /// Parsed by member name from three or four characters of the device name.
    /// </summary>
    public enum ProductInformationFormFactor
    {
        None,
        BTE
    }

    /// <summary>
    /// Matched by name with "BAT" in front of the digits of the device name.
    /// </summary>
    public enum ProductInformationBatterySize
    {
        BATNone,
        BAT13,
        BAT45
    }

    /// <summary>
    /// Shares its values with MicrophoneConfigurationToken.
    /// </summary>
    public enum ProductInformationMicrophoneConfiguration
    {
        None,
        Single,
        Dual
    }

    /// <summary>
    /// Shares its values with WirelessConfigurationToken.
    /// </summary>
    public enum ProductInformationWirelessConfiguration
    {
        None,
        Wireless
    }

    public enum ProductInformationExtensionStatus
    {
        NotPresent,
        PresentKnown,
        PresentUnknown
    }

    /// <summary>
    /// Shares its values with DeviceConfigurationToken.
    /// </summary>
    public enum ProductInformationDeviceConfiguration
    {
        None = 0x00,
        HC = 0x01,
        HO = 0x02,
        NC = 0x03,
        NO = 0x04,
        LC = 0x05,
        LO = 0x06,
        EC = 0x07,
        EO = 0x08
    }
}
