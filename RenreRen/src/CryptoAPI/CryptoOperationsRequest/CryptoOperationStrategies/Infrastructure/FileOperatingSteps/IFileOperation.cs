/*
 * One step of a file-processing chain: Handle receives a request file with its local path, and
 * ResultFiles yields StorageFileModel results.
 */
using System.Collections.Generic;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    /// <summary>
    /// Шаг цепочки обработки файла.
    /// </summary>
    public interface IFileOperation
    {
        void Handle(LocalSignRequestFileVm file, string filePath);
        IEnumerable<StorageFileModel> ResultFiles { get; }
    }
}
