/*
 * Numbers each step of a DFU run, grouped by phase: 0 is ready, 1 to 4 reconfigure, 5 to 7 upload,
 * 8 to 10 download, 11 to 13 manifest, and 14 to 15 recover.
 */
namespace DfuEngineWrapper
{
    /// <summary>
    /// Defines the DfuOperation type.
    /// </summary>
    public enum DfuOperation : int
    {
        recover_fail = 15,
        
        recover_clean_up = 14,
        
        manifest_fail = 13,
        
        manifest_retry_runtime = 12,
        
        manifest_start_runtime = 11,
        
        download_verify = 10,
        
        download_progress = 9,
        
        download_prepare = 8,
        
        upload_verify = 7,
        
        upload_progress = 6,
        
        upload_prepare = 5,
        
        reconfigure_checking = 4,
        
        reconfigure_start_dfu = 3,
        
        reconfigure_start_runtime = 2,
        
        reconfigure_connect = 1,
        
        ready = 0,

        // The names the updaters use.
        InitiateDfu = ready,
        /// <summary>
        /// These aliases share values, so Download, Downloading and ReceiveData are all 9 and
        /// compare equal; ToString on 9 may return any of those names.
        /// </summary>
        Download = download_progress,
        Downloading = download_progress,
        ReceiveData = download_progress,
        CheckIntegrity = download_verify,
        RunManifestationSequence = manifest_start_runtime,
    }
}
