/*
 * Covers the dupkg path that is used instead of the dongle. One test starts the shared server in
 * dupkg mode with an invalid activation code and expects the start to fail, the failure to be
 * logged and a device serial number to be written into the config. The other writes signed dupkg
 * files and expects DogUpdateInfoReader to return the packed DogData only when the user, the
 * signature and, if checked, the guid all match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DogUpdate;
using LORMELIN;
using LORMELIN.Helper;
using LORMELIN.PluginCommonUtils.Safety;
using Xunit;

namespace DogServer.Tests
{
    public class DupkgTests
    {
        [Fact]
        public void DupkgMode_StartRefusedByActivation_SerialNumberLandsInConfig()
        {
            var server = XDogServer.instance;
            server.Init();
            var config = server.configFile.config;
            var lines = new List<string>();
            // Log lines can arrive from other threads, so the list is filled and read under its
            // own lock.
            Action<ELogType, string> onLog = (t, s) => { lock (lines) lines.Add(s); };
            Log.onLog += onLog;
            var dog = TestDog.Plug(SafetyCertificateData.EXLocalOrNet.Local); // Dupkg 模式不用加密狗
            try
            {
                config.useDupkgInsteadOfDog = 1;
                config.deviceSerialNumber = "";
                config.deviceActivateCode = "not-a-code";
                config.port = 17300;
                config.autoTryPort = 0;
                Assert.False(server.Startup());
                Assert.False(server.IsRunning());
                lock (lines) Assert.Contains(lines, l => l.Contains("尝试获取设备激活码失败"));
                // The empty serial number set above is replaced by the one generated for this
                // machine, even though startup fails.
                Assert.Equal(ActivateHelper.CreateDeviceSerialNumber(), config.deviceSerialNumber);
            }
            finally
            {
                // The server is a shared singleton, so the log handler, the dongle and the dupkg
                // settings are reset for later tests.
                Log.onLog -= onLog;
                LORMELIN.PluginDog.DogDevice.PullOut(dog);
                if (server.IsRunning()) server.Stop();
                config.useDupkgInsteadOfDog = 0;
                config.deviceActivateCode = "";
            }
        }

        [Fact]
        public void DupkgReader_GivesDogData_OnlyForRightUserSignatureAndGuid()
        {
            TestDog.NewKeys(out var pub, out var priv);
            // The second pair's private key does not match pub, so the file signed with it must
            // fail the signature check.
            TestDog.NewKeys(out _, out var otherPriv);
            var dogData = TestDog.NewDogData(TestDog.NewScd(SafetyCertificateData.EXLocalOrNet.Net, 3));
            var info = new DogUpdateInfo
            {
                guid = GuidHelper.GetNewGuid(),
                user = GuidHelper.GetNewGuid(),
                dataFileBytes = dogData.ToCiphertext().GetBytes(EStringType.Default),
            };
            var name = "DupkgTest_" + Guid.NewGuid().ToString("N") + ".dupkg";
            var badName = "Bad" + name;
            File.WriteAllText(DogUpdateInfoReader.GetDupkgFileFullPath(name), info.ToDupkg(pub, priv), Encoding.UTF8);
            File.WriteAllText(DogUpdateInfoReader.GetDupkgFileFullPath(badName), info.ToDupkg(pub, otherPriv), Encoding.UTF8);
            DogUpdateInfoReader Reader(string file, string user, bool check, params string[] guids) =>
                new DogUpdateInfoReader { dupkgFileName = file, dupkgUser = user, checkDupkgGuid = check, dupkgGuids = guids.ToList() };
            try
            {
                // Both a reader that checks for the file's guid and one that checks no guids
                // accept the good file.
                foreach (var good in new[] { Reader(name, info.user, true, info.guid), Reader(name, info.user, false) })
                {
                    Assert.True(good.isValid);
                    var read = good.Read();
                    Assert.True(read.CheckSignature());
                    Assert.Equal(dogData.data, read.data);
                }
                // Each reader breaks one condition: the wrong user, the file signed with the
                // foreign key, or a guid list without the file's guid.
                foreach (var bad in new[] { Reader(name, "wrong-user", false), Reader(badName, info.user, false), Reader(name, info.user, true, GuidHelper.GetNewGuid()) })
                {
                    Assert.Null(bad.Read());
                    Assert.False(bad.isValid);
                }
            }
            finally
            {
                File.Delete(DogUpdateInfoReader.GetDupkgFileFullPath(name));
                File.Delete(DogUpdateInfoReader.GetDupkgFileFullPath(badName));
            }
        }
    }
}
