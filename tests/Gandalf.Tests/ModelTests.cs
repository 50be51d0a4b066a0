/*
 * Tests the hearing model: the demo system built from its JSON configuration, parsing of dotted
 * product names, volumes kept per program, switching between demo and live systems, and stored
 * pairing and lock-in settings. xUnit creates a new class instance for each test, so each test
 * gets managers installed into a fresh folder by TestSetup.InstallManagers. Dispose resets
 * Singleton and deletes that folder. NewModel builds a HearingModel from the demo configuration
 * with a program-name callback that returns null unless the test supplies one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Model;
using Persistence;
using Xunit;

namespace Gandalf.Tests
{
    public class ModelTests : IDisposable
    {
        readonly string folder = TestSetup.InstallManagers();

        public void Dispose()
        {
            Singleton.Reset();
            Directory.Delete(folder, true);
        }

        static HearingModel NewModel(bool runningInDevice, GetDemoModeProgramName names = null) =>
            new HearingModel(runningInDevice, true, TestSetup.Data("DemoModeConfiguration.json"), names ?? ((env, accessory) => null), new HearingInstrumentCheckerFactory());

        [Fact]
        public void DemoSystemIsBuiltFromTheDemoConfiguration()
        {
            // The callback names only the SASType1 accessory program "TV1"; returning null leaves
            // a program with its configured name.
            var system = NewModel(false, (env, accessory) => accessory == ProgramAccessoryType.SASType1 ? "TV1" : null).CurrentHearingSystem;
            Assert.Equal(HearingSystemConfiguration.Binaural, system.GetHearingSystemConfiguration());
            Assert.True(system.HearingSystemFullyConnected());
            foreach (var hi in system.HearingInstruments)
            {
                Assert.Equal(HearingInstrumentState.Connected, hi.State);
                // Shown names are cut to ten characters, so "Tinnitus relief" appears as "Tinnitus
                // r", while OriginalName keeps the full text.
                Assert.Equal(new[] { "All-around", "Restaurant", "Outdoor", "Tinnitus r", "TV1", "Partner mi" }, hi.AvailablePrograms.Select(p => p.Name));
                Assert.Equal("Tinnitus relief", hi.GetProgramForIndex(ProgramIndex.Fourth).OriginalName);
                Assert.Equal(ProgramIndex.First, hi.SelectedProgramIndex);
                Assert.Equal(new Volume(170, false), hi.MicrophoneVolume);
                Assert.Equal(10, hi.BatteryLevel);
                Assert.Equal(ProductInformationPlatform.Dooku1, hi.Info.ProductInfo.Platform);
            }
            // The left streamer B program is the spouse microphone.
            Assert.Equal(ProgramDeviceType.StreamerSpouseMic, system.HILeft.GetProgramForIndex(ProgramIndex.StreamerB).DeviceType);
        }

        [Fact]
        public void ProductInformationReadsTheDeviceName()
        {
            // Each dot-separated field of the name sets one property; the last segment gives form
            // factor, battery size, microphone and device configuration.
            var info = new ProductInformation("RS.D1.Top.BeBTE45DWHO.0.0");
            Assert.Equal((ProductInformationBrand.ReSound, ProductInformationPlatform.Dooku1, ProductInformationPricePoint.TopSegment, ProductInformationPricePointFamily.Regular),
                (info.Brand, info.Platform, info.PricePoint, info.PricePointFamily));
            Assert.Equal((ProductInformationFormFactor.BTE, ProductInformationBatterySize.BAT45, ProductInformationMicrophoneConfiguration.Dual, ProductInformationDeviceConfiguration.HO),
                (info.FormFactor, info.BatterySize, info.MicrophoneConfiguration, info.DeviceConfiguration));
            // A three-field name still parses; its price point counts as a key account with the
            // short form Basic.
            var keyAccount = new ProductInformation("BT.P5.SPB");
            Assert.Equal((ProductInformationBrand.Obrirex, ProductInformationPricePoint.BasicSegment, ProductInformationPricePointShortForm.Basic), (keyAccount.Brand, keyAccount.PricePoint, keyAccount.PricePointShortForm));
            Assert.True(keyAccount.IsKeyAccountPricePoint);
            // Unknown codes leave every field at None instead of throwing.
            var malformed = new ProductInformation("XX.Q9.Topp.Be");
            Assert.Equal((ProductInformationBrand.None, ProductInformationPlatform.None, ProductInformationPricePoint.None, ProductInformationProject.None),
                (malformed.Brand, malformed.Platform, malformed.PricePoint, malformed.Project));
        }

        [Fact]
        public void ProgramSelectionAndVolumesFollowTheProgramInDemo()
        {
            var system = NewModel(false).CurrentHearingSystem;
            var left = system.HILeft;
            // Setting the program on the system applies it to both instruments.
            system.SetSelectedProgramIndex(ProgramIndex.Second);
            Assert.All(system.HearingInstruments, hi => Assert.Equal(ProgramIndex.Second, hi.SelectedProgramIndex));
            // StreamerC is not taken by the left instrument, which keeps Second.
            system.SetSelectedProgramIndex(ProgramIndex.StreamerC);
            Assert.Equal(ProgramIndex.Second, left.SelectedProgramIndex);

            left.MicrophoneVolume = new Volume(120, false);
            // Muting keeps the earlier level: 120 unmuted followed by (90, muted) reads back as
            // (120, muted).
            left.MicrophoneVolume = new Volume(90, true);
            Assert.Equal(new Volume(120, true), left.MicrophoneVolume);
            // Volume is kept per program. Third shows the demo default of 170 unmuted, and going
            // back to Second restores 120 muted.
            left.SelectedProgramIndex = ProgramIndex.Third;
            Assert.Equal(new Volume(170, false), left.MicrophoneVolume);
            left.SelectedProgramIndex = ProgramIndex.Second;
            Assert.Equal(new Volume(120, true), left.MicrophoneVolume);
        }

        [Fact]
        public void HearingModelSwitchesBetweenDemoAndLiveSystems()
        {
            Assert.True(NewModel(false).DemoMode);
            var model = NewModel(true);
            Assert.False(model.DemoMode);
            // Outside demo, the current system is the live one.
            Assert.Same(model.LiveHearingSystem, model.CurrentHearingSystem);
            var changes = new List<(IHearingSystem, IHearingSystem)>();
            model.CurrentHearingSystemChanged += (from, to) => changes.Add((from, to));
            // Switching raises CurrentHearingSystemChanged once, with the live system as "from"
            // and the demo system as "to".
            model.DemoMode = true;
            Assert.Equal(HearingSystemConfiguration.Binaural, model.CurrentHearingSystem.GetHearingSystemConfiguration());
            Assert.Equal(new[] { (model.LiveHearingSystem, model.CurrentHearingSystem) }, changes);
            // A new in-device model now starts in demo mode, so the choice carries over through
            // this test's installed managers.
            Assert.True(NewModel(true).DemoMode);
            // The live system stays empty while demo is shown.
            Assert.Equal(HearingSystemConfiguration.None, model.LiveHearingSystem.GetHearingSystemConfiguration());
        }

        [Fact]
        public void PairingCountsAndStoredLockInsFollowTheirRules()
        {
            // None gives 0 devices, Left and Right give 1 each, and Both gives 2.
            Assert.Equal(new[] { 0, 1, 1, 2 }, new[] { PairingConfiguration.None, PairingConfiguration.Left, PairingConfiguration.Right, PairingConfiguration.Both }.Select(c => c.DeviceCount()));
            var settings = Singleton.Get<IPersistenceManager>().Result;
            Assert.Null(settings.LockInLeftInstrument());
            Assert.Equal(BimodalSide.None, settings.BimodalLockedIn());
            settings.LockInRightInstrument("right-uuid");
            settings.UsesLockedInInstrument(true);
            settings.BimodalLockedIn(BimodalSide.Left);
            Assert.True(settings.AnyLockedInInstruments() && settings.UsesLockedInInstrument());
            Assert.Equal(BimodalSide.Left, settings.BimodalLockedIn());
            // Turning the use flag off makes AnyLockedInInstruments false even though a right
            // instrument is still stored.
            settings.UsesLockedInInstrument(false);
            Assert.False(settings.AnyLockedInInstruments() || settings.UsesLockedInInstrument());
        }
    }
}
