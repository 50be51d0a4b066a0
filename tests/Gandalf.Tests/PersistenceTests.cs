/*
 * Tests the Android persistence manager over a temp folder of its own for each test instance.
 * Typed settings persist across manager instances, unset keys read as defaults, wildcard lookups
 * match substrings, and each write raises a change event. NewManager builds a new manager on the
 * same folder through a fake Context, blocking on the factory's task. Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Persistence;
using Persistence.Droid;
using Xunit;

namespace Gandalf.Tests
{
    public class PersistenceTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "persistence-" + Guid.NewGuid());

        IPersistenceManager NewManager() =>
            (IPersistenceManager)new PersistenceDroidManagerFactory(new Context(folder, "test.app")).CreateInstance().Result;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void SettingsOfEachTypeSurviveANewManagerOnTheSameFolder()
        {
            var first = NewManager();
            first.SetUserSetting("s", "text");
            first.SetUserSetting("i", 42);
            first.SetUserSetting("b", true);
            // A second manager on the same folder reads what the first one wrote, so the values
            // are stored rather than held in memory only.
            var second = NewManager();
            Assert.Equal("text", second.GetUserSettingAsString("s"));
            Assert.Equal(42, second.GetUserSettingAsInt("i"));
            Assert.True(second.GetUserSettingAsBool("b"));
            Assert.True(second.GetUserSettingAsBoolNullable("b"));
        }

        [Fact]
        public void UnsetSettingsReadAsDefaults()
        {
            var manager = NewManager();
            // Each type has its own default for a missing key: empty text, -1, false, and null for
            // the nullable bool.
            Assert.Equal("", manager.GetUserSettingAsString("none"));
            Assert.Equal(-1, manager.GetUserSettingAsInt("none"));
            Assert.False(manager.GetUserSettingAsBool("none"));
            Assert.Null(manager.GetUserSettingAsBoolNullable("none"));
        }

        [Fact]
        public void WildCardMatchesKeysContainingIt()
        {
            var manager = NewManager();
            manager.SetUserSetting("whatsnew.shown.1", true);
            manager.SetUserSetting("shown.whatsnew.2", 2);
            manager.SetUserSetting("other", "x");
            // Matches the text anywhere in a key, not only at the start. The result order is not
            // fixed, so the keys are sorted before comparing.
            var found = manager.GetUserSettingsForStringWildCard("whatsnew");
            Assert.Equal(new[] { "shown.whatsnew.2", "whatsnew.shown.1" }, found.Select(x => x.Key).OrderBy(x => x));
            // The value keeps its stored int type.
            Assert.Equal(2, found.Single(x => x.Key == "shown.whatsnew.2").Value);
        }

        [Fact]
        public void WritingASettingRaisesTheChangeEventWithItsName()
        {
            var manager = NewManager();
            var names = new List<string>();
            // The event passes the name of each setting in write order.
            manager.OnUserSettingChanged += names.Add;
            manager.SetUserSetting("a", "x");
            manager.SetUserSetting("b", 1);
            manager.SetUserSetting("c", false);
            Assert.Equal(new[] { "a", "b", "c" }, names);
        }
    }
}
