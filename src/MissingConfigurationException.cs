namespace Brariren.Optimizely.Plugin
{
    /// <summary>
    /// Thrown when the Brariren settings or the host's media types are not set up.
    /// </summary>
    public class MissingConfigurationException : Exception
    {
        public MissingConfigurationException(string message) : base(message)
        {
        }
    }
}
