/*
 * Builds a table of logon destinations, keyed by name, from the logon tool's local configuration
 * and serves it to the destination manager. The constructor checks the registry for the
 * LandscapeFormatEnabled flag. If the flag is on, it delegates loading to the landscape XML
 * processor. Otherwise it finds the ini file, reads one destination per entry and starts a file
 * watcher whose handler rebuilds the table and raises ConfigurationChanged for altered or removed
 * entries. Almost all state is static and guarded by locking on the class's Type object, so the
 * single instance, the watcher and the static pool-default setters share one table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters;
using System.Security.Policy;
using System.Xml.XPath;
using Microsoft.Win32;
namespace SAP.Middleware.Connector
{
	/// <summary>
	/// Only one instance may exist per process; Create enforces this, and the private constructor
	/// fills the static destination table before the instance is returned.
	/// </summary>
	public class SapLogonIniConfiguration : IDestinationConfiguration
	{
		/// <summary>
		/// With a null key name the Win32 call writes every key name in the section into the
		/// buffer, each ending in a null, with one extra null after the last; GetIniKeys relies on
		/// that layout.
		/// </summary>
		[DllImport("KERNEL32.DLL", EntryPoint="GetPrivateProfileStringW", CallingConvention=CallingConvention.StdCall, SetLastError=true, CharSet=CharSet.Unicode, ExactSpelling=true)]
		private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);
		private SapLogonIniConfiguration()
		{
			String regKeyPrefix = null;
			int isLFEnabled = 0;

			// The current user's hive is checked before the local machine. If neither has the key,
			// isLFEnabled stays 0 and the ini file path below is taken.
			if(!SAPLogonFoundInRegistry(ref regKeyPrefix, ref isLFEnabled, Registry.CurrentUser))
				SAPLogonFoundInRegistry(ref regKeyPrefix, ref isLFEnabled, Registry.LocalMachine);

			// If the key exists but has no LandscapeFormatEnabled value, the default of 1 selects
			// the XML branch. No file watcher is started on that branch.
			if(isLFEnabled > 0) //load from landscape xml files
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteText("Looking for Landscape XML files...");

				Type lockObject = typeof(SapLogonIniConfiguration);
				if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
					RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), lockObject);

				lock (lockObject)
				{
					if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
						RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), lockObject);

					try
					{
						// regKeyPrefix carries whichever registry view (32-bit redirected or
						// native) was found, and iniFileName receives the file the processor used.
						destinations = SAPUILandscapeXMLProcessor.LoadConfig(regKeyPrefix, out iniFileName);
					}
					finally
					{
						if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
							RfcTrace.EndLockingEntry();
					}
				}
			}
			else //load from saplogon.ini file
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteText("Looking for saplogon.ini file...");

				// The order matters: GetSystemEntries reads iniFileName set by GetIniFullPath, and
				// the watcher's directory is also derived from it.
				GetIniFullPath();
				GetSystemEntries();
				StartChangeWatchDog();
			}
		}

		private bool SAPLogonFoundInRegistry(ref string regKeyPrefix, ref int isLFEnabled, RegistryKey registryKey)
		{
			// The Wow6432Node view is tried first. The same prefix variable is returned to the
			// caller, so it reflects the view that was actually found.
			regKeyPrefix = @"SOFTWARE\Wow6432Node\";
			RegistryKey k = registryKey.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon");
			if (k != null)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteText("Successfully opened {0}", k.ToString());

				// When the value is missing, 1 is returned and the XML branch is taken.
				isLFEnabled = (int)k.GetValue("LandscapeFormatEnabled", 1);

				k.Close();
				
				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteText("Value of LandscapeFormatEnabled: {0}", isLFEnabled);

				return true;
			}

			regKeyPrefix = @"SOFTWARE\";
			k = registryKey.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon");
			if (k != null)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteText("Successfully opened {0}", k.ToString());

				isLFEnabled = (int)k.GetValue("LandscapeFormatEnabled", 1);

				k.Close();

				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteText("Value of LandscapeFormatEnabled: {0}", isLFEnabled);

				return true;
			}

			if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
				RfcTrace.WriteText(@"{0}\SOFTWARE\SAP\SAPLogon not found in 32bit and 64bit registry.", registryKey.ToString());

			return false;
		}

		public override string ToString()
		{
			// Used as the result text in Create's API trace, so it assumes both iniFileName and
			// destinations are already set.
			return iniFileName + " [" + destinations.Count + " entries]";
		}

		/// <summary>
		/// Writes a changed pool or conversion default into every loaded destination and raises one
		/// CHANGED event per destination. If no instance or no handler exists yet, nothing is
		/// updated here; destinations loaded later still pick up the new value from the static
		/// field.
		/// </summary>
		private static void TriggerTheTotalEvent(string parameter, string value)
		{
			Type lockObject = typeof(SapLogonIniConfiguration);
			if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), lockObject);

			lock (lockObject)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), lockObject);

				try
				{
					if (singletonInstance != null && singletonInstance.ConfigurationChanged != null)
					{
						RfcConfigurationEventArgs eChanged = new RfcConfigurationEventArgs(RfcConfigParameters.EventType.CHANGED);
						foreach (RfcConfigParameters pOriginal in destinations.Values)
						{
							// The stored parameter object is mutated in place and passed as the
							// event payload.
							pOriginal[parameter] = value;
							eChanged.changedParameters = pOriginal;
							singletonInstance.ConfigurationChanged(pOriginal["NAME"], eChanged);
						}
					}
				}
				finally
				{
					if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		public static string OnCharacterConversionError
		{
			get
			{
				return onCharacterConversionError;
			}
			set
			{
				// Setting the same value again is ignored, so no event storm results from
				// redundant assignments.
				if (!onCharacterConversionError.Equals(value))
				{
					onCharacterConversionError = value;
					TriggerTheTotalEvent("ON_CCE", value);
				}
			}
		}

		public static string CharacterFaultIndicatorToken
		{
			get
			{
				return characterFaultIndicatorToken;
			}
			set
			{
				if (!characterFaultIndicatorToken.Equals(value))
				{
					characterFaultIndicatorToken = value;
					TriggerTheTotalEvent("CFIT", value);
				}
			}
		}

		public static string PoolSize
		{
			get
			{
				return poolSize;
			}
			set
			{
				if (!poolSize.Equals(value))
				{
					poolSize = value;
					TriggerTheTotalEvent("POOL_SIZE", value);
				}
			}
		}

		public static string PeakConnectionsLimit
		{
			get
			{
				return peakConnectionsLimit;
			}
			set
			{
				if (!peakConnectionsLimit.Equals(value))
				{
					peakConnectionsLimit = value;
					TriggerTheTotalEvent("MAX_POOL_SIZE", value);
				}
			}
		}

		/// <summary>
		/// The idle timeout of the pool is kept, broadcast and, like the other pool defaults,
		/// copied into newly loaded destinations.
		/// </summary>
		public static string PoolIdleTimeout
		{
			get
			{
				return poolIdleTimeout;
			}
			set
			{
				if (!poolIdleTimeout.Equals(value))
				{
					poolIdleTimeout = value;
					TriggerTheTotalEvent("POOL_IDLE_TIMEOUT", value);
				}
			}
		}

		public static string ConnectionIdleTimeout
		{
			get
			{
				return connectionIdleTimeout;
			}
			set
			{
				if (!connectionIdleTimeout.Equals(value))
				{
					connectionIdleTimeout = value;
					TriggerTheTotalEvent("IDLE_TIMEOUT", value);
				}
			}
		}

		public static string IdleCheckTime
		{
			get
			{
				return idleCheckTime;
			}
			set
			{
				if (!idleCheckTime.Equals(value))
				{
					idleCheckTime = value;
					TriggerTheTotalEvent("IDLE_CHECK_TIME", value);
				}
			}
		}

		public static string MaxPoolWaitTime
		{
			get
			{
				return maxPoolWaitTime;
			}
			set
			{
				if (!maxPoolWaitTime.Equals(value))
				{
					maxPoolWaitTime = value;
					TriggerTheTotalEvent("MAX_POOL_WAIT_TIME", value);
				}
			}
		}			

		/// <summary>
		/// Merges extra parameters into one known destination, overwriting keys that already exist,
		/// then raises CHANGED for it. An unknown destination name is ignored silently and no event
		/// is raised.
		/// </summary>
		public void SetAdditionalParameters(string destinationName, RfcConfigParameters addtlParameters)
		{
			lock (typeof(SapLogonIniConfiguration))
			{
				RfcConfigParameters pOriginal;
				RfcConfigurationEventArgs eChanged = new RfcConfigurationEventArgs(RfcConfigParameters.EventType.CHANGED);
				if (destinations.TryGetValue(destinationName, out pOriginal))
				{
					foreach (String key in addtlParameters.Keys)
						pOriginal[key] = addtlParameters[key];

					eChanged.changedParameters = pOriginal;
					if(ConfigurationChanged != null)
						ConfigurationChanged(destinationName, eChanged);
				}
			}
		}

		public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;

		/// <summary>
		/// Returns a snapshot array of destination names taken under the lock, so later reloads do
		/// not change an array a caller already holds.
		/// </summary>
		public String[] GetEntries()
		{
			lock (typeof(SapLogonIniConfiguration))
			{
				String[] entries = new String[destinations.Count];
				destinations.Keys.CopyTo(entries, 0);
				return entries;
			}
		}

		/// <summary>
		/// A failed construction leaves singletonInstance null, because the assignment happens only
		/// after the constructor returns, so Create may be tried again. A second successful call
		/// throws RfcInvalidStateException.
		/// </summary>
		public static SapLogonIniConfiguration Create()
		{
			Type lockObject = typeof(SapLogonIniConfiguration);
			if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), lockObject);

			lock (lockObject)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), lockObject);

				if(RfcUtilities.IsTraceOn(RfcTracing.API))
					RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod());

				try
				{
					if (singletonInstance != null)
						throw new RfcInvalidStateException("SapLogonIniConfiguration can be instantiated only once in the lifetime of a process");

					singletonInstance = new SapLogonIniConfiguration();

					if(RfcUtilities.IsTraceOn(RfcTracing.API))
						RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), singletonInstance.ToString());

					return singletonInstance;
				}
				catch(Exception e)
				{
					RfcTrace.LogError(e);

					if(RfcUtilities.IsTraceOn(RfcTracing.API))
						RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);

					throw;
				}
				finally
				{
					if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		/// <summary>
		/// Tries candidate locations in order and stops at the first file that exists: the
		/// SAPLOGON_INI_FILE variable (trimmed, with variables expanded), the Common folder under
		/// roaming application data, the Windows directory, and then a sibling of a server-side
		/// tree file named in the registry. If none of these exist, it throws.
		/// </summary>
		private static void GetIniFullPath()
		{
			String filePath = Environment.GetEnvironmentVariable("SAPLOGON_INI_FILE");

			if (filePath != null)
			{
				filePath = Environment.ExpandEnvironmentVariables(filePath.Trim());
			}
			if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				filePath = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP"), "Common"), "saplogon.ini");
			}

			if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				String winDir = Environment.GetEnvironmentVariable("WINDIR");

				if (winDir != null)
				{
					winDir = winDir.Trim();
				}
				else
				{
					// Used only when WINDIR is undefined.
					winDir = @"C:\WINDOWS";
				}

				filePath = Path.Combine(winDir, "saplogon.ini");
			}

			if(String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			{
				string xmlPath = null;

				// ConfigFileOnServer is looked up in the local machine's 32-bit view, then its
				// native view, then the current user's key; the first non-empty value wins.
				RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\SAP\SAPLogon\Options");
				if (k != null)
				{
					xmlPath = (string) k.GetValue("ConfigFileOnServer", null);
					k.Close();
				}

				if (String.IsNullOrEmpty(xmlPath))
				{
					k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SAP\SAPLogon\Options");
					if (k != null)
					{
						xmlPath = (string) k.GetValue("ConfigFileOnServer", null);
						k.Close();
					}
				}

				if (String.IsNullOrEmpty(xmlPath))
				{
					k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SAP\SAPLogon\Options");
					if (k != null)
					{
						xmlPath = (string) k.GetValue("ConfigFileOnServer", null);
						k.Close();
					}
				}

				if (!String.IsNullOrEmpty(xmlPath))
				{
					int lastBackslash = xmlPath.LastIndexOf('\\');

					// Requires a backslash that is neither the first nor the last character. For
					// example, "X:\cfg\SapLogonTree.xml" gives "X:\cfg\saplogon.ini"; any other
					// file name leaves filePath unchanged, and the final existence check then
					// throws.
					if (lastBackslash > 0 && lastBackslash < xmlPath.Length - 1)
					{
						//if file is SapLogonTree.xml -> saplogon.ini is in same dir.
						if(xmlPath.Substring(lastBackslash+1).Equals("SapLogonTree.xml"))
							filePath = xmlPath.Substring(0, lastBackslash + 1) + "saplogon.ini";
					}
				}
			}

			if(String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
				throw new RfcInvalidStateException("Unable to find saplogon file");

			iniFileName = filePath;
		}

		/// <summary>
		/// One instance is reused for every entry. Every field is reassigned on each pass, so no
		/// value carries over from the previous entry.
		/// </summary>
		internal struct IniSystemInfo
		{
			internal String Description;
			internal String Origin;
			internal String Server;
			internal String Database;
			internal String Address;
			internal String MSSysName;
			internal String MSSrvName;
			internal String Router;
			internal String Router2;
			internal String RouterChoice;
			internal String Codepage;
			internal String CodepageIndex;
			internal String SncName;
			internal String SncChoice;
			internal String SncNoSSO;
		}

		/// <summary>
		/// Builds a new dictionary and replaces the static one, so OnChanged can keep the old
		/// reference to compare against. The ini file is laid out with one section per field and
		/// one key per entry; the key names are read from the MSSysName section, and each field is
		/// then read from its own section using that key.
		/// </summary>
		private static void GetSystemEntries()
		{
			Type lockObject = typeof(SapLogonIniConfiguration);
			if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), lockObject);

			lock (lockObject)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), lockObject);

				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.BeginApi(null, MethodInfo.GetCurrentMethod());

				try 
				{
					List<String> entries = GetIniKeys(iniFileName, "MSSysName");
					int num = entries.Count;

					destinations = new Dictionary<String, RfcConfigParameters>(num);
					
					IniSystemInfo iniSystem;
					iniSystem = new IniSystemInfo();

					for(int i=0; i<num; ++i)
					{
						iniSystem.Description = GetIniValue(iniFileName, "Description", entries[i], "");
						iniSystem.Origin = GetIniValue(iniFileName, "Origin", entries[i], "");
						iniSystem.Server = GetIniValue(iniFileName, "Server", entries[i], "");
						iniSystem.Database = GetIniValue(iniFileName, "Database", entries[i], "");
						iniSystem.Address = GetIniValue(iniFileName, "Address", entries[i], "");
						iniSystem.MSSysName = GetIniValue(iniFileName, "MSSysName", entries[i], "");
						iniSystem.MSSrvName = GetIniValue(iniFileName, "MSSrvName", entries[i], "");
						iniSystem.Router = GetIniValue(iniFileName, "Router", entries[i], "");
						iniSystem.Router2 = GetIniValue(iniFileName, "Router2", entries[i], "");
						iniSystem.RouterChoice = GetIniValue(iniFileName, "RouterChoice", entries[i], "");
						iniSystem.Codepage = GetIniValue(iniFileName, "Codepage", entries[i], "");
						iniSystem.CodepageIndex = GetIniValue(iniFileName, "CodepageIndex", entries[i], "");
						iniSystem.SncName = GetIniValue(iniFileName, "SncName", entries[i], "");
						// The defaults matter: a missing SncChoice of -1 turns SNC off below, and
						// a missing SncNoSSO of 1 results in SNC_SSO of 0.
						iniSystem.SncChoice = GetIniValue(iniFileName, "SncChoice", entries[i], "-1");
						iniSystem.SncNoSSO = GetIniValue(iniFileName, "SncNoSSO", entries[i], "1");

						if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
							RfcTrace.WriteText("Found saplogon.ini entry: {0}", iniSystem.Description);

						RfcConfigParameters systemParams = new RfcConfigParameters();
						systemParams["NAME"] = iniSystem.Description;

						// Entries whose Origin starts with MS_SEL_GROUPS are group logons: Server
						// holds the group and MSSrvName the message server host. Otherwise Server
						// and Database become the application server host and system number.
						if(iniSystem.Origin.StartsWith("MS_SEL_GROUPS"))
						{
							systemParams["GROUP"] = iniSystem.Server;
							systemParams["MSHOST"] = iniSystem.MSSrvName;
							systemParams["SYSID"] = iniSystem.MSSysName;
						}
						else
						{
							systemParams["ASHOST"] = iniSystem.Server;
							systemParams["SYSNR"] = iniSystem.Database;

							if(!String.IsNullOrEmpty(iniSystem.MSSysName))
								systemParams["SYSID"] = iniSystem.MSSysName;
						}

						if(iniSystem.Router.Length > 0)
							systemParams["SAPROUTER"] = iniSystem.Router;
		
						// Only an index of exactly "-1" suppresses CODEPAGE. A missing index
						// yields "" and still copies Codepage, even when that is empty too.
						if(!iniSystem.CodepageIndex.Equals("-1"))
							systemParams["CODEPAGE"] = iniSystem.Codepage;

						if(!iniSystem.SncChoice.Equals("-1"))
						{
							systemParams["SNC_QOP"] = iniSystem.SncChoice;
							systemParams["SNC_PARTNERNAME"] = iniSystem.SncName;
							// Any choice other than "0" enables SNC mode. The SSO flag is
							// inverted: SncNoSSO "0" gives SNC_SSO "1", and any other value gives
							// "0".
							systemParams["SNC_MODE"] = iniSystem.SncChoice.Equals("0")?"0":"1";
							systemParams["SNC_SSO"] = iniSystem.SncNoSSO.Equals("0")?"1":"0";
						}

						// Each destination gets the current static defaults, so values set through
						// the static properties before a reload survive it.
						systemParams["ON_CCE"] = onCharacterConversionError;
						systemParams["CFIT"] = characterFaultIndicatorToken;
						systemParams["POOL_SIZE"] = poolSize;
						systemParams["MAX_POOL_SIZE"] = peakConnectionsLimit;
						systemParams["IDLE_TIMEOUT"] = connectionIdleTimeout;
						systemParams["POOL_IDLE_TIMEOUT"] = poolIdleTimeout;
						systemParams["IDLE_CHECK_TIME"] = idleCheckTime;
						systemParams["MAX_POOL_WAIT_TIME"] = maxPoolWaitTime;

						// Entries are keyed by Description, so when two entries share a
						// description the later one replaces the earlier.
						destinations[iniSystem.Description] = systemParams;
					}

					if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
						RfcTrace.EndApi(MethodInfo.GetCurrentMethod());
				}
				catch(Exception e)
				{
					RfcTrace.LogError(e);

					if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
						RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), e);
					
					throw;
				}
				finally
				{
					if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		private static void StartChangeWatchDog()
		{
			Type lockObject = typeof(SapLogonIniConfiguration);
			if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), lockObject);

			lock (lockObject)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), lockObject);

				try
				{
					// The watcher is created only once, so repeated calls are harmless no-ops.
					if (watcher != null)
						return;

					int lastBackslash = iniFileName.LastIndexOf('\\');
					// The filter is the fixed name saplogon.ini inside the ini file's directory,
					// and only last-write changes are reported. When the path has no backslash
					// after its first character, the whole name is watched in the current
					// directory.
					watcher = lastBackslash > 0 ? new FileSystemWatcher(iniFileName.Substring(0, lastBackslash), "saplogon.ini") : new FileSystemWatcher(".", iniFileName);
					watcher.IncludeSubdirectories = false;
					watcher.NotifyFilter = NotifyFilters.LastWrite;
					watcher.Changed += new FileSystemEventHandler(OnChanged);
					watcher.EnableRaisingEvents = true;
				}
				catch (Exception e)
				{
					RfcTrace.LogError(e);
					throw;
				}
				finally
				{
					if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		/// <summary>
		/// Runs on a watcher thread. It reloads under the class lock; the nested lock taken by
		/// GetSystemEntries is the same Monitor, so reentry does not block.
		/// </summary>
		private static void OnChanged(Object source, FileSystemEventArgs e)
		{
			Type lockObject = typeof(SapLogonIniConfiguration);
			if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
				RfcTrace.LockRequestEntry(MethodInfo.GetCurrentMethod(), lockObject);

			lock (lockObject)
			{
				if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
					RfcTrace.BeginLockingEntry(MethodInfo.GetCurrentMethod(), lockObject);

				if(RfcUtilities.IsTraceOn(RfcTracing.Logon))
					RfcTrace.WriteTextEntry("SapLogonIniConfiguration", "OnChanged", "Ini file {0} was changed. Reloading.", iniFileName);

				try
				{
					// Raising is paused during the reload so further writes do not queue
					// re-entrant reloads. The finally block turns it back on even if the reload
					// throws.
					watcher.EnableRaisingEvents = false;

					Dictionary<String, RfcConfigParameters> prevDestinations = destinations;

					GetSystemEntries();

					if (singletonInstance != null && singletonInstance.ConfigurationChanged != null)
					{
						RfcConfigParameters currParams;
						String name;

						// Only names present before the reload are examined: changed ones get
						// CHANGED with the new parameters and missing ones get DELETED. Names that
						// are new after the reload raise no event.
						foreach (RfcConfigParameters prevParams in prevDestinations.Values)
						{
							name = prevParams["NAME"];

							if (destinations.TryGetValue(name, out currParams))
							{
								if (!prevParams.Equals(currParams))
									singletonInstance.ConfigurationChanged(name, new RfcConfigurationEventArgs(RfcConfigParameters.EventType.CHANGED, currParams));
							}
							else
							{
								singletonInstance.ConfigurationChanged(name, new RfcConfigurationEventArgs(RfcConfigParameters.EventType.DELETED, null));
							}
						}
					}
				}
				finally
				{
					watcher.EnableRaisingEvents = true;

					if(RfcUtilities.IsTraceOn(RfcTracing.Locking))
						RfcTrace.EndLockingEntry();
				}
			}
		}

		/// <summary>
		/// Example: if the call writes "A\0B\0\0" into the space-filled buffer, the split yields
		/// "A", "B", "" and the untouched trailing spaces, and removing the last two leaves "A" and
		/// "B".
		/// </summary>
		private static List<String> GetIniKeys(String iniFile, String category)
		{
			// The buffer is 65536 characters; this bounds the total length of the key list read
			// from one section.
			String fetchStr = new String(' ', 65536);
			GetPrivateProfileString(category, null, null, fetchStr, 65536, iniFile);
			List<String> fetch = new List<String>(fetchStr.Split('\0'));
			fetch.RemoveRange(fetch.Count - 2, 2); //remove last two nulls
			return fetch;
		}

		private static String GetIniValue(String iniFile, String category, String key, String defaultValue)
		{
			String fetch = new String(' ', 1024);
			GetPrivateProfileString(category, key, defaultValue, fetch, 1024, iniFile);
			// Text after the first null is leftover buffer padding. A missing key returns
			// defaultValue, and values are limited by the 1024-character buffer.
			return fetch.Split('\0')[0];
		}

		/// <summary>
		/// Null until StartChangeWatchDog runs; it stays null on the landscape XML path.
		/// </summary>
		private static FileSystemWatcher watcher = null;

		private static SapLogonIniConfiguration singletonInstance = null;

		/// <summary>
		/// Null until the constructor loads it. Readers and the reload path access it only while
		/// holding the class lock.
		/// </summary>
		private static Dictionary<String, RfcConfigParameters> destinations = null;

		private static String iniFileName = null;

		private static String onCharacterConversionError = "0";

		private static String characterFaultIndicatorToken = "0x0023";

		private static String poolSize = "10";

		private static String peakConnectionsLimit = "10";

		private static String connectionIdleTimeout = "600";

		private static String poolIdleTimeout = "3600";

		private static String idleCheckTime = "600";

		private static String maxPoolWaitTime = "0";

		/// <summary>
		/// Reports to the caller that ConfigurationChanged may be raised by this provider.
		/// </summary>
		public bool ChangeEventsSupported()
		{
		    return true;
		}

        /// <summary>
        /// Returns null when the name is not in the current table.
        /// </summary>
        public RfcConfigParameters GetParameters(string destinationName)
        {
            RfcConfigParameters destination = null;
            lock (typeof(SapLogonIniConfiguration))
            {
                destinations.TryGetValue(destinationName, out destination);
            }
            return destination;
        }

	}
}
