using System.Reflection;
using Xunit;
using zentavik;

namespace ZentavikTests
{
    public class PropertiesTests
    {
        [Fact]
        public void StoredCacheTimestampIsReadBackAfterARestart()
        {
            var properties = ZentavikProperties.Instance;
            properties.setСacheTS("42");
            // A new process starts with the field's default.
            typeof(ZentavikProperties).GetField("cacheTS", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(properties, "1");
            Assert.Equal("42", properties.getСacheTS());
        }
    }
}
