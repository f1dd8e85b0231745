/*
 * Holds the single upload session shared by all requests: the active id and key plus two counters.
 * Start and Stop reset both counters, each under its own lock, while GetFolderName and
 * IncrementUploadedFileNum advance them one step at a time.
 */
namespace PhotoUploader.Models
{
    public static class UploadViewModel
    {
        /// <summary>
        /// Next folder name to hand out; it restarts at zero with each session.
        /// </summary>
        private static ulong counter = 0;
        private static readonly object counterLock = new object();
        private static int uploadedFileNum = 0;
        private static readonly object uploadedFileNumLock = new object();

        public static string Key { get; private set; } = null;
        public static int? Id { get; private set; } = null;

        public static int UploadedFileNum
        {
            get { return uploadedFileNum; }
        }

        public static string GetFolderName()
        {
            string result;
            lock (counterLock)
            {
                // Reading and incrementing under one lock gives concurrent uploads distinct names,
                // such as 0, 1, 2.
                result = counter.ToString();
                counter++;
            }
            return result;
        }

        public static int IncrementUploadedFileNum()
        {
            int result;
            lock (uploadedFileNumLock)
            {
                uploadedFileNum++;
                result = uploadedFileNum;
            }
            return result;
        }

        public static void Start(int id)
        {
            Id = id;
            // Each session gets a new random key, so keys from earlier sessions stop matching.
            Key = System.Guid.NewGuid().ToString();
            lock (counterLock)
            {
                counter = 0;
            }
            lock (uploadedFileNumLock)
            {
                uploadedFileNum = 0;
            }
        }

        public static void Stop()
        {
            Id = null;
            Key = null;
            lock (counterLock)
            {
                counter = 0;
            }
            lock (uploadedFileNumLock)
            {
                uploadedFileNum = 0;
            }
        }
    }
}
