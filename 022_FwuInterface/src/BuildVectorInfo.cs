/*
 * Unpacks a build-vector ZIP archive into a folder, reads its info.xml and turns it into typed
 * data: the main and extended version, supported USB product IDs, optional updater and bootloader
 * thresholds, per-target firmware entries, region language packs and language-specific headset
 * firmware. Load drives everything: it resets all results, wipes and recreates the unpack folder,
 * unzips, then reads root attributes, top-level elements, regions and finally each file element,
 * whose children decide which collection receives it. Regions must be read before files because
 * langpack entries only fill in LanguagePackInfo objects that a region has already created.
 * Results stay in the public properties until the next Load replaces them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace FwuInterface
{
    /**
     * \brief Parser of the info.xml file in the build-vector package file.
     **/
    public class BuildVectorInfo
    {
        #region Data types

        /// <summary>
        /// Identifies an update target and is the key of FirmwareFiles, so that dictionary holds at
        /// most one entry per value in each Load.
        /// </summary>
        public enum TargetID
        {
            // ---------------------------- Base firmware targets -------------
            Base = 0,
            BaseExtFlash = 1,
            BaseBluetooth = 2,
            BasePsKeys = 3,
            BaseMmiProcessor = 4,
            // --------------------------- Headset firmware targets -----------
            Headset = 5,
            Headset2ndProcessor = 6,
            HeadsetPsKeys = 7,
            // --------------------------- Dongle targets ---------------------
            Dongle = 8,
            UsbController = 9,
            // --------------------------- Graphics ---------------------------
            Graphics = 10,
            // ----------------------------------------------------------------
            Bootloader = 11,
            BootloaderLoader = 12,
            // --------------------------- The names the updaters use -------
            BaseApp = Base,
            BaseExternalAppFlash = BaseExtFlash,
            BaseCsrBc7 = BaseBluetooth,
            BaseGraphicsAssets = Graphics,
            HeadsetCsrBc5 = Headset,
            /// <summary>
            /// Both HeadsetCsrBc5 and ConexantFirmware map to Headset, so all three select the same
            /// dictionary slot.
            /// </summary>
            ConexantFirmware = Headset
        }

        /// <summary>
        /// Describes one file from the package as Load builds it; numeric fields that the file
        /// element omits keep Load's defaults of -1 for TargetGnpAddress, SysalorHidFwuTargetId and
        /// UpdateOrder.
        /// </summary>
        public class FirmwareInfo
        {
            public TargetID TargetId { get; set; }
            /// <summary>
            /// A null TargetName after classification is what keeps unmatched firmware out of
            /// FirmwareFiles.
            /// </summary>
            public string TargetName { get; set; }
            public string SubtargetName { get; set; }
            public Version Version { get; set; }
            public string Filename { get; set; }
            /// <summary>
            /// LanguageId and LanguageName are set only for headset firmware whose language child
            /// has a nonzero id; elsewhere they stay 0 and null.
            /// </summary>
            public int LanguageId { get; set; }
            public string LanguageName { get; set; }
            public int TargetGnpAddress { get; set; }
            public int SysalorHidFwuTargetId { get; set; }
            public int UpdateOrder { get; set; }
        }

        /// <summary>
        /// One region from the regions list; Load creates it with its languages, and a later
        /// langpack or monolangpack file with the same regionId fills in version, filename and the
        /// three numeric fields, which otherwise stay null or 0.
        /// </summary>
        public class LanguagePackInfo
        {
            public int RegionCode { get; set; }
            public string RegionName { get; set; }
            /// <summary>
            /// Language ids are parsed as hexadecimal from the language element's id attribute
            /// after dropping its first two characters; an id that does not parse is stored as 0.
            /// </summary>
            public List<NameIdPair> Languages { get; set; }
            public Version LanguagePackVersion { get; set; }
            public string LanguagePackFilename { get; set; }
            public int TargetGnpAddress { get; set; }
            public int SysalorHidFwuTargetId { get; set; }
            public int UpdateOrder { get; set; }
        }

        #endregion

        #region Public properties

        /**
         * Main version of the build vector.
         **/
        public Version MainVersion { get; private set; }
        
        /**
         * Extended version info: value pack, service pack and/or quick fix.
         **/
        public string ExtendedVersionInfo { get; private set; }

        /**
         * Minimum required version of the FirmwareUpdater application, if present.
         **/
        public Version MinFirmwareUpdaterVersion { get; private set; }

        /**
         * The version threshold of the base firmware, below which the bootloader is
         * updated along with the firmware (if updating the charger loader is allowed).
         **/
        public Version BootloaderUpdateThresholdVersion { get; private set; }

        /**
         * The bootloader's bootloader loader's USB PID. The PID differs between
         * single headset units and cradled headsets, so it's useful to know.
         **/
        public Int32 BootloaderLoaderPid { get; private set; }

        /// <summary>
        /// Filled from usbPid elements in document order; duplicates are kept.
        /// </summary>
        public List<Int32> TargetUsbProductIds { get; private set; }
        /// <summary>
        /// At most one entry per TargetID; a second file mapping to the same key makes Load fail.
        /// </summary>
        public Dictionary<TargetID, FirmwareInfo> FirmwareFiles { get; private set; }
        /// <summary>
        /// Keyed by the region element's decimal id attribute.
        /// </summary>
        public Dictionary<Int32, LanguagePackInfo> LanguagePacks { get; private set; }
        /// <summary>
        /// Headset firmware variants keyed by language id; these never also appear in
        /// FirmwareFiles.
        /// </summary>
        public Dictionary<Int32, FirmwareInfo> LanguageSpecificFirmwareFiles { get; private set; }

        #endregion

        #region Public Methods

        /**
         * Default constructor. Initializes empty BuildVectorInfo.
         **/
        public BuildVectorInfo()
        {
            // Starting empty rather than null lets Load append with Length checks and lets callers
            // read it before any Load.
            ExtendedVersionInfo = String.Empty;
            // The collections are created once here and only cleared and refilled by Load, so a
            // reference a caller holds stays the same object across loads.
            TargetUsbProductIds = new List<Int32>();
            FirmwareFiles = new Dictionary<TargetID, FirmwareInfo>();
            LanguagePacks = new Dictionary<Int32, LanguagePackInfo>();
            LanguageSpecificFirmwareFiles = new Dictionary<Int32, FirmwareInfo>();
        }

        /**
         * Checks whether the specified USB product ID is supported by the current build vector.
         **/
        public bool IsUsbPidSupported(Int32 pid)
        {
            // Linear search of the loaded list; returns false before the first Load or when the
            // package lists no usbPid elements.
            return TargetUsbProductIds.Contains(pid);
        }

        /// <summary>
        /// Loads a build vector package file and produces a list of firmware files along
        /// with their target IDs.
        /// </summary>
        /// <param name="zipFilename">Path and filename to the build-vector ZIP archive file.</param>
        /// <param name="unpackFolderPath">Folder path to unpack files into. Will be created if missing.
        /// The unpack folder is cleared upon each call, so make sure it's not used for anything else.</param>
        public void Load(string zipFilename, string unpackFolderPath)
        {
            // All results are reset before any check, so an exception later in Load leaves the
            // object partly filled from the new package rather than holding the previous one.
            MainVersion = null;
            MinFirmwareUpdaterVersion = null;
            BootloaderUpdateThresholdVersion = null;
            BootloaderLoaderPid = 0;
            ExtendedVersionInfo = String.Empty;
            TargetUsbProductIds.Clear();
            FirmwareFiles.Clear();
            LanguagePacks.Clear();
            LanguageSpecificFirmwareFiles.Clear();

            // A missing archive and a missing info.xml are thrown as they are, unlike errors
            // inside the try below.
            if (!File.Exists(zipFilename))
            {
                throw new FileNotFoundException(zipFilename);
            }

			// Unpack the zip archive.
			if (Directory.Exists(unpackFolderPath))
			{
				// DeleteFolder swallows its own errors, so files it could not remove can remain in
				// the folder after this step.
				FileUtilities.DeleteFolder(unpackFolderPath);
			}
			Directory.CreateDirectory(unpackFolderPath);

			ZipTool.Unzip(zipFilename, unpackFolderPath);

			// Parse the info.xml file.
			string xmlFilePath = Path.Combine(unpackFolderPath, "info.xml");
			if (!File.Exists(xmlFilePath))
            {
                throw new XmlException("info.xml not found");
            }
            try
            {
                XmlDocument d = new XmlDocument();
                d.Load(xmlFilePath);
                XmlNode root = d.DocumentElement;
                // The root element's name must be exactly buildVector, compared case-sensitively.
                if (root == null || !root.Name.Equals("buildVector"))
                {
                    throw new XmlException("<buildVector> root element in info.xml not found");
                }

                XmlAttributeCollection attributes = root.Attributes;
                XmlNode n = attributes.GetNamedItem("version");
                if (n == null)
                {
                    throw new XmlException("Missing attribute: \"version\" in info.xml");
                }
                // The version attribute is mandatory and must be text Version accepts, such as 2.5
                // or 2.5.1; otherwise the constructor throws and the catch below rewraps it.
                MainVersion = new Version(n.Value);

                n = attributes.GetNamedItem("valuePack");
                // A pack or fix attribute equal to 0 counts as absent; valuePack 2, servicePack 0
                // and quickFix 1 produce Value Pack 2, Quick Fix 1, the comma being added only
                // when text already exists.
                if (n != null && !n.Value.Equals("0"))
                {
                    ExtendedVersionInfo = String.Format("Value Pack {0}", n.Value);
                }
                n = attributes.GetNamedItem("servicePack");
                if (n != null && !n.Value.Equals("0"))
                {
                    if (ExtendedVersionInfo.Length > 0)
                    {
                        ExtendedVersionInfo += String.Format(", Service Pack {0}", n.Value);
                    }
                    else
                    {
                        ExtendedVersionInfo = String.Format("Service Pack {0}", n.Value);
                    }
                }
                n = attributes.GetNamedItem("quickFix");
                if (n != null && !n.Value.Equals("0"))
                {
                    if (ExtendedVersionInfo.Length > 0)
                    {
                        ExtendedVersionInfo += String.Format(", Quick Fix {0}", n.Value);
                    }
                    else
                    {
                        ExtendedVersionInfo = String.Format("Quick Fix {0}", n.Value);
                    }
                }

                // Grab USB PIDs.
                XmlNodeList usbPidNodes = d.SelectNodes("/buildVector/targetUsbPids/usbPid");
                foreach (XmlNode usbPidNode in usbPidNodes)
                {
                    String s = usbPidNode.InnerText;
                    // Only a lowercase 0x prefix is removed and the rest must be bare hex digits,
                    // so 0x1234 becomes 4660 while 0X1234 makes Parse throw and fails the whole
                    // Load.
                    if (s.StartsWith("0x"))
                    {
                        s = s.Substring(2);
                    }
                    Int32 usbPid = Int32.Parse(s, System.Globalization.NumberStyles.HexNumber);
                    TargetUsbProductIds.Add(usbPid);
                }

                // Grab the required FW updater version - if present.
                {
                    XmlNodeList nl = d.SelectNodes("/buildVector/minFirmwareUpdaterAppVersion");
                    // The element is used only when it appears exactly once; zero or several
                    // copies leave the property null.
                    if (nl != null && nl.Count == 1)
                    {
                        MinFirmwareUpdaterVersion = new Version(nl[0].InnerText);
                    }

                    // Grab the bootloader charger loader update threshold if present.
                    nl = d.SelectNodes("/buildVector/updateBootloaderIfFwVersionIsBelow");
					if (nl != null && nl.Count == 1)
					{
						BootloaderUpdateThresholdVersion = new Version(nl[0].InnerText);
						BootloaderUpdateThresholdVersion = new Version(BootloaderUpdateThresholdVersion.Major,
							BootloaderUpdateThresholdVersion.Minor, Math.Max(BootloaderUpdateThresholdVersion.Build, 0));
					}

					// Grab the bootloader's bootloader loader USB PID if present.
					nl = d.SelectNodes("/buildVector/bootloaderLoaderPid");
					if (nl != null && nl.Count == 1)
					{
						String s = nl[0].InnerText;
						// Same hex rule as the usbPid elements; when the element is absent the PID
						// stays 0.
						if (s.StartsWith("0x"))
						{
							s = s.Substring(2);
						}
						BootloaderLoaderPid = Int32.Parse(s, System.Globalization.NumberStyles.HexNumber);
					}
				}

				// Parse the regions element: degrade gracefully, if there's no regions element in the contents file.
				XmlNodeList regionNodes = d.SelectNodes("/buildVector/regions/region");
                // When no region sits under a regions element, region elements directly under the
                // root are read instead.
                if (regionNodes != null && regionNodes.Count == 0)
                {
                    regionNodes = d.SelectNodes("/buildVector/region");
                }
                foreach (XmlNode regionNode in regionNodes)
                {
                    LanguagePackInfo x = new LanguagePackInfo();
                    x.Languages = new List<NameIdPair>();
                    // Both id and name attributes are required; a missing one raises a
                    // NullReferenceException that the catch turns into an XmlException, and the id
                    // is parsed as decimal.
                    x.RegionCode = Int32.Parse(regionNode.Attributes["id"].Value);
                    x.RegionName = regionNode.Attributes["name"].Value;

                    // Parse the languages tree - if present.
                    XmlNodeList languageNodes =
                        regionNode.SelectNodes("descendant::language");
                    // descendant::language finds language elements at any depth below the region;
                    // one without an id attribute is skipped.
                    foreach (XmlNode languageNode in languageNodes)
                    {
                        if (languageNode.Attributes["id"] != null)
                        {
                            Int32 code = 0;
                            // The first two characters are dropped unconditionally, expecting a 0x
                            // prefix, so 0x0010 becomes 0010 and parses to 16; an id shorter than
                            // two characters throws, while non-hex text leaves code at 0 without
                            // failing.
                            String s = languageNode.Attributes["id"].Value.Substring(2);
                            Int32.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out code);
                            x.Languages.Add(new NameIdPair(code, languageNode.InnerText));
                        }
                    }

                    // Add throws on a repeated region id, failing the Load.
                    LanguagePacks.Add(x.RegionCode, x);
                }

                // Parse the contents element.
                XmlNodeList contentNodes = d.SelectNodes("/buildVector/files/file");

                // Parse each content.
                foreach (XmlNode contentNode in contentNodes)
                {
                    XmlNodeList nl = contentNode.ChildNodes;
                    string content = null;
                    string target = null;
                    string subtarget = null;
                    string version = null;
                    // Defaults for optional children: 0 for regionId and langId, -1 for the GNP
                    // address, the SysalorHid target id and the update order.
                    Int32 regionId = 0;
                    Int32 langId = 0;
                    Int32 gnpAddress = -1;
                    Int32 sysalorHidTargetId = -1;
                    Int32 updateOrder = -1;
                    string niceName = null;

                    // Collect the file's full path.
                    string filename = Path.Combine(unpackFolderPath,
                        contentNode.Attributes["name"].Value);
                    // Path.Combine returns the name unchanged when it is rooted, and
                    // IsInsideFolder resolves parts such as .., so any name that ends up outside
                    // the unpack folder is rejected before the file is looked up.
                    if (!IsInsideFolder(filename, unpackFolderPath))
                    {
                        throw new XmlException(String.Format(
                            "File '{0}' lies outside the unpack folder.", filename));
                    }

					// Make sure the file is there.
					if (!File.Exists(filename))
					{
						// Thrown inside the try, so the caller receives it as an XmlException with
						// the same message.
						throw new FileNotFoundException(String.Format(
							"File '{0}' not found in ZIP archive.", filename));
					}

					// Collect the contents file's file information.
					foreach (XmlNode childNode in nl)
                    {
                        // Children are matched by exact element name; unknown names are ignored, a
                        // repeated child overwrites the earlier value, and numeric children are
                        // decimal and throw on bad text.
                        switch (childNode.Name)
                        {
                            case "content":
                                content = childNode.InnerText;
                                break;

                            case "target":
                                target = childNode.InnerText;
                                break;

                            case "subtarget":
                                subtarget = childNode.InnerText;
                                break;

                            case "version":
                                version = childNode.InnerText;
                                break;

                            case "regionId":
                                regionId = Int32.Parse(childNode.InnerText);
                                break;

                            case "gnpAddress":
                                gnpAddress = Int32.Parse(childNode.InnerText);
                                break;

                            case "sysalorHidTargetId":
                                sysalorHidTargetId = Int32.Parse(childNode.InnerText);
                                break;

                            case "updateOrder":
                                updateOrder = Int32.Parse(childNode.InnerText);
                                break;

                            case "language":
                                // Same two-character strip and hex parse as region languages, but
                                // here the id attribute is required; text that does not parse
                                // leaves langId 0, which marks the file as not language-specific.
                                string niceNameLangId = childNode.Attributes["id"].Value.Substring(2);
                                Int32.TryParse(niceNameLangId, System.Globalization.NumberStyles.HexNumber, null, out langId);
                                niceName = childNode.InnerText;
                                break;
                        }
                    }

                    // Save firmware information.
                    if (content != null && target != null && version != null)
                    {
                        // Convert the version string to a Version structure.
                        Version v = new Version(version);

                        // Content values other than the cases below are skipped without error.
                        switch (content)
                        {
                            //
                            // Firmware
                            //
                            case "firmware":
                                {
                                    FirmwareInfo firmwareInfo = new FirmwareInfo();
                                    firmwareInfo.Version = v;
                                    firmwareInfo.Filename = filename;
                                    // TargetName stays null unless target and subtarget match
                                    // below; base firmware with no subtarget or an unknown one,
                                    // and unknown targets, are therefore not stored.
                                    firmwareInfo.TargetName = null;
                                    firmwareInfo.SubtargetName = subtarget;
                                    firmwareInfo.TargetGnpAddress = gnpAddress;
                                    firmwareInfo.SysalorHidFwuTargetId = sysalorHidTargetId;
                                    firmwareInfo.UpdateOrder = updateOrder;

                                    if (target.Equals("base"))
                                    {
                                        if (subtarget != null)
                                        {
                                            // dect, arm and headset subtargets all map to the same
                                            // Base key, so a package listing more than one of them
                                            // fails on the duplicate Add.
                                            if (subtarget.Equals("dect") || subtarget.Equals("arm")
                                                || subtarget.Equals("headset") /* HS2 arm core, which is unified with the base one in the build vector*/)
                                            {
                                                firmwareInfo.TargetId = TargetID.Base;
                                                firmwareInfo.TargetName = "base firmware";
                                            }
                                            else if (subtarget.Equals("arm-ext"))
                                            {
                                                firmwareInfo.TargetId = TargetID.BaseExtFlash;
                                                firmwareInfo.TargetName = "base firmware";
                                            }
                                            else if (subtarget.Equals("bluecore"))
                                            {
                                                firmwareInfo.TargetId = TargetID.BaseBluetooth;
                                                firmwareInfo.TargetName = "base Bluetooth firmware";
                                            }
                                            else if (subtarget.Equals("usb"))
                                            {
                                                firmwareInfo.TargetId = TargetID.UsbController;
                                                firmwareInfo.TargetName = "USB controller firmware";
                                            }
                                            else if (subtarget.Equals("mmi"))
                                            {
                                                firmwareInfo.TargetId = TargetID.BaseMmiProcessor;
                                                firmwareInfo.TargetName = "MMI processor firmware";
                                            }

                                        }
                                    }
                                    else if (target.Equals("headset"))
                                    {
                                        // A headset file starts as Headset; only the arm subtarget
                                        // moves it to Headset2ndProcessor, while bluecore keeps
                                        // the Headset key with a different name.
                                        firmwareInfo.TargetId = TargetID.Headset;
                                        firmwareInfo.TargetName = "headset firmware";

                                        // Check if the file contains the headset firmware in another language.
                                        if (langId != 0)
                                        {
                                            // A nonzero language id routes the file to
                                            // LanguageSpecificFirmwareFiles keyed by that id, and
                                            // Add throws on a repeated language.
                                            firmwareInfo.LanguageId = langId;
                                            firmwareInfo.LanguageName = niceName;
                                            LanguageSpecificFirmwareFiles.Add(langId, firmwareInfo);
                                        }
                                        else if (subtarget != null)
                                        {
                                            // If the headset does not contain language specific firmware.

                                            if (subtarget.Equals("bluecore"))
                                            {
                                                firmwareInfo.TargetName = "headset Bluetooth firmware";
                                            }
                                            else if (subtarget.Equals("arm"))
                                            {
                                                firmwareInfo.TargetId = TargetID.Headset2ndProcessor;
                                                firmwareInfo.TargetName = "headset co-processor firmware";
                                            }
                                        }
                                    }
                                    else if (target.Equals("dongle"))
                                    {
                                        firmwareInfo.TargetId = TargetID.Dongle;
                                        firmwareInfo.TargetName = "dongle firmware";
                                    }

                                    // Save the firmware information to a dictionary.
                                    if (firmwareInfo.TargetName != null && langId == 0)
                                    {
                                        // The langId check keeps language-specific headset files
                                        // out of this dictionary; Add throws on a duplicate
                                        // TargetID, failing the Load.
                                        FirmwareFiles.Add(firmwareInfo.TargetId, firmwareInfo);
                                    }

                                    break;
                                }

                            //
                            // Graphics, former monographics targets.
                            //
                            case "graphics":
                            // graphics and monographics share one handler and the one Graphics
                            // key, so a package cannot carry both.
                            case "monographics":
                                {
                                    var gfxInfo = new FirmwareInfo
                                    {
                                        Version = v,
                                        Filename = filename,
                                        TargetId = TargetID.Graphics,
                                        TargetName = "graphics",
                                        TargetGnpAddress = gnpAddress,
                                        SysalorHidFwuTargetId = sysalorHidTargetId,
                                        UpdateOrder = updateOrder
                                    };

                                    FirmwareFiles.Add(gfxInfo.TargetId, gfxInfo);

                                    break;
                                }

                            //
                            // Language pack files, called monographics language packs.
                            //
                            case "langpack":
                            case "monolangpack":
                                {
                                    LanguagePackInfo langPack;
                                    if (!LanguagePacks.TryGetValue(regionId, out langPack) || langPack == null)
                                    {
                                        // This continue applies to the foreach over file elements:
                                        // a language pack whose regionId matches no region,
                                        // including the default 0 when the child is missing, is
                                        // skipped silently.
                                        continue;
                                    }
                                    // A second langpack for the same region overwrites these
                                    // values instead of failing.
                                    langPack.LanguagePackVersion = v;
                                    langPack.LanguagePackFilename = filename;
                                    langPack.TargetGnpAddress = gnpAddress;
                                    langPack.SysalorHidFwuTargetId = sysalorHidTargetId;
                                    langPack.UpdateOrder = updateOrder;
                                    break;
                                }

                            //
                            // PS key files
                            //
                            case "ps_keys":
                                {
                                    FirmwareInfo psKeyInfo = new FirmwareInfo();
                                    psKeyInfo.Version = v;
                                    psKeyInfo.Filename = filename;
                                    psKeyInfo.TargetGnpAddress = gnpAddress;
                                    psKeyInfo.SysalorHidFwuTargetId = sysalorHidTargetId;
                                    psKeyInfo.UpdateOrder = updateOrder;

                                    // Only base and headset targets get a PS-key TargetID and
                                    // name.
                                    if (target.Equals("base"))
                                    {
                                        psKeyInfo.TargetId = TargetID.BasePsKeys;
                                        psKeyInfo.TargetName = "base PS keys";
                                    }
                                    else if (target.Equals("headset"))
                                    {
                                        psKeyInfo.TargetId = TargetID.HeadsetPsKeys;
                                        psKeyInfo.TargetName = "headset PS keys";
                                    }

                                    FirmwareFiles.Add(psKeyInfo.TargetId, psKeyInfo);

                                    break;
                                }

							//
							// Bootloader loader firmware.
							//
							case "bootloaderloader":
								{
									// Bootloader loader and bootloader entries ignore target and
									// subtarget and take fixed keys, so each may appear at most
									// once per package.
									FirmwareInfo firmwareInfo = new FirmwareInfo();
									firmwareInfo.Version = v;
									firmwareInfo.Filename = filename;
									firmwareInfo.TargetId = TargetID.BootloaderLoader;
									firmwareInfo.TargetName = "bootloader loader";
									firmwareInfo.TargetGnpAddress = gnpAddress;
									firmwareInfo.SysalorHidFwuTargetId = sysalorHidTargetId;
									firmwareInfo.UpdateOrder = updateOrder;

									FirmwareFiles.Add(firmwareInfo.TargetId, firmwareInfo);
									break;
								}

							//
							// Bootloader firmware.
							//
							case "bootloader":
								{
									FirmwareInfo firmwareInfo = new FirmwareInfo();
									firmwareInfo.Version = v;
									firmwareInfo.Filename = filename;
									firmwareInfo.TargetId = TargetID.Bootloader;
									firmwareInfo.TargetName = "bootloader";
									firmwareInfo.TargetGnpAddress = gnpAddress;
									firmwareInfo.SysalorHidFwuTargetId = sysalorHidTargetId;
									firmwareInfo.UpdateOrder = updateOrder;

									FirmwareFiles.Add(firmwareInfo.TargetId, firmwareInfo);
									break;
								}
						}
                    }
                    else
                    {
                        // Reached when content, target or version is missing, even for content
                        // types that never read target.
                        throw new XmlException("Missing file info in info.xml");
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception raised inside the try, whatever its type, reaches the caller as
                // an XmlException carrying only the original message and no inner exception.
                throw new XmlException("XML exception: " + e.Message);
            }
        }
        #endregion

        private static bool IsInsideFolder(string path, string folder)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
