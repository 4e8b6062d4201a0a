/*
 * Supplies the two IFileStorage backends used for exchange, one over FTP and one with plain local
 * file copies. It adds a factory that picks a backend from AppSettings and a tester that checks a
 * configuration end to end. StorageFactory returns FtpStorage when exchangeMode is 1 and
 * LocalStorage for any other value. Callers connect, may set a working directory, and then pass
 * paths that each backend resolves against it; StorageTester runs that sequence on a throwaway
 * folder and turns the result into a StorageTestResult.
 */
using System;
using System.IO;
using FluentFTP;
using NLog;

namespace GarroVia
{
    internal static class StorageFactory
    {
        public static IFileStorage Create(AppSettings s) =>
            s.exchangeMode == 1
                ? new FtpStorage(s.serverFtp, s.userFtp, s.passFtp, s.portFtp, s.useSslFtp)
                : new LocalStorage();
    }

    /// <summary>
    /// Holds Success plus two display texts: a short Summary and Details, which carry either a
    /// confirmation or the exception message.
    /// </summary>
    internal sealed class StorageTestResult
    {
        public bool Success { get; set; }
        public string? Summary { get; set; }
        public string? Details { get; set; }
    }

    internal static class StorageTester
    {
        /// <summary>
        /// Round-trips a small file: writes it locally, creates a test folder, uploads into it,
        /// then deletes the file and the folder. Success needs every step to pass; the first
        /// exception sets Success to false, and its message becomes Details.
        /// </summary>
        public static StorageTestResult TestConnection(AppSettings settings)
        {
            var result = new StorageTestResult();
            IFileStorage? storage = null;
            // For FTP the folder is relative to the server's current directory; in local mode it
            // sits under localExchangeRoot.
            var tempDirName = settings.exchangeMode == 1 ? "test_galrevio_dir" : Path.Combine(settings.localExchangeRoot, "test_galrevio_dir");
            var remoteTestFile = settings.exchangeMode == 1 ? "test_galrevio_dir/test.txt" : Path.Combine(tempDirName, "test.txt");
            var localTempFile = Path.Combine(Path.GetTempPath(), "galrevio_storage_test.txt");

            try
            {
                storage = StorageFactory.Create(settings);
                storage.Connect();

                if (settings.exchangeMode == 0)
                {
                    // Local mode creates the root first, because the test folder is nested inside
                    // it.
                    storage.CreateDirectory(settings.localExchangeRoot);
                }

                File.WriteAllText(localTempFile, "test");
                storage.CreateDirectory(tempDirName);
                storage.UploadFile(localTempFile, remoteTestFile);
                storage.DeleteFile(remoteTestFile);
                storage.DeleteDirectory(tempDirName);

                result.Success = true;
                result.Summary = settings.exchangeMode == 1 ? "FTP check completed" : "Local storage check completed";
                result.Details = settings.exchangeMode == 1
                    ? "FTP connection established. Write permissions confirmed."
                    : "Local exchange folder is available. Write permissions confirmed.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Summary = settings.exchangeMode == 1 ? "FTP connection error" : "Local storage check error";
                result.Details = ex.Message;
            }

            // Cleanup runs after both outcomes; a disconnect failure is only logged, so it does
            // not replace the test result.
            if (storage != null)
            {
                try
                {
                    storage.Disconnect();
                }
                catch (Exception ex)
                {
                    LogManager.GetCurrentClassLogger().Error(ex, "Storage disconnect error after storage test");
                }
                storage.Dispose();
            }

            // Removes the local sample file whether or not the test passed.
            if (File.Exists(localTempFile))
            {
                File.Delete(localTempFile);
            }

            return result;
        }
    }

    internal class LocalStorage : IFileStorage
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private string _currentDir = string.Empty;

