/*
 * These tests drive the demo app the way a user would, through AppHost text commands. The commands
 * are view-model paths invoked as commands, plus "set", "place", "enter" and "back". The tests
 * then check the resulting state on the left and right hearing instruments, the favourite manager
 * or the current screen. Each test opens its own demo host in a using block, so the host is
 * disposed even when an assertion fails. The static accessors resolve their singletons on every
 * read, so a value read after app.Restart comes from whatever is registered at that moment. The
 * instruments are reached through IHearingModel's current hearing system.
 */
using System.Linq;
using System.Threading;
using Gandalf.Home.Program;
using Gandalf.ViewModels;
using Model;
using MvvmCross.Platform;
using Persistence;
using Xunit;
using static Gandalf.Tests.AppHost;

namespace Gandalf.Tests
{
    /// <summary>Sound control on the home screen, in demo mode, typed as a user would.</summary>
    public class SoundTests
    {
        /// <summary>
        /// Expression-bodied, so the IHearingModel singleton is looked up again on every access
        /// rather than cached in a field.
        /// </summary>
        static IHearingInstrument Left => Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem.HILeft;
        static IHearingInstrument Right => Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem.HIRight;
        static FavoriteManager Favorites => Mvx.GetSingleton<FavoriteManager>();
        /// <summary>
        /// Casts the session's first screen to MainViewModel, so it throws InvalidCastException if
        /// any other view model is at index 0.
        /// </summary>
        static HomeViewModel Home(AppHost app) => ((MainViewModel)app.Session.Screens[0]).Home;

        /// <summary>
        /// Sets a place first and then goes through the add-favourite editor: the name in section
        /// 0, the map region and map switch in section 1, a button on the screen current at that
        /// point, and save. The favourite test later reads latitude 55.6761 back from a saved
        /// favourite, so the place command must come before SaveCommand.
        /// </summary>
        static void AddFavouriteHere(AppHost app, string name)
        {
            app.Execute("place 55.6761 12.5683");
            app.Execute("Home.ProgramOverview.AddFavoriteCommand");
            app.Execute("set Sections[0].SectionContentViewModel.FavoriteViewModel.Name " + name);
            app.Execute("Sections[1].SectionContentViewModel.FavoriteMapLocationViewModel.SetCurrentRegion");
            app.Execute("set Sections[1].SectionContentViewModel.FavoriteMapLocationViewModel.MapSwitchState true");
            // Buttons[1] is resolved against whatever screen is current after the map switch is
            // set, so this step only works in this position.
            app.Execute("Buttons[1].Click");
            app.Execute("SaveCommand");
        }

        /// <summary>
        /// A single bottom slider moves both instruments together. After the pair is split, the top
        /// slider moves only the right instrument. Joining them again brings the left instrument to
        /// the right's value.
        /// </summary>
        [Fact]
        public void VolumeRaisesMutesSplitsAndJoinsBothInstruments()
        {
            using (var app = Demo())
            {
                app.Execute("Home.VolumeSliderPair.BottomSlider.Slider.SlideChanged 0.9");
                Assert.Equal(229, Left.MicrophoneVolume.CurrentVolume);
                Assert.Equal(229, Right.MicrophoneVolume.CurrentVolume);
                app.Execute("Home.VolumeSliderPair.BottomSlider.MuteUnmuteCommand true");
                Assert.True(Left.MicrophoneVolume.Muted && Right.MicrophoneVolume.Muted);
                app.Execute("Home.VolumeSliderPair.BottomSlider.MuteUnmuteCommand false");
                Assert.False(Left.MicrophoneVolume.Muted || Right.MicrophoneVolume.Muted);
                // Splitting the pair is what lets the next slide change Right (to 77) while Left
                // keeps 229.
                app.Execute("Home.VolumeSliderPair.CollapseSplitCommand true");
                app.Execute("Home.VolumeSliderPair.TopSlider.Slider.SlideChanged 0.3");
                Assert.Equal(77, Right.MicrophoneVolume.CurrentVolume);
                Assert.Equal(229, Left.MicrophoneVolume.CurrentVolume);
                // On rejoining, Left takes Right's 77 instead of Right taking Left's 229.
                app.Execute("Home.VolumeSliderPair.CollapseSplitCommand false");
                Assert.Equal(77, Left.MicrophoneVolume.CurrentVolume);
            }
        }

