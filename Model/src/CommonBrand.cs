/*
 * LoadCommonCheckerJson stores a CommonBrand in the static CommonBrandData slot exactly as given;
 * until it is called, readers of CommonBrandData get null.
 */
namespace Model
{
    public class CommonBrand
    {
        
        public bool AIAssistantEnabled { get; set; }

        public CommonBrand()
        {

        }
    }

    public static class CommonCheckerJSON
    {
        public static CommonBrand CommonBrandData { get; set; }

        public static void LoadCommonCheckerJson(CommonBrand JSON)
        {
            CommonBrandData = JSON;
        }

    }

    public class Config
    {
        public Config()
        {
        }
    }
}
