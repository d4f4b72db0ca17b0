using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;


namespace Lannoro.Client
{
	sealed class Sync
	{
		#region Data members

		/// <summary>
		/// Asked whether changed scenarios should be re-downloaded. It is called without a null
		/// check, so Start must be given a non-null callback before updates are found.
		/// </summary>
		LannoroManager.SyncUpdateCallback	updateCallback;
		/// <summary>
		/// Optional. When null, missing scenarios are queued for download without asking the user.
		/// </summary>
		LannoroManager.SyncUpdateCallback	downloadCallback;

		FileDownloaderQueue syncQueue = null;		// not null when a synchronization is active
		bool isDownloadingWhitelist;				// not valid when 'syncQueue' is null
		int numberOfFilesDownloading;				// including the whitelist
		int numberOfFilesDownloaded;				// finished downloads of the current queue

		#endregion // Data members

		public delegate void WhitelistUpdated(object sender, WhitelistSyncArgs e);
		public event WhitelistUpdated OnWhitelistUpdated;

		/// Starts the synchronization.
		public void Start(LannoroManager.SyncUpdateCallback updateCallback, LannoroManager.SyncUpdateCallback downloadCallback = null)
		{
			this.updateCallback = updateCallback;
			this.downloadCallback = downloadCallback;

			// Starting again cancels any sync already running, so only one queue is ever active.
			if (syncQueue != null)
				Abort();

			// Tick reads this flag to tell the whitelist phase from the scenario-download phase.
			isDownloadingWhitelist = true;

			var taskQueue = new List<FileDownloaderQueue.DownloadTaskQueue>();
			// The first phase downloads only the whitelist for this device's id. The empty task
			// name is why LogDownloadError prints "Whitelist" in this phase.
			taskQueue.Add(new FileDownloaderQueue.DownloadTaskQueue { task = { url = Config.WhiteListUrl + Config.Get(null).DeviceId() }, taskName = "" });

			syncQueue = new FileDownloaderQueue( taskQueue );
		}

