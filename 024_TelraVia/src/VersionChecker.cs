using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;


namespace TelraVia {
    public static class VersionChecker {
        /// <summary>
        /// Gets the latest application version information from a web server.
        /// </summary>
        /// <param name="url">HTTP address to the file providing the version information in XML format</param>
        /// <returns>An instance of ApplicationVersionInfo populated with the withe web service response.</returns>
        public static ApplicationVersionInfo ReadApplicationVersionInfo(string url) {
            ApplicationVersionInfo response = new ApplicationVersionInfo();
            response.MsiUpgradeUrls = new Dictionary<string, string>();
            response.ErrorMessage = "Version info syntax error";
            try {
                // Parse web service response 
                XmlDocument doc = new XmlDocument();
                using (XmlReader reader = XmlReader.Create(url)) {
                    doc.Load(reader);
                }
                XmlElement root = doc.DocumentElement;
                // Verify that XML has the expected <versionInfo> root element
                if (!root.Name.Equals("versionInfo"))
                    return response;

                // Find mandatory items and store to output object
                XmlNodeList variableParam = doc.SelectNodes("/versionInfo/productName");
                if (variableParam.Count == 1) {
                    response.ProductName = variableParam[0].InnerText;
                } else {
                    return response;
                }

                variableParam = doc.SelectNodes("/versionInfo/version");
                if (variableParam.Count == 1) {
                    response.LatestVersion = new Version(variableParam[0].InnerText);
                } else {
                    return response;
                }

                variableParam = doc.SelectNodes("/versionInfo/releaseDate");
                if (variableParam.Count == 1) {
                    response.ReleaseDate = variableParam[0].InnerText;
                } else {
                    return response;
                }

                variableParam = doc.SelectNodes("/versionInfo/downloadUrl");
                if (variableParam.Count == 1) {
                    response.DownloadUrl = variableParam[0].InnerText;
                } else {
                    return response;
                }

                variableParam = doc.SelectNodes("/versionInfo/releaseNotesUrl");
                if (variableParam.Count == 1) {
                    response.ReleaseNotesUrl = variableParam[0].InnerText;
                }

                // Id the announcement flag is not found we'll assume an "Announce New Version" is ok
                response.AnnounceNewVersion = true;
                variableParam = doc.SelectNodes("/versionInfo/announceNewVersion");
                if (variableParam.Count == 1 && !string.IsNullOrEmpty(variableParam[0].InnerText)) {
                    string val = variableParam[0].InnerText.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (val.Equals("false") || val.Equals("no")) {
                        response.AnnounceNewVersion = false;
                    }
                }
                // See if there is an upgrade path for previous versions.
                variableParam = doc.SelectNodes("/versionInfo/msiUpgradeUrl");
                foreach (XmlNode mynode in variableParam) {
                    string otherAppName = mynode.Attributes[0].Value;
                    response.MsiUpgradeUrls.Add(otherAppName, mynode.InnerText);
                }

                // Check for FenlarioDirect upgrade
                variableParam = doc.SelectNodes("/versionInfo/FenlarioDirectUpgrade");
                if (variableParam.Count == 1) {
                    // Hidden FenlarioDirectUpgrade element found, look for more details
                    variableParam = doc.SelectNodes("/versionInfo/FenlarioDirectUpgrade/productName");
                    if (variableParam.Count == 1) {
                        response.ProductName = variableParam[0].InnerText;
                    } else {
                        return response;
                    }

                    variableParam = doc.SelectNodes("/versionInfo/FenlarioDirectUpgrade/version");
                    if (variableParam.Count == 1) {
                        response.LatestVersion = new Version(variableParam[0].InnerText);
                    } else {
                        return response;
                    }

                    variableParam = doc.SelectNodes("/versionInfo/FenlarioDirectUpgrade/releaseDate");
                    if (variableParam.Count == 1) {
                        response.ReleaseDate = variableParam[0].InnerText;
                    } else {
                        return response;
                    }

                    variableParam = doc.SelectNodes("/versionInfo/FenlarioDirectUpgrade/releaseNotesUrl");
                    if (variableParam.Count == 1) {
                        response.ReleaseNotesUrl = variableParam[0].InnerText;
                    } else {
                        return response;
                    }

                    variableParam = doc.SelectNodes("/versionInfo/FenlarioDirectUpgrade/installerUrl");
                    if (variableParam.Count == 1) {
                        response.FenlarioDirectInstallerUrl = variableParam[0].InnerText;
                        response.DownloadUrl = variableParam[0].InnerText;
                    } else {
                        return response;
                    }
                }

                // Get this far with no exceptions => the XML info are available
                response.ErrorMessage = null;
            } catch (WebException ex) { // Something went wrong while connecting to the web service
                response.ErrorMessage = "Failed to obtain version information. Try again later or check your Internet connection.";
                if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null) {
                    HttpWebResponse webexResponse = ex.Response as HttpWebResponse;
                    if (webexResponse != null && 
                        webexResponse.StatusCode == HttpStatusCode.NotFound) {
                        response.LatestVersion = null;
                        response.ErrorMessage = "Failed to obtain version information.\n(Version info file not found).";
                    }
                }
            } catch (Exception e) {
                response.LatestVersion = null;
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// Checks if a newer version is available 
        /// </summary>
        /// <param name="url">HTTP address to an XML file providing version info</param>
        /// <param name="currentVersion">Version to check against</param>
        /// <param name="isDirectUpgrade">Output value indicating the a Fenlario Direct is available for upgrade if True. False otherwise.</param>
        /// <returns>True if the version of the web service response is higher than the version provided. False if the XML is not found or a version cannot be parsed from the XML.</returns>
        public static bool IsNewApplicationVersionAvailable(string url, Version currentVersion, out bool isDirectUpgrade) {
            ApplicationVersionInfo newVersionInfo = VersionChecker.ReadApplicationVersionInfo(url);
            isDirectUpgrade = !string.IsNullOrEmpty(newVersionInfo.FenlarioDirectInstallerUrl);
            if (((newVersionInfo.AnnounceNewVersion && newVersionInfo.ErrorMessage == null
                && newVersionInfo.LatestVersion != null
                && newVersionInfo.LatestVersion.CompareTo(currentVersion) > 0)
                || isDirectUpgrade)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the latest firmware version information from a web server.
        /// </summary>
        /// <param name="url">HTTP address to the file providing the version information in XML format</param>
        /// <returns>An instance of FirmwareVersionInfo populated with the withe web service response.</returns>
        public static FirmwareVersionInfo ReadFirmwareVersionInfo(string url) {
            FirmwareVersionInfo response = new FirmwareVersionInfo();
            response.ErrorMessage = "Version info syntax error";
            try {
                // Parse web service response 
                XmlDocument doc = new XmlDocument();
                using (XmlReader reader = XmlReader.Create(url)) {
                    doc.Load(reader);
                }
                XmlElement root = doc.DocumentElement;
                // Verify that XML has the expected <firmwareVersionInfo> root element
                if (!root.Name.Equals("firmwareVersionInfo"))
                    return response;


                // Find mandatory items and store to output object
                XmlNodeList param = doc.SelectNodes("/firmwareVersionInfo/productName");
                if (param.Count == 1) {
                    response.ProductName = param[0].InnerText;
                } else {
                    return response;
                }

                param = doc.SelectNodes("/firmwareVersionInfo/version");
                if (param.Count == 1) {
                    response.LatestVersion = new Version(param[0].InnerText);
                } else {
                    return response;
                }

                param = doc.SelectNodes("/firmwareVersionInfo/releaseDate");
                if (param.Count == 1) {
                    response.ReleaseDate = param[0].InnerText;
                } else {
                    return response;
                }

                param = doc.SelectNodes("/firmwareVersionInfo/downloadUrl");
                if (param.Count == 1) {
                    response.DownloadUrl = param[0].InnerText;
                } else {
                    return response;
                }

                param = doc.SelectNodes("/firmwareVersionInfo/releaseNotesUrl");
                if (param.Count == 1) {
                    response.ReleaseNotesUrl = param[0].InnerText;
                }

                param = doc.SelectNodes("/firmwareVersionInfo/minFirmwareUpdaterAppVersion");
                if (param.Count == 1) {
                    response.MinFirmwareUpdaterAppVersion = new Version(param[0].InnerText);
                }

                param = doc.SelectNodes("/firmwareVersionInfo/minFirmwareForAnnouncement");
                if (param.Count == 1) {
                    response.MinFirmwareForAnnouncement = new Version(param[0].InnerText);
                }

                // Id the announcement flag is not found we'll assume an "Announce New Version" is ok
                response.AnnounceToUser = true;
                param = doc.SelectNodes("/firmwareVersionInfo/announceInJpcs");
                if (param.Count == 1 && !string.IsNullOrEmpty(param[0].InnerText)) {
                    string val = param[0].InnerText.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (val.Equals("false") || val.Equals("no")) {
                        response.AnnounceToUser = false;
                    }
                }

                //Scan subversion nodes
                param = doc.SelectNodes("/firmwareVersionInfo/subversions");
                if (param.Count == 1){
                    XmlNodeList subpar = param[0].ChildNodes;
                    foreach (XmlNode node in subpar) {
                        string nodeName = node.Name;
                        string subtarget = null;
                        XmlAttribute attr = node.Attributes == null ? null : node.Attributes["subtarget"];
                        if (attr != null){
                            subtarget = attr.Value;
                        }
                        switch (nodeName){
                            case "base":
                                if (subtarget == null)
                                    break;
                                switch (subtarget){
                                    case "bluecore":
                                        response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_BLUECORE, new Version(node.InnerText));
                                        break;
                                    case "sysalor":
                                        response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_SYSALOR, new Version(node.InnerText));
                                        break;
                                    case "arm":
                                        response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_ARM, new Version(node.InnerText));
                                        break;
                                    case "usb":
                                        response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_USB, new Version(node.InnerText));
                                        break;
                                    case "graphics":
                                        response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.GRAPHICS, new Version(node.InnerText));
                                        break;
                                    case "languagepack":
                                        response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.LANGUAGEPACK, new Version(node.InnerText));
                                        break;
                                }
                                break;
                            case "headset":
                                response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.HEADSET, new Version(node.InnerText));
                                break;
                            case "dongle":
                                response.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.DONGLE, new Version(node.InnerText));
                                break;
                        }
                    }   
                }

                // Get this far with no exceptions => the XML info are available
                response.ErrorMessage = null;
            } catch (WebException ex) { // Something went wrong while connecting to the web service
                response.ErrorMessage = "Failed to obtain version information. Try again later or check your Internet connection.";
                if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null) {
                    HttpWebResponse webexResponse = ex.Response as HttpWebResponse;
                    if (webexResponse != null && 
                        webexResponse.StatusCode == HttpStatusCode.NotFound) {
                        response.LatestVersion = null;
                        response.ErrorMessage = "Failed to obtain version information.\n(Version info file not found).";
                    }
                }
            } catch (Exception e) {
                response.LatestVersion = null;
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// Checks if a newer version is available.
        /// The latest version information is read from the XML file provided by the url.
        /// If the version in the XML is higher than the version supplied as a parameter
        /// the version information can be accessed secondary through the first parameter.
        /// </summary>
        /// <param name="url">HTTP address to an XML file providing version info</param>
        /// <param name="currentVersion">Version to check against</param>
        /// <param name="announce">Out parameter, indicating the we must announce for the new version. \
        /// First set from XML information and possible overrided if a MinFirmwareForAnouncement is found.</param>
        /// <returns>True if the version of the XML is higher than the version supplied. False if the current version is equal or higher, the XML is not found or a version cannot be parsed from the XML.</returns>
        public static bool IsNewFirmwareVersionAvailable(string url, Version currentVersion, out bool announce) {            
            FirmwareVersionInfo newVersionInfo = VersionChecker.ReadFirmwareVersionInfo(url);
            announce = newVersionInfo.AnnounceToUser;
            //If MinFirmwareForAnnouncement is set and current version is lower overrided announce to false
            if ( newVersionInfo.MinFirmwareForAnnouncement != null
                && AddBuildNumberIfMissing(currentVersion).CompareTo( AddBuildNumberIfMissing(newVersionInfo.MinFirmwareForAnnouncement)) < 0) {
                announce = false;
            }
            if(newVersionInfo.ErrorMessage == null
                && newVersionInfo.LatestVersion != null 
                && AddBuildNumberIfMissing(newVersionInfo.LatestVersion).CompareTo(AddBuildNumberIfMissing(currentVersion)) > 0) {
                return true;
            }         

            return false;
        }
        //This method sets the Build no to 0 if there is no build no
        //That way 1.1 and 1.1.0 compare as equal
        private static Version AddBuildNumberIfMissing(Version ver)
        {
            if(ver.Build < 0)
            {
                return new Version(ver.Major, ver.Minor, 0);
            }
            else
            {
                return ver;
            }           
        }

        /// <summary>
        /// Replace the path part of a url address. 
        /// 
        /// Example:
        /// https://downloads.example/files/SomeApp/1.0.5/Setup_1.0.6.exe
        /// May become:
        /// https://downloads.example/files/Other/2.0.0/Setup_1.0.6.exe
        /// 
        /// </summary>
        /// <param name="originalUrl">URL address of a file. Address can be any HTTP format.</param>
        /// <param name="newPath">New path to put in front of the file name</param>
        /// <returns>Modified address</returns>
        public static string ReplaceUrlPath(string originalUrl, string newPath) {
            string modifiedUrl = originalUrl;

            int sep = originalUrl.LastIndexOf('/');
            if (sep != -1) {
                // Separator found, we can now insert appName
                string filename = originalUrl.Substring(sep + 1);
                if (newPath.EndsWith("/")) {
                    modifiedUrl = newPath + filename;
                } else {
                    modifiedUrl = newPath + "/" + filename;
                }
            }

            return modifiedUrl;
        }
    }
}
