using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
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
            properties.setCacheTS("42");
            // A new process starts with the field's default.
            typeof(ZentavikProperties).GetField("cacheTS", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(properties, "1");
            Assert.Equal("42", properties.getCacheTS());
        }

        [Fact]
        public void TokensAndUidAreKeptInTheRegistry()
        {
            var properties = ZentavikProperties.Instance;
            properties.setAccessToken("access-1");
            properties.setUID("uid-1");
            // Reading HKLM directly shows where the value lives, not just that the getter returns
            // it.
            Assert.Equal("access-1", Registry.LocalMachine.OpenSubKey(@"Software\Zentavik\v1").GetValue("accessToken"));
            Assert.Equal("uid-1", properties.getUID());
            properties.delAccessToken();
            // The value is removed from the key, not left as an empty string.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Zentavik\v1").GetValue("accessToken"));
        }

        [Fact]
        public void ProfileIsStoredEncryptedAndLoadedBack()
        {
            var properties = ZentavikProperties.Instance;
            // With false, the delete does not throw when the tree is absent, so the test starts
            // without any profile.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Zentavik", false);
            Assert.Equal("", properties.loadProfile());
            Assert.True(properties.saveCurrentProfile("{\"age\":12}"));
            // The stored bytes differ from the UTF-8 JSON, so the profile is not written in plain
            // text.
            Assert.NotEqual(Encoding.UTF8.GetBytes("{\"age\":12}"), (byte[])Registry.LocalMachine.OpenSubKey(@"Software\Zentavik\v1").GetValue("data"));
            Assert.Equal("{\"age\":12}", properties.loadProfile());
            Assert.False(properties.saveCurrentProfile(""));
        }

        [Fact]
        public void NetworkProblemMovesToTheNextAddressAndWrapsAfterTheLast()
        {
            var properties = ZentavikProperties.Instance;
            string first = properties.getBaseUrl();
            Assert.Equal(first, properties.getBaseUrl());
            var seen = Enumerable.Range(0, 4).Select(i =>
            {
                // Each call is preceded by a network problem, so each one switches address and
                // then resets the counter to 0.
                properties.networkProblem = 2;
                return properties.getBaseUrl();
            }).ToList();
            Assert.Equal(0, properties.networkProblem);
            // With four addresses and a start at the first, the switches give the second, third,
            // fourth and then the first again.
            Assert.Equal(4, seen.Distinct().Count());
            Assert.Equal(first, seen[3]);
        }

        [Fact]
        public void DBCacheExpComesFromAppConfigOrIsADayOnNetworkProblem()
        {
            var properties = ZentavikProperties.Instance;
            // 100000 seconds comes from the app configuration.
            Assert.Equal(100000, properties.getDBCacheExp());
            properties.isNetworkProblem = true;
            try
            {
                // On a network problem the lifetime is 86400 seconds, one day.
                Assert.Equal(86400, properties.getDBCacheExp());
            }
            finally
            {
                // The instance is shared by all tests, so the flag is put back even when the
                // assertion fails.
                properties.isNetworkProblem = false;
            }
        }

        [Fact]
        public void CategoriesAndAgeClassesAreLookedUp()
        {
            var properties = ZentavikProperties.Instance;
            properties.categoriesObjList = JArray.Parse("[{\"id\":3,\"name\":\"games\"},{\"id\":7,\"name\":\"news\"}]");
            Assert.Equal("news", properties.getCategoryById(7));
            Assert.Equal("", properties.getCategoryById(9));
            // Ages 6, 12, 16 and 18 map to classes 2 to 5, and 10 maps to class 1.
            Assert.Equal(new[] { 2, 3, 4, 5, 1 }, new[] { 6, 12, 16, 18, 10 }.Select(properties.getAgeClassByText));
        }
    }
}
