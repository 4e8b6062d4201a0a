/*
 * Defines a disposable file store contract with Connect and Disconnect plus existence checks,
 * directory work, transfers, deletes and renames. Both transfer methods take the local path before
 * the remote one.
 */
using System;

namespace GarroVia
{
    internal interface IFileStorage : IDisposable
    {
        void Connect();
        void Disconnect();

        bool FileExists(string path);
        bool DirectoryExists(string path);

        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        void SetWorkingDirectory(string path);
        void UploadFile(string localPath, string remotePath);
        void DownloadFile(string localPath, string remotePath);
        void DeleteFile(string path);
        void RenameFile(string oldPath, string newPath);

    }
}
