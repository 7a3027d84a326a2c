/*
 * Mirrors a local folder tree onto an FTP server under a per-project directory and uploads files
 * into it. The constructor recreates the local subdirectory structure remotely, so that UploadFile
 * can then write each file to the same relative path under the project URL, reading it from
 * rootPath. SaveUpdateLog writes XML text as UpdateLog.xml in the project folder. The static
 * members list the server root and create a project folder. Every request takes its credentials
 * from environment variables and uses SSL and binary transfers, and each instance call replaces
 * the shared ftpRequest field with a new request.
 */
namespace FileUploader
{
    using System;
    using System.Text;
    using System.IO;
    using System.Net;
    using System.Windows.Forms;
    using System.Data;

    internal class Updater
    {
        /// <summary>
        /// Holds the request built by the latest instance call, and each of those calls overwrites
        /// it before use.
        /// </summary>
        private FtpWebRequest ftpRequest;
        private string projectName;

        private string rootPath;

        /// <summary>
        /// The trailing slash lets relative paths be appended as they are: project "Dump" and path
        /// "a/b.txt" end in "/Dump/a/b.txt".
        /// </summary>
        private string ftpUrl
        {
            get
            {
                return "ftp://203.0.113.10/" + projectName + "/";
            }
        }

        // Taken from the environment, so no account is kept in the code.
        private static NetworkCredential ftpCredentials
        {
            get
            {
                return new NetworkCredential(Environment.GetEnvironmentVariable("FILEUPLOADER_FTP_USERNAME"), Environment.GetEnvironmentVariable("FILEUPLOADER_FTP_PASSWORD"));
            }
        }

        public delegate void UploadProgress(int percent);

