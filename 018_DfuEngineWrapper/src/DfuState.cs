namespace DfuEngineWrapper
{
    /// <summary>
    /// Defines the DfuState type.
    /// </summary>
    public enum DfuState : int
    {
        manifest = 5,
        
        download = 4,
        
        upload = 3,
        
        reconfigure = 2,
        
        idle = 1,
        
        inactive = 0,
    }
}
