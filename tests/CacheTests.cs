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
            Assert.Equal("", cache.getItem("http://Example.COM/a", DateTime.Now));
        }
    }
}
