/*
 * Parses a dot-separated hearing instrument device name into separate product attributes in one
 * forward pass at construction. The constructor fills two static lookup tables and then starts a
 * chain in which each Parse method reads its part through a shared cursor (position) and token
 * buffer and then calls the next method. The chain stops at the first part that is missing, so
 * later properties keep their default values. The price point is kept as the raw token, and the
 * price point, short form and family properties are derived from it on every read. Equality and
 * hashing cover the parsed fields, not the raw name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Model
{
    /// <summary>
    /// Instances are filled only by the constructor's parse. All setters are private, so the parsed
    /// values do not change afterwards.
    /// </summary>
    public class ProductInformation
    {
        /// <summary>
        /// The device name provided in the constructor.
        /// </summary>
        private string deviceNameString;

        /// <summary>
        /// Reused buffer for the characters of the token being read. NextToken clears it before
        /// each read.
        /// </summary>
        private StringBuilder tokenBuilder;
        /// <summary>
        /// Cursor into deviceNameString that all parse steps share. Each step continues where the
        /// previous one stopped, so the order of the steps decides which characters each one sees.
        /// </summary>
        private int position;

        /// <summary>
        /// Gets the brand of the HI.
        /// </summary>
        /// <value>The HI brand.</value>
        public ProductInformationBrand Brand { get; private set; }

        /// <summary>
        /// Gets the platform of the HI.
        /// </summary>
        /// <value>The HI platform.</value>
        public ProductInformationPlatform Platform { get; private set; }

        /// <summary>
        /// The PricePointToken found in the device name.
        /// </summary>
        private PricePointToken pricePointToken = PricePointToken.None;

        /// <summary>
        /// Gets the HI price point.
        /// </summary>
        /// <value>The HI price point.</value>
        public ProductInformationPricePoint PricePoint { get { return GetPricePoint(); } }

        /// <summary>
        /// Gets the HI price point in a short/abbreviated format.
        /// </summary>
        /// <value>The HI price point in a short format.</value>
        public ProductInformationPricePointShortForm PricePointShortForm { get { return GetPricePointShortForm(); } }

        /// <summary>
        /// Gets the HI price families family.
        /// </summary>
        /// <value>The HI price family.</value>
        public ProductInformationPricePointFamily PricePointFamily { get { return GetPricePointFamily(); } }

        /// <summary>
        /// Returns true if the price point is a KA product.
        /// </summary>
        public bool IsKeyAccountPricePoint
        {
            // Evaluates PricePointFamily once per comparison, and each evaluation re-runs the
            // range checks on the stored token. The result is true for any token in the three
            // key-account ranges of GetPricePointFamily.
            get { return PricePointFamily == ProductInformationPricePointFamily.KeyAccountRegular || PricePointFamily == ProductInformationPricePointFamily.KeyAccountTinnitus || PricePointFamily == ProductInformationPricePointFamily.KeyAccountPediatric; }
        }

        private ProductInformationProject project;

        /// <summary>
        /// Gets the project code of the HI.
        /// </summary>
        /// <value>The HI project code.</value>
        public ProductInformationProject Project
        {
            get { return project; }
            private set { project = value; }
        }

        /// <summary>
        /// This backing field must be a field rather than the property, because ParseFormFactor
        /// passes it as an out argument to TryParseFormFactor, and a property cannot be passed that
        /// way.
        /// </summary>
        private ProductInformationFormFactor formFactor;

        /// <summary>
        /// Gets the HI form factor.
        /// </summary>
        /// <value>The HI form factor.</value>
        public ProductInformationFormFactor FormFactor
        {
            get { return formFactor; }
            private set { formFactor = value; }
        }

        /// <summary>
        /// Gets the HI battery size.
        /// </summary>
        /// <value>The HI battery size.</value>
        public ProductInformationBatterySize BatterySize { get; private set; }

        private ProductInformationMicrophoneConfiguration microphoneConfiguration;

        /// <summary>
        /// Gets the HI microphone configuration.
        /// </summary>
        /// <value>The HI microphone configuration.</value>
        public ProductInformationMicrophoneConfiguration MicrophoneConfiguration
        {
            get { return microphoneConfiguration; }
            private set { microphoneConfiguration = value; }
        }

        private ProductInformationWirelessConfiguration wirelessConfiguration;

        /// <summary>
        /// Gets the HI wireless configuration.
        /// </summary>
        /// <value>The HI wireless configuration.</value>
        public ProductInformationWirelessConfiguration WirelessConfiguration
        {
            get { return wirelessConfiguration; }
            private set { wirelessConfiguration = value; }
        }

        private ProductInformationExtensionStatus extensionStatus;

        /// <summary>
        /// Gets whether/how the HI has a known or unknown extension.
        /// </summary>
        /// <value>The HI extension status.</value>
        public ProductInformationExtensionStatus ExtensionStatus
        {
            get { return extensionStatus; }
            private set { extensionStatus = value; }
        }

        /// <summary>
        /// A space means no extension was read. ParseExtension resets it to a space before it
        /// checks.
        /// </summary>
        private char extension = ' ';

        /// <summary>
        /// Gets the characters of the extension (if any, otherwise ' ').
        /// </summary>
        /// <value>The extension of the HI.</value>
        public char Extension
        {
            get { return extension; }
            private set { extension = value; }
        }
        /// <summary>
        /// Gets the extension reference.
        /// </summary>
        /// <value>
        /// True if the HI has a known extension, false if not.
        /// </value>
        private bool ExtensionRef(ExtensionToken extensionToken)
        {
            // The check passes only when ParseExtension found a character that names an
            // ExtensionToken member and that character equals the requested token's name. For
            // example, Extension 'L' with status PresentKnown makes ExtensionRefL true and every
            // other ExtensionRef false.
            return ExtensionStatus == ProductInformationExtensionStatus.PresentKnown && Extension.ToString() == extensionToken.ToString();
        }


        /// <summary>
        /// At most one of these flags can be true, since Extension holds a single character.
        /// </summary>
        public bool ExtensionRefA { get { return ExtensionRef(ExtensionToken.A);} }
        public bool ExtensionRefB { get { return ExtensionRef(ExtensionToken.B);} }
        public bool ExtensionRefC { get { return ExtensionRef(ExtensionToken.C);} }
        public bool ExtensionRefD { get { return ExtensionRef(ExtensionToken.D);} }
        public bool ExtensionRefE { get { return ExtensionRef(ExtensionToken.E);} }
        public bool ExtensionRefF { get { return ExtensionRef(ExtensionToken.F);} }
        public bool ExtensionRefG { get { return ExtensionRef(ExtensionToken.G);} }
        public bool ExtensionRefH { get { return ExtensionRef(ExtensionToken.H);} }
        public bool ExtensionRefI { get { return ExtensionRef(ExtensionToken.I);} }
        public bool ExtensionRefJ { get { return ExtensionRef(ExtensionToken.J);} }
        public bool ExtensionRefK { get { return ExtensionRef(ExtensionToken.K);} }
        public bool ExtensionRefL { get { return ExtensionRef(ExtensionToken.L);} }
        public bool ExtensionRefM { get { return ExtensionRef(ExtensionToken.M);} }
        public bool ExtensionRefN { get { return ExtensionRef(ExtensionToken.N);} }
        public bool ExtensionRefO { get { return ExtensionRef(ExtensionToken.O);} }

        /// <summary>
        /// LED support is not read from a separate part of the name. It is inferred only from a
        /// known extension character 'L'.
        /// </summary>
        public bool HasLedSupport { get { return ExtensionRefL; } }

        private ProductInformationDeviceConfiguration deviceConfiguration;

        /// <summary>
        /// Gets the HI device configuration.
        /// </summary>
        /// <value>The HI device configuration.</value>
        public ProductInformationDeviceConfiguration DeviceConfiguration
        {
            get { return deviceConfiguration; }
            private set { deviceConfiguration = value; }
        }

        /// <summary>
        /// Gets whether the HI has a private label application (i.e. 'P').
        /// </summary>
        /// <value>True if the HI has a private label, false if not.</value>
        public bool HasPrivateLabel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Model.ProductInformation"/> class.
        /// </summary>
        /// <param name="deviceName">Device name</param>
        public ProductInformation(string deviceName)
        {
            // A null name becomes empty, so NextToken returns null at once, ParseBrand stops, and
            // every attribute keeps its default.
            deviceNameString = deviceName ?? "";
            tokenBuilder = new StringBuilder();

            // The tables must exist before any derived price point property is read. They are
            // static and are built only by the first instance, because of the null checks inside
            // these methods.
            InitializePricePointMapping();
            InitializePricePointShortFormMapping();

            // Parsing runs last, after the buffer and tables are ready. It moves position forward
            // and sets each property as far as the name allows.
            Parse();
        }

        private void Parse()
        {
            ParseBrand();
        }

        private void ParseBrand()
        {
            // Reads the whole first dot-delimited part. For 'RS.P6...' this gives 'RS', and
            // position is left just after the dot.
            var s = NextToken();
            if (s != null)
            {
                // An unrecognised but present code still lets parsing go on. Only a missing part
                // (null) stops the chain and leaves Brand at its default.
                Brand = ProductInformationBrand.None;
                if ("RS".Equals(s))
                    Brand = ProductInformationBrand.ReSound;
                else if ("BT".Equals(s))
                    Brand = ProductInformationBrand.Obrirex;
                else if ("IN".Equals(s))
                    Brand = ProductInformationBrand.Fenvora;
                else if ("CB".Equals(s))
                    Brand = ProductInformationBrand.CochlearCBAS;
                else if ("CI".Equals(s))
                    Brand = ProductInformationBrand.CochlearCIL;

                // Each step calls the next only when its own part was present, so the order of
                // parts in the name is fixed: brand, platform, price point, and so on.
                ParsePlatform();
            }
        }

        private void ParsePlatform()
        {
            var s = NextToken();
            if (s != null)
            {
                // As with the brand, an unknown platform code gives None and parsing goes on. For
                // example, 'P6' gives Palpatine6.
                Platform = ProductInformationPlatform.None;
                if ("D1".Equals(s))
                    Platform = ProductInformationPlatform.Dooku1;
                else if ("P6".Equals(s))
                    Platform = ProductInformationPlatform.Palpatine6;
                else if ("P5".Equals(s))
                    Platform = ProductInformationPlatform.Palpatine5;
                else if ("P4".Equals(s))
                    Platform = ProductInformationPlatform.Palpatine4;

                ParsePricePoint();
            }
        }

        private void ParsePricePoint()
        {
            var s = NextToken();
            // The price point part must be exactly three characters. A part such as 'T2' stops the
            // whole chain here, leaving project, form factor and all later attributes at their
            // defaults.
            if (s != null && s.Length == 3)
            {
                // Enum.TryParse without a case flag is case-sensitive, so 'Top' matches
                // PricePointToken.Top but 'TOP' falls back to None.
                if (!Enum.TryParse(s, out pricePointToken))
                    pricePointToken = PricePointToken.None;

                ParseProject();
            }
        }

        private void ParseProject()
        {
            // Takes only the first two characters of the next part, without going on to its dot.
            // The form factor and battery size are read from the rest of the same part.
            var s = NextToken(2);
            // If a dot comes after one character, the token is shorter than two and parsing stops
            // here.
            if (s != null && s.Length == 2)
            {
                ProjectToken projectToken;

                if (Enum.TryParse(s, out projectToken))
                    Project = (ProductInformationProject) projectToken;
                else
                    Project = ProductInformationProject.None;

                ParseFormFactor();
            }
        }

        private void ParseFormFactor()
        {
            // Reads up to three characters, stopping early at a dot, which is consumed.
            var s = NextToken(3);
            if (s != null)
            {
                // A three-character member name is tried first. Only if it fails is one more
                // character added and a four-character name tried.
                if (!TryParseFormFactor(s, out formFactor))
                {
                    // If the name is already at its end, NextToken returns null, and concatenating
                    // null leaves s unchanged, so the same text is tried again.
                    if (!TryParseFormFactor(s + NextToken(1), out formFactor))
                    {
                        FormFactor = ProductInformationFormFactor.None;
                        // Both attempts failed. When both reads took plain characters (3 + 1),
                        // this moves position back to where the form factor started, so
                        // ParseBatterySize scans those characters again for the first digit.
                        position -= 4;
                    }
                }

                ParseBatterySize();
            }
        }

        private static bool TryParseFormFactor(string s, out ProductInformationFormFactor value)
        {
            // Only an exact member name counts, so numeric text is not taken as a form factor.
            return Enum.TryParse(s, out value) && Enum.IsDefined(typeof(ProductInformationFormFactor), s);
        }

        private void ParseBatterySize()
        {
            // Skips every non-digit, dots included, because the battery size is located by its
            // first digit. For example, with 'XYZ13AB' after a failed form factor, position stops
            // at '1'.
            while (position < deviceNameString.Length && !char.IsDigit(deviceNameString[position]))
            {
                position++;
            }

            // No digit remains anywhere, so the chain stops here, and microphone, wireless,
            // extension and later values stay at their defaults.
            if (position == deviceNameString.Length)
            {
                BatterySize = ProductInformationBatterySize.BATNone;
            }
            else
            {
                tokenBuilder.Length = 0;
                // Adding 'BAT' lets the remaining text be compared directly with the enum member
                // names. For example, '13AB...' becomes 'BAT13AB...'.
                tokenBuilder.Append("BAT" + deviceNameString.Substring(position));
                var s = tokenBuilder.ToString();

                var batteryTypes = Enum.GetValues(typeof (ProductInformationBatterySize));
                // Enum.GetValues returns the members in value order, and the first member whose
                // name is a prefix wins. If a shorter name that is also a prefix comes earlier, it
                // is chosen over a longer one.
                foreach (ProductInformationBatterySize batteryType in batteryTypes)
                {
                    if (s.StartsWith(batteryType.ToString()))
                    {
                        // Moves past only the digits and letters taken from the name, without the
                        // three 'BAT' characters that the name does not contain. BAT13 moves
                        // position forward by 2. If no member matches, position and BatterySize
                        // stay as they were and parsing still goes on.
                        position += batteryType.ToString().Length - 3;
                        BatterySize = batteryType;
                        break;
                    }
                }

                ParseMicrophoneConfiguration();
            }
        }

        private void ParseMicrophoneConfiguration()
        {
            // The microphone configuration is the single character right after the battery size,
            // for example 'A' in 'BAT13AB'.
            var s = NextToken(1);
            if (s != null)
            {
                MicrophoneConfigurationToken mikCfgToken;

                // The token enum is parsed and then cast by its numeric value, so the members of
                // MicrophoneConfigurationToken must share values with
                // ProductInformationMicrophoneConfiguration.
                if (Enum.TryParse(s, out mikCfgToken))
                    MicrophoneConfiguration = (ProductInformationMicrophoneConfiguration) mikCfgToken;
                else
                    MicrophoneConfiguration = ProductInformationMicrophoneConfiguration.None;

                ParseWirelessConfiguration();
            }
        }

        private void ParseWirelessConfiguration()
        {
            var s = NextToken(1);
            if (s != null)
            {
                WirelessConfigurationToken wirCfgToken;

                if (Enum.TryParse(s, out wirCfgToken))
                    WirelessConfiguration = (ProductInformationWirelessConfiguration) wirCfgToken;
                else
                    WirelessConfiguration = ProductInformationWirelessConfiguration.None;

                ParseExtension();
            }
        }

        private void ParseExtension()
        {
            ExtensionStatus = ProductInformationExtensionStatus.NotPresent;
            Extension = ' ';

            // An extension exists only when more than two characters come before the next dot,
            // because the last two belong to the device configuration. 'XDC.' gives 3 and
            // extension 'X', while 'DC.' gives 2 and no extension. With no later dot, IndexOf
            // returns -1, the difference is negative, and there is no extension.
            if (deviceNameString.IndexOf(".", position) - position > 2)
            {
                // An unknown character is still stored and consumed, so that the device
                // configuration read starts after it.
                Extension = deviceNameString[position];

                // IsDefined with a string matches member names exactly and with case, so only a
                // character that names an ExtensionToken member counts as known.
                if (Enum.IsDefined(typeof (ExtensionToken), Extension.ToString()))
                    ExtensionStatus = ProductInformationExtensionStatus.PresentKnown;
                else
                    ExtensionStatus = ProductInformationExtensionStatus.PresentUnknown;

                position++;
            }

            // Unlike the other steps, this one always goes on, whether or not an extension was
            // present.
            ParseDeviceConfiguration();
        }

        private void ParseDeviceConfiguration()
        {
            // Reads the two device configuration characters. When they end their part, position is
            // left on the dot.
            var s = NextToken(2);
            if (s != null)
            {
                DeviceConfigurationToken devCfgToken;

                if (Enum.TryParse(s, out devCfgToken))
                    DeviceConfiguration = (ProductInformationDeviceConfiguration) devCfgToken;
                else
                    DeviceConfiguration = ProductInformationDeviceConfiguration.None;

                // Consumes the rest of the current part through its dot. If the configuration
                // ended the part, only the dot is consumed and an empty string is returned. Either
                // way, the private label read starts at a new part.
                NextToken(); // skip unknown token

                ParsePrivateLabel();
            }
        }

        private void ParsePrivateLabel()
        {
            var s = NextToken();
            // Only a whole part equal to the single letter 'P' sets the flag. A missing part or
            // any other text gives false.
            HasPrivateLabel = (s != null && "P".Equals(s));
        }

        private string NextToken()
        {
            return NextToken(-1);
        }

        /// <summary>
        /// A negative len never equals the buffer length, so the read then runs until a dot or the
        /// end. A positive len stops after that many characters, without consuming the following
        /// dot.
        /// </summary>
        private string NextToken(int len)
        {
            var endPos = deviceNameString.Length;
            // Null, as opposed to an empty string, signals that the name has been read to its end.
            // The parse steps use it to stop the chain.
            if (position >= endPos)
                return null;

            tokenBuilder.Clear();

            while (position < endPos)
            {
                var c = deviceNameString[position++];
                // The dot is consumed but never added. A dot met right away gives an empty token,
                // and the cursor still moves past it.
                if (c == '.')
                    break;

                tokenBuilder.Append(c);

                // Checked after appending, so with len 2 and the text 'ABC', the result is 'AB'
                // and position is left on 'C'.
                if (tokenBuilder.Length == len)
                {
                    break;
                }
            }

            return tokenBuilder.ToString();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Model.ProductInformation"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Model.ProductInformation"/>.</returns>
        public override string ToString()
        {
            // The price point values are looked up from the static tables on every call.
            return string.Format("(Brand={0}, Platform={1}, PricePoint={2}, PricePointShortForm={3}, PricePointFamily={4}, Project={5}, FormFactor={6}, BatterySize={7}, MicrophoneConfiguration={8}, WirelessConfiguration={9}, ExtensionStatus={10}, Extension='{11}', HasLedSupport={12}, DeviceConfiguration={13}, HasPrivateLabel={14})",
                Brand, Platform, PricePoint, PricePointShortForm, PricePointFamily, Project, FormFactor, BatterySize, MicrophoneConfiguration, WirelessConfiguration, ExtensionStatus, Extension, HasLedSupport, DeviceConfiguration, HasPrivateLabel);
        }

        /// <summary>
        /// These tables are shared by all instances and filled once by the first constructor.
        /// GetPricePoint and GetPricePointShortForm read them with the indexer, which throws for a
        /// key that is not present.
        /// </summary>
        private static Dictionary<PricePointToken, ProductInformationPricePoint> pricePointMapping;
        private static Dictionary<ProductInformationPricePoint, ProductInformationPricePointShortForm> pricePointShortFormMapping;

        /// <summary>
        /// Several tokens map to the same price point. For example, Prp and Pls both give
        /// PlusSegment, and Prm and Bas both give BasicSegment. The same segment names are reused
        /// by the tinnitus, pediatric and key-account blocks.
        /// </summary>
        private static void InitializePricePointMapping()
        {
            // The null check makes later constructors skip the rebuild. Dictionary.Add would throw
            // on the duplicate keys if the table were filled twice.
            if (pricePointMapping == null)
            {
                pricePointMapping = new Dictionary<PricePointToken, ProductInformationPricePoint>();
                pricePointMapping.Add(PricePointToken.None, ProductInformationPricePoint.None);
                pricePointMapping.Add(PricePointToken.Top, ProductInformationPricePoint.TopSegment);
                pricePointMapping.Add(PricePointToken.Prp, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.Pls, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.Prm, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.Bas, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.Bst, ProductInformationPricePoint.BasicTop);
                pricePointMapping.Add(PricePointToken.Bsp, ProductInformationPricePoint.BasicPlus);
                pricePointMapping.Add(PricePointToken.Bsl, ProductInformationPricePoint.BasicLow);
                pricePointMapping.Add(PricePointToken.Bsb, ProductInformationPricePoint.BasicBudget);
                pricePointMapping.Add(PricePointToken.Bdg, ProductInformationPricePoint.BudgetSegment);
                pricePointMapping.Add(PricePointToken.Bdt, ProductInformationPricePoint.BudgetTop);
                pricePointMapping.Add(PricePointToken.Bdp, ProductInformationPricePoint.BudgetPlus);
                pricePointMapping.Add(PricePointToken.Bdb, ProductInformationPricePoint.BudgetBasic);
                pricePointMapping.Add(PricePointToken.Bdl, ProductInformationPricePoint.BudgetBudgetLow);
                
                // Tinnitus
                pricePointMapping.Add(PricePointToken.TST, ProductInformationPricePoint.TopSegment);
                pricePointMapping.Add(PricePointToken.TSP, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.TSB, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.TBT, ProductInformationPricePoint.BasicTop);
                pricePointMapping.Add(PricePointToken.TBP, ProductInformationPricePoint.BasicPlus);
                pricePointMapping.Add(PricePointToken.TBL, ProductInformationPricePoint.BasicLow);
                pricePointMapping.Add(PricePointToken.TBB, ProductInformationPricePoint.BasicBudget);
                pricePointMapping.Add(PricePointToken.TSL, ProductInformationPricePoint.BudgetSegment);
                pricePointMapping.Add(PricePointToken.TGT, ProductInformationPricePoint.BudgetTop);
                pricePointMapping.Add(PricePointToken.TGP, ProductInformationPricePoint.BudgetPlus);
                pricePointMapping.Add(PricePointToken.TGB, ProductInformationPricePoint.BudgetBasic);
                pricePointMapping.Add(PricePointToken.TGL, ProductInformationPricePoint.BudgetBudgetLow);

                // Pediatric
                pricePointMapping.Add(PricePointToken.PDT, ProductInformationPricePoint.TopSegment);
                pricePointMapping.Add(PricePointToken.PDP, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.PDB, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.PBT, ProductInformationPricePoint.BasicTop);
                pricePointMapping.Add(PricePointToken.PBP, ProductInformationPricePoint.BasicPlus);
                pricePointMapping.Add(PricePointToken.PBL, ProductInformationPricePoint.BasicLow);
                pricePointMapping.Add(PricePointToken.PBB, ProductInformationPricePoint.BasicBudget);
                pricePointMapping.Add(PricePointToken.PDL, ProductInformationPricePoint.BudgetSegment);
                pricePointMapping.Add(PricePointToken.PGT, ProductInformationPricePoint.BudgetTop);
                pricePointMapping.Add(PricePointToken.PGP, ProductInformationPricePoint.BudgetPlus);
                pricePointMapping.Add(PricePointToken.PGB, ProductInformationPricePoint.BudgetBasic);
                pricePointMapping.Add(PricePointToken.PGL, ProductInformationPricePoint.BudgetBudgetLow);

                // Both this block and the two after it are taken as key-account tokens by
                // GetPricePointFamily, through their numeric ranges.
                pricePointMapping.Add(PricePointToken.STO, ProductInformationPricePoint.TopSegment);
                pricePointMapping.Add(PricePointToken.SPL, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.SBA, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.SBT, ProductInformationPricePoint.BasicTop);
                pricePointMapping.Add(PricePointToken.SBP, ProductInformationPricePoint.BasicPlus);
                pricePointMapping.Add(PricePointToken.SBL, ProductInformationPricePoint.BasicLow);
                pricePointMapping.Add(PricePointToken.SBB, ProductInformationPricePoint.BasicBudget);
                pricePointMapping.Add(PricePointToken.SBG, ProductInformationPricePoint.BudgetSegment);
                pricePointMapping.Add(PricePointToken.SGT, ProductInformationPricePoint.BudgetTop);
                pricePointMapping.Add(PricePointToken.SGP, ProductInformationPricePoint.BudgetPlus);
                pricePointMapping.Add(PricePointToken.SGB, ProductInformationPricePoint.BudgetBasic);
                pricePointMapping.Add(PricePointToken.SGL, ProductInformationPricePoint.BudgetBudgetLow);

                pricePointMapping.Add(PricePointToken.STT, ProductInformationPricePoint.TopSegment);
                pricePointMapping.Add(PricePointToken.STP, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.STB, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.STH, ProductInformationPricePoint.BasicTop);
                pricePointMapping.Add(PricePointToken.STM, ProductInformationPricePoint.BasicPlus);
                pricePointMapping.Add(PricePointToken.STL, ProductInformationPricePoint.BasicLow);
                pricePointMapping.Add(PricePointToken.STV, ProductInformationPricePoint.BasicBudget);
                pricePointMapping.Add(PricePointToken.STG, ProductInformationPricePoint.BudgetSegment);
                pricePointMapping.Add(PricePointToken.SHT, ProductInformationPricePoint.BudgetTop);
                pricePointMapping.Add(PricePointToken.SMT, ProductInformationPricePoint.BudgetPlus);
                pricePointMapping.Add(PricePointToken.SLT, ProductInformationPricePoint.BudgetBasic);
                pricePointMapping.Add(PricePointToken.SVT, ProductInformationPricePoint.BudgetBudgetLow);

                pricePointMapping.Add(PricePointToken.SPT, ProductInformationPricePoint.TopSegment);
                pricePointMapping.Add(PricePointToken.SPP, ProductInformationPricePoint.PlusSegment);
                pricePointMapping.Add(PricePointToken.SPB, ProductInformationPricePoint.BasicSegment);
                pricePointMapping.Add(PricePointToken.PSH, ProductInformationPricePoint.BasicTop);
                pricePointMapping.Add(PricePointToken.PSM, ProductInformationPricePoint.BasicPlus);
                pricePointMapping.Add(PricePointToken.PSL, ProductInformationPricePoint.BasicLow);
                pricePointMapping.Add(PricePointToken.PSV, ProductInformationPricePoint.BasicBudget);
                pricePointMapping.Add(PricePointToken.SPG, ProductInformationPricePoint.BudgetSegment);
                pricePointMapping.Add(PricePointToken.SHP, ProductInformationPricePoint.BudgetTop);
                pricePointMapping.Add(PricePointToken.SMP, ProductInformationPricePoint.BudgetPlus);
                pricePointMapping.Add(PricePointToken.SLP, ProductInformationPricePoint.BudgetBasic);
                pricePointMapping.Add(PricePointToken.SVP, ProductInformationPricePoint.BudgetBudgetLow);
            }
        }

        private ProductInformationPricePoint GetPricePoint()
        {
            // Recomputed on every read from the token stored during parsing. A name whose price
            // point part was not read keeps the field's initial value None, which maps to None.
            return pricePointMapping[pricePointToken];
        }

        private static void InitializePricePointShortFormMapping()
        {
            if (pricePointShortFormMapping == null)
            {
                pricePointShortFormMapping = new Dictionary<ProductInformationPricePoint, ProductInformationPricePointShortForm>();
                pricePointShortFormMapping.Add(ProductInformationPricePoint.None, ProductInformationPricePointShortForm.None);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.TopSegment, ProductInformationPricePointShortForm.Top);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.PlusSegment, ProductInformationPricePointShortForm.Plus);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BasicSegment, ProductInformationPricePointShortForm.Basic);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BasicTop, ProductInformationPricePointShortForm.Basic);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BasicPlus, ProductInformationPricePointShortForm.Basic);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BasicLow, ProductInformationPricePointShortForm.Basic);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BasicBudget, ProductInformationPricePointShortForm.Basic);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BudgetSegment, ProductInformationPricePointShortForm.Budget);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BudgetTop, ProductInformationPricePointShortForm.Budget);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BudgetPlus, ProductInformationPricePointShortForm.Budget);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BudgetBasic, ProductInformationPricePointShortForm.Budget);
                pricePointShortFormMapping.Add(ProductInformationPricePoint.BudgetBudgetLow, ProductInformationPricePointShortForm.Budget);
            }
        }

        private ProductInformationPricePointShortForm GetPricePointShortForm()
        {
            // Goes through PricePoint, so for example Bst gives BasicTop, which gives Basic, and
            // TGP gives BudgetPlus, which gives Budget.
            return pricePointShortFormMapping[PricePoint];
        }

        private ProductInformationPricePointFamily GetPricePointFamily()
        {
            // The family depends on the numeric order of PricePointToken members, not on the
            // mapping table. A token counts as Regular only if its value lies between Top and Bdl,
            // so a new token must be declared inside the right block. Tokens outside all six
            // ranges give None.
            if (pricePointToken >= PricePointToken.Top && pricePointToken <= PricePointToken.Bdl)
                return ProductInformationPricePointFamily.Regular;

            if (pricePointToken >= PricePointToken.TST && pricePointToken <= PricePointToken.TGL)
                return ProductInformationPricePointFamily.Tinnitus;

            if (pricePointToken >= PricePointToken.PDT && pricePointToken <= PricePointToken.PGL)
                return ProductInformationPricePointFamily.Pediatric;

            if (pricePointToken >= PricePointToken.STO && pricePointToken <= PricePointToken.SGL)
                return ProductInformationPricePointFamily.KeyAccountRegular;

            if (pricePointToken >= PricePointToken.STT && pricePointToken <= PricePointToken.SVT)
                return ProductInformationPricePointFamily.KeyAccountTinnitus;

            if (pricePointToken >= PricePointToken.SPT && pricePointToken <= PricePointToken.SVP)
                return ProductInformationPricePointFamily.KeyAccountPediatric;

            return ProductInformationPricePointFamily.None;
        }

        /// <summary>
        /// Two different names that parse to the same fields are equal. For example, names that
        /// differ only in the part skipped after the device configuration compare equal, because
        /// deviceNameString is not compared.
        /// </summary>
        public bool Equals(ProductInformation other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // The raw pricePointToken is compared rather than PricePoint, so Prp and Pls stay
            // unequal even though both give PlusSegment.
            return Brand == other.Brand 
                && Platform == other.Platform 
                && pricePointToken == other.pricePointToken 
                && Project == other.Project
                && FormFactor == other.FormFactor 
                && BatterySize == other.BatterySize
                && MicrophoneConfiguration == other.MicrophoneConfiguration 
                && WirelessConfiguration == other.WirelessConfiguration
                && ExtensionStatus == other.ExtensionStatus 
                && Extension == other.Extension
                && DeviceConfiguration == other.DeviceConfiguration 
                && HasPrivateLabel == other.HasPrivateLabel;
        }

        public override bool Equals(object obj)
        {
            var o = obj as ProductInformation;
            return (o != null) && Equals(o);
        }

        public static bool operator ==(ProductInformation lhs, ProductInformation rhs)
        {
            // The casts to object stop this check from calling this operator again. The result is
            // true only when both sides are null.
            if ((object)lhs == null || (object)rhs == null)
                return ReferenceEquals(lhs, rhs);

            return lhs.Equals(rhs);
        }

        public static bool operator !=(ProductInformation lhs, ProductInformation rhs)
        {
            if ((object)lhs == null || (object)rhs == null)
                return !ReferenceEquals(lhs, rhs);

            return !lhs.Equals(rhs);
        }

        public override int GetHashCode()
        {
            // The hash uses the same fields as Equals, so equal instances produce equal hashes.
            return new
            {
                Brand,
                Platform,
                pricePointToken,
                Project,
                FormFactor,
                BatterySize,
                MicrophoneConfiguration,
                WirelessConfiguration,
                ExtensionStatus,
                Extension,
                DeviceConfiguration,
                HasPrivateLabel
            }.GetHashCode();
        }
    }
}
