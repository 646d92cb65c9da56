/*
 * Fetches small XML version-info documents from a URL and turns them into ApplicationVersionInfo
 * or FirmwareVersionInfo results, and also offers helpers that compare versions and rewrite URLs.
 * Both download methods append an hourly datehour query parameter, walk a fixed list of elements
 * in order, and stop early when a required element is missing or repeated. Exceptions thrown while
 * fetching or parsing are caught. Each result's ErrorMessage is preset to a syntax error, cleared
 * to null only when parsing reaches the end, and replaced by a network or exception message on
 * failure. IsNewApplicationVersionAvailable treats a null ErrorMessage as the success signal.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace Shell.Domain.Model.CheckForUpdateService
{
    public static class CheckForUpdate
    {
        /// <summary>
        /// Returns an ApplicationVersionInfo instead of throwing for fetch or parse problems.
        /// Callers should check ErrorMessage for null before trusting the other fields, which may
        /// be partly filled when parsing stopped early.
        /// </summary>
        public static ApplicationVersionInfo DownloadApplicationVersionInfo(string url)
        {
            // This preset message is what every early return below reports; only the final
            // assignment inside the try clears it.
            var info = new ApplicationVersionInfo {ErrorMessage = "Version info syntax error"};

            url = AppendDateHourParameterToUrl(url);

            try
            {
                var doc = new XmlDocument();
                // Given a URI string, XmlReader.Create downloads the document itself. Connection
                // and HTTP errors therefore surface here as WebException, while malformed XML
                // raises XmlException, which the general catch handles.
                using (var reader = XmlReader.Create(url))
                {
                    doc.Load(reader);
                }

                var rootElement = doc.DocumentElement;
                // A wrong root element name ends parsing with the preset syntax-error message and
                // no fields filled.
                if (!rootElement.Name.Equals("versionInfo"))
                {
                    return info;
                }

                XmlNodeList xmlList = doc.SelectNodes("/versionInfo/productName");
                // This element is required: zero or several productName nodes both abort with the
                // syntax error. Exactly one node with empty text is accepted but leaves
                // ProductName unset, so a successful result can still lack values.
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.ProductName = xmlList[0].InnerText;
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/versionInfo/version");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        // new Version needs two to four numeric parts, so text such as 1 or 1.x
                        // throws and lands in the general catch, which resets LatestVersion to
                        // null.
                        info.LatestVersion = new Version(xmlList[0].InnerText);
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/versionInfo/releaseDate");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        // DateTime.Parse follows the current thread culture, so the same date text
                        // can parse differently or fail under other regional settings.
                        info.ReleaseDate = DateTime.Parse(xmlList[0].InnerText);
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/versionInfo/installerUrl");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.InstallerUrl = new Uri(xmlList[0].InnerText);
                    }
                }
                else
                {
                    return info;
                }

                // releaseNotesUrl and announcementWatermarkVersion are optional: a missing or
                // repeated node is skipped instead of aborting.
                xmlList = doc.SelectNodes("/versionInfo/releaseNotesUrl");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.ReleaseNotesUrl = new Uri(xmlList[0].InnerText);
                    }
                }

                xmlList = doc.SelectNodes("/versionInfo/announcementWatermarkVersion");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.AnnouncementWatermarkVersion = new Version(xmlList[0].InnerText);
                    }
                }

                info.ErrorMessage = null;
            }
            catch (WebException ex)
            {
                // Network failures are logged, LatestVersion is cleared, and a generic
                // connectivity message replaces the syntax-error text.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("CheckForUpdate.DownloadApplicationVersionInfo WebException: " + ex);

                info.LatestVersion = null;
                info.ErrorMessage = "Failed to download version information. Try again later or check your Internet connection.";
            
                // An HTTP 404 reply gets its own message, so a missing file on the server reads
                // differently from being offline.
                if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        info.ErrorMessage = "Failed to download version information.\n(Version info file not found on server).";
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures arrive here with the exception's own text as ErrorMessage; fields
                // set before the throw, such as ProductName, keep their values.
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("CheckForUpdate.DownloadApplicationVersionInfo exception: " + ex);

                info.LatestVersion = null;
                info.ErrorMessage = ex.Message;
            }

            return info;
        }

        /// <summary>
        /// Returns true only when the info has no error, its LatestVersion is above currentVersion,
        /// and currentVersion has not reached any announcement watermark. Example: current 2.1 and
        /// latest 2.3 with no watermark gives true. Adding watermark 2.0 gives false, since 2.1 is
        /// at or above it. With watermark 2.2 the result is true again.
        /// </summary>
        public static bool IsNewApplicationVersionAvailable(Version currentVersion,
                                                            ApplicationVersionInfo versionInfo)
        {
            if (versionInfo.ErrorMessage == null && 
                versionInfo.LatestVersion != null &&
                versionInfo.LatestVersion.CompareTo(currentVersion) > 0)
            {
                // A watermark suppresses the announcement for installations already at or past it,
                // even though a newer LatestVersion exists.
                if (versionInfo.AnnouncementWatermarkVersion != null && 
                    currentVersion.CompareTo(versionInfo.AnnouncementWatermarkVersion) >= 0)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the same fetch-and-walk pattern as DownloadApplicationVersionInfo, but against a
        /// firmwareVersionInfo root, with downloadUrl required instead of installerUrl and extra
        /// optional fields. Unlike that method, it writes nothing to the log.
        /// </summary>
        public static FirmwareVersionInfo DownloadFirmwareVersionInfo(string url)
        {
            var info = new FirmwareVersionInfo();
            info.ErrorMessage = "Version info syntax error";

            url = AppendDateHourParameterToUrl(url);

            try
            {
                var doc = new XmlDocument();
                using (var reader = XmlReader.Create(url))
                {
                    doc.Load(reader);
                }

                var rootElement = doc.DocumentElement;
                if (!rootElement.Name.Equals("firmwareVersionInfo"))
                {
                    return info;
                }

                XmlNodeList xmlList = doc.SelectNodes("/firmwareVersionInfo/productName");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.ProductName = xmlList[0].InnerText;
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/firmwareVersionInfo/version");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.LatestVersion = new Version(xmlList[0].InnerText);
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/firmwareVersionInfo/releaseDate");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        // The release date keeps the raw element text; no date parsing happens
                        // here, so any string is accepted.
                        info.ReleaseDate = xmlList[0].InnerText;
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/firmwareVersionInfo/downloadUrl");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.FirmwareFileUrl = new Uri(xmlList[0].InnerText);
                    }
                }
                else
                {
                    return info;
                }

                xmlList = doc.SelectNodes("/firmwareVersionInfo/releaseNotesUrl");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.ReleaseNotesUrl = new Uri(xmlList[0].InnerText);
                    }
                }

                xmlList = doc.SelectNodes("/firmwareVersionInfo/minFirmwareUpdaterAppVersion");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.MinFirmwareUpdaterAppVersion = new Version(xmlList[0].InnerText);
                    }
                }

                xmlList = doc.SelectNodes("/firmwareVersionInfo/minFirmwareForAnnouncement");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        info.MinFirmwareForAnnouncement = new Version(xmlList[0].InnerText);
                    }
                }

                // AnnounceToUser defaults to true before the optional announceInJpcs element is
                // read. Only the text false or no, in any letter case, turns it off; any other
                // value, such as 0, leaves it true.
                info.AnnounceToUser = true;
                xmlList = doc.SelectNodes("/firmwareVersionInfo/announceInJpcs");
                if (xmlList.Count == 1)
                {
                    if (!string.IsNullOrEmpty(xmlList[0].InnerText))
                    {
                        string strAnnounce = xmlList[0].InnerText.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                        if (strAnnounce.Equals("false") || strAnnounce.Equals("no"))
                        {
                            info.AnnounceToUser = false;
                        }
                    }
                }

                // Child elements named base, headset or dongle each map to a ComponentId, with a
                // Version parsed from their text; other children are ignored. Text that cannot be
                // parsed as a version throws into the general catch, so the result never reaches
                // the success state.
                xmlList = doc.SelectNodes("/firmwareVersionInfo/subversions");
                if (xmlList.Count == 1)
                {
                    XmlNodeList subList = xmlList[0].ChildNodes;
                    foreach (XmlNode subNode in subList)
                    {
                        switch (subNode.Name)
                        {
                            case "base":
                                // The first element for a component wins; later duplicates are
                                // skipped instead of overwriting it.
                                if (!info.ComponentVersions.ContainsKey(FirmwareVersionInfo.ComponentId.BASE))
                                {
                                    info.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE, new Version(subNode.InnerText));
                                }
                                break;
                            case "headset":
                                if (!info.ComponentVersions.ContainsKey(FirmwareVersionInfo.ComponentId.HEADSET))
                                {
                                    info.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.HEADSET, new Version(subNode.InnerText));
                                }
                                break;
                            case "dongle":
                                if (!info.ComponentVersions.ContainsKey(FirmwareVersionInfo.ComponentId.DONGLE))
                                {
                                    info.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.DONGLE, new Version(subNode.InnerText));
                                }
                                break;
                        }
                    }
                }

                info.ErrorMessage = null;
            }
            catch (WebException ex)
            {
                // FileNotFoundOnServer is set only on an HTTP 404, giving callers a flag, besides
                // the message text, that tells a missing file apart from other network failures.
                info.ErrorMessage = "Failed to download version information. Try again later or check your Internet connection.";
                if (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        info.LatestVersion = null;
                        info.FileNotFoundOnServer = true;
                        info.ErrorMessage = "Failed to download version information.\n(Version info file not found on server).";
                    }
                }
            }
            catch (Exception ex)
            {
                info.LatestVersion = null;
                info.ErrorMessage = ex.Message;
            }

            return info;
        }

        /// <summary>
        /// A Version built from two parts reports Build as -1 and sorts below the same numbers with
        /// an explicit zero, so 2.1 compares less than 2.1.0. Filling in a build of 0 turns 2.1
        /// into 2.1.0 so the two compare equal. Versions that already have a build number are
        /// returned unchanged.
        /// </summary>
        public static Version AddBuildNumberIfMissing(Version ver)
        {
            if (ver.Build < 0)
            {
                // Missing build number.
                return new Version(ver.Major, ver.Minor, 0);
            }

            return ver;
        }

        /// <summary>
        /// Keeps everything after the last slash of originalUrl and joins it onto newPath, adding a
        /// slash only when newPath lacks a trailing one. Example: x/y/file.xml with newPath z, or
        /// with z/, gives z/file.xml. An originalUrl with no slash is returned unchanged; one with
        /// a trailing slash has an empty file part, so x/y/ with z gives z/.
        /// </summary>
        public static string ReplaceUrlPath(string originalUrl, string newPath)
        {
            string newUrl = originalUrl;
            int filenameIdx = originalUrl.LastIndexOf('/');
            if (filenameIdx != -1)
            {
                string filename = originalUrl.Substring(filenameIdx+1);
                if (newPath.EndsWith("/"))
                    newUrl = newPath + filename;
                else
                    newUrl = newPath + "/" + filename;
            }

            return newUrl;
        }

        /// <summary>
        /// Return url with a datehour url parameter appended. The datehour parameter will
        /// cause any web server cache to be bypassed, thus fetching the latest data.
        /// </summary>
        public static string AppendDateHourParameterToUrl(string url)
        {
            // The UTC time is formatted as yyyyMMddHH, ten digits that change once an hour, so
            // requests made within the same UTC hour share one URL. The parameter is joined with a
            // question mark, so the input URL is expected to carry no query string of its own.
            return string.Format("{0}?datehour={1}", url, DateTime.UtcNow.ToString("yyyyMMddHH"));
        }
    }
}