        /// <summary>
        /// A rooted path is normalized as given. A relative path is joined to the working directory
        /// when one is set, so working directory exch and name export5.xml give the absolute form
        /// of exch/export5.xml. Otherwise the relative path is returned unchanged, and the file
        /// APIs resolve it against the process's current directory.
        /// </summary>
        private string FullPath(string path)
        {
            if (Path.IsPathRooted(path))
            {
                return Path.GetFullPath(path);
            }

            if (!string.IsNullOrWhiteSpace(_currentDir))
            {
                return Path.GetFullPath(Path.Combine(_currentDir, path));
            }

            return path;
        }

        /// <summary>
        /// Local storage has no session, so Connect and Disconnect do nothing.
        /// </summary>
        public void Connect() { }
        public void Disconnect() { }

        public bool FileExists(string path) => File.Exists(FullPath(path));
        public bool DirectoryExists(string path) => Directory.Exists(FullPath(path));

        public void CreateDirectory(string path)
        {
            var full = FullPath(path);
            if (!Directory.Exists(full))
            {
                Directory.CreateDirectory(full);
                logger.Info("Directory created: {0}", full);
            }
        }

        public void DeleteDirectory(string path)
        {
            var full = FullPath(path);
            if (Directory.Exists(full))
            {
                Directory.Delete(full, true);
                logger.Info("Directory deleted: {0}", full);
            }
        }

        /// <summary>
        /// Stored as given; it only affects later relative paths through FullPath.
        /// </summary>
        public void SetWorkingDirectory(string path)
        {
            _currentDir = path;
        }

        public void UploadFile(string localPath, string remotePath)
        {
            // Overwrites an existing target file.
            File.Copy(localPath, FullPath(remotePath), true);
        }

        public void DownloadFile(string localPath, string remotePath)
        {
            File.Copy(FullPath(remotePath), localPath, true);
        }

        public void DeleteFile(string path) => File.Delete(FullPath(path));
        /// <summary>
        /// File.Move throws if a file with the new name already exists.
        /// </summary>
        public void RenameFile(string oldP, string newP) => File.Move(FullPath(oldP), FullPath(newP));
        public void Dispose() { }
    }

    internal class FtpStorage : IFileStorage
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private FtpClient _client;
        private bool _useSsl;

        public FtpStorage(string host, string user, string pass, int port, bool useSsl)
        {
            _client = new FtpClient(host, user, pass, port);
            _client.Credentials = new System.Net.NetworkCredential(user, pass);
            _useSsl = useSsl;
        }

        public void Connect()
        {
            // Returns at once when already connected, so repeated Connect calls do nothing.
            if (_client.IsConnected) return;

            // With SSL enabled, the client uses explicit TLS mode.
            if (_useSsl)
            {
                _client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                _client.Config.ValidateAnyCertificate = false;
            }
            // The timeout is in milliseconds, so 60000 is 60 seconds.
            _client.Config.ConnectTimeout = 60000;
            _client.Connect();
        }

        public void Disconnect()
        {
            // Checks IsConnected, so a second Disconnect, or the one inside Dispose, does nothing.
            if (_client != null && _client.IsConnected)
            {
                _client.Disconnect();
            }
        }

        public bool FileExists(string path) => _client.FileExists(path);

        public bool DirectoryExists(string path) => _client.DirectoryExists(path);

        public void CreateDirectory(string path)
        {
            if (!_client.DirectoryExists(path))
            {
                _client.CreateDirectory(path);
                logger.Info("FTP directory created: {0}", path);
            }
        }
        public void DeleteDirectory(string path)
        {
            if (_client.DirectoryExists(path))
            {
                _client.DeleteDirectory(path);
                logger.Info("FTP directory deleted: {0}", path);
            }
        }
        public void SetWorkingDirectory(string path) => _client.SetWorkingDirectory(path);

        public void UploadFile(string localPath, string remotePath)
        {
            // Overwrites an existing remote file, does not create missing remote folders, and
            // skips verification after the upload.
            _client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None);
        }

        public void DownloadFile(string localPath, string remotePath)
        {
            _client.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None);
        }

        public void DeleteFile(string path) => _client.DeleteFile(path);
        public void RenameFile(string oldP, string newP) => _client.Rename(oldP, newP);
        public void Dispose()
        {
            Disconnect();
            _client?.Dispose();
        }
    }
}
