using System;
using System.Collections.Generic;
using NUnit.Framework;
using ZenvoRio;
using ZenvoRio.Properties;

namespace VelveFen.Tests
{
    /// <summary>
    /// Points the program's settings at the stand-ins that tests/run starts, and signs in.
    /// </summary>
    [SetUpFixture]
    public class StandIns
    {
        public const string Email = "tester@example.com";
        public const string Password = "tester password";

        [OneTimeSetUp]
        public void PointSettingsAtStandIns()
        {
            Settings.Default["ApiUrl"] = Environment.GetEnvironmentVariable("API_URL");
            Settings.Default["UpdateUrl"] = Environment.GetEnvironmentVariable("UPDATE_URL");
            Assert.IsTrue(API.Login(Email, Password));
        }

        /// <summary>Sets the service stand-in's coupon balance (a method only the stand-in knows).</summary>
        public static void SetBalance(int count)
        {
            Assert.AreEqual(1, API.CALL("stub.grant", new KeyValuePair<string, string>("count", count.ToString())).code);
        }
    }
}
