/*
 * Holds the roll-up switch, a work item link template and the set of monitored work item ids, and
 * stores them in the registry as one comma-separated string. The constructor subscribes
 * SaveSettings to PropertyChanged, so every real change to the switch or the monitor list rewrites
 * the whole string through ToString. FromString first builds a fresh instance, then overwrites its
 * fields from the stored string directly, so loading raises no change events and writes nothing
 * back.
 */
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Framework.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace TfsRollUp.Core
{
	[Serializable]
	internal class Settings : INotifyPropertyChanged
	{
		internal string TswaLink { get; set; }

		/// <summary>
		/// Excluded from serialization; SaveSettings needs it, and only the constructor sets it.
		/// </summary>
		[NonSerialized]
		TeamFoundationRequestContext _requestContext;
		bool _enableRollUpProcessing;
		HashSet<int> _workItemMonitorList;

		// Basic implementation of IPropertyChanged interface
		public event PropertyChangedEventHandler PropertyChanged;

		void SaveSettings(object sender, PropertyChangedEventArgs e)
		{
			var registry = _requestContext.GetService<TeamFoundationRegistryService>();

			registry.SetValue(_requestContext, "/Alm.TfsRollUpPlugin/Settings", ToString());
		}
		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}




		internal Settings(TeamFoundationRequestContext requestContext)
		{
			if (requestContext == null)
			{
				throw new ArgumentNullException("requestContext");
			}
			_requestContext = requestContext;
			_workItemMonitorList = new HashSet<int>();

			var locationService = _requestContext.GetService<TeamFoundationLocationService>();
			TswaLink = locationService.PublicAccessMapping.AccessPoint + "/web/UI/Pages/WorkItems/WorkItemEdit.aspx?id={0}";
			PropertyChanged += new PropertyChangedEventHandler(SaveSettings);
			_enableRollUpProcessing = true;
		}

		internal bool EnableRollUpProcesing
		{
			get { return _enableRollUpProcessing; }
			set
			{
				if (_enableRollUpProcessing != value)
				{
					_enableRollUpProcessing = value;
					OnPropertyChanged("EnableRollUpProcessing");
				}
			}
		}

		/// <summary>
		/// Adds or removes the id as enable says and saves only when membership changes, returning
		/// the resulting count. Example: with {5}, (7, true) saves and returns 2; repeating it
		/// returns 2 without saving.
		/// </summary>
		internal int AddWorkItemToMonitorList(int workItemId, bool enable)
		{
			if (workItemId <= 0)
			{
				throw new ArgumentOutOfRangeException("workItemId");
			}
			if (enable && !_workItemMonitorList.Contains(workItemId))
			{
				_workItemMonitorList.Add(workItemId);
				OnPropertyChanged("EnableRollUpProcessing");
			}
			else if (!enable && _workItemMonitorList.Contains(workItemId))
			{
				_workItemMonitorList.Remove(workItemId);
				OnPropertyChanged("EnableRollUpProcessing");
			}
			return _workItemMonitorList.Count;
		}

		internal bool IsWorkItemOnMonitorList(int workItemId)
		{
			if (workItemId <= 0)
			{
				throw new ArgumentOutOfRangeException("workItemId");
			}
			return _workItemMonitorList.Contains(workItemId);
		}

		internal static Settings FromString(TeamFoundationRequestContext requestContext)
		{
			if (requestContext == null)
			{
				throw new ArgumentNullException("requestContext");
			}
			var settings = new Settings(requestContext);
			var registry = requestContext.GetService<TeamFoundationRegistryService>();

			// Entry 0 is the switch, entry 1 the stored link, skipped because the constructor
			// rebuilds it, and entries from 2 on are ids.
			var registryValue = registry.GetValue(requestContext, "/Alm.TfsRollUpPlugin/Settings");
			if (!string.IsNullOrWhiteSpace(registryValue))
			{
				var settingsPerServer = registryValue.Split(',');
				// A first entry that is not a boolean makes TryParse set the switch to false,
				// replacing the constructor's true.
				Boolean.TryParse(settingsPerServer[0], out settings._enableRollUpProcessing);
				for (int i = 2; i < settingsPerServer.Length; i++)
				{
					// An empty list is written with a trailing comma, so the split yields an empty
					// last entry that is skipped here; a non-numeric entry makes int.Parse throw.
					if (!string.IsNullOrWhiteSpace(settingsPerServer[i]))
					{
						settings._workItemMonitorList.Add(int.Parse(settingsPerServer[i]));
					}
				}
			}

			return settings;
		}

		public override string ToString()
		{
			// Example: switch on with ids 12 and 15 gives "True,<link>,12,15".
			return string.Format("{0},{1},{2}", _enableRollUpProcessing, TswaLink, string.Join(",", _workItemMonitorList));
		}
	}
}
