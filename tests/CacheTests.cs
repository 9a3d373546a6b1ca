using System;
using Xunit;
using zentavik;

namespace ZentavikTests
{
    public class CacheTests
    {
        [Fact]
        public void ClearByHostRemovesTheHostAsSetItemStoredIt()
        {
            var cache = ZentavikCache.Instance;
            cache.setItem("http://Example.COM/a", "Example.COM", "cat5", 2000000000);
            cache.clearByHost("Example.COM");
            // An empty string is what getItem returns on a miss, so the stored entry is gone under
            // the host as given.
            Assert.Equal("", cache.getItem("http://Example.COM/a", DateTime.Now));
        }

        [Fact]
        public void StoredItemComesBackFromMemoryAndFromTheDatabase()
        {
            var cache = ZentavikCache.Instance;
            string url = "http://cache.test/" + Guid.NewGuid();
            cache.setItem(" " + url.ToUpper() + " ", "cache.test", "cat2", 2000000000);
            Assert.Equal("cat2", cache.getItem(url, DateTime.Now));
            // Only memory is emptied here, so the next read has to come from the database.
            cache.clearCache();
            Assert.Equal("cat2", cache.getItem(url, DateTime.Now));
            Assert.Equal("", cache.getItem("http://unknown.test/" + Guid.NewGuid(), DateTime.Now));
        }

        [Fact]
        public void ClearCacheDBRemovesRowsOlderThanTheLifetime()
        {
            var cache = ZentavikCache.Instance;
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            string old = "http://old.test/" + Guid.NewGuid(), fresh = "http://fresh.test/" + Guid.NewGuid();
            // The rows are 100010 and 99990 seconds old, 10 seconds either side of the
            // 100000-second lifetime, so only the first is purged.
            cache.setItem(old, "old.test", "cat3", now - 100010);
            cache.setItem(fresh, "fresh.test", "cat4", now - 99990);
            // Memory is emptied first so that both reads go to the database.
            cache.clearCache();
            cache.clearCacheDB();
            Assert.Equal("", cache.getItem(old, DateTime.Now));
            Assert.Equal("cat4", cache.getItem(fresh, DateTime.Now));
        }
    }
}
