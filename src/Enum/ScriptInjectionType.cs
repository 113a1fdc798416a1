namespace SP.Fenvevan.Core.Enum
{
    /// <summary>
    /// How a script is injected
    /// </summary>
    public enum ScriptInjectionType
    {
        /// <summary>
        /// A link to the file in the Site Assets library
        /// </summary>
        Link,
        /// <summary>
        /// The file's content as a script block
        /// </summary>
        Inline,
        /// <summary>
        /// A script block that loads the file from the Site Assets library
        /// </summary>
        ExtenalInline
    }
}
