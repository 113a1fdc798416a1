namespace SP.Fenvevan.Core.Enum
{
    /// <summary>
    /// Scope that a configuration entry acts on
    /// </summary>
    public enum InjectionTargetType
    {
        /// <summary>
        /// The site collection
        /// </summary>
        Site,
        /// <summary>
        /// A single web
        /// </summary>
        Web
    }
}
