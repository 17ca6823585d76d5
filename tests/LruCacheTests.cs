using SqlPulse.Services;
using Xunit;

namespace SqlPulse.Tests
{
    public class LruCacheTests
    {
        [Fact]
        public void LruCachePromotesHitsAndEvictsLeastRecentlyUsed()
        {
            var cache = new LruCache<string, int>(2);
            cache.GetOrAdd("a", _ => 1);
            cache.GetOrAdd("b", _ => 2);
            // The hit returns the cached value and makes "a" most recent, so "b" goes next.
            Assert.Equal(1, cache.GetOrAdd("a", _ => 99));
            cache.GetOrAdd("c", _ => 3);

            Assert.Equal(new[] { 3, 1 }, cache.Snapshot());
            Assert.Equal(1, cache.EvictedCount);
            Assert.Equal(20, cache.GetOrAdd("b", _ => 20));
        }
    }
}
