public partial class BroadSoft_InterfaceApi
{
    /// <summary>Destroys the native event sink that the constructor made.</summary>
    private unsafe void ReleaseNativeEvent()
    {
        if (broadSoft_Event == null)
            return;

        NativeApi.dtor(broadSoft_Event);
        NativeApi.delete(broadSoft_Event);
        broadSoft_Event = null;
    }
}