		/// Called periodically, information about the current progress can be returned
		public Result Tick(out int progress, out string currentFile, out List<string> failedScenarios)
		{
			progress = 0;
			currentFile = "";
			failedScenarios = new List<string>();

			if(syncQueue == null)
			{
				Log.WriteLine( "Sync.Tick() was called when no sync was in progress." );
				return Result.ConnectionFailed;
			}

			int currentFileProgress;	// ranging from 0 to 100 for the current file
			string currentFileName;		// name of current task
			// GetProgress returns true when the queue is finished, hence the negation.
			bool isWorkLeft = !syncQueue.GetProgress(out currentFileProgress, out currentFileName);

			if(isDownloadingWhitelist)
			{
				if (isWorkLeft)
				{
					progress = 0;
					currentFile = "";
				}
				else
				{
					// Whitelist has been downloaded!
					var downloadResults = syncQueue.GetResults();
					// The whitelist queue holds exactly one task, so any other result count is
					// treated as corrupt.
					if (downloadResults.Count != 1)
					{
                        Log.WriteLine("No sync result was available after downloading the whitelist.");
                        Abort();
                        return Result.CorruptedData;
					}

					if (downloadResults[0].result == FileDownloader.Result.Succeeded)
					{
                        // Convert byte array to Whitelist
                        Whitelist whiteList;

						Result r = ProcessWhitelist(downloadResults[0].content, out whiteList);
						if (r != Result.Ok)
						{
							LogWhitelistError(r);
							Abort();
							return r;
						}

						List<Scenario> scenariosMissingOnDisk = whiteList.GetListOfScenariosMissingOnDisk();

						// Update candidates are appended to the missing list when the user
						// confirms, so the download prompt below covers both.
						if (!CheckForUpdates(whiteList,ref scenariosMissingOnDisk))
						{
							Abort();
                            return Result.Aborted;
						}

						// try to download scenarios/customizables that doesn't have the same revision in a header or are missing
						if (scenariosMissingOnDisk != null && scenariosMissingOnDisk.Count > 0 && downloadCallback != null)
						{
							// call up the app to ask the user if the scenarios should be downloaded
							var names = new List<string>();
							foreach (var s in scenariosMissingOnDisk)
							{
								names.Add(s.scenarioFilename);
							}

							if (downloadCallback(names) == SyncAnswer.Cancel)
							{
								Abort();
								return Result.Aborted;
							}
						}

						// commit the new white list, returns a task that acknowledges the whitelist
						FileDownloaderQueue.DownloadTaskQueue ackTask = new FileDownloaderQueue.DownloadTaskQueue();
						// The whitelist is saved and acknowledged before any scenario is
						// downloaded. The acknowledgement task is sent first in the next queue.
						r = CommitWhitelist(whiteList, ref ackTask);
						if (r != Result.Ok)
						{
							LogWhitelistError(r);
							Abort();
							return r;
						}
					
						// activated the event, notifying the app we are done with the whitelist and there are
						// files that will be downloaded.

						if (OnWhitelistUpdated != null)
						{
							// Built only when someone listens to the event, since it exists only
							// to be passed to OnWhitelistUpdated.
							WhitelistSyncArgs args = UpdateScenarioLists(ref whiteList, ref scenariosMissingOnDisk);

							// callback: whitelist downloaded
							OnWhitelistUpdated(this, args);
						}	
					
						// Start downloading the acknowledgement together with needed scenario/material files
						// depending on if any scenario/customizable/. does not have the same header revision
						// as the file on disk!
						StartDownloadScenarios(scenariosMissingOnDisk, ackTask);

						// Cleared last. StartDownloadScenarios has already replaced syncQueue, so
						// the next Tick reports progress for the file downloads.
						isDownloadingWhitelist = false;
					}
					else
					{
                        LogDownloadError(downloadResults[0]);
                        if (downloadResults[0].ex != null)
                        {
                            Log.WriteException(downloadResults[0].ex);
                        }

                        string errorString = "Server returned (" + ((int)downloadResults[0].statusCode).ToString() + ") ";
						if (downloadResults[0].content != null)
						{
							var utf8 = Encoding.UTF8;
							errorString += utf8.GetString(downloadResults[0].content);
						}
						Log.WriteLine(errorString);

						// Abort does not change isDownloadingWhitelist; the next Start sets it
						// again.
						Abort();

						// scenario server wants us to upgrade?
						if (downloadResults[0].statusCode == HttpStatusCode.BadRequest)
						{
							// note: this is a bit fuzzy but the best we can do...
							if (errorString.ToLower().Contains("unknown device")) return Result.UnknownDevice;
							if (errorString.ToLower().Contains("unsupported version")) return Result.UnsupportedVersion;
						}

						return Result.NoConnection;
					}
				}
			}
			else
			{
				if (isWorkLeft)
				{
					// Approximate current progress. This is a little crude but gives a sort of useful linear progress feel.
					progress = (int)(100.0 * (numberOfFilesDownloaded + 1 + currentFileProgress / 100.0) / (numberOfFilesDownloading + 1));
					currentFile = currentFileName;
				}
				else
				{
					// An iteration of the synchronization is complete - return the results
					progress = 100;
					currentFile = "";

					var downloadResults = syncQueue.GetResults();
					foreach(var result in downloadResults)
					{
						if(result.result != FileDownloader.Result.Succeeded)
						{
							// A failed download does not fail the sync. Its task name, the
							// external filename, is handed back in failedScenarios. The
							// acknowledgement task has no task name.
							failedScenarios.Add(result.task.taskName);
							LogDownloadError(result);
						}
					}

					// Cleared without Abort because the queue has finished. A later Tick then
					// reports ConnectionFailed until Start is called again.
					syncQueue = null;
					return Result.Ok;
				}
			}

			return Result.SyncInProgress;
		}

        /// <summary>
        /// Found-on-disk scenarios and patient cases go into "used", and the missing or updated
        /// ones go into "removed". A list stays null rather than empty when it has no entries.
        /// </summary>
        private WhitelistSyncArgs UpdateScenarioLists(ref Whitelist whiteList, ref List<Scenario> scenariosMissingOnDisk)
        {
            // we need to update the sim object info structs to contain the relevant info
            // that reflects the new state of the scenarios located on the machine

            List<BasicScenarioInfo> used = null;
            List<BasicScenarioInfo> removed = null;

            List<Scenario> used_scenario_list = whiteList.GetListOfScenariosFoundOnDiskAsScenarioList();
            if (used_scenario_list.Count > 0)
            {
	            used = new List<BasicScenarioInfo>();
	            foreach (var entry in used_scenario_list)
	            {
	                used.Add(ToBasicScenarioInfo(entry, false));
	            }
            }

            List<Scenario> used_patientcase_list = whiteList.GetListOfPatientCasesFoundOnDiskAsScenarioList();
            if (used_patientcase_list.Count > 0)
			{
				if (used == null)
					used = new List<BasicScenarioInfo>();

	            foreach (var entry in used_patientcase_list)
	            {
			        used.Add(ToBasicScenarioInfo(entry, true));
	            }
            }

	        if (scenariosMissingOnDisk.Count > 0)
	        {
		        removed = new List<BasicScenarioInfo>();

		        foreach (var entry in scenariosMissingOnDisk)
		        {
			        // Entries in this list are always converted as regular scenarios, even patient
			        // cases.
			        removed.Add(ToBasicScenarioInfo(entry, false));
		        }
	        }
	        return new WhitelistSyncArgs(used, removed);
        }

