/*
 * Wraps an IConfiguration for the settings screens. IndependentFeaturesVM builds one
 * SecureContainerConfigurationVM over the same configuration. That view model's drive and size
 * properties read from and write to the configuration, while its path and download flag are held
 * only on the view model.
 */
namespace Gallerel.Sync.Common
{
    using Gallerel.Sync.Common.Interfaces;

    /// <summary>
    /// Feature settings grouped for the settings screens (IConfiguration.IndependentFeaturesVM).
    /// </summary>
    public class IndependentFeaturesVM
    {
        public IndependentFeaturesVM(IConfiguration configuration)
        {
            SecureContainerConfigurationVM = new SecureContainerConfigurationVM(configuration);
        }

        public SecureContainerConfigurationVM SecureContainerConfigurationVM { get; private set; }
    }

    /// <summary>
    /// Secure-container settings; drive and size are those of the configuration.
    /// </summary>
    public class SecureContainerConfigurationVM
    {
        private readonly IConfiguration _configuration;

        public SecureContainerConfigurationVM(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string SecureContainerDrive
        {
            get { return _configuration.SecureContainerDrive; }
            // Writes go through SetSecureContainerFolders instead of a property assignment, so
            // what the getter returns afterwards depends on that method.
            set { _configuration.SetSecureContainerFolders(value); }
        }

        public ulong SecureContainerSize
        {
            get { return _configuration.SecureContainerSize; }
            set { _configuration.SecureContainerSize = value; }
        }

        /// <summary>
        /// Unlike drive and size, this and the download flag live only on this object and are never
        /// passed to the configuration.
        /// </summary>
        public string SecureContainerPath { get; set; }

        public bool SecureContainerAllowDownload { get; set; }
    }
}