        /// <summary>
        /// An empty rootPath returns before any field is set, so projectName and rootPath stay
        /// null. Only the top-level subdirectories are passed here, because CreateDirectory
        /// recurses into the deeper ones, and files in the root are not touched.
        /// </summary>
        public Updater(string rootPath, string projectName = "Dump")
        {
            if (rootPath == "")
            {
                return;
            }

            this.projectName = projectName;
            this.rootPath = rootPath;

            DirectoryInfo directoryInfo = new DirectoryInfo(rootPath);

            foreach (DirectoryInfo directory in directoryInfo.GetDirectories())
            {
                this.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Lists entries at the server root, not inside a project, and splits the listing on CRLF
        /// with empty entries dropped, so an empty listing gives an empty array.
        /// </summary>
        public static string[] GetFileList()
        {
            string url = "ftp://203.0.113.10/";
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = ftpCredentials;
            request.EnableSsl = true;
            request.UseBinary = true;

            FtpWebResponse ftpResponse = (FtpWebResponse)request.GetResponse();
            string listing = new StreamReader(ftpResponse.GetResponseStream(), Encoding.Default).ReadToEnd();

            if (ftpResponse != null)
            {
                ftpResponse.Close();
            }

            return listing.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Writes the whole string in one go, replacing any UpdateLog.xml already in the project
        /// folder.
        /// </summary>
        public void SaveUpdateLog(string xml)
        {
            this.ftpRequest = (FtpWebRequest)WebRequest.Create(this.ftpUrl + "UpdateLog.xml");
            this.ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
            this.ftpRequest.Credentials = ftpCredentials;
            this.ftpRequest.EnableSsl = true;
            // No proxy, active mode, and a connection that closes after this single request.
            this.ftpRequest.Proxy = null;
            this.ftpRequest.UsePassive = false;
            this.ftpRequest.UseBinary = true;
            this.ftpRequest.KeepAlive = false;
            using Stream stream = this.ftpRequest.GetRequestStream();
            // Encoding.Default is the system's default encoding, so the bytes sent depend on the
            // machine running this.
            byte[] bytes = Encoding.Default.GetBytes(xml);

            stream.Write(bytes, 0, bytes.Length);
            stream.Close();

            // Fetching the response after closing the request stream completes the transfer and
            // returns the server's reply.
            FtpWebResponse ftpResponse = (FtpWebResponse)this.ftpRequest.GetResponse();

            if (ftpResponse != null)
            {
                ftpResponse.Close();
            }
        }
        public void UploadFile(string uploadFilePath, long length, UploadProgress progressEvent = null)
        {
            // Any path containing the log's name is skipped, so UpdateLog.xml is only written
            // through SaveUpdateLog.
            if (uploadFilePath.Contains("UpdateLog.xml"))
            {
                return;
            }

            this.ftpRequest = (FtpWebRequest)WebRequest.Create(this.ftpUrl + uploadFilePath);
            this.ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
            this.ftpRequest.Credentials = ftpCredentials;
            this.ftpRequest.EnableSsl = true;
            this.ftpRequest.Proxy = null;
            this.ftpRequest.UsePassive = false;
            this.ftpRequest.UseBinary = true;
            this.ftpRequest.KeepAlive = false;
            using Stream stream = this.ftpRequest.GetRequestStream();
            byte[] buffer = new byte[2048];

            using FileStream fileStream = new FileStream(this.rootPath + "\\" + uploadFilePath, FileMode.Open, FileAccess.Read);
            // Counts the bytes read so far, for the progress percentage.
            long totalBytes = 0;

            while (true)
            {
                int read = fileStream.Read(buffer, 0, buffer.Length);

                if (read == 0)
                {
                    if (progressEvent != null)
                    {
                        progressEvent.Invoke(100);
                    }
                    // Lets the window process pending messages, because this loop blocks the
                    // calling thread.
                    Application.DoEvents();
                    break;
                }

                totalBytes += read;

                if (progressEvent != null)
                {
                    // The percentage comes from bytes read against the caller's length, not the
                    // file's real size: 4096 of 8192 gives 50. It is reported before the chunk is
                    // written.
                    progressEvent.Invoke(Math.Abs((int)(((double)totalBytes / length) * 100)));
                }
                Application.DoEvents();
                stream.Write(buffer, 0, read);
            }

            stream.Close();

            FtpWebResponse ftpResponse = (FtpWebResponse)this.ftpRequest.GetResponse();

            if (ftpResponse != null)
            {
                ftpResponse.Close();
            }

            fileStream.Close();
        }
        /// <summary>
        /// Creates a folder directly under the server root, and every error, such as the folder
        /// already existing, is swallowed.
        /// </summary>
        public static void CreateProject(string projectName)
        {
            string url = "ftp://203.0.113.10/" + projectName;
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(url);
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            request.Credentials = ftpCredentials;
            request.EnableSsl = true;
            request.Proxy = null;
            request.UsePassive = false;
            request.UseBinary = true;
            request.KeepAlive = false;

            try
            {
                WebResponse response = request.GetResponse();

                if (response != null)
                {
                    response.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates one remote directory, then recurses into its children. A local A containing B
        /// yields "A" and then "A/B".
        /// </summary>
        private void CreateDirectory(DirectoryInfo directory, string parentPath = "")
        {
            this.ftpRequest = (FtpWebRequest)WebRequest.Create(this.ftpUrl + parentPath + directory.Name);
            this.ftpRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
            this.ftpRequest.Credentials = ftpCredentials;
            this.ftpRequest.EnableSsl = true;
            this.ftpRequest.Proxy = null;
            this.ftpRequest.UsePassive = false;
            this.ftpRequest.UseBinary = true;
            this.ftpRequest.KeepAlive = false;

            // Errors are ignored, so a directory that already exists does not stop the recursion.
            try
            {
                WebResponse response = this.ftpRequest.GetResponse();

                if (response != null)
                {
                    response.Close();
                }
            }
            catch
            {
            }

            DirectoryInfo[] subDirectories = directory.GetDirectories();

            // Extends the path only after this directory is made, so every child request carries
            // its full relative path.
            parentPath = parentPath + (directory.Name + "/");
            foreach (DirectoryInfo subDirectory in subDirectories)
            {
                this.CreateDirectory(subDirectory, parentPath);
            }
        }
    }
}
