using System;
using System.Collections.Generic;

namespace TelraVia {
    /// <summary>
    /// An instance of this class represents a newly available firmware.
    /// </summary>
    public class FirmwareVersionInfo : IComparable {
        public Version LatestVersion;                           // Firmware package version
        public string ProductName;                                    // The name of the product to display to the user
        public string ReleaseDate;                                    // Informative text to display to the user. Close to "now".
        public string DownloadUrl;                                    // The address to the firmware package file to download
        public string ReleaseNotesUrl;                                // The address to a release notes page
        public Version MinFirmwareUpdaterAppVersion;           // The minimum FirmwareUpdater application for this version to be announced
        public Version MinFirmwareForAnnouncement;              // If current firmware version is below this notify the user
        public bool AnnounceToUser;
        public string ErrorMessage;
        public Dictionary<ComponentId, Version> ComponentVersions;

        public FirmwareVersionInfo() {
            ComponentVersions = new Dictionary<ComponentId, Version>();
        }

        public FirmwareVersionInfo(Version version) : this() {
            LatestVersion = version;
        }

        public enum ComponentId {
            BASE_BLUECORE,
            BASE_SYSALOR,
            BASE_ARM,
            BASE_USB,
            HEADSET,
            DONGLE,
            GRAPHICS,
            LANGUAGEPACK
        }

        //Same method as the auto generated Equals (see below GetHashCode)
        //With the exception that the Dictionary is a custom collection and needs to be compared with a foreach
        //Also it checks that the type is the same
        override public bool Equals(object obj) {
            if (null == obj)
                return false;
            if (GetType() != obj.GetType()) return false;
            FirmwareVersionInfo fwip = (FirmwareVersionInfo)obj;
            if(LatestVersion.CompareTo(fwip.LatestVersion) != 0) return false;
            Version temp;
            foreach (KeyValuePair<ComponentId,Version> compVer in this.ComponentVersions)
                if (fwip.ComponentVersions.TryGetValue(compVer.Key, out temp))
                    if (!compVer.Value.Equals(temp))
                        return false;
            return true;
        }

        //Auto generated method by, the one it overrides, will be left unaltered.
        override public int GetHashCode() {
            return base.GetHashCode();
        }

        //IComparable method
        //Compares a FirmwareVersionInfo object to another
        //Sorting mechanism 1st component that are lower or the first that is not equal
        //Returns -1,0, or 1 (-1 if this is smaller)
        public int CompareTo(object obj) {
            if (obj is FirmwareVersionInfo) {
                FirmwareVersionInfo target = (FirmwareVersionInfo)obj;
                Version t = LatestVersion, o = target.LatestVersion;
                if (t.Build < 0 && o.Build >= 0)
                    t = new Version(t.Major, t.Minor, 0);
                if (o.Build < 0 && t.Build >= 0)
                    o = new Version(o.Major, o.Minor, 0);
                int compResult = t.CompareTo(o);
                if (compResult != 0)
                    return compResult;
                else
                    foreach (var c in ComponentVersions){
                        if (target.ComponentVersions.TryGetValue(c.Key, out o))
                            if ((compResult = c.Value.CompareTo(o)) != 0)
                                return compResult;
                    }
                return 0;
            }
            else
                throw new ArgumentException("object is not a FirmwareVersionInfo");
        }

        public bool IsHeadsetFwUpToDate(FirmwareVersionInfo versionToCompare)
        {
            if(this.ComponentVersions.Count > 0 && versionToCompare.ComponentVersions.Count > 0)
            {
                Version v = null;
                Version vTest = null;
                if (this.ComponentVersions.TryGetValue(ComponentId.HEADSET, out v))
                {
                    if(versionToCompare.ComponentVersions.TryGetValue(ComponentId.HEADSET, out vTest))
                    {                        
                        return ( v.CompareTo(vTest) >= 0 );
                    }
                }
            }
            return true;
        }
    }
}