        /// <summary>
        /// The test expects carousel item 4 to make the device slider pair visible. The device
        /// volume and mute must then reach both instruments.
        /// </summary>
        [Fact]
        public void StreamerVolumeAndMuteReachBothInstrumentsOnAStreamingProgram()
        {
            using (var app = Demo())
            {
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[4]");
                Assert.True(Home(app).DeviceVisible);
                // Slide value 0.4 is expected to give device volume 102 on both instruments.
                app.Execute("Home.DeviceSliderPair.BottomSlider.Slider.SlideChanged 0.4");
                Assert.Equal(102, Left.DeviceVolume.CurrentVolume);
                Assert.Equal(102, Right.DeviceVolume.CurrentVolume);
                app.Execute("Home.DeviceSliderPair.BottomSlider.MuteUnmuteCommand true");
                Assert.True(Left.DeviceVolume.Muted && Right.DeviceVolume.Muted);
            }
        }

        /// <summary>
        /// Switches programs through the carousel, the cards and the overview. It then saves a
        /// favourite on the third program and selects it from the carousel.
        /// </summary>
        [Fact]
        public void ProgramsSwitchFromTheCarouselTheCardsTheOverviewAndToAFavourite()
        {
            using (var app = Demo())
            {
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[1]");
                Assert.Equal(ProgramIndex.Second, Left.SelectedProgramIndex);
                app.Execute("Home.CardModel.OnCardSelected Home.CardModel.Cards[2]");
                // SpinUntil polls for up to 3000 ms and returns false on timeout, so a change that
                // never arrives fails the assert rather than hanging.
                Assert.True(SpinWait.SpinUntil(() => Left.SelectedProgramIndex == ProgramIndex.Third && Right.SelectedProgramIndex == ProgramIndex.Third, 3000));
                // The overview rebuilds its sections when the instruments report their new state: tap again if the tap fell in a rebuild.
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    // The tap is repeated inside the poll, so a tap that landed during a section
                    // rebuild is simply tried again. Sections[1].Programs[1] is expected to select
                    // StreamerB.
                    app.Execute("Home.ProgramOverview.SelectProgramItemCommand Home.ProgramOverview.Sections[1].Programs[1]");
                    return Left.SelectedProgramIndex == ProgramIndex.StreamerB;
                }, 3000));
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[2]");
                // The favourite is saved with whatever name the editor proposes while the third
                // program is selected; no name is typed.
                app.Execute("Home.ProgramOverview.AddFavoriteCommand");
                app.Execute("SaveCommand");
                // Choosing another carousel item must clear the favourite's selected flag.
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[0]");
                Assert.False(Favorites.Favorites[0].IsSelected);
                // Carousel item 6 is expected to be the favourite saved above. Selecting it marks
                // it selected and restores the third program it was taken from.
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[6]");
                Assert.True(Favorites.Favorites[0].IsSelected);
                Assert.Equal(ProgramIndex.Third, Left.SelectedProgramIndex);
            }
        }

        /// <summary>
        /// Program renaming refuses an empty name and refuses to open an auto program for editing.
        /// </summary>
        [Fact]
        public void AProgramIsRenamedButNotToAnEmptyNameNorAnAutomaticOne()
        {
            using (var app = Demo())
            {
                app.Execute("Home.ProgramOverview.BeginEditProgramNamesCommand");
                app.Execute("Home.ProgramOverview.SelectProgramItemCommand Home.ProgramOverview.Sections[0].Programs[2]");
                // The text after "set Name " is empty, so the name is cleared. Execute's returned
                // text is then expected to report that save is disabled.
                app.Execute("set Name ");
                Assert.Contains("SaveCommand is disabled", app.Execute("SaveCommand"));
                app.Execute("set Name Garden");
                app.Execute("SaveCommand");
                // The rename is checked on the right instrument, which shows that it reaches both
                // sides and not only the selected one.
                Assert.Equal("Garden", Right.GetProgramForIndex(ProgramIndex.Third).Name);
                // A program item built by hand carries the AutoPhone index, cast to ushort for
                // ProgramInformation.Index. Session.Run executes the reflect and select calls
                // inside the session while name-editing mode from the start of the test is still
                // on.
                var auto = new ProgramItemViewModel(ColorStyles.Dark);
                app.Session.Run(() =>
                {
                    auto.ReflectBasedOnProgram(new ProgramInformation { Index = (ushort)ProgramIndex.AutoPhone });
                    Home(app).ProgramOverview.SelectProgramItemCommand.Execute(auto);
                });
                // Instead of an editor, the current screen must be a dialog with this title.
                Assert.Equal("Cannot edit autoprogram", Assert.IsType<DialogViewModel>(app.Current).TitleViewModel.Text);
            }
        }

        /// <summary>
        /// The second smart button on the first card toggles: one select sets bass to 8 on both
        /// instruments, and a second select returns bass to the value captured before.
        /// </summary>
        [Fact]
        public void ASmartButtonAppliesItsAdjustmentAndUndoesIt()
        {
            using (var app = Demo())
            {
                // The starting bass is captured so the undo can be checked against it without
                // knowing the fitted value.
                var bass = Left.GainInfo.Bass;
                app.Execute("Home.CardModel.Cards[0].SmartButtons[1].OnSelect");
                Assert.Equal(8, Left.GainInfo.Bass);
                Assert.Equal(8, Right.GainInfo.Bass);
                app.Execute("Home.CardModel.Cards[0].SmartButtons[1].OnSelect");
                Assert.Equal(bass, Left.GainInfo.Bass);
            }
        }

        /// <summary>
        /// Fine tuning changes the noise-reduction mode and the treble gain. The footer's first
        /// button restores the fitted values, and closing returns to the main screen.
        /// </summary>
        [Fact]
        public void FineTuningChangesTheEnhancerAndTheGainsAndResetRestoresTheFittedValues()
        {
            using (var app = Demo())
            {
                var treble = Left.GainInfo.Treble;
                app.Execute("Home.ShowFineTuning");
                // Option 3 of the PNR selector is expected to set the Pnr.Mode feature to
                // "Strong".
                app.Execute("SoundEnhancer.PNR.Select 3");
                Assert.Equal("Strong", Left.GetSelectedProgram().GetCurrentFeatureValueNameForFeatureWithName("Pnr.Mode"));
                app.Execute("GainViewModel.BassMiddleTrebleSliders[2].Slider.SlideChanged 0.2");
                Assert.True(Right.GainInfo.Treble > treble);
                // After this button the mode is expected to read "Mild" and the treble to equal
                // the value captured at the start, both checked on the other instrument than the
                // one changed.
                app.Execute("FooterViewModel.ButtonList[0].Click");
                Assert.Equal("Mild", Right.GetSelectedProgram().GetCurrentFeatureValueNameForFeatureWithName("Pnr.Mode"));
                Assert.Equal(treble, Left.GainInfo.Treble);
                app.Execute("CloseFineTuneCommand");
                Assert.IsType<MainViewModel>(app.Current);
            }
        }

        /// <summary>
        /// The test expects carousel item 3 to offer the tinnitus tab at index 1 of the fine-tuning
        /// panel.
        /// </summary>
        [Fact]
        public void TheTinnitusSoundGeneratorChangesSoundVariationAndFrequency()
        {
            using (var app = Demo())
            {
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[3]");
                app.Execute("Home.ShowFineTuning");
                app.Execute("set TabPanel.SelectedIndex 1");
                app.Execute("TinnitusViewModel.NaturalSounds.Buttons[0].Click");
                Assert.Equal("Brook", Left.GetSelectedProgram().GetCurrentFeatureValueNameForFeatureWithName("Tsg.NaturalSound.Unified"));
                app.Execute("TinnitusViewModel.Amplitude.Buttons[2].Click");
                Assert.Equal("Moderate", Right.GetSelectedProgram().GetCurrentFeatureValueNameForFeatureWithName("Tsg.AmplitudeModulationAttenuation"));
                app.Execute("TinnitusViewModel.Noise.SelectLeftFrequenceCommand TinnitusViewModel.Noise.Values[2]");
                // Only checks that the highpass cutoff is no longer "500Hz", not which frequency
                // it became.
                Assert.NotEqual("500Hz", Left.GetSelectedProgram().GetCurrentFeatureValueNameForFeatureWithName("Tsg.HighpassCutoffFrequency"));
                // The filters' slider mappings run from the first frequency to the last.
                var highpass = new Classes.HighpassSliderAdvancedFeaturesValueMapping();
                var lowpass = new Classes.LowpassSliderAdvancedFeaturesValueMapping();
                // For both filters, feature integers 1 and 6 must map to slider ends 0 and 1. The
                // tuple compares both ends in one assert.
                Assert.Equal((0f, 1f), (highpass.SliderValueFloatFromFeatureInteger(1), highpass.SliderValueFloatFromFeatureInteger(6)));
                Assert.Equal((0f, 1f), (lowpass.SliderValueFloatFromFeatureInteger(1), lowpass.SliderValueFloatFromFeatureInteger(6)));
            }
        }

        /// <summary>
        /// Covers adding, refusing, renaming and deleting favourites, then a restart that must keep
        /// the one favourite left.
        /// </summary>
        [Fact]
        public void FavouritesAreSavedEditedAndDeletedWithinTheirNameLimitsAndSurviveARestart()
        {
            using (var app = Demo())
            {
                AddFavouriteHere(app, "Office");
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[1]");
                app.Execute("Home.ProgramOverview.AddFavoriteCommand");
                // The refused names are a longer name containing a space, the existing "Office"
                // differing only in case, and an empty name. For each, Execute's text must report
                // save as disabled.
                foreach (var refused in new[] { "Kitchen table", "office", "" })
                {
                    app.Execute("set Sections[0].SectionContentViewModel.FavoriteViewModel.Name " + refused);
                    Assert.Contains("SaveCommand is disabled", app.Execute("SaveCommand"));
                }
                app.Execute("set Sections[0].SectionContentViewModel.FavoriteViewModel.Name Kitchen");
                app.Execute("SaveCommand");
                app.Execute("Home.ProgramOverview.BeginEditProgramNamesCommand");
                // In name-editing mode, Sections[2] lists the favourites. Its first entry is
                // renamed and its second deleted through the dialog's second button.
                app.Execute("Home.ProgramOverview.SelectProgramItemCommand Home.ProgramOverview.Sections[2].Programs[0]");
                app.Execute("set Sections[0].SectionContentViewModel.FavoriteViewModel.Name Garden");
                app.Execute("SaveCommand");
                app.Execute("Home.ProgramOverview.SelectProgramItemCommand Home.ProgramOverview.Sections[2].Programs[1]");
                app.Execute("ShowDeleteDialogCommand");
                app.Execute("Buttons[1].Click");
                // Restart keeps the host's data, so the favourite list below is read back from
                // persistence.
                app.Restart();
                // Assert.Single fails if the deletion did not persist or the rename added an
                // entry.
                var favourite = Assert.Single(Favorites.Favorites);
                Assert.Equal("Garden", favourite.FriendlyName);
                Assert.Equal(55.6761, favourite.Latitude);
            }
        }

        /// <summary>
        /// AddFavorite must refuse an empty name, and once the list holds MaxNumberOfFavorites
        /// entries the manager, the add command and AddFavorite must all refuse another.
        /// </summary>
        [Fact]
        public void TheFavouriteManagerRefusesAnUnnamedFavouriteAndStopsAtTheMaximumCount()
        {
            using (var app = Demo())
            {
                var unnamed = Favorites.CreateFavoriteSnapShotFromHI();
                unnamed.FriendlyName = "";
                // ThrowsAsync returns a task. Wait blocks on it so a missing exception fails this
                // test instead of being lost.
                Assert.ThrowsAsync<System.ArgumentException>(() => Favorites.AddFavorite(unnamed)).Wait();
                // Filling runs inside the session and uses AddUnmodifiedFavorite, so the names
                // "Fav 0", "Fav 1"… bypass the editor.
                app.Session.Invoke(() =>
                {
                    for (var i = 0; i < Favorites.MaxNumberOfFavorites; i++)
                    {
                        var favourite = Favorites.CreateFavoriteSnapShotFromHI();
                        favourite.FriendlyName = "Fav " + i;
                        Favorites.AddUnmodifiedFavorite(favourite);
                    }
                });
                Assert.Equal(FavoriteManager.AddFavoriteEnumStatus.MaximumNumberExceeded, Favorites.CanAddFavorite());
                app.Execute("Home.ProgramOverview.AddFavoriteCommand");
                // The add command must show a dialog with this message rather than open the
                // editor.
                Assert.Equal("You have reached the maximum number of favorites.", Assert.IsType<DialogViewModel>(app.Current).MessageViewModel.Text);
                Assert.ThrowsAsync<MaxNumberOfFavoritesException>(() => Favorites.AddFavorite(Favorites.CreateFavoriteSnapShotFromHI())).Wait();
            }
        }

        /// <summary>
        /// A favourite saved before a restart is entered through the "enter 1" command. With
        /// auto-activate on it becomes selected and the first program returns. With auto-activate
        /// off a dialog appears and the second program stays.
        /// </summary>
        [Fact]
        public void EnteringAFavouritesPlaceAfterARestartSwitchesToItOrAsksWhenAutoActivateIsOff()
        {
            using (var app = Demo())
            {
                AddFavouriteHere(app, "Office");
                app.Restart();
                app.Execute("set More.AutoActivateSwitch.SwitchViewModel.SelectedValue true");
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[1]");
                app.Execute("enter 1");
                Assert.True(Favorites.Favorites[0].IsSelected);
                Assert.Equal(ProgramIndex.First, Left.SelectedProgramIndex);
                app.Execute("set More.AutoActivateSwitch.SwitchViewModel.SelectedValue false");
                app.Execute("Home.TopCaruselle.SelectProgramItemCommand Home.TopCaruselle.Items[1]");
                app.Execute("enter 1");
                Assert.IsType<DialogViewModel>(app.Current);
                Assert.Equal(ProgramIndex.Second, Left.SelectedProgramIndex);
            }
        }

        /// <summary>
        /// Tips appear both from the archive and on their own. "Got it" and "No thanks" each mark a
        /// tip shown, and the shown state must survive a restart and a reload.
        /// </summary>
        [Fact]
        public void TipsShowFromTheArchiveAndOnTheirOwnAndGotItOrNoThanksAct()
        {
            using (var app = Demo())
            {
                app.Execute("set More.NudgingSwitchEnabled true");
                app.Execute("Personal.Menu.MenuItemClick Personal.Menu.Groups[1].Items[1]");
                app.Execute("OnItemClickedCommand Menu.Groups[1].Items[0]");
                app.Execute("back");
                app.Execute("Home.SetNudgeMessage");
                // The tip object is kept so its Shown flag can be read after the dialog button
                // acts on it.
                var tip = Home(app).NudgeMessage;
                Assert.True(tip.ShowFromArchive);
                app.Execute("Home.GetNudgeDialogButtons Home.NudgeMessage");
                app.Execute("Home.NudgingDialogButtons[1].Click");
                Assert.True(tip.Shown);
                // Tips of their own come once the entry flow was done; accelerated, they need no waiting.
                var settings = global::Common.Singleton.Get<IPersistenceManager>().Result;
                settings.SetUserSetting("settings.entry.flow.completed", true);
                settings.SetUserSetting("settings.nudging.accelerated.mode", true);
                app.Execute("set More.GuidingTipsSwitch.SwitchViewModel.SelectedValue true");
                // Two page elements are selected, each confirmed with the footer's first button,
                // before the tips status is expected to be on.
                app.Execute("set PageElements[5].IsSelected true");
                app.Execute("Footer.ButtonList[0].Click");
                app.Execute("set PageElements[4].IsSelected true");
                app.Execute("Footer.ButtonList[0].Click");
                Assert.True(Home(app).NudgingStatus);
                app.Execute("Home.SetNudgeMessage");
                tip = Home(app).NudgeMessage;
                Assert.False(tip.ShowFromArchive || tip.Shown);
                app.Execute("Home.GetNudgeDialogButtons Home.NudgeMessage");
                // Button 0 must mark the tip shown and turn both the tips status and the
                // guiding-tips switch off.
                app.Execute("Home.NudgingDialogButtons[0].Click");
                Assert.True(tip.Shown);
                Assert.False(Home(app).NudgingStatus);
                Assert.False(Home(app).MainViewModel.More.GuidingTipsSwitch.SwitchViewModel.SelectedValue);
                app.Restart();
                // Two tips are counted as shown after the restart: the archive tip and the tip
                // shown on its own.
                Assert.Equal(2, Mvx.GetSingleton<Nudging.NudgingManager>().nudgefunctionalinfo.Count(x => x.Shown));
                Assert.False(Home(app).NudgingStatus);
                // Reloaded without clearing, the tips keep what was shown.
                app.Session.Invoke(() => Mvx.GetSingleton<Nudging.NudgingManager>().ReloadItems(false));
                Assert.Equal(2, Mvx.GetSingleton<Nudging.NudgingManager>().nudgefunctionalinfo.Count(x => x.Shown));
                // Back to the tips from an archive tip, the switch turned on after the tip was chosen.
                app.Execute("Personal.Menu.MenuItemClick Personal.Menu.Groups[1].Items[1]");
                app.Execute("OnItemClickedCommand Menu.Groups[1].Items[0]");
                app.Execute("back");
                app.Execute("set More.GuidingTipsSwitch.SwitchViewModel.SelectedValue true");
                app.Execute("back");
                app.Execute("Home.SetNudgeMessage");
                app.Execute("Home.GetNudgeDialogButtons Home.NudgeMessage");
                // Only checks that Execute's returned text reports no exception for this sequence.
                Assert.DoesNotContain("Exception", app.Execute("Home.NudgingDialogButtons[0].Click"));
            }
        }
    }
}