        private BasicScenarioInfo ToBasicScenarioInfo(Scenario scenario, bool isPatientCase)
        {
            var item = new BasicScenarioInfo();

            item.isPatientCase = isPatientCase;
            item.guid = scenario.guid;
            item.group = scenario.group;
            item.licenseId = scenario.licenseId;
            item.revision = scenario.revision;
            item.sku = scenario.sku;

            if (item.isPatientCase)
            {
                var info = scenario.GetPatientCaseInfo();

                item.patientcaseId = info.id;
                // The display name is name.guid plus the zipname extension. For example, "Case1",
                // guid g and "x.zip" give "Case1.g.zip".
                item.scenarioName = string.Format("{0}.{1}{2}", info.name, info.guid, Path.GetExtension(scenario.scenarioZipname ?? ""));
                item.scenarioZipName = scenario.scenarioZipname;
                item.scenarioFilenameOnDisk = info.scenarioFilenameOnDisk;
                item.practice = info.practice;
                item.expired = info.expired;
                item.expireInfo = info.expireInfo;
                item.hasMaterial = false;
            }
            else
            {
                var info = scenario.GetScenarioInfo();

                item.scenarioName = string.Format("{0}.{1}{2}", info.name, info.guid, Path.GetExtension(scenario.scenarioZipname ?? ""));
                item.scenarioZipName = scenario.scenarioZipname;
                item.scenarioFilenameOnDisk = info.scenarioFilenameOnDisk;

                item.materialName = string.Format("{0}.{1}{2}", Path.GetFileNameWithoutExtension(scenario.materialFilename), scenario.guid, Path.GetExtension(scenario.materialZipname ?? ""));
                item.materialZipName = scenario.materialZipname;
                // A scenario has material only when the whitelist gave a material zipname.
                item.hasMaterial = !string.IsNullOrEmpty(item.materialZipName);
                item.materialFilenameOnDisk = info.materialFilenameOnDisk;

                item.practice = info.practice;
                item.expired = info.expired;
                item.expireInfo = info.expireInfo;
            }
	        
            return item;
        }

        /// Should be called when the user cancels the synchronization. Note that
        /// we don't want to receive events after this routine has been called and
        /// returned!
        public void Abort()
		{
			if (syncQueue == null)
				return;

			syncQueue.Abort();
			syncQueue = null;
		}

		// construct and initialize a new whitelist object. read whitelist contents. verify white list.
		private Result ProcessWhitelist(byte[] content, out Whitelist whitelist)
		{
			whitelist = null;
            try
            {
                // replace existing whitelist in memory with what was downloaded by http. this whitelist is also
                // saved to disk in this routine
                whitelist = new Whitelist(null);
                whitelist.LoadFromStream(new MemoryStream(content));
                whitelist.ValidateNewWhitelist();

                // for each sid/sif array entry in the whitelist, check what exists on disk. this
                // updates text members in each array entry in the whitelist to reflect what was found on disk.
                whitelist.FindFilesOnDisk();

                // this routine will call methods that opens the cue, find the simstore and can
                // thus render throw's.
                whitelist.LoadScenarioHeaderInfo();
            }
            catch (Return.WhitelistNotFound)
            {
                return Result.WhiteListNotFound;
            }
            catch (Return.CorruptedData)
            {
                return Result.CorruptedData;
            }
            catch (Return.DeviceIDError)
            {
                return Result.DeviceIDError;
            }
            catch (Return.ValidationError)
            {
                return Result.ValidationError;
            }
            catch (Return.ExpiredError)
            {
                return Result.ExpiredError;
            }
            catch (Return.ClockError)
            {
                return Result.ClockError;
            }
            catch
            {
                return Result.Unknown;
            }
            return Result.Ok;
        }

        // this routine searches for scenarios whos revision differs from the ones on disk. call up
        // the app in such cases to ask the user if they should be re-downloaded.
        private bool CheckForUpdates(Whitelist whitelist, ref List<Scenario> scenariosToDownload)
        {
            List<Scenario> scenariosToUpdate = whitelist.FindScenariosToUpdate();
            if (scenariosToUpdate.Count > 0)
            {
                // call up the app to ask the user if the scenarios should be downloaded

                var names = new List<string>();
                foreach (var s in scenariosToUpdate)
                    names.Add(Path.GetFileName(s.scenarioFilename));

                // Cancel stops the whole sync. A non-Confirm answer keeps the current files and
                // continues.
                var answer = updateCallback(names);
                if (answer == SyncAnswer.Cancel)
                    return false;

                if (answer == SyncAnswer.Confirm)
                {
                    foreach (var s in scenariosToUpdate)
                        scenariosToDownload.Add(s);
                }
            }
            return true;
        }

