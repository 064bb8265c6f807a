using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using ServerManagerWindowsLibrary;
using XPlatformShared;

namespace ServerManagerService
{
	/// <summary>
	/// Class wrapping the functionality to collect and populate an instance of the inventory model 
	/// </summary>
	public class InventoryService: IBaseLogger
	{
		/// <summary>
		/// Managed instance of the host to inventory
		/// </summary>
		private readonly HostModel hostModel;
		/// <summary>
		/// Managed instance of the inventory on the host
		/// </summary>
		private HostInventoryModel hostInventoryModel;
		/// <summary>
		/// Master error logger instance
		/// </summary>
		private readonly ISenderLogger logger;

		public InventoryService(HostModel hostModel, HostInventoryModel hostInventoryModel, ISenderLogger logger)
		{
			this.hostModel = hostModel;
			this.hostInventoryModel = hostInventoryModel;
			this.logger = logger;
		}

		/// <summary>
		/// Execution of the inventory collection for the supplied host.
		/// By providing the onComplete callback then you will be notified when the inventory has
		/// completed.
		/// </summary>
		/// <param name="onCompleteCB"></param>
		public void Execute(Action<HostModel> onCompleteCB = null)
		{
			try
			{
                // The INFO message is written only when debug logging is enabled.
                if (Logger.Instance.LogDebug)
                {
					Log( Level.INFO, Resources.EXECUTING);
				}

                //collect the inventory into a new model instance
				var newInventory = new HostInventoryModel { Id = hostModel.Id };

				if (HostsObject.Instance.IsWindowsHost(hostModel))
				{
					//load the operating system and network details
					var stateList = InventoryOperatingSystemService.Execute( hostModel);
					if (stateList!=null) 
					{						
						// Assumes at least six entries in this fixed order; a shorter list throws,
						// which is caught below and recorded as LastError.
						newInventory.OSVersion = stateList[0];
						newInventory.OSBulidNumber = stateList[1];
						newInventory.Locale = stateList[2];
						newInventory.MacAddress = stateList[3];
						newInventory.LocalIp = stateList[4];
						newInventory.RemoteIp = stateList[5];
					}

					//perform the rest of the inventory collections
					newInventory.CpuMonitorRM = InventoryCpuService.Execute(hostModel);
					newInventory.MemoryMonitorRM = InventoryMemoryService.Execute(hostModel);
					newInventory.DiskSpaceMonitorRM = InventoryDiskSpaceService.Execute(this.hostModel, this);

					// Copying into the existing instance keeps the reference the caller supplied
					// up to date rather than replacing it.
					if (this.hostInventoryModel != null)
					{
						hostInventoryModel.Copy(newInventory);
					}
					else {
						//if there is no inventory model yet then use the new instance
						hostInventoryModel = newInventory;
					}
				}
				else {
					// Non-Windows hosts get a fresh model holding only the Id, replacing any
					// previous inventory.
					hostInventoryModel = newInventory;
				}
			}
			catch (Exception oError) {
				// When the failure happens before a model is assigned, one is built from the host
				// so the finally block has something to populate.
				if (hostInventoryModel == null)
				{
					hostInventoryModel = new HostInventoryModel(this.hostModel );
				}
				hostInventoryModel.LastError = oError.Message;

				Log( Level.ERROR, oError.Message);
			}
			finally
			{
				//always populate these very basic attributes that are platform independent
				hostInventoryModel.Id = hostModel.Id;
				// If this or the Set call below throws, the exception escapes Execute and the
				// callback is not invoked.
				hostInventoryModel.TemplateCount = HostsObject.Instance.GetAssignedTemplateTree(hostModel).Count;
				hostInventoryModel.LastInventory = DateTime.Now;
				//even update the host in the list
				HostsObject.Instance.Set( hostModel, hostInventoryModel);

                //invoke the calling instance to update the host model
				onCompleteCB?.Invoke(hostModel);
			}
		}

        public void Log(Level level, string message)
        {
            // Every entry is prefixed with the service name and carries the host model under the
            // HOST key.
            logger.Log(level, "InventoryService: " + message, new Dictionary<string, object> { { Resources.HOST, this.hostModel } });
        }

        public void Log(Level level, string message, Dictionary<string, object> kvps)
        {
            // Extra key-value pairs are flattened into the message text, then passed through the
            // overload above that attaches the host.
            Log(level, message + "  " + kvps.ToLine());
        }
    }
}
