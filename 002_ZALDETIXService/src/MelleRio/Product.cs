namespace MelleRio
{
    /// <summary>
    /// Product information
    /// </summary>
    public static class Product
    {
        /// <summary>
        /// Displayed name of the service instance
        /// </summary>
        public const string INSTANCE_DISPLAYED_NAME = "ZALDETIXService";
    }
}
