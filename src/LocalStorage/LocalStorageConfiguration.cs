/*
 * Holds the disk root under which the local uploader creates its folders and files.
 */
namespace FileUploader.LocalStorage
{
    public class LocalStorageConfiguration
    {
        public string BasePath { get; set; }
    }
}
