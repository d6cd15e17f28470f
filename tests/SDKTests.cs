/*
 * Checks that the interlocked list device holds one current mode: it starts as an empty string and
 * each setMode replaces it, so the last call wins.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SDKTests
    {
        /// <summary>
        /// An empty owner is enough to construct the device.
        /// </summary>
        class Owner : ICPLLCOwner { }

        [Fact]
        public void InterlockKeepsOneCurrentMode()
        {
            CPLLCSDKDeviceListInterlock device = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Scenes" }, "scene", 4);
            Assert.Equal(string.Empty, device.Current);
            device.setMode("evening");
            device.setMode("night");
            Assert.Equal("night", device.Current);
        }
    }
}
