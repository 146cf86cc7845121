/*
 * Stores the same sign-in list as indented plain-text XML instead of binary XML, by overriding
 * Load and Save. It shares all static state with its base class, including the single Instance, so
 * whichever class's Initialize runs first fixes the instance type for the whole process.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Components
{
    public class UsersSignInsXml : UsersSignIns
    {
        /// <summary>
        /// Unlike the base Initialize, this does not fill in missing SyncEnabled values after
        /// loading. If the base Initialize already ran, this returns that existing instance.
        /// </summary>
        public static IUsersSignIns Initialize(IConfiguration syncConfig, ILogger logger, string filePath)
        {
            Logger = logger;
            FilePath = filePath;
            SyncConfig = syncConfig;
            if (Instance == null)
            {
                lock (Lock)
                {
                    if (Instance == null)
                    {
                        UsersSignInsXml usersSignInsXml = new UsersSignInsXml();
                        if (File.Exists(filePath))
                        {
                            // The freshly constructed object only supplies the virtual Load. The
                            // instance stored is the one deserialized from the file.
                            Instance = usersSignInsXml.Load(filePath);
                        }
                        else
                        {
                            Instance = usersSignInsXml;
                            Logger.WriteLine(Sync.Common.Severity.Info, $"File '{filePath}' doesn't exists. New file will be created");
                        }
                    }
                }
            }
            return Instance;
        }
        protected override IUsersSignIns Load(string filePath)
        {
            IUsersSignIns usersSignIns;
            try
            {
                Logger.WriteLine(Sync.Common.Severity.Error, $"Loading UsersSignIns XML file '{FilePath}'");
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(UsersSignInsXml));
                using (FileStream fileStream = File.OpenRead(FilePath))
                using (XmlDictionaryReader xmlDictionaryReader = XmlDictionaryReader.CreateTextReader(fileStream, XmlDictionaryReaderQuotas.Max))
                {
                    usersSignIns = (UsersSignInsXml)dataContractSerializer.ReadObject(xmlDictionaryReader);
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "");
                throw;
            }
            return usersSignIns;
        }
        public override void Save()
        {
            try
            {
                lock (Lock)
                {
                    Logger.WriteLine(Sync.Common.Severity.Debug, $"Saving UsersSignIns XML file '{FilePath}'");
                    DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(UsersSignInsXml));

                    string tempPath = FilePath + ".tmp";
                    using (FileStream fileStream = File.Create(tempPath))
                    {
                        // CloseOutput makes disposing the writer also close fileStream. The outer
                        // using then disposes it a second time, which has no effect.
                        XmlWriterSettings xmlWriterSettings = new XmlWriterSettings
                        {
                            OmitXmlDeclaration = true,
                            NamespaceHandling = NamespaceHandling.OmitDuplicates,
                            Indent = true,
                            CloseOutput = true
                        };
                        using (XmlWriter xmlDictionaryWriter = XmlWriter.Create(fileStream, xmlWriterSettings))
                        {
                            dataContractSerializer.WriteObject(xmlDictionaryWriter, this);
                        }
                    }
                    // Copies with overwrite and then deletes the temporary file. If the copy
                    // fails, the error is logged and the .tmp file remains until the next Save
                    // overwrites it.
                    File.Copy(tempPath, FilePath, true);
                    File.Delete(tempPath);
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "");
            }
        }
    }
}
