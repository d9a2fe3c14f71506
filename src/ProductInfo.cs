using System.Collections.Generic;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// One product of config.xml, read by Main.LoadConfig. It is also the product's group in the
    /// device tree, so a device's Product is the group it stands under.
    /// </summary>
    public class ProductInfo : GroupNode
    {
        public string productName;
        public string memSize;
        public string csCommand;
        public bool atmel;
        public bool atmelManualReset;
        public bool atmelExtTool;
        public bool csr;
        public bool csrManualReset;
        public bool dsp;
        public bool sendFactoryTest;
        public bool multipleVersions;
        public bool voicePrompts;
        public bool upgrade;
        public bool retrieveLog;
        public bool configuration;
        public bool audio;
        public bool hwRev;
        public int atmelUpgradeTime;
        public int csrUpgradeTime;
        public int dspUpgradeTime;
        public string[] leds;
        public string[] cpComponents;
        public short logSize;
        public byte acmpVer;

        /// <summary>
        /// The accessories of this product present now, filled by DeviceInfo.ParseConfiguration.
        /// </summary>
        public List<DiscoveredAccessory> dAccy = new List<DiscoveredAccessory>();
    }

    /// <summary>
    /// One upgrade package: DEFAULT_UPGRADE_DIR\upakName\upakName.lmx and its firmware files.
    /// </summary>
    public class PackageInfo
    {
        public string upakName;
        public string version;
        public short product;
        public AtmelInfo[] atmelInfo;
        public string csrChecksum;
        public string csrFWName;
        public string dspChecksum;
        public string dspFWName;
    }

    /// <summary>
    /// One Atmel firmware file of a package, with the file's MD5 and the firmware checksums it
    /// is meant for.
    /// </summary>
    public class AtmelInfo
    {
        public string atmelFileChecksum;
        public string atmelFWName;
        public List<string> atmelFWChecksum;

        public AtmelInfo()
        {
            atmelFWChecksum = new List<string>();
        }
    }

    /// <summary>
    /// A CSR persistent store key.
    /// </summary>
    public class PSKey
    {
    }
}
