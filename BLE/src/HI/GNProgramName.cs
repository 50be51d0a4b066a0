using System.Text;
using System.Threading.Tasks;


namespace BLE.HI
{
    /// <summary>
    /// Name string for the program chosen through the program name selector.
    /// </summary>
    public class GNProgramName : StringProperty
	{
		public string GetProgramName()
		{
			return GetString();
		}

		public async Task SetProgramName(string name)
		{
			// Pads the name with a terminating null character until it is equal in character count and number of bytes.
            var firmwareRevisionProperty = await platform.Get<DevInfoFWRevision>();
			// The padding is added only on P451 firmware and only when the name contains
			// multi-byte UTF-8 characters.
			if(firmwareRevisionProperty.GetString().EndsWith("P451") && Encoding.UTF8.GetByteCount(name) > name.Length)
			{
				name += "\0";
			}
			await SetString(name);
		}
	}
}
