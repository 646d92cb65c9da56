namespace LyncIntegration
{
    internal static class MyStatics
    {
        /// <summary>Shown for a device the UC client chooses itself.</summary>
        public const string NO_DEVICE = "No device";
    }
}
