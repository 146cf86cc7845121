namespace Syncit.ClientInfo
{
    using System;

    using Gallerel.Sync.Common;
    using Gallerel.Sync.Common.Interfaces;

    /// <summary>
    /// Client details written to the log on sign-out.
    /// </summary>
    public class ClientInfo
    {
        private readonly ILogger _logger;

        public ClientInfo(ILogger logger)
        {
            _logger = logger;
        }

        public void ReportLogOutErrorInfo(string link, string userName)
        {
            _logger.WriteLine(Severity.Information, string.Format("Log out: user '{0}', server '{1}', machine '{2}', OS '{3}', version {4}",
                userName, link, Environment.MachineName, Environment.OSVersion,
                typeof(ClientInfo).Assembly.GetName().Version));
        }
    }
}
