namespace JaltaBex.Core.Alerts
{
    /// <summary>The SMS configuration could not be read, so no endpoint is known.</summary>
    public sealed class SmsConfigException : Exception
    {
        /// <summary>
        /// inner carries the underlying read failure, when there is one.
        /// </summary>
        public SmsConfigException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }
}
