namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This class acts as an attribute signifying that this member should not be exposed to the outside world.
    /// This class should not show up anywhere in code completion, and should not appear in metadata.
    ///
    /// This class should not be used manually, and it is meant for usage by the ref assembly creator.
    /// </summary>
    sealed class EmbeddedAttribute : System.Attribute
    {
        /// <summary>
        /// Takes no arguments, so the attribute is applied without any settings.
        /// </summary>
        public EmbeddedAttribute()
        {

        }
    }
}
