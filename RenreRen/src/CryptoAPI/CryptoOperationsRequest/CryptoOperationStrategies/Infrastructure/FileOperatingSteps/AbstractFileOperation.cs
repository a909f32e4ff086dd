/*
 * Chains file-processing steps into a tree: each step works on the file at a path and hands the
 * new path to the steps added after it. Result files travel upward, because each parent copies
 * into its own ResultFiles what its children collected, dropping entries with an empty id. A step
 * with no children and a non-empty result id reads the bytes at the path it received and records
 * them once under that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public abstract class AbstractFileOperation : IFileOperation
    {
        private readonly List<IFileOperation> _nextOperations = new List<IFileOperation>();
        private readonly List<StorageFileModel> _resultFiles;
        private readonly Guid? _resultFileGuid;

        protected abstract bool NeedSkip(FileOperation fileOperation);

        public IEnumerable<StorageFileModel> ResultFiles => _resultFiles;

        protected AbstractFileOperation(Guid? resultFileGuid = null)
        {
            _resultFiles = new List<StorageFileModel>();
            _resultFileGuid = resultFileGuid;
        }

        /// <summary>
        /// Returns the step just added, so a.Then(b).Then(c) links a to b and b to c. The argument
        /// must derive from AbstractFileOperation or the cast throws.
        /// </summary>
        public AbstractFileOperation Then(IFileOperation operation)
        {
            _nextOperations.Add(operation);
            return (AbstractFileOperation)operation;
        }

        public virtual void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (_nextOperations.Count > 0)
            {
                foreach (var nextOperation in _nextOperations)
                {
                    nextOperation.Handle(file, filePath);
                    _resultFiles.AddRange(nextOperation.ResultFiles.Where(x => x.IncomingFileId != Guid.Empty));
                }
            }
            else if (_resultFileGuid != null && _resultFileGuid != Guid.Empty && _resultFiles.All(rf => rf.IncomingFileId != _resultFileGuid))
            {
                _resultFiles.Add(new StorageFileModel
                {
                    IncomingFileId = _resultFileGuid.Value,
                    Content = System.IO.File.ReadAllBytes(filePath)
                });
            }
        }
    }
}
