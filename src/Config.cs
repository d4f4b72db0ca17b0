using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace Lannoro.Client
{
    // the client's settings (App.config's appSettings) and the paths of a product's files
    sealed class Config
    {
        // read once; a test may set them
        public static string WhiteListUrl = ConfigurationManager.AppSettings["WhiteListUrl"];
        public static string DeviceIdSetting = ConfigurationManager.AppSettings["DeviceId"];
        public static string DataFolder = ConfigurationManager.AppSettings["DataFolder"];

        static readonly Dictionary<string, Config> configs = new Dictionary<string, Config>();

        string productName;

        Config(string productName)
        {
            this.productName = productName;
        }

        // the Config of a product, made once; null is the default product
        public static Config Get(string productName)
        {
            lock (configs)
            {
                Config config;
                if (!configs.TryGetValue(productName ?? "", out config))
                {
                    config = new Config(productName);
                    configs.Add(productName ?? "", config);
                }
                return config;
            }
        }

        public string DeviceId()
        {
            return DeviceIdSetting;
        }

        // the default product's files lie in the data folder itself, another's in a folder of its name
        public string ProductFolder()
        {
            string dataFolder = String.IsNullOrEmpty(DataFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : DataFolder;
            return String.IsNullOrEmpty(productName) ? dataFolder : Path.Combine(dataFolder, productName);
        }

        public string ScenarioFolder()
        {
            return Path.Combine(ProductFolder(), "Scenario");
        }

        public string MaterialFolder()
        {
            return Path.Combine(ProductFolder(), "Material");
        }

        // the on disk filename is guid_filename
        public string CreateScenarioFilename(string filename, string guid)
        {
            return Path.Combine(ScenarioFolder(), guid + "_" + filename);
        }

        public string CreateMaterialFilename(string filename, string guid)
        {
            return Path.Combine(MaterialFolder(), guid + "_" + filename);
        }

        public string WhitelistFilename()
        {
            return Path.Combine(ProductFolder(), "whitelist.xml");
        }

        public string HiddenDataFilename()
        {
            return Path.Combine(ProductFolder(), "hidden.dat");
        }

        // the folder for temporary files, made when missing
        public static string LannoroTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Lannoro")).FullName;
        }
    }
}
