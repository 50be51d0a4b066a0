/*
 * Reads the bundled data files with strict JSON settings, so the files must fit their classes
 * exactly, and checks that every public static string resource has text.
 */
using System.Linq;
using System.Reflection;
using Model;
using Newtonsoft.Json;
using Xunit;

namespace Gandalf.Tests
{
    public class ResourcesTests
    {
        static T Strict<T>(string name)
        {
            // MissingMemberHandling.Error throws when the JSON holds a member that the target type
            // lacks.
            return JsonConvert.DeserializeObject<T>(TestSetup.Data(name), new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
        }

        [Fact]
        public void TheDataTheStartReadsFitsItsClasses()
        {
            var connectivity = Strict<Connectivity>("HearingInstrumentChecker.json");
            Assert.NotEmpty(connectivity.ProductInformationPlatform);
            Assert.NotEmpty(connectivity.ProductInformationPricePoint);
            Strict<CommonBrand>("common_conf.json");
            var demo = Strict<DemoModeConfiguration>("DemoModeConfiguration.json");
            Assert.Equal(10, demo.DemoHearingInstrumentDescriptor.DemoProgramDescriptors.Count);
            foreach (var os in new[] { "Droid", "iOS" })
                Assert.NotEmpty(Strict<WhatsNewData>(os + ".whats_new.json").WhatsNewItems);
            // Plain deserializing gives 10 program descriptors but the loader returns 11, so
            // LoadDemoModeConfiguration adds one.
            Assert.Equal(11, DemoModeConfiguration.LoadDemoModeConfiguration(TestSetup.Data("DemoModeConfiguration.json")).DemoHearingInstrumentDescriptor.DemoProgramDescriptors.Count);
        }

        [Fact]
        public void EveryStringHasAValue()
        {
            // Reads each static string property with a null target and keeps the names whose value
            // is null, empty or blank.
            var empty = typeof(Resources.Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string) && string.IsNullOrWhiteSpace((string)p.GetValue(null)))
                .Select(p => p.Name);
            Assert.Empty(empty);
        }
    }
}
