using System;
using System.Collections.Generic;

namespace Lannoro.Client
{
    // display info of a regular scenario, made by Scenario.GetScenarioInfo
    sealed class ScenarioInfo
    {
        public string guid;
        public string name;
        public string group;
        public bool expired;
        public string expireInfo;
        public bool practice;
        public string scenarioFilenameOnDisk;
        public string materialFilenameOnDisk;
    }

    // display info of a patient case, made by Scenario.GetPatientCaseInfo
    sealed class PatientCaseInfo
    {
        public string guid;
        public string name;
        public string id;
        public bool expired;
        public string expireInfo;
        public bool practice;
        public string scenarioFilenameOnDisk;
    }

    // what the app is told of each scenario when the whitelist has been updated
    sealed class BasicScenarioInfo
    {
        public bool isPatientCase;
        public string guid;
        public string group;
        public string licenseId;
        public int revision;
        public string sku;
        public string patientcaseId;
        public string scenarioName;
        public string scenarioZipName;
        public string scenarioFilenameOnDisk;
        public string materialName;
        public string materialZipName;
        public string materialFilenameOnDisk;
        public bool hasMaterial;
        public bool practice;
        public bool expired;
        public string expireInfo;
    }

    // the scenarios in use and those to download, sent with Sync.OnWhitelistUpdated
    sealed class WhitelistSyncArgs : EventArgs
    {
        public readonly List<BasicScenarioInfo> used;
        public readonly List<BasicScenarioInfo> removed;

        public WhitelistSyncArgs(List<BasicScenarioInfo> used, List<BasicScenarioInfo> removed)
        {
            this.used = used;
            this.removed = removed;
        }
    }

    // the result of a file that finished downloading, sent with OnFileDownloaded
    sealed class FileDownloadEventArg : EventArgs
    {
        public readonly FileDownloaderQueue.DownloadResult result;

        public FileDownloadEventArg(FileDownloaderQueue.DownloadResult result)
        {
            this.result = result;
        }
    }
}
