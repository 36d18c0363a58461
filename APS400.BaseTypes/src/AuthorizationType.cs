namespace APS400.BaseTypes
{
    /// <summary>
    /// Defines an authorization type.
    /// </summary>
    public enum AuthorizationType
    {
        /// <summary>
        /// The explicit values 2 and 3 carry over to any stored numeric form.
        /// </summary>
        Standalone = 2,
        Online = 3
    }
}
