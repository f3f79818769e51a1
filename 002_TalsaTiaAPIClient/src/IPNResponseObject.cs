namespace TalsaTia.APIClient
{
    /// <summary>
    /// Represents the most basic wrapper for APIEngine responses
    /// </summary>
    public interface IPNResponseObject
    {
        /// <summary>
        /// Only message is shared. Each wrapper declares its own code and data.
        /// </summary>
        string message { get; set; }
    }
}
