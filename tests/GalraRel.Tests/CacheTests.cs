/*
 * Round-trips articles through the on-disk cache and ages out articles that stop arriving. Each
 * test points the static cache folder at a fresh temp directory, so caches from different tests
 * never share files. ChannelManager.UpdateCache is the only way articles enter or leave a Cache
 * here, and the test checks both the in-memory lookups and what a freshly built Cache loads from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalraRel.Screensaver;
using GalraRel.Screensaver.Configuration;
using GalraRel.Screensaver.Model;
using Xunit;

namespace GalraRel.Tests
{
    public class CacheTests
    {
        private readonly string folder;

        /// <summary>
        /// Both settings are static. They are set in the constructor, which xUnit runs once per
        /// test.
        /// </summary>
        public CacheTests()
        {
            folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            ScreensaverSettings.CacheFolder = folder;
            Globals.ArticleMaximumAge = 3;
        }

        private static article Story(string id)
        {
            return new article { id = id, headline = "Headline " + id, url = "http://127.0.0.1/" + id };
        }

        [Fact]
        public void UpdatedArticles_AreSaved_AndLoadedByANewCacheMarkedCached()
        {
            var cache = new Cache("home");
            // A channel with no file in the new folder loads as an empty list.
            Assert.Empty(cache.Load(""));

            new ChannelManager().UpdateCache(cache, new List<article> { Story("a1"), Story("a2") });

            Assert.Equal(2, cache.Size);
            Assert.Equal("Headline a2", cache.Find("a2").headline);

            // A second Cache with the same channel name must read what the first one saved.
            List<article> loaded = new Cache("home").Load("");
            Assert.Equal(2, loaded.Count);
            Assert.All(loaded, a => Assert.True(a.IsCached && a.IsLoadedFromCache));
            Assert.Contains(loaded, a => a.id == "a1" && a.headline == "Headline a1");
            // Each channel name has its own store, so "sport" sees none of the "home" articles.
            Assert.Empty(new Cache("sport").Load(""));
        }

        [Fact]
        public void ArticleThatStopsArriving_IsRemovedWithItsImages_OnceTooOld()
        {
            var cache = new Cache("home");
            var manager = new ChannelManager();
            int updates = 0;
            cache.CacheUpdatedEventHandler += (s, e) => updates++;

            article old = Story("old");
            old.SmallImageCachePath = folder + "old_small.jpg";
            old.LargeImageCachePath = folder + "old_large.jpg";
            File.WriteAllText(old.SmallImageCachePath, "small");
            File.WriteAllText(old.LargeImageCachePath, "large");

            // The first update holds both stories. Each of the next three leaves out "old". With a
            // maximum age of 3, "old" is still found before each of those updates and is gone
            // after the third.
            manager.UpdateCache(cache, new List<article> { old, Story("kept") });
            for (int i = 0; i < 3; i++)
            {
                Assert.NotNull(cache.Find("old"));
                manager.UpdateCache(cache, new List<article> { Story("kept") });
            }

            Assert.Null(cache.Find("old"));
            Assert.False(File.Exists(old.SmallImageCachePath));
            Assert.False(File.Exists(old.LargeImageCachePath));
            Assert.NotNull(cache.Find("kept"));
            // One CacheUpdated event per UpdateCache call: 1 initial update plus 3 in the loop
            // gives 4.
            Assert.Equal(4, updates);
            Assert.DoesNotContain(new Cache("home").Load(""), a => a.id == "old");
        }
    }
}
