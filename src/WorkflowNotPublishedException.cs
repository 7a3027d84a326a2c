using System;

namespace FileUploader
{
    /// <summary>
    /// Exception indicating the workflow lifecycle is not published; Execution should not proceed.
    /// </summary>
    public class WorkflowNotPublishedException : Exception
    {
        /// <summary>
        /// Only a message is taken; no inner exception is wrapped, so callers must word the reason
        /// themselves.
        /// </summary>
        public WorkflowNotPublishedException(string message) : base(message) { }
    }
}
