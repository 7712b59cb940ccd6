using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace SAP.Middleware.Connector
{
  /// <summary>
  /// Class to load SAPUILandscape.xml and SAPUILandscapeGlobal.xml files.  For more detailed information on SAP System landscape definition files,
  /// please see the SAP Library - SAP GUI for Windows - Corresponding .NET Connector entry in SAP System landscape directory.
  /// </summary>
  class SAPUILandscapeXMLProcessor
  {
    #region Constants and Classes to describe files

    // Queue for the xmlFiles - used for including other xml files and iterating through the whole parsing.
    private static readonly List<string> uniqueFileNames = new List<string>();
    /// <summary>
    /// These collections are static and are cleared at the start of each load, so entries from an
    /// earlier load do not carry over to later calls.
    /// </summary>
    private static readonly Queue<XmlDocument> xmlFiles = new Queue<XmlDocument>();

    /// <summary>
    /// Keyed by the uuid attribute; a later file with the same uuid replaces the earlier entry, so
    /// read order decides which wins.
    /// </summary>
    private static readonly Dictionary<string, XMLSystemInfo> services = new Dictionary<string, XMLSystemInfo>();
    private static readonly Dictionary<string, XMLServerInfo> messageServers = new Dictionary<string, XMLServerInfo>();
    private static readonly Dictionary<string, XMLRouterInfo> routers = new Dictionary<string, XMLRouterInfo>();

    #endregion

    // Check that the file has not been processed yet, then add it to a queue of documents to process
    private static void AddToWaitingQueue(string filePath)
    {
      // if we have already encountered this file, skip parsing it
      if (uniqueFileNames.Contains(filePath))
      {
        // Each path is loaded only once, which also stops include cycles from looping forever.
        return;
      }
      uniqueFileNames.Add(filePath);

      // Create the XML document, then add it to the list of XML documents we are managing.
      XmlDocument doc = new XmlDocument();
      // Loading happens at enqueue time, so a missing or malformed file throws here and aborts the
      // whole load.
      doc.Load(filePath);
      xmlFiles.Enqueue(doc);
    }

    /// <summary>
    /// Main body of the landscape file processor.  Breaks into sub-functions for each of the sub-sections of the file.
    /// </summary>
    /// <param name="regKeyPrefix">The value of the registry key prefix to be used for client locations</param>
    /// <param name="rootLocation">[OUT] the base directory of the xml file where we pulled connection info from.</param>
    /// <returns>A Dictionary of string->RfcConfigParameters objects, derived from the SAPUILandscape.xml and SAPUILandscapeGlobal.xml files</returns>
    internal static Dictionary<string, RfcConfigParameters> LoadConfig(string regKeyPrefix, out string rootLocation)
    {
      if (RfcUtilities.IsTraceOn(RfcTracing.Config))
      {
        RfcTrace.BeginApi(null, MethodBase.GetCurrentMethod(), new object[] { regKeyPrefix, null });
      }

      try
      {
        // Get the list of locations configured in the sapuilandscape file
        string[] xmlLocations = GetXMLLocation(regKeyPrefix);

        // if there are no locations that are valid, throw an exception - we can do nothing.
        if (xmlLocations == null || xmlLocations.Length == 0)
        {
          // Reached only when the environment variable, the registry and the roaming profile all
          // gave nothing.
          throw new RfcInvalidStateException("Unable to find landscape XML file");
        }

        // the root location of the sapuilandscape.xml file, used to resolve relative locations.
        rootLocation = xmlLocations[0];

        uniqueFileNames.Clear();
        xmlFiles.Clear();
        services.Clear();
        messageServers.Clear();
        routers.Clear();

        // Add each document to the internal processing queue - they may load new documents, this will take care of it.
        for (int index = 0; index < xmlLocations.Length; index++)
        {
          // Files are parsed in queue order; includes found while parsing join the back of the
          // queue.
          AddToWaitingQueue(xmlLocations[index]);
        }


        // Iterate over the documents in the queue
        while (xmlFiles.Count > 0)
        {
          XmlDocument doc = xmlFiles.Dequeue();
          if (RfcUtilities.IsTraceOn(RfcTracing.Config))
          {
            RfcTrace.WriteText("Loading landscape XML file {0}", doc.BaseURI);
          }

          ParseXML(doc);
        }

        // done with the loop - services now has the map of our known system info objects

        int serviceCount = services.Count;
        Dictionary<string, RfcConfigParameters> connectionParameters = new Dictionary<string, RfcConfigParameters>(serviceCount);
        for (int index = 0; index < serviceCount; index++)
        {
          // ElementAt walks the dictionary from the start each time, so this loop is quadratic in
          // the number of services.
          XMLSystemInfo si = services.ElementAt(index).Value;

          if (string.IsNullOrEmpty(si.Name))
          {
            RfcTrace.LogError("Found invalid entry in \"Services\": no \"name\" attribute.");
            continue;
          }

          if (string.IsNullOrEmpty(si.Server))
          {
            RfcTrace.LogError("Found invalid entry {0} in \"Services\": \"server\" attribute is null.", si.Name);
            continue;
          }

          if (RfcUtilities.IsTraceOn(RfcTracing.Config))
          {
            RfcTrace.WriteText("Processing entry {0}", si.Name);
          }

          RfcConfigParameters connectionParams = new RfcConfigParameters();
          connectionParams[RfcConfigParameters.Name] = si.Name;

          // 1. "na" param group: ASHOST, SYSNR
          // 2. "lb" param group: GROUP, MSHOST, MSSERV, SYSID, SAPROUTER
          if (si.Mode != null && si.Mode.Equals("1"))   // direct application server connection is specified by "1":
          {
            int posColon = si.Server.IndexOf(":");
            // The colon must have at least one character before it and two after it, e.g.
            // "host:00" gives host "host" and number "00".
            if (posColon < 1 || posColon > si.Server.Length - 2)
            {
              RfcTrace.LogError("Entry {0} has invalid format in \"server\" attribute: {1}.", si.Name, si.Server);
              continue;
            }
            string ashost = si.Server.Substring(0, posColon);
            // The system number is always the last two characters, whatever stands between the
            // colon and them.
            string sysnr = si.Server.Substring(si.Server.Length - 2);
            connectionParams[RfcConfigParameters.AppServerHost] = ashost;
            connectionParams[RfcConfigParameters.SystemNumber] = sysnr;

            if (!String.IsNullOrEmpty(si.SystemID))
            {
              connectionParams[RfcConfigParameters.SystemID] = si.SystemID;
            }
          }
          else    // practically it can be only group logon specified by "0" or lacking the value
          {
            if (string.IsNullOrEmpty(si.MSId))
            {
              RfcTrace.LogError("Entry {0} uses Group Logon, but \"msid\" attribute is null.", si.Name);
              continue;
            }
            XMLServerInfo ms;
            if (!messageServers.TryGetValue(si.MSId, out ms))
            {
              RfcTrace.LogError("Entry {0} uses Group Logon, but no message server found for \"msid={1}\".", si.Name, si.MSId);
              continue;
            }

            connectionParams[RfcConfigParameters.LogonGroup] = si.Server;
            connectionParams[RfcConfigParameters.MessageServerHost] = ms.Host;
            connectionParams[RfcConfigParameters.MessageServerService] = ms.Port;
            // For group logon the system ID comes from the message server's name, not from the
            // service entry.
            connectionParams[RfcConfigParameters.SystemID] = ms.Name;

            XMLRouterInfo ri;
            if (!String.IsNullOrEmpty(ms.RouterId)
              && routers.TryGetValue(ms.RouterId, out ri))
            {
              connectionParams[RfcConfigParameters.SAPRouter] = ri.Router;
            }
          }
          // A router on the service itself is applied last, so it overrides the one taken from the
          // message server.
          XMLRouterInfo router;
          if (!String.IsNullOrEmpty(si.RouterId)
            && routers.TryGetValue(si.RouterId, out router))
          {
            connectionParams[RfcConfigParameters.SAPRouter] = router.Router;
          }

          if (!String.IsNullOrEmpty(si.Codepage))
          {
            connectionParams[RfcConfigParameters.CodePage] = si.Codepage;
          }

          // Select SNC
          if (si.SncChoice != null && !si.SncChoice.Equals("-1"))
          {
            // Any sncop value other than "-1" turns SNC on; "0" maps to SNC_MODE 0, every other
            // value to 1.
            connectionParams["SNC_QOP"] = si.SncChoice;

            if (string.IsNullOrEmpty(si.SncName))
            {
              RfcTrace.LogError("Entry {0} uses SNC, but \"sncname\" attribute is null.", si.Name);
              // The entry is dropped entirely, even though earlier parameters were already set on
              // it.
              continue;
            }
            connectionParams["SNC_PARTNERNAME"] = si.SncName;
            connectionParams["SNC_MODE"] = si.SncChoice.Equals("0") ? "0" : "1";

            if (si.SncNoSSO != null)
            {
              // The setting is inverted: sncnosso "0" means SSO on ("1"), any other value means
              // off ("0").
              connectionParams["SNC_SSO"] = si.SncNoSSO.Equals("0") ? "1" : "0";
            }
          }

          // custom part begins
          connectionParams[RfcConfigParameters.OnCharacterConversionError] = SapLogonIniConfiguration.OnCharacterConversionError;
          connectionParams[RfcConfigParameters.CharacterFaultIndicatorToken] = SapLogonIniConfiguration.CharacterFaultIndicatorToken;
          connectionParams[RfcConfigParameters.PoolSize] = SapLogonIniConfiguration.PoolSize;
          connectionParams[RfcConfigParameters.PeakConnectionsLimit] = SapLogonIniConfiguration.PeakConnectionsLimit;
          connectionParams[RfcConfigParameters.ConnectionIdleTimeout] = SapLogonIniConfiguration.ConnectionIdleTimeout;
          connectionParams["POOL_IDLE_TIMEOUT"] = SapLogonIniConfiguration.PoolIdleTimeout;
          connectionParams[RfcConfigParameters.IdleCheckTime] = SapLogonIniConfiguration.IdleCheckTime;
          connectionParams[RfcConfigParameters.MaxPoolWaitTime] = SapLogonIniConfiguration.MaxPoolWaitTime;
          // custom part ends

          connectionParameters[si.Name] = connectionParams;
        }

        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.EndApi(MethodBase.GetCurrentMethod(), connectionParameters.DictionaryToString());
        }

        // finially return the map of name->params
        return connectionParameters;
      }
      catch (Exception e)
      {
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.EndApi(MethodBase.GetCurrentMethod(), e);
        }
        throw;
      }
    }


    /// <summary>
    /// Returns the env-var result at once if found; otherwise it gathers the local file pair plus
    /// server-side landscape files, in the order they will be parsed.
    /// </summary>
    private static string[] GetXMLLocation(string regKeyPrefix)
    {
      // Check in one of the environment variables for valid colon-separated XML file locations.
      string xmlLocation = Environment.GetEnvironmentVariable("SAPLOGON_LSXML_FILE");
      string xmlLocation2 = null;
      if (!String.IsNullOrEmpty(xmlLocation))
      {
        xmlLocation = Environment.ExpandEnvironmentVariables(xmlLocation);
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Found value in environment: {0}", xmlLocation);
        }
        // it's nothing or a dir
        if (Directory.Exists(xmlLocation))
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Config))
          {
            RfcTrace.WriteText("It's a directory");
          }
          // prepend the file name
          string xmlFileLocation = Path.Combine(xmlLocation, "SAPUILandscape.xml");
          string xmlFileLocation2 = Path.Combine(xmlLocation, "SAPUILandscapeGlobal.xml");
          if (File.Exists(xmlFileLocation))
          {
            if (RfcUtilities.IsTraceOn(RfcTracing.Config))
            {
              RfcTrace.WriteText("Found SAPUILandscape.xml");
            }
            if (File.Exists(xmlFileLocation2))
            {
              if (RfcUtilities.IsTraceOn(RfcTracing.Config))
              {
                RfcTrace.WriteText("Found SAPUILandscapeGlobal.xml");
              }
              return new string[] { xmlFileLocation, xmlFileLocation2 };
            }
            else
            {
              return new string[] { xmlFileLocation };
            }
          }
          else if (File.Exists(xmlFileLocation2))
          {
            if (RfcUtilities.IsTraceOn(RfcTracing.Config))
            {
              RfcTrace.WriteText("Found SAPUILandscapeGlobal.xml");
            }
            return new string[] { xmlFileLocation2 };
          }
        }
        if (File.Exists(xmlLocation))
        {
          if (RfcUtilities.IsTraceOn(RfcTracing.Config))
          {
            RfcTrace.WriteText("It's a file");
          }

          // checks if the value points to SAPUILandscape.xml in some directory, if yes + Global.xml exists in that directory -> use both
          if (xmlLocation.EndsWith("SAPUILandscape.xml"))
          {
            // Strips ".xml" and appends "Global.xml", e.g. C:\x\SAPUILandscape.xml becomes
            // C:\x\SAPUILandscapeGlobal.xml.
            xmlLocation2 = xmlLocation.Substring(0, xmlLocation.Length - 4) + "Global.xml";
            if (File.Exists(xmlLocation2))
            {
              if (RfcUtilities.IsTraceOn(RfcTracing.Config))
              {
                RfcTrace.WriteText("Also found the SAPUILandscapeGlobal.xml in the same directory");
              }
              return new string[] { xmlLocation, xmlLocation2 };
            }
          }

          return new string[] { xmlLocation };
        }
      }
      // An env-var value that names neither an existing file nor a directory with the expected
      // files is ignored and the registry is tried next.
      xmlLocation = null;

      // So the variable did not provide the values -> check HKCU based registry values.
      // first check PathConfigFilesLocal in "registryPrefix"SAP/SAPLogon/Options - note trailing slash in the registry key.
      string path = null;
      using (RegistryKey optionsKey = Registry.CurrentUser.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon\Options"))
      {
        if (optionsKey != null)
        {
          path = (string)optionsKey.GetValue("PathConfigFilesLocal", null);
        }
      }
      if (RfcUtilities.IsTraceOn(RfcTracing.Config))
      {
        RfcTrace.WriteText(@"Trying HKCU\{0}SAP\SAPLogon\Options\PathConfigFilesLocal: {1}", regKeyPrefix, path);
      }
      if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
      {
        // So path is not valid...find in HKLM and keep going - we don't care about checking the existance of the paths.
        using (RegistryKey optionsKey = Registry.LocalMachine.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon\Options"))
        {
          if (optionsKey != null)
          {
            path = (string)optionsKey.GetValue("PathConfigFilesLocal", null);
          }
        }
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Value in HKCU was empty or invalid.");
          RfcTrace.WriteText(@"Trying HKLM\{0}SAP\SAPLogon\Options\PathConfigFilesLocal: {1}", regKeyPrefix, path);
        }
      }
      if (!String.IsNullOrEmpty(path) && Directory.Exists(path))
      {
        xmlLocation = Path.Combine(path, "SAPUILandscape.xml");
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Using {0}", xmlLocation);
        }
        xmlLocation2 = Path.Combine(path, "SAPUILandscapeGlobal.xml");
        // The main file path is used without checking that the file exists; a missing one makes the
        // later Load throw. The global file is used only if it exists.
        if (!File.Exists(xmlLocation2))
        {
          xmlLocation2 = null;
        }
        else if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Using {0}", xmlLocation2);
        }


      }
      else if (RfcUtilities.IsTraceOn(RfcTracing.Config))
      {
        RfcTrace.WriteText("Value in HKLM was empty or invalid.");
      }
      // no sooner or later is the value found - prefer the "HKCU" for the case it is (accidentaly?) found also for "HKLM"

      // still not found --- go to AppData\Roaming dir
      if (xmlLocation == null)
      {
        xmlLocation = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "SAP"), "Common"), "SAPUILandscape.xml");
        xmlLocation2 = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "SAP"), "Common"), "SAPUILandscapeGlobal.xml");
        if (!File.Exists(xmlLocation))
        {
          xmlLocation = null;
        }
        else if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Found file in AppData: {0}", xmlLocation);
        }
        if (!File.Exists(xmlLocation2))
        {
          xmlLocation2 = null;
        }
        else if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Found file in AppData: {0}", xmlLocation2);
        }
      }

      string xmlLocation3 = null;
      string xmlLocation4 = null;
      // The other registry view is used as a fallback, so a 32-bit and a 64-bit client
      // installation are both found.
      string wow64SOFTWARE = regKeyPrefix.Equals(@"SOFTWARE\Wow6432Node\") ? @"SOFTWARE\" : @"SOFTWARE\Wow6432Node\";
      // Still not found -> check the location in registry, preferring the value from HKCU.
      // first check PathConfigFilesLocal in "registryPrefix"SAP/SAPLogon/Options - note the final backslash.
      using (RegistryKey optionsKey = Registry.CurrentUser.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon\Options"))
      {
        if (optionsKey != null)
        {
          xmlLocation3 = (string)optionsKey.GetValue("LandscapeFileOnServer", null);
        }
      }
      if (RfcUtilities.IsTraceOn(RfcTracing.Config))
      {
        RfcTrace.WriteText(@"Trying HKCU\{0}SAP\SAPLogon\Options\LandscapeFileOnServer: {1}", regKeyPrefix, xmlLocation3);
      }
      // Order for LandscapeFileOnServer is HKCU then HKLM, first in the given view, then in the
      // other.
      if (String.IsNullOrEmpty(xmlLocation3))
      {
        using (RegistryKey optionsKey = Registry.LocalMachine.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon\Options"))
        {
          if (optionsKey != null)
          {
            xmlLocation3 = (string)optionsKey.GetValue("LandscapeFileOnServer", null);
          }
        }
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Value in HKCU was empty.");
          RfcTrace.WriteText(@"Trying HKLM\{0}SAP\SAPLogon\Options\LandscapeFileOnServer: {1}", regKeyPrefix, xmlLocation3);
          if (String.IsNullOrEmpty(xmlLocation3))
          {
            RfcTrace.WriteText("Value in HKLM was empty.");
          }
        }
      }
      if (String.IsNullOrEmpty(xmlLocation3))
      {
        using (RegistryKey optionsKey = Registry.CurrentUser.OpenSubKey(wow64SOFTWARE + @"SAP\SAPLogon\Options"))
        {
          if (optionsKey != null)
          {
            xmlLocation3 = (string)optionsKey.GetValue("LandscapeFileOnServer", null);
          }
        }
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText(@"Trying HKCU\{0}SAP\SAPLogon\Options\LandscapeFileOnServer: {1}", wow64SOFTWARE, xmlLocation3);
        }
        if (String.IsNullOrEmpty(xmlLocation3))
        {
          using (RegistryKey optionsKey = Registry.LocalMachine.OpenSubKey(wow64SOFTWARE + @"SAP\SAPLogon\Options"))
          {
            if (optionsKey != null)
            {
              xmlLocation3 = (string)optionsKey.GetValue("LandscapeFileOnServer", null);
            }
          }
          if (RfcUtilities.IsTraceOn(RfcTracing.Config))
          {
            RfcTrace.WriteText("Value in HKCU was empty.");
            RfcTrace.WriteText(@"Trying HKLM\{0}SAP\SAPLogon\Options\LandscapeFileOnServer: {1}", wow64SOFTWARE, xmlLocation3);
            if (String.IsNullOrEmpty(xmlLocation3))
            {
              RfcTrace.WriteText("Value in HKLM was empty.");
            }
          }
        }
      }

      using (RegistryKey optionsKey = Registry.LocalMachine.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon\Options"))
      {
        if (optionsKey != null)
        {
          xmlLocation4 = (string)optionsKey.GetValue("CoreLandscapeFileOnServer", null);
        }
      }
      if (RfcUtilities.IsTraceOn(RfcTracing.Config))
      {
        RfcTrace.WriteText(@"Trying HKLM\{0}SAP\SAPLogon\Options\CoreLandscapeFileOnServer: {1}", regKeyPrefix, xmlLocation4);
      }
      // CoreLandscapeFileOnServer checks HKLM before HKCU, the reverse of the order above.
      if (String.IsNullOrEmpty(xmlLocation4))
      {
        using (RegistryKey optionsKey = Registry.CurrentUser.OpenSubKey(regKeyPrefix + @"SAP\SAPLogon\Options"))
        {
          if (optionsKey != null)
          {
            xmlLocation4 = (string)optionsKey.GetValue("CoreLandscapeFileOnServer", null);
          }
        }
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText("Value in HKLM was empty.");
          RfcTrace.WriteText(@"Trying HKCU\{0}SAP\SAPLogon\Options\CoreLandscapeFileOnServer: {1}", regKeyPrefix, xmlLocation4);
          if (String.IsNullOrEmpty(xmlLocation4))
          {
            RfcTrace.WriteText("Value in HKCU was empty.");
          }
        }
      }
      if (String.IsNullOrEmpty(xmlLocation4))
      {
        using (RegistryKey optionsKey = Registry.LocalMachine.OpenSubKey(wow64SOFTWARE + @"SAP\SAPLogon\Options"))
        {
          if (optionsKey != null)
          {
            xmlLocation4 = (string)optionsKey.GetValue("CoreLandscapeFileOnServer", null);
          }
        }
        if (RfcUtilities.IsTraceOn(RfcTracing.Config))
        {
          RfcTrace.WriteText(@"Trying HKLM\{0}SAP\SAPLogon\Options\CoreLandscapeFileOnServer: {1}", wow64SOFTWARE, xmlLocation4);
        }
        if (String.IsNullOrEmpty(xmlLocation4))
        {
          using (RegistryKey optionsKey = Registry.CurrentUser.OpenSubKey(wow64SOFTWARE + @"SAP\SAPLogon\Options"))
          {
            if (optionsKey != null)
            {
              xmlLocation4 = (string)optionsKey.GetValue("CoreLandscapeFileOnServer", null);
            }
          }
          if (RfcUtilities.IsTraceOn(RfcTracing.Config))
          {
            RfcTrace.WriteText("Value in HKLM was empty.");
            RfcTrace.WriteText(@"Trying HKCU\{0}SAP\SAPLogon\Options\CoreLandscapeFileOnServer: {1}", wow64SOFTWARE, xmlLocation4);
            if (String.IsNullOrEmpty(xmlLocation4))
            {
              RfcTrace.WriteText("Value in HKCU was empty.");
            }
          }
        }
      }

      // We no longer care about the distinction for the final result - return all values we found, if any.
      List<string> locations = new List<string>();
      foreach (string loc in new string[] { xmlLocation, xmlLocation2, xmlLocation3, xmlLocation4 })
      {
        if (!String.IsNullOrEmpty(loc))
        {
          locations.Add(loc);
        }
      }
      // Null rather than an empty array when nothing was found; the caller treats both as failure.
      return locations.Count != 0 ? locations.ToArray() : null;
    }

    #region Parser for the XML files

    // parses the XML file into appropriate structures and queues up any other XML locations to be processed
    private static void ParseXML(XmlDocument doc)
    {
      // The first child is usually the XML declaration, so the root element is tried as its next
      // sibling first.
      XmlNode landscape = doc.FirstChild.NextSibling;
      if (landscape == null || !landscape.Name.Equals("Landscape"))
      {
        landscape = doc.FirstChild;
      }

      if (!landscape.Name.Equals("Landscape"))
      {
        throw new RfcInvalidStateException("Invalid format of landscape XML file " + doc.BaseURI);
      }

      XmlNodeList lanscapeChilds = landscape.ChildNodes;
      XmlNode node;
      for (int i = 0; i < lanscapeChilds.Count; i++)
      {
        node = lanscapeChilds.Item(i);
        switch (node.Name)
        {
          case "Includes":
            ProcessIncludes(node);
            break;
          case "Services":
            ProcessServices(node);
            break;
          case "Messageservers":
            ProcessMSs(node);
            break;
          case "Routers":
            ProcessRouters(node);
            break;
        }
      }
    }


    // read the includes file names out of the xml doc
    private static void ProcessIncludes(XmlNode node)
    {
      // Make sure node has children...
      if (node.HasChildNodes)
      {
        // make the includes a linked list to facilitate inserting items to make the includes processed in order
        LinkedList<XMLIncludeInfo> includes = new LinkedList<XMLIncludeInfo>();

        // For each "include" element of the xml doc...
        foreach (XmlNode includeChild in node.ChildNodes)
        {
          // Child type must be "element" instead of text, whitespace, etc.
          if (includeChild.NodeType == XmlNodeType.Element)
          {
            // The url and the optional index of an "include" item are what we are interested in having.
            XMLIncludeInfo curInclude = new XMLIncludeInfo() { url = includeChild.Attributes["url"].Value };

            if (includeChild.Attributes["index"] != null)
            {
              // A non-numeric index throws here; missing index counts as 0.
              curInclude.index = int.Parse(includeChild.Attributes["index"].Value);
            }
            else
            {
              curInclude.index = 0;
            }

            LinkedListNode<XMLIncludeInfo> pointer = includes.First;
            if (pointer == null)
            {
              includes.AddFirst(curInclude);
              continue;
            }

            // Inserts before the first entry with an equal or higher index, so equal indexes end
            // up in reverse document order.
            while (pointer != null && pointer.Value.index < curInclude.index)
            {
              pointer = pointer.Next;
            }

            if (pointer == null)
            {
              includes.AddLast(curInclude);
            }
            else
            {
              includes.AddBefore(pointer, curInclude);
            }
          }
        }

        // The files will not necessarily be read in order specified in the document.
        // This presents issues when identical system IDs are configured.  To make this deterministic, we
        // have to at-least make the reading order deterministic.
        LinkedListNode<XMLIncludeInfo> pointer1 = includes.First;
        while (pointer1 != null)
        {
          // Relative include urls are loaded relative to the process working directory, not the
          // including file.
          AddToWaitingQueue(pointer1.Value.url);

          pointer1 = pointer1.Next;
        }
      }
    } // end Includes section

    // read the "Service" XML values into a static map (services dictionary)
    private static void ProcessServices(XmlNode node)
    {
      // Make sure node has children...
      if (node.HasChildNodes)
      {
        // For each child of the "Services" node, expected to be "Service"
        foreach (XmlNode serviceChild in node.ChildNodes)
        {
          // If it's an element and it is a gui type (only one currently suppored)
          if (serviceChild.NodeType == XmlNodeType.Element && serviceChild.Attributes["type"].Value.Equals("SAPGUI"))
          {
            // Assign all of the desired attributes
            XMLSystemInfo info = new XMLSystemInfo();
            foreach (XmlAttribute attribute in serviceChild.Attributes)
            {
              switch (attribute.Name)
              {
                case "name":
                  info.Name = attribute.Value;
                  break;
                case "mode":
                  info.Mode = attribute.Value;
                  break;
                case "server":
                  info.Server = attribute.Value;
                  break;
                case "msid":
                  info.MSId = attribute.Value;
                  break;
                case "routerid":
                  info.RouterId = attribute.Value;
                  break;
                case "sapcpg":
                  info.Codepage = attribute.Value;
                  break;
                case "sncname":
                  info.SncName = attribute.Value;
                  break;
                case "sncop":
                  info.SncChoice = attribute.Value;
                  break;
                case "sncnosso":
                  info.SncNoSSO = attribute.Value;
                  break;
                case "uuid":
                  info.UUID = attribute.Value;
                  break;
                case "systemid":
                  info.SystemID = attribute.Value;
                  break;
              }
            }

            // insert the server information into the global map - overwrite any identical ids
            services[info.UUID] = info;
          }
        }
      }
    } // end Services section

    // read the "Messageserver" XML values into a static map (messageServers dictionary)
    private static void ProcessMSs(XmlNode node)
    {
      // Make sure node has children...
      if (node.HasChildNodes)
      {
        // For each child of the "Messageservers" node, expected to be "Messageserver"
        foreach (XmlNode serverChild in node.ChildNodes)
        {
          if (serverChild.NodeType == XmlNodeType.Element)
          {
            // Assign all of the desired attributes
            XMLServerInfo info = new XMLServerInfo();
            foreach (XmlAttribute attribute in serverChild.Attributes)
            {
              switch (attribute.Name)
              {
                case "name":
                  info.Name = attribute.Value;
                  break;
                case "host":
                  info.Host = attribute.Value;
                  break;
                case "port":
                  info.Port = attribute.Value;
                  break;
                case "routerid":
                  info.RouterId = attribute.Value;
                  break;
                case "uuid":
                  info.UUID = attribute.Value;
                  break;
              }
            }
            // insert the server information into the global map - overwrite any identical ids
            messageServers[info.UUID] = info;
          }
        }
      }
    } // end Messageserver section

    // read the "Router" XML values into a static map (routers dictionary)
    private static void ProcessRouters(XmlNode node)
    {
      // Make sure node has children...
      if (node.HasChildNodes)
      {
        // For each child of the "Routers" node, expected to be "Router"
        foreach (XmlNode routerChild in node.ChildNodes)
        {
          if (routerChild.NodeType == XmlNodeType.Element)
          {
            // Assign all of the desired attributes
            XMLRouterInfo info = new XMLRouterInfo();
            foreach (XmlAttribute attribute in routerChild.Attributes)
            {
              switch (attribute.Name)
              {
                case "name":
                  info.Name = attribute.Value;
                  break;
                case "router":
                  info.Router = attribute.Value;
                  break;
                case "uuid":
                  info.UUID = attribute.Value;
                  break;
              }
            }
            // insert the router information into the global map - overwrite any identical ids
            routers[info.UUID] = info;
          }
        }
      }
    } // end Router section

    #endregion
  }

}
