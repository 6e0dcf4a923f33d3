/*
 * Round-trips a ConfigData through JsonFile: values are set, saved under
 * Config.DefaultConfigFolder() and checked in the raw text, and a second JsonFile loads them back,
 * including blacklist entries whose end time is DateTime.MaxValue.
 */
using System;
using System.IO;
using DogServer;
using LORMELIN.IO;
using Xunit;

namespace DogServer.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ConfigData_RoundTripsThroughJsonFile_WithoutBoolViews()
        {
            // A random file name keeps this run from reading a file left by an earlier one.
            var name = "ConfigTest_" + Guid.NewGuid().ToString("N") + ".json";
            var file = new JsonFile<ConfigData>();
            file.Load(name);
            file.config.port = 7001;
            file.config.isOutputLog = false;
            file.config.maxLogShowCount = 12;
            file.config.blackList.ips.Add("10.1.2.3", ELimitTimeLength.OneHour);
            file.config.blackList.devices.Add(new ItemData { id = "device-1", endTime = DateTime.MaxValue });
            Assert.True(file.Save());

            var text = File.ReadAllText(Path.Combine(Config.DefaultConfigFolder(), name));
            // The bool setters write through to int fields and only the ints are serialised, so
            // isOutputLog = false comes back as outputLog 0.
            Assert.DoesNotContain("isOutputLog", text);
            Assert.DoesNotContain("isAutoTryPort", text);

            var loaded = new JsonFile<ConfigData>();
            loaded.Load(name);
            Assert.Equal(7001, loaded.config.port);
            Assert.Equal(0, loaded.config.outputLog);
            Assert.Equal(12, loaded.config.maxLogShowCount);
            Assert.True(loaded.config.blackList.ips.InList("10.1.2.3"));
            Assert.True(loaded.config.blackList.devices.InList("device-1"));
            Assert.Equal(DateTime.MaxValue, loaded.config.blackList.devices.datas[0].endTime);
        }
    }
}
