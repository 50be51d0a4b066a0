/*
 * Decides whether a connected hearing instrument is supported, and whether it qualifies for sound
 * enhancer and tinnitus manager features. The checks compare HearingInstrumentInfo against
 * settings in HearingInstrumentCheckerJSON.HearingInstrumentCheckerData and against two fixed
 * lists built in the constructor. HearingInstrumentInfo must be assigned before any check is
 * called, since every method dereferences it without a guard. Each feature check combines
 * hard-coded defaults with the configured platform and price point checks, and rejects instruments
 * matched by IsSolaInstrument.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Model
{
	public class HearingInstrumentCheckerBase
	{
		public HearingInstrumentInfo HearingInstrumentInfo { get ;set ;}

		/// <summary>
		/// Fixed set of seven price points allowed for the tinnitus manager, independent of the
		/// configured price points.
		/// </summary>
		private readonly List<ProductInformationPricePoint> TinitusPricePointList;
		/// <summary>
		/// Platforms that may get advanced features at all, checked before the configured platform
		/// list.
		/// </summary>
		private readonly List<ProductInformationPlatform> AdvancedFeaturesPlatformList;
		const ProductInformationPricePoint soundEnhancerPricePoint = ProductInformationPricePoint.TopSegment;

		public HearingInstrumentCheckerBase()
		{
			TinitusPricePointList = new List<ProductInformationPricePoint>{
				ProductInformationPricePoint.TopSegment,
				ProductInformationPricePoint.PlusSegment,
				ProductInformationPricePoint.BasicSegment,
				ProductInformationPricePoint.BasicTop,
				ProductInformationPricePoint.BasicPlus,
				ProductInformationPricePoint.BasicLow,
				ProductInformationPricePoint.BasicBudget};
				
			AdvancedFeaturesPlatformList = new List<ProductInformationPlatform>{
				ProductInformationPlatform.Palpatine5,
				ProductInformationPlatform.Palpatine6,
				ProductInformationPlatform.Dooku1	};

		}

		public bool IsHearingInstrumentSupported()
		{
			// Private-label instruments follow the private-label rules; all others follow the
			// single native-brand flag.
			bool privateLabelSupported = HearingInstrumentInfo.IsPrivateLabel()
			                                                ? IsPrivateLabelHIsSupported()
			                                                : IsNativeBrandHIsSupported();

			// All five conditions must hold, and && stops at the first false one. The
			// private-label result above is computed before any of them.
			return IsPlatformSupported()
			       && IsBrandSupported()
			       && IsPricePointSupported()
			       && privateLabelSupported
			       && IsModelNumberValid()
			;
		}

        public bool IsPlatformSupported()
        {
            var platformInformation = HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPlatform;
            return platformInformation.Contains(HearingInstrumentInfo.ProductInfo.Platform ); 
        }

		public bool IsBrandSupported()
		{
			var brandInformation = HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationBrand;
			// A configured brand of None imposes no brand restriction.
			if (brandInformation == ProductInformationBrand.None){
                return true;
            }

            return HearingInstrumentInfo.ProductInfo.Brand == brandInformation;
		}

		public bool IsPricePointSupported()
		{
			var pricePointToCheck = HearingInstrumentInfo.ProductInfo.PricePoint;
			var pricePointInformation = HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPricePoint;

			// Palpatine4 instruments at BasicSegment are decided by ExtensionRefB alone, whatever
			// the configured price point list holds.
			if (HearingInstrumentInfo.ProductInfo.Platform == ProductInformationPlatform.Palpatine4){
				if (pricePointToCheck == ProductInformationPricePoint.BasicSegment){
					return HearingInstrumentInfo.ProductInfo.ExtensionRefB;
				}
			}

            return pricePointInformation.Contains(pricePointToCheck);
		}

		protected bool IsNativeBrandHIsSupported()
		{
			return HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.IsNativeBrandHIsSupported;
		}

		protected bool IsPrivateLabelHIsSupported(){
			// The blanket flag accepts every private label. Otherwise the id must appear in
			// AllowedPrivateLabelId, and an empty list rejects all.
			if ( HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.IsPrivateLabelHIsSupported)
				return true;
			
            foreach (int value in HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.AllowedPrivateLabelId)
			{
				if (HearingInstrumentInfo.PrivateLabelId == value)
					return true;
			}
			return false;
		}

        public bool IsSoundEnhancerSupported()
		{
			// Both price point checks must pass, so TopSegment has to be on the instrument and
			// also in the configured list.
			return DefaultAdvancedFeaturesPlatformCheck() 
				&& IsPlatformSupported()
				&& DefaultSoundEnhancerPricePointCheck()
				&& IsPricePointSupported()
				&& !IsSolaInstrument();
		}

		public bool IsTinnitusManagerSupported()
		{
			return DefaultAdvancedFeaturesPlatformCheck()
				&& IsPlatformSupported()
				&& DefaultTinnitusManagerPricePointCheck()
				&& IsPricePointSupported()
				&& !IsSolaInstrument();
		}

		protected bool DefaultAdvancedFeaturesPlatformCheck()
		{
			// An instrument failing SanityCheck is rejected before its platform is read.
			if (!HearingInstrumentInfo.SanityCheck())
				return false;

			var platform = HearingInstrumentInfo.ProductInfo.Platform;

			return AdvancedFeaturesPlatformList.Contains(platform);
		}

		protected bool DefaultSoundEnhancerPricePointCheck()
		{
			var pricePointToCheck = HearingInstrumentInfo.ProductInfo.PricePoint;
			var pricePointInformation = HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.ProductInformationPricePoint;

			// Example: an instrument at PlusSegment fails even when the configured list contains
			// TopSegment.
			return pricePointInformation.Contains(soundEnhancerPricePoint) && pricePointToCheck == soundEnhancerPricePoint;
		}

		public bool IsSolaInstrument()
		{
			// A model number such as "SO-100" or "so12" matches only together with Palpatine5 and
			// KeyAccountRegular.
			return HearingInstrumentInfo.ProductInfo.Platform == ProductInformationPlatform.Palpatine5
			&& HearingInstrumentInfo.ProductInfo.PricePointFamily == ProductInformationPricePointFamily.KeyAccountRegular 
			&& HearingInstrumentInfo.ModelNumber.ToLower().StartsWith("so", StringComparison.OrdinalIgnoreCase);
		}

		protected bool DefaultTinnitusManagerPricePointCheck()
		{
			var pricePointToCheck = HearingInstrumentInfo.ProductInfo.PricePoint;

			return TinitusPricePointList.Contains(pricePointToCheck);
		}

		public bool IsModelNumberValid()
		{
			var isValid = true;
			if (!string.IsNullOrEmpty(HearingInstrumentInfo.ModelNumber))
			{
				// The suffix test ignores case, so "AB12-XA" is invalid; a null or empty model
				// number counts as valid.
				isValid = !HearingInstrumentInfo.ModelNumber.EndsWith("-xa",StringComparison.OrdinalIgnoreCase);
			}
			return isValid;
		}
    }
}