        // replaces old phase info in whitelist with new
        private Result CommitWhitelist(Whitelist whitelist, ref FileDownloaderQueue.DownloadTaskQueue ackTask)
        {
            // replace existing whitelist in memory with what was downloaded by http. this whitelist is also
            // saved to disk in this routine
            try
            {
                // The save must succeed before the acknowledgement is built, so the server is
                // never acknowledged for a whitelist not stored locally.
                whitelist.Save();

                // this whitelist is held in memory (by us, the sync object) since it might be used in the 
                // next scenario that the user chooses to mount (similar to the .wls hack)
                whitelist.MakeAcknowledgement(ref ackTask);
                whitelist.SaveHiddenData();
            }
            catch (Return.AccessDenied)
            {
                return Result.AccessDenied;
            }
            catch (Return.NoConnection)
            {
                return Result.NoConnection;
            }
            catch
            {
                return Result.Unknown;
            }
            return Result.Ok;
        }

		// this routine downloads and/or did update scenarios decided earlier.
		// note that OnFileDownloaded events are received while doing this. when
		// a file has been downloaded successfully it needs to be unzipped in memory 
		// before the scenario is ready.
		// 
		// the routine also downloads material along with scenario if the scenario is not
		// available (i.e. not only if scenario differs from header revision)
		private void StartDownloadScenarios(List<Scenario> scenariosToDownload, FileDownloaderQueue.DownloadTaskQueue ackTask)
		{
			var taskQueue = new List<FileDownloaderQueue.DownloadTaskQueue>();
			// The acknowledgement is always the first task, and it is counted in
			// numberOfFilesDownloading.
			taskQueue.Add(ackTask);

			if (scenariosToDownload != null)
			{
				foreach (var s in scenariosToDownload)
				{
                    // all downloads produce a single zip file that at some point is decompressed
                    // into an appropriate subfolder (and in some cases the zip file is kept and a file
                    // inside it is accessed instead..)

                    // where should the file be put?
                    string scenarioFilename = Config.Get(null).CreateScenarioFilename(s.scenarioFilename, s.guid);

					// Saved under the on-disk name built from the filename and guid, the same name
					// FindFilesOnDisk looks for.
					taskQueue.Add(new FileDownloaderQueue.DownloadTaskQueue { task = { url = s.scenarioUrl }, taskName = s.scenarioFilename, fileName = scenarioFilename });

				    if (s.materialFilename != "")
				    {
				        // all downloads produce a single zip file that at some point is decompressed
				        // into an appropriate subfolder (and in some cases the zip file is kept and a file
				        // inside it is accessed instead..)

				        // where should the file be put?
				        string materialFilename = Config.Get(null).CreateMaterialFilename(s.materialFilename, s.guid);

				        taskQueue.Add(new FileDownloaderQueue.DownloadTaskQueue
				            {task = {url = s.materialUrl}, taskName = s.materialFilename, fileName = materialFilename});
				    }
				}
			}
			numberOfFilesDownloading = taskQueue.Count;
			numberOfFilesDownloaded = 0;
			syncQueue = new FileDownloaderQueue(taskQueue);
			// Subscribed after construction. The queue raises its events from GetProgress, in
			// Tick, so none is missed.
			syncQueue.OnFileDownloaded += syncQueue_OnFileDownloaded;
		}

		#region Call-back

		public delegate void FileDownloaded(object sender,FileDownloadEventArg e);
		public event FileDownloaded OnFileDownloaded;

		void syncQueue_OnFileDownloaded(object sender, FileDownloadEventArg e)
		{
			numberOfFilesDownloaded++;
			if(OnFileDownloaded != null)
				OnFileDownloaded(this, e);
		}
		#endregion // Call-back


		#region Debug

		void LogDownloadError(FileDownloaderQueue.DownloadResult result)
		{
			Log.WriteLine("DownloadResult.result returned: " + result.result );
			Log.WriteLine("DownloadResult.name: " + ( isDownloadingWhitelist ? "Whitelist" : result.task.taskName ));
			
			if(result.ex != null)
			{
				Log.WriteLine("DownloadResult.ex:");
				Log.WriteException(result.ex);
			}
		}

		void LogWhitelistError(Result result)
		{
			Log.WriteLine("WhitelistError: " + result);
		}

		#endregion // Debug
	}
}
