/*
 * Turns a service exception into a ConsentException using the first error key that parses as an
 * integer defined in ConsentState. Keys such as "abc" or undefined numbers are skipped, and null
 * is returned when no key qualifies or ex is null.
 */
using System;
using ReSound.XPlatform.Helpers;
using Model.Consent;

namespace Cloud
{
    public static class ServiceExceptionExtensions
    {
        public static ConsentException ToConsentException(this ServiceException ex)
        {
			if (ex == null)
				return null;

            foreach (var e in ex.Errors)
            {
                int enumValue;
                if (Int32.TryParse(e.Key, out enumValue))
                {
                    if (Enum.IsDefined(typeof(ConsentState), enumValue))
                    {
                        return new ConsentException((ConsentState)enumValue);
                    }
                }
            }
            return null;
		}
    }
}
