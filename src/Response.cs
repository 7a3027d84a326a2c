/*
 * Result types returned by every uploader: a success flag and message, plus stored-file details.
 */
namespace FileUploader
{
    public abstract class ResponseFileStatus
    {
        public bool Status { get; set; }
        public string Message { get; set; }
    }

    public class Response : ResponseFileStatus
    {
        public Response()
        {
            // Data is created up front so uploaders can set its fields without a null check.
            Data = new ReponseFileData();
        }
        public ReponseFileData Data { get; set; }
    }

    public class ReponseFileData
    {
        public string FileName { get; set; }
        public string Path { get; set; }
        public string ContentType { get; set; }
    }
}
